/*
 * QFramework model for the emotion bubble's display state. It holds visibility, the current
 * message, request, sticker, expression and bubble ids, two remote image assets, an expiry in
 * unscaled time and a version counter. OnInit clears all of them.
 */
using QFramework;

public class PetEmotionBubbleModel : AbstractModel
{
    public bool IsVisible;
    public string CurrentMessageId;
    public string CurrentRequestId;
    public string CurrentStickerId;
    public string CurrentExpressionId;
    public string CurrentBubbleId;
    public RemoteImageAsset CurrentBubbleAsset;
    public RemoteImageAsset CurrentEmojiAsset;
    public float ExpireAtUnscaledTime;
    public int Version;

    protected override void OnInit()
    {
        IsVisible = false;
        CurrentMessageId = string.Empty;
        CurrentRequestId = string.Empty;
        CurrentStickerId = string.Empty;
        CurrentExpressionId = string.Empty;
        CurrentBubbleId = string.Empty;
        CurrentBubbleAsset = null;
        CurrentEmojiAsset = null;
        ExpireAtUnscaledTime = 0f;
        Version = 0;
    }
}
