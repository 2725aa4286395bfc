/*
 * Wire shape of a monthly-card claim notice, converted by MonthlyCardClaimNotice.FromDto.
 */
using System;

[Serializable]
public class MonthlyCardClaimNoticeDto
{
    public string cardId;
    public string cardName;
    public string imageUrl;
    public long claimedEnergy;
    public string claimDate;
    public bool shouldShowPopup;
}
