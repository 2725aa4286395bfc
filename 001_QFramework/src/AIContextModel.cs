using QFramework;

/// <summary>
/// Which voice is making the pet talk. IsPetSpeaking is the legacy chat voice (text-chat TTS, set by
/// AIVoiceSystem), IsRealtimeSpeaking the realtime call voice and IsBubbleSpeaking a floating
/// bubble's voice line. Each owner sets only its own flag.
/// </summary>
public class AIContextModel : AbstractModel
{
    public bool IsPetSpeaking { get; set; }
    public bool IsRealtimeSpeaking { get; set; }
    public bool IsBubbleSpeaking { get; set; }

    /// <summary>
    /// Chat voice of either kind is playing. Bubble lines are not chat voice, so a bubble checks
    /// this before ending the speaking presentation.
    /// </summary>
    public bool IsSpeaking => IsPetSpeaking || IsRealtimeSpeaking;

    protected override void OnInit()
    {
        IsPetSpeaking = false;
        IsRealtimeSpeaking = false;
        IsBubbleSpeaking = false;
    }
}
