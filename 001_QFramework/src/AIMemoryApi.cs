/*
 * Wraps the memory endpoints under /mcp/memory as requests on an injected channel, and every
 * request goes through the runner given at construction. Each method only builds the path, verb
 * and JSON body. The caller's callbacks receive the raw ChannelResponse unchanged, with no parsing
 * here.
 */
using System;
using Newtonsoft.Json;

public class AIMemoryApi
{
    private const string PathSave = "/mcp/memory/save";
    private const string PathQuery = "/mcp/memory/query";
    private const string PathAll = "/mcp/memory/all";
    /// <summary>
    /// Format template; the memory id is substituted as-is, so Delete("42") targets
    /// "/mcp/memory/42".
    /// </summary>
    private const string PathDelete = "/mcp/memory/{0}";
    private const string PathStatus = "/mcp/memory/status";

    private readonly IRequestChannel mChannel;
    /// <summary>
    /// Fixed at construction and reused for every request, so no method takes a runner argument.
    /// </summary>
    private readonly AIRuntimeDriver mRunner;

    public AIMemoryApi(IRequestChannel channel, AIRuntimeDriver runner)
    {
        mChannel = channel;
        mRunner = runner;
    }

    /// <summary>
    /// 批量保存消息到记忆系统
    /// </summary>
    public void Save(MemoryMessage[] messages, Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        // Wrapped in an anonymous object so the body is {"messages":[{"role":...,"content":...}]};
        // a null array serializes as "messages":null.
        var body = JsonConvert.SerializeObject(new { messages = messages });
        mChannel.Send(mRunner, new ChannelRequest
        {
            Path = PathSave,
            Method = AIHttpMethod.Post,
            Body = body
        }, onSuccess, onError);
    }

    /// <summary>
    /// 搜索记忆（自然语言查询）
    /// </summary>
    public void Query(string query, Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        // The body is {"query":"..."}, carrying the natural-language text unchanged.
        var body = JsonConvert.SerializeObject(new { query = query });
        mChannel.Send(mRunner, new ChannelRequest
        {
            Path = PathQuery,
            Method = AIHttpMethod.Post,
            Body = body
        }, onSuccess, onError);
    }

    /// <summary>
    /// 获取所有记忆
    /// </summary>
    public void GetAll(Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        // GET requests carry no body, though the request still has ChannelRequest's default
        // ContentType.
        mChannel.Send(mRunner, new ChannelRequest
        {
            Path = PathAll,
            Method = AIHttpMethod.Get
        }, onSuccess, onError);
    }

    /// <summary>
    /// 删除指定记忆
    /// </summary>
    public void Delete(string memoryId, Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        var path = string.Format(PathDelete, memoryId);
        mChannel.Send(mRunner, new ChannelRequest
        {
            Path = path,
            Method = AIHttpMethod.Delete
        }, onSuccess, onError);
    }

    /// <summary>
    /// 获取记忆系统状态
    /// </summary>
    public void GetStatus(Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        mChannel.Send(mRunner, new ChannelRequest
        {
            Path = PathStatus,
            Method = AIHttpMethod.Get
        }, onSuccess, onError);
    }
}

[Serializable]
public class MemoryMessage
{
    /// <summary>
    /// The lowercase names are used directly by Newtonsoft as the JSON keys role and content.
    /// </summary>
    public string role;
    public string content;
}
