/*
 * Command that hands a socket reward notice to PetTravelRewardNoticeSystem.
 */
using QFramework;

/// <summary>把 WebSocket 展示消息应用到宠物头顶奖励弹窗 System 的命令。</summary>
public class PetTravelRewardCommand_ApplyNotice : AbstractCommand
{
    public PetTravelRewardNotice Notification;

    protected override void OnExecute()
    {
        this.GetSystem<PetTravelRewardNoticeSystem>().ApplySocketNotice(Notification);
    }
}
