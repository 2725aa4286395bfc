using QFramework;
using System;

/// <summary>
/// Current weather for the chat panel's city card, read from the backend weather tool.
/// </summary>
public class AIWeatherSystem : AbstractSystem
{
    protected override void OnInit()
    {
        // Makes sure the driver exists, because it is passed as the request host.
        AIRuntimeDriver.CreateIfNeeded();
    }

    public void GetCurrentWeather(Action<AIWeatherCurrentData> onSuccess, Action<string> onError)
    {
        var api = CreateApiWithCurrentConfig();
        api.GetCurrentWeather(
            AIRuntimeDriver.Instance,
            data => onSuccess?.Invoke(data),
            error => onError?.Invoke(error));
    }

    private AIWeatherApi CreateApiWithCurrentConfig()
    {
        var configModel = this.GetModel<AIBackendConfigModel>();

        var httpChannel = AIChannelFactory.CreateBackendHttpChannel();
        return new AIWeatherApi(httpChannel, configModel.Http);
    }
}
