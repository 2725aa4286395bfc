/*
 * Manages the game's language choice. LanguageSystem switches the UI language under a
 * request-version counter: it prepares fonts, shows the new language while keeping a pending
 * rollback, saves the choice, and then refreshes remote business text packs through a service
 * whose cache directory is keyed by a hash of the backend URL. After each await the code checks
 * mDisposed and the captured version, so a newer selection, a session change or deinit quietly
 * drops older work. LanKit offers static lookups into the system. LocalizationDiskCache stores
 * validated packs and the manifest by replacing them from temp files. LocalizationRequestChannel
 * rewrites supported API responses, and LocalizedTextView applies a resolved text and font to TMP
 * or legacy Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QFramework;
using UnityEngine;

public class LanguageSystem : AbstractSystem
{
    private SettingModel mSettings;
    private LanguageRuntimeModel mState;
    private ConfigSystem mConfig;
    private RemoteLocalizationService mRemote;
    private string mRemoteBaseUrl;
    /// <summary>
    /// Last ready remote preparation. It is passed back into PrepareAsync as the prior state and
    /// supplies the manifest for TryGetContentLocale. It is replaced only when a newer preparation
    /// reports Ready.
    /// </summary>
    private LocalizationPreparation mActive;
    /// <summary>
    /// Resolver for business text. It is swapped as a whole when a preparation becomes ready and
    /// reset to an empty resolver when the backend changes.
    /// </summary>
    private BusinessLocalization mTexts = new BusinessLocalization();
    /// <summary>
    /// Generation counter. Each async path captures it and treats any later mismatch as
    /// "superseded". It is raised by AdvanceRequest and by OnDeinit.
    /// </summary>
    private int mRequestVersion;
    private bool mDisposed;
    /// <summary>
    /// mRecovering lets only one RecoverMissing run at a time. mNextRecovery is the
    /// realtimeSinceStartup before which new recoveries are ignored.
    /// </summary>
    private bool mRecovering;
    private double mNextRecovery;
    /// <summary>
    /// Restores the previous language while ChangeLanguage waits on display observers.
    /// AdvanceRequest consumes it, so a newer request undoes a half-applied display change.
    /// </summary>
    private Action mRollbackDisplay;

    public bool IsUserSwitching { get; private set; }
    public int SelectionVersion { get; private set; }

    /// <summary>
    /// Starts a new generation and runs any pending rollback once. The field is cleared before the
    /// call, so a rollback that fires events which re-enter here cannot run twice. Example: the
    /// version goes from 4 to 5 and 5 is returned.
    /// </summary>
    private int AdvanceRequest()
    {
        mRequestVersion++;
        Action rollback = mRollbackDisplay;
        mRollbackDisplay = null;
        if (rollback != null) rollback();
        return mRequestVersion;
    }

    /// <summary>
    /// Counts explicit user selections separately from internal requests, and also cancels whatever
    /// language request is in flight.
    /// </summary>
    public void BeginUserSelection()
    {
        SelectionVersion++;
        AdvanceRequest();
    }

    /// <summary>账号会话变化时使语言请求和远端副作用失效，避免旧用户继续写回配置。</summary>
    public void InvalidateSession(bool reloadBusinessResources = false)
    {
        // Bumping the version makes pending font, display and remote continuations give up,
        // including account sync callbacks that would otherwise log for the old session.
        AdvanceRequest();
        mState.IsPreparing = false;
        mState.PendingLanguage = null;
        // Restarts the remote refresh under the new version for the current language without
        // account sync. The task is not awaited; its own catch records failures.
        if (reloadBusinessResources)
            RefreshRemoteResourcesAsync(mSettings.CurrentLanguage.Value, mRequestVersion, false);
    }

    /// <summary>保存用户的完整语言选择；字体准备完成后才进行覆盖写入。</summary>
    public async void SwitchUserLanguage(LanguageType language, Action<bool, string> completed)
    {
        // Only one user switch runs at a time. A second call is rejected at once with a localized
        // message.
        if (IsUserSwitching)
        {
            completed?.Invoke(false, LanKit.GetLan("settings.switchingLanguage", "正在切换语言，请稍候。"));
            return;
        }
        IsUserSwitching = true;
        bool saved = false;
        string error = null;
        int ownedRequest = -1;
        try
        {
            // ChangeLanguage runs AdvanceRequest before its first await, so mRequestVersion read
            // right after the call is the request it owns. If local config is not ready, it
            // completes synchronously with false and the captured version is the one from
            // BeginUserSelection.
            BeginUserSelection();
            var result = new TaskCompletionSource<(bool ok, string error)>();
            ChangeLanguage(language, (ok, message) => result.TrySetResult((ok, message)), persist: true, syncAccount: true);
            ownedRequest = mRequestVersion;
            // The 60-second timeout does not stop ChangeLanguage. The catch below invalidates it
            // if it still owns the current version.
            var completedTask = await Task.WhenAny(result.Task, Task.Delay(60000));
            if (completedTask != result.Task)
                throw new TimeoutException(LanKit.GetLan("locale.switchTimeout", "语言切换超时，已保留原设置。"));
            (saved, error) = await result.Task;
            // ChangeLanguage reports (false, null) when superseded, so the caller still gets an
            // explanation.
            if (!saved && string.IsNullOrEmpty(error))
                error = LanKit.GetLan("locale.switchCancelled", "语言切换已取消，请检查当前设置。");
            // The save succeeded, but a newer request or deinit happened while awaiting. saved
            // stays true and a warning message goes with it.
            if (saved && (mDisposed || ownedRequest != mRequestVersion))
                error = LanKit.GetLan("locale.switchSessionChanged", "语言切换期间会话或选择已变化，请检查当前设置。");
        }
        catch (Exception exception)
        {
            // Invalidates only when no newer request exists; otherwise this would cancel someone
            // else's switch.
            if (!mDisposed && ownedRequest == mRequestVersion) InvalidateSession();
            error = exception.Message;
        }
        finally
        {
            IsUserSwitching = false;
        }
        // Invoked after IsUserSwitching is reset, so the callback may start another switch.
        completed?.Invoke(saved, error);
    }

    /// <summary>用本地 UI 语言恢复登录字体；请求已被取消时返回 false，不清除迟到状态。</summary>
    public async Task<bool> RestoreLocalFonts()
    {
        try
        {
            var fonts = this.GetSystem<LanguageFontSystem>();
            var preparedFonts = await fonts.PrepareUI(mSettings.CurrentLanguage.Value);
            if (mDisposed)
            {
                preparedFonts.Dispose();
                return false;
            }
            fonts.CommitUI(preparedFonts);
            return true;
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogError("[FontResources] Local preparation failed: " + exception.Message);
            return false;
        }
    }

    /// <summary>临时预览本地语言和字体，不保存用户设置，也不读取或切换远端业务语言。</summary>
    public async void PreviewLocalLanguage(LanguageType language, Action<bool, string> completed)
    {
        // Cancels any in-flight ChangeLanguage, which runs its display rollback, before the
        // preview captures its own version.
        BeginUserSelection();
        int request = mRequestVersion;
        if (!mState.LocalReady)
        {
            completed?.Invoke(false, LanKit.GetLan("locale.localNotReady", "本地语言配置尚未就绪。"));
            return;
        }

        FontLease prepared = null;
        try
        {
            prepared = await this.GetSystem<LanguageFontSystem>().PrepareUI(language);
            if (mDisposed || request != mRequestVersion)
            {
                // Superseded previews report failure with a null message, the same convention
                // ChangeLanguage uses.
                completed?.Invoke(false, null);
                return;
            }
            // Only the in-memory setting changes. Nothing is saved through ISettingStorage and no
            // remote refresh starts.
            mSettings.CurrentLanguage.Value = language;
            this.SendEvent<LanguageDisplayChangedEvent>();
            this.GetSystem<LanguageFontSystem>().CommitUI(prepared);
            // Cleared after commit, so the finally below disposes the lease only when it was never
            // handed to the font system.
            prepared = null;
            UnityEngine.Debug.Log("[LanguageTest] Local preview=" + language +
                "; saved/account settings unchanged.");
            Finish(request, true, null, completed);
        }
        catch (Exception exception)
        {
            Finish(request, false, exception.Message, completed);
        }
        finally
        {
            prepared?.Dispose();
        }
    }

    protected override void OnInit()
    {
        mSettings = this.GetModel<SettingModel>();
        mState = this.GetModel<LanguageRuntimeModel>();
        mConfig = this.GetSystem<ConfigSystem>();
    }

    /// <summary>
    /// Raising the version makes every pending continuation fail its version check. The rollback is
    /// dropped, not run, because the system is shutting down.
    /// </summary>
    protected override void OnDeinit()
    {
        mDisposed = true;
        mRequestVersion++;
        mRollbackDisplay = null;
    }

    /// <summary>登录冻结配置加载完成后，在远端语言包下载前提供基础界面文本。</summary>
    public void NotifyLocalReady(bool ready)
    {
        // Gates ChangeLanguage, PreviewLocalLanguage and every local text lookup. Before it is
        // true, lookups return null or "#id" markers.
        mState.LocalReady = ready;
        this.SendEvent<LanguageDisplayChangedEvent>();
    }

    /// <summary>按当前游戏后端仓库隔离磁盘缓存，并先读取磁盘快照再发起后台版本检查。</summary>
    public void InitializeRemote()
    {
        AIBackendConfigModel backend = this.GetModel<AIBackendConfigModel>();
        // Without an active server, nothing remote is created and mRemote stays as it was.
        if (mDisposed || !backend.HasActiveServer) return;
        string baseUrl = backend.Http.BackendBaseUrl.Trim().TrimEnd('/');
        // 外网/局域网或服务器切换会让旧 URL 派生的网络语境全部过期。
        if (mRemote != null && mRemoteBaseUrl == baseUrl) return;
        // Invalidates refreshes and recoveries still bound to the previous service before it is
        // replaced.
        AdvanceRequest();
        mRemoteBaseUrl = baseUrl;
        string cacheKey = BuildCacheKey(baseUrl);
        mRemote = new RemoteLocalizationService(
            AIChannelFactory.CreateBackendHttpChannel(),
            AIRuntimeDriver.Instance,
            Path.Combine(Application.persistentDataPath, "Localization", cacheKey));
        // Drops all remote state from the old backend, including the recovery lock and cooldown,
        // because they were tied to the replaced service.
        mActive = null;
        mTexts = new BusinessLocalization();
        mState.RemoteReady = false;
        mState.LatestCheckSucceeded = false;
        mRecovering = false;
        mNextRecovery = 0d;
        // Reapplies the current language without saving it, which ends in a remote refresh through
        // the new service. This happens only if local config is ready.
        ChangeLanguage(mSettings.CurrentLanguage.Value, persist: false);
        this.SendEvent<LanguageDisplayChangedEvent>();
    }

    internal static string BuildCacheKey(string baseUrl)
    {
        // SHA-256 of the UTF-8 URL, written as hex with the dashes removed and lowercased: always
        // 64 characters [0-9a-f]. This keeps each backend's cache folder separate and its name
        // free of URL characters.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(baseUrl))).
                Replace("-", string.Empty).ToLowerInvariant();
    }

    /// <summary>字体已冻结且 UI 已切换后保存设置，再后台准备内容语言；失败时保持现有内容图层可用。</summary>
    public async void ChangeLanguage(
        LanguageType language, Action<bool, string> completed = null,
        bool persist = true, bool syncAccount = false)
    {
        // Returns before AdvanceRequest, so an unready call neither cancels nor rolls back a
        // running request.
        if (!mState.LocalReady)
        {
            completed?.Invoke(false, LanKit.GetLan("locale.localNotReady", "本地语言配置尚未就绪。"));
            return;
        }

        int request = AdvanceRequest();
        mState.IsPreparing = true;
        mState.PendingLanguage = language;
        mState.LastError = null;
        // Observers see IsPreparing and PendingLanguage before any await, so they can show
        // progress at once.
        this.SendEvent<LanguageResourcesStateChangedEvent>();

        FontLease preparedFonts;
        try { preparedFonts = await this.GetSystem<LanguageFontSystem>().PrepareUI(language); }
        catch (Exception exception)
        { Finish(request, false, LanKit.GetLan("locale.fontPreparationFailed", "字体准备失败：") + exception.Message, completed); return; }
        // A newer request arrived during font preparation. The lease is released and the display
        // was never touched.
        if (mDisposed || request != mRequestVersion)
        { preparedFonts.Dispose(); completed?.Invoke(false, null); return; }

        LanguageType previousLanguage = mSettings.CurrentLanguage.Value;
        // Installed before the setting changes. If a newer request calls AdvanceRequest during
        // WaitAsync, the previous language is restored.
        mRollbackDisplay = () =>
        {
            mSettings.CurrentLanguage.Value = previousLanguage;
            this.SendEvent<LanguageDisplayChangedEvent>();
        };
        try
        {
            mSettings.CurrentLanguage.Value = language;
            var preparation = new LanguageDisplayPreparation();
            // Observers attach their work to the preparation object. WaitAsync finishes once they
            // are done, and a failure from it leads to the rollback in the catch.
            this.SendEvent(new LanguageDisplayChangedEvent { Preparation = preparation });
            await preparation.WaitAsync();
            // When superseded here, the rollback has already run through AdvanceRequest, or was
            // dropped by OnDeinit, so only the lease and callback remain.
            if (mDisposed || request != mRequestVersion)
            {
                preparedFonts.Dispose(); completed?.Invoke(false, null); return;
            }
            if (persist)
                this.GetUtility<ISettingStorage>().Save("Setting_CurrentLanguage", language);
            // Clearing the rollback makes the change permanent, so later AdvanceRequest calls no
            // longer undo it.
            mRollbackDisplay = null;
        }
        catch (Exception exception)
        {
            // Persistence and component observers complete as one UI transaction.
            if (!mDisposed && request == mRequestVersion)
            {
                // Cleared before restoring so a re-entrant AdvanceRequest cannot apply the same
                // rollback a second time.
                mRollbackDisplay = null;
                mSettings.CurrentLanguage.Value = previousLanguage;
                var rollbackPreparation = new LanguageDisplayPreparation();
                this.SendEvent(new LanguageDisplayChangedEvent { Preparation = rollbackPreparation });
                try { await rollbackPreparation.WaitAsync(); }
                catch (Exception rollbackException)
                { Debug.LogError("[FontResources] Restore failed: " + rollbackException.Message); }
            }
            preparedFonts.Dispose();
            Finish(request, false, LanKit.GetLan("locale.switchFailed", "语言切换失败，已保留原设置：") + exception.Message, completed);
            return;
        }
        // Fonts are committed only after observers and saving succeeded; every earlier exit
        // disposes the lease.
        this.GetSystem<LanguageFontSystem>().CommitUI(preparedFonts);
        Finish(request, true, null, completed);
        // Remote resources follow the UI under the same request version, so a later switch
        // discards this refresh's result.
        RefreshRemoteResourcesAsync(language, request, syncAccount);
    }

    private async Task RefreshRemoteResourcesAsync(
        LanguageType language, int request, bool syncAccount)
    {
        // Captured so that a backend switch during the await is caught by reference comparison,
        // even if the version check alone would not differ.
        RemoteLocalizationService remote = mRemote;
        if (remote == null || mDisposed || request != mRequestVersion) return;

        try
        {
            LocalizationPreparation result = await remote.PrepareAsync(
                LanguageCodeMapper.GetContentLocale(language), mActive);
            // 早于当前请求的结果不能覆盖新语言、新后端或账号同步。
            if (mDisposed || request != mRequestVersion || remote != mRemote) return;

            // Recorded even when the result is not ready, so the state reflects the latest check
            // outcome.
            mState.LatestCheckSucceeded = result.CheckedLatest;
            if (result.Ready)
            {
                mActive = result;
                mTexts = result.CreateResolver();
                mState.RemoteReady = true;
                mState.LastError = null;
                this.SendEvent<LanguageDisplayChangedEvent>();
                // The account is synced only after the remote pack is ready. Errors are logged
                // only while this request is still current.
                if (syncAccount)
                {
                    this.GetSystem<ContentLocaleSystem>().Save(language, error =>
                    {
                        if (!mDisposed && request == mRequestVersion && !string.IsNullOrEmpty(error))
                            Debug.LogWarning("[Localization] Account sync: " + error);
                    });
                }
            }
            else
            {
                // The previous mActive and mTexts stay in use, so business text keeps resolving
                // from the older pack.
                mState.LastError = result.Error;
                Debug.LogWarning("[Localization] Local UI language is active; remote business resources unavailable: " + result.Error);
            }
            this.SendEvent<LanguageResourcesStateChangedEvent>();
        }
        catch (Exception exception)
        {
            if (mDisposed || request != mRequestVersion || remote != mRemote) return;
            mState.LastError = exception.Message;
            mState.LatestCheckSucceeded = false;
            Debug.LogWarning("[Localization] Local UI language is active; remote refresh failed: " + exception.Message);
            this.SendEvent<LanguageResourcesStateChangedEvent>();
        }
    }

    private void Finish(
        int request, bool success, string error, Action<bool, string> completed)
    {
        // Runtime state is cleared only for the current request, so a superseded request cannot
        // erase a newer one's pending status. The callback always runs.
        if (request == mRequestVersion)
        {
            mState.IsPreparing = false;
            mState.PendingLanguage = null;
            mState.LastError = error;
            this.SendEvent<LanguageResourcesStateChangedEvent>();
        }
        completed?.Invoke(success, error);
    }

    public bool TryGetContentLocale(LanguageType language, out string locale)
    {
        // Without an active preparation, this returns false with locale null. Example: if
        // Canonical returns empty for the mapped locale, defaultLocale is used, and the result is
        // true only if a language pack with exactly that locale exists.
        LocalizationManifest manifest = mActive?.Manifest;
        locale = manifest?.Canonical(LanguageCodeMapper.GetContentLocale(language));
        if (manifest == null) return false;
        if (string.IsNullOrEmpty(locale)) locale = manifest.defaultLocale;
        string resolved = locale;
        return manifest.languagePacks.Exists(pack => pack.locale == resolved);
    }

    public string GetText(string id)
    {
        return GetText(id, mSettings.CurrentLanguage.Value);
    }

    /// <summary>用户显式指定语言文本（预览场景）；缺失时按中→英→兜底逻辑读取已加载配置。</summary>
    public string GetText(string id, LanguageType type)
    {
        // Text may be null when local config is not ready or the id is empty.
        return GetLocalResult(id, type).Text;
    }

    /// <summary>兼容读取语言配置中指定列名（如 cn/en）的内容。</summary>
    public string GetText(string id, string languageFieldName)
    {
        // Lookup order: the named column, then cn, then en, then the "#id" marker, which is also
        // returned before config is ready.
        LanguageInfoItem item = mState.LocalReady ? mConfig.GetById<LanguageInfoItem>("LanguageCfg", id) : null;
        if (item == null) return "#" + id;

        return item.GetTextByFieldName(languageFieldName) ?? item.cn ?? item.en ?? "#" + id;
    }

    /// <summary>
    /// The returned locale is the one the text really came from. Example: for English with an empty
    /// en cell and cn "你好", the result is ("你好", "zh-CN"), so LocalizedTextView can pick a matching
    /// font.
    /// </summary>
    public LocalizationTextResult GetLocalResult(string id, LanguageType? language = null)
    {
        LanguageType current = language ?? mSettings.CurrentLanguage.Value;
        string locale = LanguageCodeMapper.GetContentLocale(current);
        if (!mState.LocalReady || string.IsNullOrEmpty(id)) return new LocalizationTextResult(null, locale, false);
        LanguageInfoItem item = mConfig.GetById<LanguageInfoItem>("LanguageCfg", id);
        if (item == null) return new LocalizationTextResult("#" + id, locale, false);

        string value = item.GetText(current);
        if (!string.IsNullOrEmpty(value)) return new LocalizationTextResult(value, locale, false);
        if (!string.IsNullOrEmpty(item.cn)) return new LocalizationTextResult(item.cn, "zh-CN", false);
        return new LocalizationTextResult(item.en ?? "#" + id, "en", false);
    }

    public LocalizationTextResult GetBusinessText(
        string id, string original, JObject parameters = null)
    {
        // Business text is resolved against whichever pack mTexts currently holds, using the
        // content locale of the current UI language.
        return mTexts.Resolve(LanguageCodeMapper.GetContentLocale(mSettings.CurrentLanguage.Value),
            id, original, parameters);
    }

    public string GetCurrentBusinessText(string id, string original)
    {
        return mTexts.ResolveCurrentLocale(LanguageCodeMapper.GetContentLocale(
            mSettings.CurrentLanguage.Value), id, original);
    }

    /// <summary>原子检查并下载单个 key 对应的语言包；缺失同一 key 的多个并发界面共用旧语言图一次。</summary>
    public async void RecoverMissing(string key, LocalizationRecoveryScope scope)
    {
        string recoveryLocale = LanguageCodeMapper.GetContentLocale(mSettings.CurrentLanguage.Value);
        // A recovery starts only if a remote exists, nothing is preparing or recovering, and the
        // cooldown has passed. TryMark is evaluated last, so a key is marked as attempted only
        // when every other gate passed.
        if (mRemote == null || mState.IsPreparing || mRecovering || Time.realtimeSinceStartup < mNextRecovery ||
            string.IsNullOrEmpty(key) || scope == null || !scope.TryMark(recoveryLocale, key)) return;
        mRecovering = true;
        int request = mRequestVersion;
        RemoteLocalizationService remote = mRemote;
        LocalizationPreparation result = await remote.PrepareAsync(recoveryLocale, mActive);
        // Success is applied only for the same version. Unlike RefreshRemoteResourcesAsync, a
        // failed result leaves LastError and the check flag untouched.
        if (!mDisposed && request == mRequestVersion && result.Ready)
        {
            mActive = result;
            mState.LatestCheckSucceeded = result.CheckedLatest;
            mTexts = result.CreateResolver();
            mState.RemoteReady = true;
            this.SendEvent<LanguageDisplayChangedEvent>();
        }
        // Sets a 60-second cooldown and releases the lock only while the same service is active.
        // After a backend switch, InitializeRemote has already reset both.
        if (!mDisposed && remote == mRemote)
        {
            mNextRecovery = Time.realtimeSinceStartup + 60f;
            mRecovering = false;
        }
    }
}

/// <summary>延迟的业务 key 恢复命令；命令执行器把执行权留给 System，便于按当前 Architecture 注入替身。</summary>
public sealed class LanguageMissingTextCommand : AbstractCommand
{
    public string Key;
    public LocalizationRecoveryScope Scope;
    protected override void OnExecute()
    {
        // Deferred to the system, so all gating and single-flight rules of RecoverMissing apply to
        // queued commands too.
        this.GetSystem<LanguageSystem>().RecoverMissing(Key, Scope);
    }
}

/// <summary>本地语言预览命令；不写设置并在取消/失败时保留当前有效语言。</summary>
public sealed class PreviewLocalLanguageCommand : AbstractCommand
{
    public LanguageType Language;
    public Action<bool, string> Completed;
    protected override void OnExecute()
    {
        // Calls PreviewLocalLanguage, which cancels any running switch before previewing.
        this.GetSystem<LanguageSystem>().PreviewLocalLanguage(Language, Completed);
    }
}

public static class LanKit
{
    public static string GetBusinessText(string id, string original)
    {
        // Outside play mode or with a blank id, the original is returned unchanged, including
        // null.
        if (original == null || !Application.isPlaying || string.IsNullOrWhiteSpace(id)) return original;
        return Architecture<GameApp>.Interface.GetSystem<LanguageSystem>()
            ?.GetBusinessText(id, original).Text ?? original;
    }

    /// <summary>
    /// Outside play mode the culture is fixed to zh-CN; otherwise it follows the content locale of
    /// the current language.
    /// </summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Application.isPlaying
        ? LanguageCodeMapper.GetContentLocale(Architecture<GameApp>.Interface.GetModel<SettingModel>().CurrentLanguage.Value)
        : "zh-CN");

    public static string GetCurrentBusinessText(string id, string original)
    {
        if (!Application.isPlaying || string.IsNullOrWhiteSpace(id)) return original;
        return Architecture<GameApp>.Interface.GetSystem<LanguageSystem>()?
            .GetCurrentBusinessText(id, original) ?? original;
    }

    public static string Format(string id, params object[] arguments)
    {
        // A missing id formats the "#id" marker itself, so arguments are formatted against that
        // text.
        return string.Format(Culture, GetLan(id), arguments);
    }

    public static string GetLan(this string id)
    {
        if (!Application.isPlaying) return "#" + id;
        // "#id" is the miss marker shared by the overloads below and by GetText(id, string).
        return Architecture<GameApp>.Interface.GetSystem<LanguageSystem>()?.GetText(id) ?? "#" + id;
    }

    public static string GetLan(string id, string fallback)
    {
        string value = GetLan(id);
        // Example: GetLan("x", "默认") with no row for "x" gets "#x" and returns "默认".
        return string.IsNullOrEmpty(value) || value == "#" + id ? fallback : value;
    }

    public static string GetLan(string id, LanguageType type)
    {
        return Architecture<GameApp>.Interface.GetSystem<LanguageSystem>().GetText(id, type);
    }

    public static void SetLanguage(LanguageType languageType)
    {
        // Changes go through the settings command, not through ChangeLanguage directly.
        Architecture<GameApp>.Interface.SendCommand(new SettingCommandSetCurrentLanguage { Value = languageType });
    }
}

/// <summary>语言磁盘缓存：索引和声明哈希共同构成原子发布点。</summary>
public sealed class LocalizationDiskCache
{
    /// <summary>
    /// Files under root: "&lt;locale&gt;.cache.json" as the index,
    /// "&lt;locale&gt;.&lt;sha256&gt;.json" as data, and "manifest.json".
    /// </summary>
    private readonly string root;
    private readonly object writeLock = new object();

    public LocalizationDiskCache(string root) { this.root = root; }

    private string IndexPath(string locale)
    {
        // The locale must start with a letter and use only letters, digits and hyphens. "zh-CN"
        // passes; a name with dots or slashes throws before any path is built.
        if (!Regex.IsMatch(locale ?? "", @"^[A-Za-z][A-Za-z0-9-]*$"))
            throw new ArgumentException("Invalid locale.");
        return Path.Combine(root, locale + ".cache.json");
    }

    private string DataPath(LocalizationPackInfo info)
    {
        // Called only to validate the locale; its path result is unused.
        IndexPath(info.locale);
        if (!Regex.IsMatch(info.sha256 ?? "", "^[0-9a-f]{64}$")) throw new FormatException("Invalid hash.");
        return Path.Combine(root, info.locale + "." + info.sha256 + ".json");
    }

    public Dictionary<string, string> SavePack(LocalizationPackInfo info, byte[] bytes)
    {
        // The bytes are validated against the pack info before anything is written, so invalid
        // content never reaches disk.
        Dictionary<string, string> texts = BusinessLocalization.ValidatePack(bytes, info);
        lock (writeLock)
        {
            // Data is written before the index, so a published index never points at a missing
            // data file.
            WriteAtomic(DataPath(info), bytes);
            WriteAtomic(IndexPath(info.locale), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info)));
            // The pattern also returns the index and other hashes. Equality skips the current
            // files, and the regex limits deletion to "<locale>.<64 hex>.json" data files;
            // deletion errors are ignored.
            foreach (string stale in Directory.GetFiles(root, info.locale + ".*.json"))
            {
                if (stale == DataPath(info) || stale == IndexPath(info.locale)) continue;
                if (!Regex.IsMatch(Path.GetFileName(stale),
                    "^" + Regex.Escape(info.locale) + @"\.[0-9a-f]{64}\.json$")) continue;
                try { File.Delete(stale); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return texts;
    }

    public bool TryLoadPack(string locale, out LocalizationPackInfo info,
        out Dictionary<string, string> texts)
    {
        info = null; texts = null;
        lock (writeLock)
        {
            try
            {
                JObject index = BusinessLocalization.ParseObject(File.ReadAllText(IndexPath(locale)));
                byte[] bytes;
                // Two index layouts are accepted: a wrapper holding "info" plus embedded "bytes",
                // or bare pack info whose hash names a separate data file.
                if (index["info"] != null)
                {
                    info = index["info"].ToObject<LocalizationPackInfo>();
                    bytes = index["bytes"].ToObject<byte[]>();
                }
                else
                {
                    info = index.ToObject<LocalizationPackInfo>();
                    bytes = File.ReadAllBytes(DataPath(info));
                }
                // An index whose info names another locale is rejected. Any failure returns false
                // with both outputs null.
                if (info.locale != locale) throw new FormatException("Invalid locale.");
                texts = BusinessLocalization.ValidatePack(bytes, info);
                return true;
            }
            catch (Exception) { info = null; texts = null; return false; }
        }
    }

    public void SaveManifest(string json)
    {
        // Parsing first makes invalid JSON throw before the stored manifest is overwritten.
        LocalizationManifest.Parse(json);
        lock (writeLock) { WriteAtomic(Path.Combine(root, "manifest.json"), Encoding.UTF8.GetBytes(json)); }
    }

    public LocalizationManifest LoadManifest()
    {
        lock (writeLock)
        {
            // Returns null for a missing or unparsable manifest instead of throwing.
            try { return LocalizationManifest.Parse(File.ReadAllText(Path.Combine(root, "manifest.json"))); }
            catch (Exception) { return null; }
        }
    }

    private void WriteAtomic(string path, byte[] value)
    {
        Directory.CreateDirectory(root);
        // Writes to "<path>.tmp" first, then replaces or moves it into place. The finally removes
        // a leftover temp file if the swap failed.
        string temp = path + ".tmp";
        try
        {
            File.WriteAllBytes(temp, value);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

/// <summary>一个界面/请求使用的键级恢复状态，避免初始化期把成功前的失败判为永久失败。</summary>
public sealed class LocalizationRecoveryScope
{
    private readonly HashSet<string> attempted = new HashSet<string>();
    /// <summary>
    /// Keys combine locale and id, for example "en:shop.title". Only the first call for a pair
    /// returns true until Reset.
    /// </summary>
    public bool TryMark(string locale, string key) { return attempted.Add(locale + ":" + key); }
    public void Reset() { attempted.Clear(); }
}

/// <summary>把统一 API v1 响应在解密后、JSON 解析前替换为当前语言视图。</summary>
public sealed class LocalizationRequestChannel : IRequestChannel
{
    private readonly IRequestChannel inner;
    public LocalizationRequestChannel(IRequestChannel inner) { this.inner = inner; }

    public void Send(AIRuntimeDriver runner, ChannelRequest request,
        Action<ChannelResponse> onSuccess, Action<ChannelResponse> onError)
    {
        // Routes that LocalizationWire does not support pass through with no header and no
        // response change.
        if (!LocalizationWire.Supports(request.Path, request.Method))
        { inner.Send(runner, request, onSuccess, onError); return; }
        // Copies the headers so the caller's dictionary is not modified.
        request.ExtraHeaders = request.ExtraHeaders == null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(request.ExtraHeaders);
        request.ExtraHeaders["X-Localization-Version"] = "1";
        inner.Send(runner, request,
            response =>
            {
                try
                {
                    // The query is removed before matching: "/game/travel/tips?id=3" becomes
                    // "/game/travel/tips".
                    string route = request.Path.Split('?')[0];
                    bool highFrequency = route == "/game/travel/tips";
                    // 旅途动态与足迹回顾（含单条旅途详情）一律请求并应用原文条目本地化；高频旅途提示仍静默。
                    bool travelText = route == "/game/travel/footprints/regions"
                        || route.StartsWith("/game/travel/footprints/regions/",
                            StringComparison.Ordinal);
                    // The second flag is forced on for tips and footprint-region routes. Other
                    // routes depend on the server echoing version header "1". The third flag is on
                    // only for tips and the archive route.
                    response.Text = LocalizationWire.PrepareResponse(response.Text,
                        highFrequency || travelText || response.GetHeader("X-Localization-Version") == "1",
                        highFrequency || route == "/game/travel/archive");
                }
                catch (Exception exception)
                { onError?.Invoke(new ChannelResponse { StatusCode = response.StatusCode, Error = exception.Message, IsSuccess = false }); return; }
                onSuccess?.Invoke(response);
            }, onError);
    }
}

/// <summary>绑定一个文案。适配器只传入结果；布局、字体与绑定生命周期由该视图统一处理。</summary>
internal sealed class LocalizedTextView
{
    private readonly TMPro.TMP_Text tmp;
    private readonly UnityEngine.UI.Text legacy;
    /// <summary>
    /// The font assigned before any localization, passed to GetFont as a fallback reference.
    /// </summary>
    private readonly TMPro.TMP_FontAsset authoredFont;
    private readonly LocalizedTextLayout layout;
    public LanguageFontWeight AuthoredWeight { get; }

    public LocalizedTextView(GameObject owner, bool expandStandaloneLabels = false,
        bool preserveTextLayout = false)
    {
        tmp = owner.GetComponent<TMPro.TMP_Text>();
        authoredFont = tmp != null ? tmp.font : null;
        // Only TMP labels get layout handling, and only when the caller has not asked to keep the
        // layout as it is.
        if (tmp != null && !preserveTextLayout)
            layout = new LocalizedTextLayout(tmp, expandStandaloneLabels);
        var binding = owner.GetComponent<LanguageFontBinding>();
        // An explicit binding weight takes precedence; otherwise the weight is inferred from the
        // authored TMP font.
        AuthoredWeight = binding != null
            ? binding.Weight
            : LanguageFontConfig.GetWeight(tmp != null ? tmp.font : null);
        legacy = owner.GetComponent<UnityEngine.UI.Text>();
        if (tmp == null && legacy == null)
            Debug.LogError("[Localization] 文案绑定需要 TMP_Text 或 Text。", owner);
    }

    public void Apply(LocalizationTextResult result, bool applyFont,
        LanguageFontWeight weight)
    {
        // The font is handled before the text. When the binding cannot apply the result's locale,
        // LanguageFontSystem supplies a font for that locale and weight.
        if (tmp != null)
        {
            if (applyFont && !LanguageFontBinding.ApplyContentLocale(tmp, result.Locale))
            {
                TMPro.TMP_FontAsset fallback = Architecture<GameApp>.Interface
                    .GetSystem<LanguageFontSystem>()
                    .GetFont(LanguageCodeMapper.FromContentLocale(result.Locale),
                        weight, tmp.font, authoredFont);
                if (fallback != null && tmp.font != fallback) tmp.font = fallback;
            }
            // A null Text leaves the current text in place; assignments are skipped when the value
            // is unchanged. Layout still runs with the result's locale.
            if (result.Text != null && tmp.text != result.Text) tmp.text = result.Text;
            layout?.Apply(result.Locale);
        }
        if (legacy != null && result.Text != null && legacy.text != result.Text)
            legacy.text = result.Text;
    }
}
