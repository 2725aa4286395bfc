/*
 * Forwards game observation snapshots to the analyze client injected at construction. When no
 * client was supplied, it returns a failed result tagged "analyze_client_missing" instead of
 * throwing.
 */
using System.Threading.Tasks;

public class GameObservationAnalyzeApi
{
    private readonly IGameObservationAnalyzeClient mSocketClient;

    public GameObservationAnalyzeApi(IGameObservationAnalyzeClient socketClient)
    {
        mSocketClient = socketClient;
    }

    /// <summary>
    /// 通过 Socket 客户端提交游戏观察快照。
    /// </summary>
    /// <param name="request">包含请求标识、游戏状态和事件的观察快照。</param>
    /// <returns>异步发送结果；客户端缺失时返回失败结果。</returns>
    public async Task<GameObservationSendResult> SendAsync(AIRuntimeDriver runner, GameObservationAnalyzeRequest request)
    {
        var client = SelectClient();
        if (client == null)
        {
            return GameObservationSendResult.Fail("analyze_client_missing");
        }

        return await client.SendAsync(runner, request);
    }

    /// <summary>
    /// 观察分析仅使用 Socket 客户端。
    /// </summary>
    /// <returns>可发送观察分析的客户端。</returns>
    private IGameObservationAnalyzeClient SelectClient()
    {
        // Returns the injected socket client, which may be null.
        return mSocketClient;
    }
}
