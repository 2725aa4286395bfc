/*
 * Commands that forward to GameMailSystem: one calls Refresh(false), and the other passes its
 * Visible field to SetVisible.
 */
using QFramework;

public sealed class GameMailRefreshCommand : AbstractCommand
{
    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().Refresh(false);
    }
}

public sealed class GameMailVisibleCommand : AbstractCommand
{
    public bool Visible;

    protected override void OnExecute()
    {
        this.GetSystem<GameMailSystem>().SetVisible(Visible);
    }
}
