/*
 * Defines the energy currency key and its fixed-point raw unit, where 10 raw units make one
 * displayed energy; all caps and thresholds are kept in raw units.
 */
using System.Globalization;

public static class EnergyCurrencyDefine
{
    public const string Energy = "energy";
    public const int RawUnitsPerEnergy = 10;
    public const long NaturalEnergyCapRaw = 600L;
    public const long MaxEnergyRaw = 9990L;
    public const long LowReminderThresholdRaw = 100L;

    /// <summary>
    /// Produces at most one decimal digit: 125 gives "12.5", 120 gives "12", and anything at or
    /// below zero gives "0".
    /// </summary>
    public static string FormatEnergyRaw(long energyRaw)
    {
        if (energyRaw <= 0)
            return "0";

        long whole = energyRaw / RawUnitsPerEnergy;
        long fraction = energyRaw % RawUnitsPerEnergy;
        if (fraction == 0)
            return whole.ToString(CultureInfo.InvariantCulture);
        return whole.ToString(CultureInfo.InvariantCulture) + "." + fraction.ToString(CultureInfo.InvariantCulture);
    }
}
