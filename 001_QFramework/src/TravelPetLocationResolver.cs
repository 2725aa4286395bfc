/// <summary>
/// Picks the spot to show for a travel phase after normalizing it. Departing shows the next spot
/// and at-spot shows the current one. Between-spots and returning show the previous spot. Other
/// phases or null ids give empty.
/// </summary>
public static class TravelPetLocationResolver
{
    public static string ResolveDisplaySpotId(
        string phase,
        string previousSpotId,
        string currentSpotId,
        string nextSpotId)
    {
        return TravelPhaseValues.Normalize(phase) switch
        {
            TravelPhaseValues.Departing => nextSpotId ?? string.Empty,
            TravelPhaseValues.AtSpot => currentSpotId ?? string.Empty,
            TravelPhaseValues.BetweenSpots => previousSpotId ?? string.Empty,
            TravelPhaseValues.Returning => previousSpotId ?? string.Empty,
            _ => string.Empty
        };
    }
}
