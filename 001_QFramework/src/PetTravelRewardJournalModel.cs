/*
 * Holds a single travel reward snapshot until it is shown once. UpdateLatestSnapshot replaces it
 * only when the rewards contain at least one non-null entry. ConsumeLatestSnapshot returns it and
 * clears it, so it is handed out a single time.
 */
using QFramework;

/// <summary>
/// 缓存下一次进入笔记视图时需要一次性展示的旅行奖励快照。
/// </summary>
public class PetTravelRewardJournalModel : AbstractModel
{
    public BindableProperty<PetTravelRewardJournalSnapshot> LatestSnapshot { get; } =
        new BindableProperty<PetTravelRewardJournalSnapshot>();

    protected override void OnInit()
    {
    }

    public void UpdateLatestSnapshot(
        string travelId,
        long serverTime,
        PetTravelRewardDisplayItem[] rewards)
    {
        // A null, empty or all-null array leaves the previous snapshot in place instead of
        // clearing it.
        if (!HasDisplayableRewards(rewards))
            return;

        LatestSnapshot.Value = PetTravelRewardJournalSnapshot.Create(travelId, serverTime, rewards);
    }

    public void ClearLatestSnapshot()
    {
        LatestSnapshot.Value = null;
    }

    /// <summary>
    /// Returns null when nothing is cached. Otherwise the value is read before it is cleared, so a
    /// second call returns null.
    /// </summary>
    public PetTravelRewardJournalSnapshot ConsumeLatestSnapshot()
    {
        var snapshot = LatestSnapshot.Value;
        LatestSnapshot.Value = null;
        return snapshot;
    }

    private static bool HasDisplayableRewards(PetTravelRewardDisplayItem[] rewards)
    {
        if (rewards == null || rewards.Length == 0)
            return false;

        for (int index = 0; index < rewards.Length; index++)
        {
            if (rewards[index] != null)
                return true;
        }

        return false;
    }
}
