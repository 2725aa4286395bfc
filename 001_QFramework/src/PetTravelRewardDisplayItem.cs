/*
 * Serializable display entry for one travel reward, including its icon and amount.
 */
using System;

[Serializable]
public class PetTravelRewardDisplayItem
{
    public string rewardId;
    public string rewardType;
    public string title;
    public string nameId;
    public RemoteImageAsset itemIcon;
    public int amount;
}
