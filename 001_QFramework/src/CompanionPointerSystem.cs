using QFramework;

/// <summary>
/// The occasional pointer interaction of companion play mode, which clicks user windows.
/// CompanionModeSystem stops it whenever it leaves play mode. Nothing in the program starts one,
/// so there is no interaction for Stop to end.
/// </summary>
public class CompanionPointerSystem : AbstractSystem
{
    protected override void OnInit()
    {
    }

    public void Stop()
    {
    }
}
