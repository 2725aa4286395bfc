// The copy in PetDisplayWindowController.cs is the one built; this one stays out.
#if DUPLICATE_COPY
/// <summary>
/// Numeric values are explicit so persisted or logged codes stay stable when members are added.
/// </summary>
public enum BatteryExchangeValidationReason
{
    None = 0,
    AlreadyRequesting = 1,
    MissingEnergyModel = 2,
    MissingEcosystemModel = 3,
    MissingExchangeAmount = 4,
    ExchangeAmountMustBePositive = 5,
    EcosystemPressureUnavailable = 6,
    OwnedCapacityFull = 7,
    ExceedsAvailableAmount = 8,
}
#endif

public class BatteryExchangeValidationResult
{
    public bool IsValid;
    public BatteryExchangeValidationReason Reason;
    /// <summary>
    /// Amount is the requested exchange; MaxAmount is the upper bound it was checked against.
    /// </summary>
    public long Amount;
    public long MaxAmount;
}
