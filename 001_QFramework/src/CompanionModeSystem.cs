/*
 * Sends companion mode switch requests over the chat socket and applies the server's mode state
 * pushes to the model. A request never changes the stored mode itself; only ApplySocketState does,
 * after the server replies, and each accepted push raises a change event.
 */
using QFramework;

public class CompanionModeSystem : AbstractSystem
{
    private CompanionModeModel mModel;
    private AIChatSystem mChatSystem;

    /// <summary>
    /// Falls back to daily once OnDeinit has dropped the model reference.
    /// </summary>
    public string CurrentMode => mModel == null ? CompanionModeValues.Daily : mModel.CurrentMode;

    protected override void OnInit()
    {
        mModel = this.GetModel<CompanionModeModel>();
        mChatSystem = this.GetSystem<AIChatSystem>();
    }

    protected override void OnDeinit()
    {
        mModel = null;
        mChatSystem = null;
    }

    /// <summary>
    /// Returns false without sending for an invalid mode, for a mode equal to the current one
    /// unless force is set, or when there is no chat system. Otherwise returns the chat system's
    /// send result.
    /// </summary>
    public bool RequestSwitchMode(string mode, bool force = false)
    {
        string normalizedMode = CompanionModeValues.Normalize(mode);
        if (!CompanionModeValues.IsValid(normalizedMode))
        {
            return false;
        }

        if (!force && string.Equals(mModel.CurrentMode, normalizedMode))
        {
            return false;
        }

        if (mChatSystem == null)
        {
            return false;
        }

        // 从互动模式退出时，无论成功与否都停止能力点偶发互动。
        // 这样 WebSocket 断开或请求失败时，也不会继续主动点击用户窗口。
        if (normalizedMode != CompanionModeValues.Play)
        {
            this.GetSystem<CompanionPointerSystem>().Stop();
        }

        return mChatSystem.SendCompanionModeSwitch(normalizedMode);
    }

    public void ApplySocketState(string messageId, WSCompanionModeStateData data)
    {
        if (data == null)
        {
            return;
        }

        string normalizedMode = CompanionModeValues.Normalize(data.mode);
        if (!CompanionModeValues.IsValid(normalizedMode))
        {
            return;
        }

        // The previous mode is read before ApplyMode overwrites it. The event is sent even when
        // the mode is unchanged, with Changed false, for example on a repeated "dnd" push.
        string previousMode = mModel.CurrentMode;
        bool changed = mModel.ApplyMode(normalizedMode, messageId, data.request_msgid);
        this.SendEvent(new CompanionModeStateChangedEvent
        {
            MessageId = messageId ?? string.Empty,
            RequestMessageId = data.request_msgid ?? string.Empty,
            PreviousMode = previousMode,
            CurrentMode = normalizedMode,
            Changed = changed
        });
    }
}
