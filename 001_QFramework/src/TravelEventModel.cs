/*
 * Two QFramework models hold shared travel state: the map overview data with the index of the
 * group now shown, and the pet's travel position as string IDs for run, phase and spots. Neither
 * model loads anything in OnInit.
 */
using QFramework;

public class TravelMapOverviewModel : AbstractModel
{
    public TravelMapOverviewData OverviewData;
    public int CurrentGroupIndex;
    protected override void OnInit() { }

    public void Clear()
    {
        OverviewData = null;
        CurrentGroupIndex = 0;
    }
}

public class TravelPetLocationModel : AbstractModel
{
    public bool IsTraveling = false;
    public string RunId = string.Empty;
    public string Phase = string.Empty;
    public string PreviousSpotId = string.Empty;
    public string CurrentSpotId = string.Empty;
    public string NextSpotId = string.Empty;
    public string DisplaySpotId = string.Empty;
    public string Timestamp = string.Empty;

    protected override void OnInit() { }

    /// <summary>
    /// Resets to empty strings rather than null, which matches the field initialisers.
    /// </summary>
    public void ClearToHome()
    {
        IsTraveling = false;
        RunId = string.Empty;
        Phase = string.Empty;
        PreviousSpotId = string.Empty;
        CurrentSpotId = string.Empty;
        NextSpotId = string.Empty;
        DisplaySpotId = string.Empty;
        Timestamp = string.Empty;
    }
}
