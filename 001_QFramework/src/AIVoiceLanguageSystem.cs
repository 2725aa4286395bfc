/*
 * Asks the backend to switch the voice output language, building a fresh API client from the
 * current backend config on each call and passing AIRuntimeDriver's instance to it. The request
 * field carries the language enum's integer value, and a null response is reported through onError
 * instead of onSuccess.
 */
using QFramework;
using System;

public class AIVoiceLanguageSystem : AbstractSystem
{
    protected override void OnInit()
    {
        // Makes sure the driver exists before any request needs Instance.
        AIRuntimeDriver.CreateIfNeeded();
    }

    public void SwitchVoiceLanguage(
        LanguageType languageType,
        Action<AIVoiceLanguageSwitchResponse> onSuccess,
        Action<string> onError)
    {
        var api = CreateApiWithCurrentConfig();
        var request = new AIVoiceLanguageSwitchRequest
        {
            output_language = (int)languageType
        };

        api.SwitchVoiceLanguage(
            AIRuntimeDriver.Instance,
            request,
            response =>
            {
                if (response == null)
                {
                    onError?.Invoke("语音语种切换失败：响应为空");
                    return;
                }

                onSuccess?.Invoke(response);
            },
            error =>
            {
                onError?.Invoke(error);
            });
    }

    private AIVoiceLanguageApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();

        var httpChannel = AIChannelFactory.CreateBackendHttpChannel();
        return new AIVoiceLanguageApi(httpChannel, configModel.Http);
    }
}
