/*
 * Passes one TravelRadioAction to RadioPlaybackSystem.Control when the command runs.
 */
using QFramework;

public sealed class TravelRadioCommand : AbstractCommand
{
    private readonly TravelRadioAction mAction;
    public TravelRadioCommand(TravelRadioAction action) { mAction = action; }
    protected override void OnExecute() { this.GetSystem<RadioPlaybackSystem>().Control(mAction); }
}
