/*
 * Keeps the voice output setting in SettingModel in step with the backend, writing it only from a
 * value the server has confirmed, from a bootstrap value, or from a session reset. Only one user
 * request runs at a time, and its callbacks are ignored once the operation version has moved on.
 * Every confirmed disable also stops current voice output through AIVoiceSystem.
 */
using System;
using QFramework;

/// <summary>
/// 语音播报偏好的统一系统入口。
/// 严格遵守“服务端成功后再更新本地设置”的产品规则。
/// </summary>
public class AIVoicePreferenceSystem : AbstractSystem
{
    private SettingModel mSettingModel;
    private bool mIsUpdating;
    /// <summary>
    /// Set after the first confirmed user change; it blocks later bootstrap values until
    /// ResetSession.
    /// </summary>
    private bool mHasConfirmedUserUpdateInCurrentSession;
    /// <summary>
    /// Each request captures this value; callbacks whose captured value differs are stale and are
    /// ignored.
    /// </summary>
    private int mOperationVersion;

    /// <summary>
    /// 是否正在与服务端同步语音开关。
    /// </summary>
    public bool IsUpdating => mIsUpdating;

    protected override void OnInit()
    {
        mSettingModel = this.GetModel<SettingModel>();
        AIRuntimeDriver.CreateIfNeeded();
    }

    /// <summary>
    /// 用后台首次下发值引导本地状态。
    /// 若用户已经成功更新过一次，则后续后台返回值不再覆盖本地设置。
    /// </summary>
    public void ApplyBootstrapPreference(bool enabled)
    {
        if (mIsUpdating || mHasConfirmedUserUpdateInCurrentSession)
        {
            return;
        }

        ApplyConfirmedPreference(enabled, "bootstrap");
    }

    /// <summary>
    /// 用户明确操作入口。
    /// 仅当服务端成功返回 code = 200 时，才允许改本地设置。
    /// </summary>
    public void SetVoiceOutputEnabled(bool enabled, Action<bool> onSuccess, Action<string> onError)
    {
        if (mIsUpdating)
        {
            onError?.Invoke("语音播报设置正在更新，请稍后再试");
            return;
        }

        // The setting already has the requested value, so success is reported without a server
        // call.
        if (mSettingModel != null && mSettingModel.EnableVoiceOutput.Value == enabled)
        {
            onSuccess?.Invoke(enabled);
            return;
        }

        mIsUpdating = true;
        var operationVersion = ++mOperationVersion;
        var api = CreateApiWithCurrentConfig();
        api.SetVoiceOutputEnabled(
            AIRuntimeDriver.Instance,
            enabled,
            response =>
            {
                // A ResetSession during the request bumps the version, so a late reply changes
                // nothing, including mIsUpdating.
                if (operationVersion != mOperationVersion)
                {
                    return;
                }

                mIsUpdating = false;
                if (!IsBusinessSuccess(response, out var error))
                {
                    onError?.Invoke(error);
                    return;
                }

                // Applies the value the server reports, which may differ from the requested one.
                var actualEnabled = response.data.tts_enabled;
                mHasConfirmedUserUpdateInCurrentSession = true;
                ApplyConfirmedPreference(actualEnabled, "update_response");
                onSuccess?.Invoke(actualEnabled);
            },
            error =>
            {
                if (operationVersion != mOperationVersion)
                {
                    return;
                }

                mIsUpdating = false;
                onError?.Invoke(error);
            });
    }

    public void ResetSession()
    {
        ++mOperationVersion;
        mIsUpdating = false;
        mHasConfirmedUserUpdateInCurrentSession = false;
        // Discards any in-flight reply and turns voice output off, which also stops any voice
        // currently playing.
        ApplyConfirmedPreference(false, "session_reset");
    }

    private void ApplyConfirmedPreference(bool enabled, string source)
    {
        if (mSettingModel != null)
        {
            mSettingModel.EnableVoiceOutput.Value = enabled;
        }

        if (!enabled)
        {
            // Stops any voice currently playing whenever output is turned off, whatever the source
            // of the change.
            var voiceSystem = this.GetSystem<AIVoiceSystem>();
            voiceSystem?.ForceStopAllVoiceOutput();
        }
    }

    private AIVoicePreferenceApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();

        var httpChannel = AIChannelFactory.CreateBackendHttpChannel();
        return new AIVoicePreferenceApi(httpChannel, configModel.Http);
    }

    private static bool IsBusinessSuccess(AIVoicePreferenceResponse response, out string error)
    {
        if (response == null)
        {
            error = "语音播报设置响应为空";
            return false;
        }

        // A delivered response is not enough: code must be 200 and data must be present, and a
        // blank message falls back to a fixed text.
        if (response.code != 200)
        {
            error = string.IsNullOrWhiteSpace(response.message) ? "语音播报设置接口返回失败" : response.message;
            return false;
        }

        if (response.data == null)
        {
            error = "语音播报设置响应缺少 data";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
