/*
 * Forwards Connect, Disconnect and SendTestMessage to the AI chat system, sending the serialized
 * testMessage. Start must run before these calls, because that is where the system is fetched.
 */
using UnityEngine;
using QFramework;

public class WebSocketEchoTest : MonoBehaviour
{
    [SerializeField] private string testMessage = "Hello boy!";
    
    private AIChatSystem mChatSystem;
    
    private void Start()
    {
        // 注册状态变更事件
        Architecture<GameApp>.Interface.RegisterEvent<AIWebSocketStateChangedEvent>(OnStateChanged);
        // 获取 AI 聊天系统
        mChatSystem = Architecture<GameApp>.Interface.GetSystem<AIChatSystem>();
    }
    
    private void OnDestroy()
    {
        // Matches the registration in Start, so the handler does not stay subscribed after this
        // object is destroyed.
        Architecture<GameApp>.Interface.UnRegisterEvent<AIWebSocketStateChangedEvent>(OnStateChanged);
    }
    
    private void OnStateChanged(AIWebSocketStateChangedEvent e)
    {
    }
    
    /// <summary>
    /// 连接到 WebSocket 服务器
    /// </summary>
    public void Connect()
    {
        mChatSystem.ConnectTextChat();
    }
    
    /// <summary>
    /// 断开 WebSocket 连接
    /// </summary>
    public void Disconnect()
    {
        mChatSystem.DisconnectTextChat();
    }
    
    /// <summary>
    /// 发送测试消息
    /// </summary>
    public void SendTestMessage()
    {
        mChatSystem.SendTextChat(testMessage, "");
    }
}
