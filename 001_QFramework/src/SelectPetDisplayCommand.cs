/*
 * Carries a display id and passes it to PetDisplaySystem.SelectDisplay when executed.
 */
using QFramework;

public sealed class SelectPetDisplayCommand : AbstractCommand
{
    readonly string mId;
    public SelectPetDisplayCommand(string id) { mId = id; }
    protected override void OnExecute() { this.GetSystem<PetDisplaySystem>().SelectDisplay(mId); }
}
