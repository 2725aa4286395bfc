/*
 * Serializable settings for the local memory service: whether it runs and auto-starts, the host
 * and port choice, where its executable is looked up in editor and player builds, and the startup,
 * polling and HTTP timeouts.
 */
using System;
using UnityEngine;

[Serializable]
public class AILocalServiceConfig
{
    [Tooltip("关闭后不会启动 local-memory-service。")]
    public bool Enable = true;
    [Tooltip("开启后 Unity 会在运行时自动拉起 local-memory-service；关闭后需要手动或由外部启动器启动。")]
    public bool AutoStart = true;
    [Tooltip("Unity 访问本地服务 HTTP 接口时使用的地址。建议固定为 127.0.0.1。")]
    public string Host = "127.0.0.1";
    [Tooltip("关闭端口范围时，Unity 会使用这个固定端口启动并访问本地服务。")]
    public int Port = 8765;
    [Tooltip("开启后会在端口范围内自动选择未被占用的端口，避免固定端口冲突。")]
    public bool EnablePortRange = true;
    [Tooltip("启用端口范围时，从这个端口开始尝试启动本地服务。")]
    public int PortRangeStart = 8765;
    [Tooltip("启用端口范围时，最多尝试到这个端口。")]
    public int PortRangeEnd = 8769;
    [Tooltip("Unity 编辑器运行时优先从这个目录查找本地服务。该路径相对项目根目录。")]
    public string EditorServiceDirectory = "LocalService";
    [Tooltip("游戏打包后，Unity 会从游戏 exe 同级的这个目录查找本地服务。")]
    public string PlayerServiceDirectory = "ObviTroServices/local-memory-service";
    [Tooltip("local-memory-service 的 exe 文件名，需要和本地部署包中的实际文件名一致。")]
    public string ExecutableName = "local-memory-service.exe";
    [Tooltip("Unity 启动本地服务后，等待 /health 返回成功的最长时间。超时后会认为服务初始化失败。")]
    public float StartupTimeoutSeconds = 30f;
    [Tooltip("等待本地服务就绪期间，Unity 轮询 /health 接口的间隔。")]
    public float HealthPollIntervalSeconds = 0.5f;
    [Tooltip("Unity 调用本地服务 /health、/memory/token 等 HTTP 接口时的单次请求超时时间。")]
    public int HttpTimeoutSeconds = 20;

    /// <summary>
    /// Shallow copy; every field is a value type or a string.
    /// </summary>
    public AILocalServiceConfig Clone()
    {
        return (AILocalServiceConfig)MemberwiseClone();
    }
}
