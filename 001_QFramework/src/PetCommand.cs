/*
 * Commands that change the pet through the architecture. One writes the normalized scale into
 * PetRuntimeModel. The other loads a pet by id, then refreshes its state from the environment and
 * then its animation.
 */
using QFramework;

// 修改宠物缩放比值。
public class PetCommand_ChangeScale : AbstractCommand
{
    public float NormalizedScale;

    protected override void OnExecute()
    {
        this.GetModel<PetRuntimeModel>().PetScale.Value = NormalizedScale;
    }
}

// 加载宠物，通过宠物id。
public class PetCommand_LoadPet : AbstractCommand
{
    public string PetId;
    protected override void OnExecute()
    {
        var petLoadSystem = this.GetSystem<PetLoadSystem>();
        var petStateSystem = this.GetSystem<PetStateSystem>();
        var petAnimationSystem = this.GetSystem<PetAnimationSystem>();

        // The two refreshes run after LoadPet, so they act on the pet that was just loaded.
        petLoadSystem.LoadPet(PetId);
        petStateSystem.RefreshStateByEnvironment();
        petAnimationSystem.Refresh();
    }
}
