/*
 * Serializable shapes for showing and claiming rewards. A bundle groups item entries with its
 * source, claim state, claim mode and repeat policy, and a claim result lists the granted items.
 */
using System;

/// <summary>通用奖励项展示/领取所需信息。</summary>
[Serializable]
public class RewardItemDto
{
    public string itemId;
    public RewardItemType itemType;
    public string subType;
    public string targetId;
    public int count;
    public string nameKey;
    public string descKey;
    public string iconKey;
    /// <summary>
    /// Starts at 1 unless a caller or deserializer sets it.
    /// </summary>
    public int quality = 1;
}

/// <summary>奖励聚合结构。</summary>
[Serializable]
public class RewardBundleDto
{
    public string bundleId;
    public string nameKey;
    public RewardSourceType sourceType;
    public string sourceKey;
    public RewardClaimState claimState;
    public RewardItemDto[] rewards;
    public RewardClaimMode claimMode = RewardClaimMode.Auto;
    public RewardRepeatPolicy repeatPolicy = RewardRepeatPolicy.Once;
}

/// <summary>领取接口的结果。</summary>
[Serializable]
public class RewardClaimResultDto
{
    public bool success;
    public string code;
    public RewardItemDto[] grantedRewards;
}
