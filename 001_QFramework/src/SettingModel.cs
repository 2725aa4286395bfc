using System;
using QFramework;
using UnityEngine;

/// <summary>
/// 用户设置模型：启动时从 ISettingStorage 读取一次；写回由设置命令（以及 LanguageSystem、
/// RadioPlaybackSystem 各自的保存点）完成，模型本身不写存储。
/// </summary>
public class SettingModel : AbstractModel
{
    /// <summary>
    /// LanguageType has no 0 member, so the default is named explicitly; Chinese is the game's
    /// default language (see LanguageCodeMapper.FromContentLocale).
    /// </summary>
    private const LanguageType DefaultLanguage = LanguageType.Chinese;

    public BindableProperty<LanguageType> CurrentLanguage { get; } = new BindableProperty<LanguageType>(DefaultLanguage);
    public BindableProperty<LanguageType> PetLanguage { get; } = new BindableProperty<LanguageType>(DefaultLanguage);
    public BindableProperty<bool> EnableInteractionSound { get; } = new BindableProperty<bool>(true);
    /// <summary>
    /// Server-owned preference: AIVoicePreferenceSystem sets it from the bootstrap reply and forces it
    /// off on a session reset, so it starts off until the server confirms it.
    /// </summary>
    public BindableProperty<bool> EnableVoiceOutput { get; } = new BindableProperty<bool>(false);
    /// <summary>
    /// Off until the user turns it on, because listening needs the microphone.
    /// </summary>
    public BindableProperty<bool> EnableVoiceWakeWord { get; } = new BindableProperty<bool>(false);
    /// <summary>
    /// Volumes are 0..1 slider values; a missing setting reads as full volume, as the readers'
    /// own fall-backs do.
    /// </summary>
    public BindableProperty<float> PetVoiceVolume { get; } = new BindableProperty<float>(1f);
    public BindableProperty<float> ClickSoundVolume { get; } = new BindableProperty<float>(1f);
    public BindableProperty<float> RadioVolume { get; } = new BindableProperty<float>(1f);
    /// <summary>
    /// The radio plays in the background only after the user started it once.
    /// </summary>
    public BindableProperty<bool> RadioEnabled { get; } = new BindableProperty<bool>(false);

    /// <summary>
    /// Without a storage utility the model keeps its defaults.
    /// </summary>
    protected override void OnInit()
    {
        var storage = this.GetUtility<ISettingStorage>();
        if (storage == null)
        {
            return;
        }

        CurrentLanguage.Value = LoadLanguage(storage, SaveKeyDefine.Setting_CurrentLanguage);
        PetLanguage.Value = LoadLanguage(storage, SaveKeyDefine.Setting_PetLanguage);
        EnableInteractionSound.Value = storage.Load(SaveKeyDefine.Setting_EnableInteractionSound, EnableInteractionSound.Value);
        EnableVoiceOutput.Value = storage.Load(SaveKeyDefine.Setting_EnablePetVoiceOutput, EnableVoiceOutput.Value);
        EnableVoiceWakeWord.Value = storage.Load(SaveKeyDefine.Setting_EnableVoiceWakeWord, EnableVoiceWakeWord.Value);
        // Stored volumes are clamped again on load, so a value outside 0..1 never reaches a player.
        PetVoiceVolume.Value = Mathf.Clamp01(storage.Load(SaveKeyDefine.Setting_PetVoiceVolume, PetVoiceVolume.Value));
        ClickSoundVolume.Value = Mathf.Clamp01(storage.Load(SaveKeyDefine.Setting_ClickSoundVolume, ClickSoundVolume.Value));
        RadioVolume.Value = Mathf.Clamp01(storage.Load(SaveKeyDefine.Setting_RadioVolume, RadioVolume.Value));
        RadioEnabled.Value = storage.Load(SaveKeyDefine.Setting_RadioEnabled, RadioEnabled.Value);
    }

    /// <summary>
    /// A stored number that names no language (0, 5 or out of range) reads as the default.
    /// </summary>
    private static LanguageType LoadLanguage(ISettingStorage storage, string key)
    {
        var language = storage.Load(key, DefaultLanguage);
        return Enum.IsDefined(typeof(LanguageType), language) ? language : DefaultLanguage;
    }
}
