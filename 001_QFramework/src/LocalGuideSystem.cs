/*
 * Tracks which guide topics the player has already seen, storing one integer flag per topic under
 * a key built from a fixed prefix plus the enum name.
 */
using QFramework;

public sealed class LocalGuideSystem : AbstractSystem
{
    const string KeyPrefix = "ObviTro.LocalGuide.v1.";

    protected override void OnInit()
    {
    }

    /// <summary>
    /// Only a stored value of exactly 1 counts as seen; a missing key falls back to 0.
    /// </summary>
    public bool HasSeen(GuideTopic topic)
    {
        return LegacyPlayerPrefsMigration.LoadInt(
            this.GetUtility<ISettingStorage>(),
            KeyPrefix + topic.ToString(),
            0) == 1;
    }

    public void MarkSeen(GuideTopic topic)
    {
        LegacyPlayerPrefsMigration.TrySave(
            this.GetUtility<ISettingStorage>(),
            KeyPrefix + topic.ToString(),
            1);
    }
}
