/*
 * Holds the serializable settings tree for the AI backend client: launch environment and server
 * list, HTTP route paths, user, chat, voice, wake-word, behavior and observation options. Each
 * settings class has its own Clone. AIBackendConfigData.Clone is the entry point that yields a
 * detached copy: it first folds values from flat top-level JSON keys into their nested sections,
 * then chooses between Http and the object read from the "Auth" key, then clones each section,
 * putting a fresh default in place of any null one. The flat fields are read by Newtonsoft.Json
 * but suppressed on write through ShouldSerialize methods, so saving a loaded config writes only
 * the nested layout.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class AIBackendConfigData
{
    /// <summary>
    /// Section fields start non-null, so a JSON document that omits a section keeps the default; an
    /// explicit JSON null can still leave one null, which Clone handles with its ?. fallbacks.
    /// </summary>
    public AILaunchEnvironmentConfig LaunchEnvironment = new AILaunchEnvironmentConfig();
    public AIBackendHttpConfig Http = new AIBackendHttpConfig();
    public AIUserProfileConfig User = new AIUserProfileConfig();
    public AIRealtimeChatConfig RealtimeChat = new AIRealtimeChatConfig();

    [JsonProperty("RealtimeVoice")]
    public AIRealtimeVoiceConfig RealtimeVoice = new AIRealtimeVoiceConfig();

    public AILocalServiceConfig LocalService = new AILocalServiceConfig();

    /// <summary>
    /// Hidden in the Unity inspector only; it is still serialized and still deep-copied by Clone.
    /// </summary>
    [HideInInspector]
    public AIWakeWordConfig WakeWord = new AIWakeWordConfig();

    public AICompanionBehaviorConfig Behavior = new AICompanionBehaviorConfig();
    public AIGameObservationConfig Observation = new AIGameObservationConfig();

    /// <summary>
    /// Filled from the "Auth" JSON key and never written back; ResolveHttpConfigForClone may use it
    /// in place of Http.
    /// </summary>
    [HideInInspector]
    [JsonProperty("Auth")]
    public AIBackendHttpConfig LegacyAuth;

    [HideInInspector]
    [JsonProperty("UserId")]
    public string LegacyUserId;

    /// <summary>
    /// Nullable, so an absent key (no value) is told apart from an explicit false; the same holds
    /// for LegacyEnableGameDetect.
    /// </summary>
    [HideInInspector]
    [JsonProperty("EnableTextChat")]
    public bool? LegacyEnableTextChat;

    [HideInInspector]
    [JsonProperty("XingHeguWSUrl")]
    public string LegacyXingHeguWSUrl;

    [HideInInspector]
    [JsonProperty("EnableGameDetect")]
    public bool? LegacyEnableGameDetect;

    /// <summary>
    /// Not side-effect free: the flat-field step writes into this instance's User, RealtimeChat and
    /// Behavior before copying, so the source object changes too. When a flat value is set, the
    /// matching section must be non-null at that point.
    /// </summary>
    public AIBackendConfigData Clone()
    {
        // Must run before the sections are cloned, or the copies would miss the values folded in
        // from the flat keys.
        ApplyLegacyFlatFieldsIfNeeded();
        AIBackendHttpConfig resolvedHttp = ResolveHttpConfigForClone();
        return new AIBackendConfigData
        {
            LaunchEnvironment = LaunchEnvironment?.Clone() ?? new AILaunchEnvironmentConfig(),
            Http = resolvedHttp.Clone(),
            User = User?.Clone() ?? new AIUserProfileConfig(),
            RealtimeChat = RealtimeChat?.Clone() ?? new AIRealtimeChatConfig(),
            RealtimeVoice = RealtimeVoice?.Clone() ?? new AIRealtimeVoiceConfig(),
            LocalService = LocalService?.Clone() ?? new AILocalServiceConfig(),
            WakeWord = WakeWord?.Clone() ?? new AIWakeWordConfig(),
            Behavior = Behavior?.Clone() ?? new AICompanionBehaviorConfig(),
            Observation = Observation?.Clone() ?? new AIGameObservationConfig(),
        };
    }

    /// <summary>
    /// Decides which HTTP settings survive a clone. If Http is null, Auth is used, or a default
    /// instance when Auth is null as well. If Auth exists and Http still equals the defaults, Auth
    /// wins. Otherwise Http wins. Example: JSON with an "Auth" object and no "Http" key leaves Http
    /// at its initializer values, so Auth is returned; changing a single path in Http makes Auth be
    /// ignored.
    /// </summary>
    private AIBackendHttpConfig ResolveHttpConfigForClone()
    {
        if (Http == null)
        {
            return LegacyAuth?.Clone() ?? new AIBackendHttpConfig();
        }

        if (LegacyAuth != null && IsDefaultHttpConfig(Http))
        {
            return LegacyAuth.Clone();
        }

        return Http.Clone();
    }

    /// <summary>
    /// A null config counts as default, so ResolveHttpConfigForClone falls back to the Auth object.
    /// </summary>
    private static bool IsDefaultHttpConfig(AIBackendHttpConfig config)
    {
        if (config == null)
        {
            return true;
        }

        // Compares against a fresh instance, so the check tracks the field initializers. Only the
        // fields listed here and RequestTimeoutSeconds matter; BackendBaseUrl and
        // LegacyAuthBaseUrl do not. A path field added to AIBackendHttpConfig but not added here
        // will not make a config count as edited. The timeout uses Mathf.Approximately, so float
        // rounding of 15 still matches.
        AIBackendHttpConfig defaults = new AIBackendHttpConfig();
        return config.RegisterApiPath == defaults.RegisterApiPath
            && config.EmailCodeSendApiPath == defaults.EmailCodeSendApiPath
            && config.PhoneCodeSendApiPath == defaults.PhoneCodeSendApiPath
            && config.ResetPasswordByEmailApiPath == defaults.ResetPasswordByEmailApiPath
            && config.ResetPasswordByPhoneApiPath == defaults.ResetPasswordByPhoneApiPath
            && config.PhoneBindApiPath == defaults.PhoneBindApiPath
            && config.PhoneUnbindApiPath == defaults.PhoneUnbindApiPath
            && config.LogoutApiPath == defaults.LogoutApiPath
            && config.LoginPasswordApiPath == defaults.LoginPasswordApiPath
            && config.LoginPhoneCodeApiPath == defaults.LoginPhoneCodeApiPath
            && config.AutoLoginApiPath == defaults.AutoLoginApiPath
            && config.RefreshApiPath == defaults.RefreshApiPath
            && config.ClientBootstrapApiPath == defaults.ClientBootstrapApiPath
            && config.VoicePreferenceApiPath == defaults.VoicePreferenceApiPath
            && config.ProfileAffinityOverviewApiPath == defaults.ProfileAffinityOverviewApiPath
            && config.VoiceLanguageSwitchApiPath == defaults.VoiceLanguageSwitchApiPath
            && config.WeatherCurrentApiPath == defaults.WeatherCurrentApiPath
            && config.FeedbackSubmitApiPath == defaults.FeedbackSubmitApiPath
            && config.ShopCatalogApiPath == defaults.ShopCatalogApiPath
            && config.ShopPurchaseApiPath == defaults.ShopPurchaseApiPath
            && config.RechargeCatalogApiPath == defaults.RechargeCatalogApiPath
            && config.PaymentMethodsApiPath == defaults.PaymentMethodsApiPath
            && config.PaymentCreateApiPath == defaults.PaymentCreateApiPath
            && config.PaymentAuthorizeApiPath == defaults.PaymentAuthorizeApiPath
            && config.PaymentCancelApiPath == defaults.PaymentCancelApiPath
            && config.PaymentOrderApiPath == defaults.PaymentOrderApiPath
            && config.PaymentPendingApiPath == defaults.PaymentPendingApiPath
            && config.InventoryListApiPath == defaults.InventoryListApiPath
            && config.InventoryUseApiPath == defaults.InventoryUseApiPath
            && config.MemoListApiPath == defaults.MemoListApiPath
            && config.MemoGetApiPath == defaults.MemoGetApiPath
            && config.MemoCreateApiPath == defaults.MemoCreateApiPath
            && config.MemoUpdateApiPath == defaults.MemoUpdateApiPath
            && config.MemoDeleteApiPath == defaults.MemoDeleteApiPath
            && config.MemoConfirmationDecisionApiPath == defaults.MemoConfirmationDecisionApiPath
            && config.StaminaPaidSpendSwitchApiPath == defaults.StaminaPaidSpendSwitchApiPath
            && config.MonthlyCardClaimApiPath == defaults.MonthlyCardClaimApiPath
            && config.BatteryExchangeEnergyApiPath == defaults.BatteryExchangeEnergyApiPath
            && config.WallpaperOverviewApiPath == defaults.WallpaperOverviewApiPath
            && config.NotificationSummaryApiPath == defaults.NotificationSummaryApiPath
            && config.NotificationReadApiPath == defaults.NotificationReadApiPath
            && config.SkillListApiPath == defaults.SkillListApiPath
            && config.SkillSlotSetApiPath == defaults.SkillSlotSetApiPath
            && config.SkillActivateSessionApiPath == defaults.SkillActivateSessionApiPath
            && config.SkillCancelSessionApiPath == defaults.SkillCancelSessionApiPath
            && config.TravelMapOverviewApiPath == defaults.TravelMapOverviewApiPath
            && config.TravelTipsApiPath == defaults.TravelTipsApiPath
            && config.TravelTipsFavoriteApiPath == defaults.TravelTipsFavoriteApiPath
            && config.TravelRewardNoticePullApiPath == defaults.TravelRewardNoticePullApiPath
            && config.StaticImageResourcesApiPath == defaults.StaticImageResourcesApiPath
            && config.TravelHomeApiPath == defaults.TravelHomeApiPath
            && config.TravelDetailApiPath == defaults.TravelDetailApiPath
            && config.TravelLetterListApiPath == defaults.TravelLetterListApiPath
            && config.TravelLetterDetailApiPath == defaults.TravelLetterDetailApiPath
            && config.TravelFootprintOverviewApiPath == defaults.TravelFootprintOverviewApiPath
            && config.TravelFootprintCountryApiPath == defaults.TravelFootprintCountryApiPath
            && config.TravelFootprintRegionsApiPath == defaults.TravelFootprintRegionsApiPath
            && config.TravelFootprintRegionApiPath == defaults.TravelFootprintRegionApiPath
            && config.TravelArchiveApiPath == defaults.TravelArchiveApiPath
            && config.TravelArchiveFavoriteApiPath == defaults.TravelArchiveFavoriteApiPath
            && config.OfficialWebHotUpdateManifestUrlApiPath == defaults.OfficialWebHotUpdateManifestUrlApiPath
            && Mathf.Approximately(config.RequestTimeoutSeconds, defaults.RequestTimeoutSeconds);
    }

    /// <summary>
    /// Each flat value overrides only when present. A null or empty user ID is skipped, while the
    /// nullable bools apply even when false.
    /// </summary>
    private void ApplyLegacyFlatFieldsIfNeeded()
    {
        if (!string.IsNullOrEmpty(LegacyUserId))
        {
            User.UserId = LegacyUserId;
        }

        if (LegacyEnableTextChat.HasValue)
        {
            RealtimeChat.EnableTextChat = LegacyEnableTextChat.Value;
        }

        if (LegacyEnableGameDetect.HasValue)
        {
            Behavior.EnableGameDetect = LegacyEnableGameDetect.Value;
        }
    }

    /// <summary>
    /// Newtonsoft.Json calls ShouldSerialize&lt;Name&gt; before writing a member; returning false
    /// keeps these flat fields input-only.
    /// </summary>
    public bool ShouldSerializeLegacyAuth() { return false; }
    public bool ShouldSerializeLegacyUserId() { return false; }
    public bool ShouldSerializeLegacyEnableTextChat() { return false; }
    public bool ShouldSerializeLegacyXingHeguWSUrl() { return false; }
    public bool ShouldSerializeLegacyEnableGameDetect() { return false; }

    /// <summary>
    /// Drops both sources of the Auth override, so a later Clone resolves HTTP settings from Http
    /// alone.
    /// </summary>
    public void ClearLegacyHttpOverride()
    {
        LegacyAuth = null;
        if (Http != null)
        {
            Http.LegacyAuthBaseUrl = string.Empty;
        }
    }
}

[Serializable]
public class AILaunchEnvironmentConfig
{
    public bool IsTestVersion;

    /// <summary>
    /// Computed and excluded from JSON; it is true only when IsTestVersion and ShowServerSelection
    /// are both true.
    /// </summary>
    [JsonIgnore]
    public bool RequiresServerSelection => IsTestVersion && ShowServerSelection;
    public bool ShowServerSelection = true;
    /// <summary>
    /// Defaults to the ID that AIBackendServerResolver requires to be present in every valid server
    /// list.
    /// </summary>
    public string DefaultServerId = AIBackendServerResolver.ProductionServerId;
    public List<AIServerEndpointConfig> Servers = new List<AIServerEndpointConfig>();

    public AILaunchEnvironmentConfig Clone()
    {
        // MemberwiseClone copies the bools and the string but shares the Servers list reference,
        // so the list is rebuilt below.
        AILaunchEnvironmentConfig clone = (AILaunchEnvironmentConfig)MemberwiseClone();
        clone.Servers = new List<AIServerEndpointConfig>();
        if (Servers != null)
        {
            for (int i = 0; i < Servers.Count; i++)
            {
                // Null entries become blank endpoints, so the cloned list has no nulls, but those
                // blanks fail AIBackendServerResolver's URL checks.
                clone.Servers.Add(Servers[i]?.Clone() ?? new AIServerEndpointConfig());
            }
        }

        return clone;
    }
}

[Serializable]
public class AIServerEndpointConfig
{
    public string Id;
    public string DisplayName;
    public string BackendBaseUrl;
    public string RealtimeChatWsUrl;

    public AIServerEndpointConfig Clone()
    {
        // The four fields are strings, so a shallow copy is already independent of the source.
        return (AIServerEndpointConfig)MemberwiseClone();
    }
}

[Serializable]
public class AIBackendHttpConfig
{
    /// <summary>
    /// Read from the "AuthBaseUrl" JSON key, never written, and blanked by Clone and by
    /// ClearLegacyHttpOverride.
    /// </summary>
    [HideInInspector]
    [JsonProperty("AuthBaseUrl")]
    public string LegacyAuthBaseUrl;

    /// <summary>
    /// Not persisted; it is copied by Clone but plays no part in IsDefaultHttpConfig.
    /// </summary>
    [JsonIgnore]
    [HideInInspector]
    public string BackendBaseUrl = string.Empty;

    public string RegisterApiPath = "/auth/account/register";

    public string EmailCodeSendApiPath = "/auth/email/code/send";

    public string PhoneCodeSendApiPath = "/auth/phone/code/send";

    public string ResetPasswordByEmailApiPath = "/auth/password/reset/email";

    public string ResetPasswordByPhoneApiPath = "/auth/password/reset/phone";

    public string PhoneBindApiPath = "/auth/phone/bind";

    public string PhoneUnbindApiPath = "/auth/phone/unbind";

    public string LogoutApiPath = "/auth/logout";

    public string LoginPasswordApiPath = "/auth/login/password";

    public string LoginPhoneCodeApiPath = "/auth/login/phone-code";

    public string AutoLoginApiPath = "/auth/login/auto";

    public string RefreshApiPath = "/auth/refresh";

    public string ClientBootstrapApiPath = "/game/client/bootstrap";

    public string VoicePreferenceApiPath = "/auth/preferences/voice";

    public string ProfileAffinityOverviewApiPath = "/profile/affinity/overview";

    public string VoiceLanguageSwitchApiPath = "/tts/voice-config";

    public string WeatherCurrentApiPath = "/mcp/tools/weather/current";

    public string FeedbackSubmitApiPath = "/game/feedback/submit";

    public string ShopCatalogApiPath = "/game/shop/catalog";

    public string ShopPurchaseApiPath = "/game/shop/purchase";

    public string RechargeCatalogApiPath = "/game/recharge/catalog";

    public string PaymentMethodsApiPath = "/payment/methods";

    public string PaymentCreateApiPath = "/payment/create";

    public string PaymentAuthorizeApiPath = "/payment/authorize";

    public string PaymentCancelApiPath = "/payment/cancel";

    /// <summary>
    /// Contains a brace token, as do the travel footprint, tips and archive favorite paths, so
    /// these values are templates rather than literal paths.
    /// </summary>
    public string PaymentOrderApiPath = "/payment/order/{orderId}";

    public string PaymentPendingApiPath = "/payment/pending";

    public string InventoryListApiPath = "/asset/inventory/list";

    public string InventoryUseApiPath = "/asset/inventory/use";

    public string MemoListApiPath = "/memo/item/list";

    public string MemoGetApiPath = "/memo/item/get";

    public string MemoCreateApiPath = "/memo/item/create";

    public string MemoUpdateApiPath = "/memo/item/update";

    public string MemoDeleteApiPath = "/memo/item/delete";

    public string MemoConfirmationDecisionApiPath = "/memo/confirmation/confirm";

    public string StaminaPaidSpendSwitchApiPath = "/game/stamina/paid-spend-switch";

    public string MonthlyCardClaimApiPath = "/game/stamina/monthly/claim";

    public string BatteryExchangeEnergyApiPath = "/game/stamina/battery/exchange";

    public string WallpaperOverviewApiPath = "/game/wallpaper/overview";

    public string NotificationSummaryApiPath = "/notifications/summary";

    public string NotificationReadApiPath = "/notifications/read";

    public string SkillListApiPath = "/game/skills";

    public string SkillSlotSetApiPath = "/game/skill/slot/set";

    public string SkillActivateSessionApiPath = "/game/skill/activate-session";

    public string SkillCancelSessionApiPath = "/game/skill/cancel-session";

    public string TravelHomeApiPath = "/game/travel/home";

    public string TravelDetailApiPath = "/game/travel/detail";

    public string TravelLetterListApiPath = "/game/travel/letter/list";

    public string TravelLetterDetailApiPath = "/game/travel/letter/detail";

    public string TravelMapOverviewApiPath = "/game/travel/map/overview";

    public string TravelFootprintOverviewApiPath = "/game/travel/footprints/overview";

    public string TravelFootprintCountryApiPath = "/game/travel/footprints/countries/{countryId}";

    public string TravelFootprintRegionsApiPath = "/game/travel/footprints/regions";

    public string TravelFootprintRegionApiPath = "/game/travel/footprints/regions/{regionId}";

    public string TravelTipsApiPath = "/game/travel/tips";

    public string TravelTipsFavoriteApiPath = "/game/travel/tips/cities/{cityId}/favorite";

    public string TravelArchiveApiPath = "/game/travel/archive";

    public string TravelArchiveFavoriteApiPath = "/game/travel/archive/spots/{spotId}/favorite";

    public string TravelRewardNoticePullApiPath = "/game/travel/reward/content";

    public string StaticImageResourcesApiPath = "/game/static/image-resources";

    /// <summary>
    /// Empty by default; IsDefaultHttpConfig treats only the empty value as default.
    /// </summary>
    public string OfficialWebHotUpdateManifestUrlApiPath = string.Empty;

    /// <summary>
    /// Range limits only the inspector slider; a value loaded from JSON outside 1–60 is kept as is.
    /// </summary>
    [Range(1f, 60f)]
    public float RequestTimeoutSeconds = 15f;

    public AIBackendHttpConfig Clone()
    {
        AIBackendHttpConfig clone = (AIBackendHttpConfig)MemberwiseClone();
        // Copies never carry the "AuthBaseUrl" value, even if the source has one.
        clone.LegacyAuthBaseUrl = string.Empty;
        return clone;
    }

    public bool ShouldSerializeLegacyAuthBaseUrl()
    {
        return false;
    }
}

[Serializable]
public class AIUserProfileConfig
{
    public string UserId = "debug_user_001";

    public AIUserProfileConfig Clone()
    {
        return (AIUserProfileConfig)MemberwiseClone();
    }
}

[Serializable]
public class AIRealtimeChatConfig
{
    /// <summary>
    /// Clone may overwrite this from the flat "EnableTextChat" key before copying.
    /// </summary>
    public bool EnableTextChat;

    /// <summary>
    /// Excluded from JSON and hidden, so it only ever holds a value set at runtime.
    /// </summary>
    [JsonIgnore]
    [HideInInspector]
    public string XingHeguWSUrl = string.Empty;

    public AIRealtimeChatConfig Clone()
    {
        return (AIRealtimeChatConfig)MemberwiseClone();
    }
}

[Serializable]
public class AIRealtimeVoiceConfig
{
    /// <summary>
    /// Both paths begin with "/", so combining them with the base URI replaces its root path rather
    /// than appending to it.
    /// </summary>
    public const string SessionsPath = "/api/realtime/v1/sessions";
    public const string WebSocketPath = "/api/realtime/v1/ws";

    [JsonProperty("Enabled")]
    public bool Enabled;

    [JsonProperty("ProactiveEnabledByDefault")]
    public bool ProactiveEnabledByDefault = true;

    [JsonProperty("DurationProtocolEnabled")]
    public bool DurationProtocolEnabled;

    public AIRealtimeVoiceConfig Clone()
    {
        return (AIRealtimeVoiceConfig)MemberwiseClone();
    }

    /// <summary>
    /// Derives both voice endpoints from one public base URL and returns false with empty outputs
    /// when the base is unusable. The base must be an absolute http or https URI with no user info,
    /// query or fragment, and with a root path only, so a base carrying a path segment such as /v1
    /// is rejected. For an https base on port 8443, the result is an https sessions URL and a wss
    /// URL on port 8443 with path /api/realtime/v1/ws.
    /// </summary>
    public static bool TryResolveEndpoints(string publicBaseUrl, out string sessionsUrl, out string webSocketUrl)
    {
        // Outputs are set first, so every false return leaves them empty rather than unassigned.
        sessionsUrl = string.Empty;
        webSocketUrl = string.Empty;
        if (!Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out Uri baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(baseUri.UserInfo)
            || !string.IsNullOrEmpty(baseUri.Query)
            || !string.IsNullOrEmpty(baseUri.Fragment)
            || baseUri.AbsolutePath != "/")
        {
            return false;
        }

        sessionsUrl = new Uri(baseUri, SessionsPath).AbsoluteUri;
        // The ws scheme follows the base: https maps to wss and http maps to ws. A default port
        // becomes -1 so the builder leaves the port out and the new scheme's default applies; a
        // non-default port is carried over.
        var wsBuilder = new UriBuilder(baseUri)
        {
            Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Port = baseUri.IsDefaultPort ? -1 : baseUri.Port,
            Path = WebSocketPath,
        };
        webSocketUrl = wsBuilder.Uri.AbsoluteUri;
        return true;
    }
}

[Serializable]
public class AIWakeWordConfig
{
    public AIWakeWordProvider Provider;

    public string Keyword = "小U小U";
    /// <summary>
    /// Clone copies this list, so edits to a clone's aliases do not reach the source.
    /// </summary>
    public List<string> KeywordAliases = new List<string>();

    [HideInInspector]
    public string ModelDirectory = "SherpaOnnx/Kws";
    public bool UseProtectedKeywordsFile;
    [HideInInspector]
    public string KeywordsFileName = "keywords.txt";
    [HideInInspector]
    public string ProtectedKeywordsFileName = "keywords.dat";
    [HideInInspector]
    public string ProtectedKeywordsSignatureFileName = "keywords.dat.sig";
    [HideInInspector]
    public string TokensFileName = "tokens.txt";
    [HideInInspector]
    public string EncoderFileName = "encoder-epoch-13-avg-2-chunk-16-left-64.onnx";
    [HideInInspector]
    public string DecoderFileName = "decoder-epoch-13-avg-2-chunk-16-left-64.onnx";
    [HideInInspector]
    public string JoinerFileName = "joiner-epoch-13-avg-2-chunk-16-left-64.onnx";

    [HideInInspector]
    public int SampleRate = 16000;
    [HideInInspector]
    public int AudioFrameMilliseconds = 100;
    [HideInInspector]
    public float AudioPollIntervalSeconds = 0.05f;
    /// <summary>
    /// Range limits only the inspector; values loaded from JSON are not clamped, which applies to
    /// every Range field in this class.
    /// </summary>
    [Range(0.5f, 5f)]
    public float SharedAudioBufferSeconds = 2f;

    [Range(0f, 2f)]
    public float WakeCommandPreRollSeconds = 0.8f;
    [Range(0f, 2f)]
    public float WakeCommandPreRollTrimSeconds = 0.8f;

    public bool EnableSilenceAutoSend = true;
    [Range(0.2f, 5f)]
    public float SilenceAutoSendSeconds = 1f;
    [HideInInspector]
    public float MinCommandRecordSeconds = 0.6f;
    [HideInInspector]
    public float NoVoiceFallbackSendSeconds = 2.5f;
    [HideInInspector]
    public float VoiceRmsThreshold = 0.006f;
    [HideInInspector]
    public float VoicePeakThreshold = 0.03f;
    [HideInInspector]
    public float VadWindowSeconds = 0.2f;
    [HideInInspector]
    public float VadPollIntervalSeconds = 0.1f;

    [Range(0f, 10f)]
    public float TextChatConnectWaitSeconds = 2f;

    [Range(0f, 5f)]
    public float CooldownSeconds = 0.8f;
    public bool InterruptTtsOnWake = true;

    public bool OpenChatPanelOnWake = true;
    public bool PlayGreetingBeforeRecording = true;
    public string GreetingAudioName = "WakeGreeting";
    [Range(0f, 1f)]
    public float GreetingVolume = 1f;
    [Range(0.1f, 5f)]
    public float GreetingMaxWaitSeconds = 2f;

    public bool EnableSherpaDebugLog = false;
    public bool CaptureCommandDuringGreeting = false;

    [HideInInspector]
    public int FeatureDim = 80;
    [HideInInspector]
    public int NumThreads = 1;
    [HideInInspector]
    public int MaxActivePaths = 4;
    [Range(0.1f, 5f)]
    public float KeywordsScore = 2f;
    [Range(0.05f, 1f)]
    public float KeywordsThreshold = 0.25f;
    [HideInInspector]
    public int NumTrailingBlanks = 1;
    [HideInInspector]
    public string ProviderName = "cpu";

    public AIWakeWordConfig Clone()
    {
        // MemberwiseClone shares the alias list; it is replaced with a copy, and a null list
        // becomes an empty one.
        AIWakeWordConfig clone = (AIWakeWordConfig)MemberwiseClone();
        clone.KeywordAliases = KeywordAliases != null
            ? new List<string>(KeywordAliases)
            : new List<string>();
        return clone;
    }
}

[Serializable]
public class AICompanionBehaviorConfig
{
    public bool EnableGameDetect = true;

    public AICompanionBehaviorConfig Clone()
    {
        return (AICompanionBehaviorConfig)MemberwiseClone();
    }
}

[Serializable]
public class AIGameObservationConfig
{
    /// <summary>
    /// These Range limits apply in the inspector only; JSON values outside them pass through
    /// unchanged.
    /// </summary>
    [Range(1f, 60f)]
    public float AnalyzeTimeoutSeconds = 15f;
    [Range(320, 3840)]
    public int CaptureMaxSize = 1280;
    [Range(20, 100)]
    public int CaptureJpegQuality = 75;

    public bool EnableObservationDebugLog = true;

    public AIGameObservationConfig Clone()
    {
        return (AIGameObservationConfig)MemberwiseClone();
    }
}
