/*
 * Bindable state for the Steam runtime status and the local player, written by SteamFacadeSystem.
 * ResetRuntime and ClearPlayerInfo return the fields to their defaults.
 */
using QFramework;

/// <summary>
/// Steam Model：保存本地 Steam 运行态与本地用户信息缓存。
/// </summary>
public class SteamModel : AbstractModel
{
    public readonly BindableProperty<bool> IsPlatformSupported = new(false);

    public readonly BindableProperty<bool> IsInitialized = new(false);

    public readonly BindableProperty<bool> IsSteamRunning = new(false);

    public readonly BindableProperty<string> LastError = new(string.Empty);

    public readonly BindableProperty<bool> IsPlayerInfoReady = new(false);

    public readonly BindableProperty<string> PersonaName = new(string.Empty);

    public readonly BindableProperty<string> SteamId = new(string.Empty);

    public readonly BindableProperty<string> AccountId = new(string.Empty);

    public readonly BindableProperty<int> PlayerLevel = new(0);

    public readonly BindableProperty<bool> IsLoggedOn = new(false);

    /// <summary>
    /// This is never null: clearing swaps in a fresh invalid instance rather than null.
    /// </summary>
    public SteamPlayerInfo CachedPlayerInfo { get; private set; } = new SteamPlayerInfo();

    protected override void OnInit()
    {
        ResetRuntime();
    }

    public void ResetRuntime()
    {
        IsPlatformSupported.Value = false;
        IsInitialized.Value = false;
        IsSteamRunning.Value = false;
        LastError.Value = string.Empty;
        ClearPlayerInfo();
    }

    public void ClearPlayerInfo()
    {
        IsPlayerInfoReady.Value = false;
        PersonaName.Value = string.Empty;
        SteamId.Value = string.Empty;
        AccountId.Value = string.Empty;
        PlayerLevel.Value = 0;
        IsLoggedOn.Value = false;
        // A new object is assigned instead of changing the old one, because ApplyPlayerInfo stores
        // the caller's instance by reference.
        CachedPlayerInfo = new SteamPlayerInfo
        {
            IsValid = false,
            PersonaName = string.Empty
        };
    }

    /// <summary>
    /// Null or invalid info is treated as a clear. Numeric ids are stored as decimal strings; for
    /// example, AccountId 42 becomes "42".
    /// </summary>
    public void ApplyPlayerInfo(SteamPlayerInfo info)
    {
        if (info == null || !info.IsValid)
        {
            ClearPlayerInfo();
            return;
        }

        // The caller's object is kept as is, so later changes to it show up in CachedPlayerInfo
        // but not in the bindable copies.
        CachedPlayerInfo = info;
        IsPlayerInfoReady.Value = true;
        PersonaName.Value = info.PersonaName ?? string.Empty;
        SteamId.Value = info.SteamId.ToString();
        AccountId.Value = info.AccountId.ToString();
        PlayerLevel.Value = info.Level;
        IsLoggedOn.Value = info.IsLoggedOn;
    }
}

/// <summary>
/// Steam 本地玩家摘要。
/// </summary>
public class SteamPlayerInfo
{
    /// <summary>
    /// Plain data carrier; ApplyPlayerInfo checks IsValid before using the other fields.
    /// </summary>
    public bool IsValid;
    public ulong SteamId;
    public uint AccountId;
    public string PersonaName;
    public int Level;
    public bool IsLoggedOn;
}
