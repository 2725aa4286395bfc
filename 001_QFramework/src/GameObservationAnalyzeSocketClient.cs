/*
 * Adapts the AI chat system to the observation client interface by passing snapshots to
 * SendObservationSnapshotAsync. A missing chat system yields an already completed failed result.
 */
using System.Threading.Tasks;

public class GameObservationAnalyzeSocketClient : IGameObservationAnalyzeClient
{
    private readonly AIChatSystem mChatSystem;

    public GameObservationAnalyzeSocketClient(AIChatSystem chatSystem)
    {
        mChatSystem = chatSystem;
    }

    /// <summary>
    /// 将游戏观察快照委托给 AI 聊天系统发送。
    /// </summary>
    /// <param name="request">包含 request_id、game_state 和事件切片的观察请求。</param>
    /// <returns>异步执行结果；AI 聊天系统缺失时返回失败结果。</returns>
    public Task<GameObservationSendResult> SendAsync(AIRuntimeDriver runner, GameObservationAnalyzeRequest request)
    {
        if (mChatSystem == null)
        {
            return Task.FromResult(GameObservationSendResult.Fail("chat_system_missing"));
        }

        // The runner argument is not passed on.
        return mChatSystem.SendObservationSnapshotAsync(request);
    }
}
