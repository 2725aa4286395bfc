/*
 * Holds the Steam release channel and the app id for each channel in an asset that Load reads from
 * Resources under ResourceName. AppIdValue resolves the id for the active channel.
 */
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Steam 资产：构建专用配置，在运行时读取。
/// 路径约定为 Resources/SteamBuildConfig。
/// </summary>
[CreateAssetMenu(fileName = ResourceName, menuName = "ObviTro/Steam Build Config")]
public class SteamBuildConfig : ScriptableObject
{
    public const string ResourceName = "SteamBuildConfig";

    [Header("Steam Release")]
    [Tooltip("当前 Steam 构建渠道。None 表示非 Steam 或本地普通开发包；Main 表示 Steam 主游戏包；Playtest 表示 Steam Playtest 测试包。")]
    public SteamReleaseChannel Channel = SteamReleaseChannel.Main;

    /// <summary>
    /// FormerlySerializedAs lets this field pick up data serialized under the name AppId.
    /// </summary>
    [FormerlySerializedAs("AppId")]
    [Tooltip("Steam 主游戏 AppID。Channel 为 Main 时使用。")]
    public int MainAppId;

    [Tooltip("Steam Playtest 独立 AppID。Channel 为 Playtest 时使用。")]
    public int PlaytestAppId;

    /// <summary>
    /// Hidden from the inspector; SteamPlatformService reads this flag.
    /// </summary>
    [HideInInspector]
    public bool RequireSteam = true;

    [HideInInspector]
    public bool CheckSubscription = true;

    [HideInInspector]
    public bool RestartThroughSteam = true;

    public static SteamBuildConfig Load()
    {
        return Resources.Load<SteamBuildConfig>(ResourceName);
    }

    /// <summary>
    /// 获取当前渠道对应的有效 AppID。
    /// </summary>
    public uint AppIdValue
    {
        get
        {
            // None, or any other channel, yields 0. A non-positive id is also reported as 0; for
            // example, Playtest with PlaytestAppId set to -5 returns 0.
            var appId = Channel switch
            {
                SteamReleaseChannel.Main => MainAppId,
                SteamReleaseChannel.Playtest => PlaytestAppId,
                _ => 0
            };

            return appId > 0 ? (uint)appId : 0;
        }
    }
}
