using System;
using QFramework;
using UnityEngine;

/// <summary>界面语言切换命令；保存与回滚由 LanguageSystem.SwitchUserLanguage 负责。</summary>
public sealed class SettingCommandSetCurrentLanguage : AbstractCommand
{
    public LanguageType Value;
    public Action<bool, string> Completed;

    protected override void OnExecute()
    {
        // Nothing is written here. Completed is passed on unchanged.
        this.GetSystem<LanguageSystem>().SwitchUserLanguage(Value, Completed);
    }
}

/// <summary>宠物对话语言；调用方在语音语种切换被服务端确认后才发送。</summary>
public sealed class SettingCommandSetPetLanguage : AbstractCommand
{
    public LanguageType Value;

    protected override void OnExecute()
    {
        // The model is set before the save, so listeners see the change even when there is no
        // storage utility.
        this.GetModel<SettingModel>().PetLanguage.Value = Value;
        // With no storage utility, the choice lasts only for this session.
        this.GetUtility<ISettingStorage>()?.Save(SaveKeyDefine.Setting_PetLanguage, Value);
    }
}

public sealed class SettingCommandSetEnableInteractionSound : AbstractCommand
{
    public bool Value;

    protected override void OnExecute()
    {
        this.GetModel<SettingModel>().EnableInteractionSound.Value = Value;
        this.GetUtility<ISettingStorage>()?.Save(SaveKeyDefine.Setting_EnableInteractionSound, Value);
    }
}

public sealed class SettingCommandSetEnableVoiceWakeWord : AbstractCommand
{
    public bool Value;

    protected override void OnExecute()
    {
        var model = this.GetModel<SettingModel>();
        model.EnableVoiceWakeWord.Value = Value;
        // AIWakeWordSystem reacts to the property and may switch it back off at once (no microphone,
        // no engine, unsupported platform), so the value left in the model is the one saved.
        this.GetUtility<ISettingStorage>()?.Save(SaveKeyDefine.Setting_EnableVoiceWakeWord, model.EnableVoiceWakeWord.Value);
    }
}

public sealed class SettingCommandSetPetVoiceVolume : AbstractCommand
{
    public float Value;

    protected override void OnExecute()
    {
        // The value is clamped before both the model and storage, so they hold the same 0..1
        // value. For example, 1.3 is saved as 1 and -0.2 as 0.
        var volume = Mathf.Clamp01(Value);
        this.GetModel<SettingModel>().PetVoiceVolume.Value = volume;
        this.GetUtility<ISettingStorage>()?.Save(SaveKeyDefine.Setting_PetVoiceVolume, volume);
    }
}

public sealed class SettingCommandSetClickSoundVolume : AbstractCommand
{
    public float Value;

    protected override void OnExecute()
    {
        var volume = Mathf.Clamp01(Value);
        this.GetModel<SettingModel>().ClickSoundVolume.Value = volume;
        this.GetUtility<ISettingStorage>()?.Save(SaveKeyDefine.Setting_ClickSoundVolume, volume);
    }
}

public sealed class SettingCommandSetRadioVolume : AbstractCommand
{
    public float Value;

    protected override void OnExecute()
    {
        var volume = Mathf.Clamp01(Value);
        this.GetModel<SettingModel>().RadioVolume.Value = volume;
        this.GetUtility<ISettingStorage>()?.Save(SaveKeyDefine.Setting_RadioVolume, volume);
    }
}
