/*
 * Command that clears the current animation key, stores the new runtime state, then has the
 * animation system refresh from that state.
 */
using QFramework;

public class PetCommand_SetState : AbstractCommand
{
    public PetState State;

    protected override void OnExecute()
    {
        var runtime = this.GetModel<PetRuntimeModel>();
        var animationSystem = this.GetSystem<PetAnimationSystem>();
        runtime.CurrentAnimationKey = string.Empty;
        runtime.State = State;
        animationSystem.Refresh();
    }
}
