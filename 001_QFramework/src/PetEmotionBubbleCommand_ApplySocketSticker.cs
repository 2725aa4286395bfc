/*
 * Command that passes a parsed sticker notification on to the emotion bubble system to apply.
 */
using QFramework;

public class PetEmotionBubbleCommand_ApplySocketSticker : AbstractCommand
{
    public PetEmotionBubbleStickerNotification Notification;

    protected override void OnExecute()
    {
        this.GetSystem<PetEmotionBubbleSystem>().ApplySocketSticker(Notification);
    }
}
