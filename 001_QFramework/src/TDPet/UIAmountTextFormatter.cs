/*
 * Turns amounts into short strings. Non-negative values below 10000 print in full; larger ones are
 * divided by 10000, truncated to two decimals, and suffixed "w". Raw energy is first divided by
 * 10, and values below 10000 are formatted by EnergyCurrencyDefine.
 */
using System;
using System.Globalization;

namespace TDPet
{
    public static class UIAmountTextFormatter
    {
        private const long WanUnit = 10000L;

        public static string FormatAmount(long amount)
        {
            // Negatives are clamped to zero. Example: 9999 gives "9999", and 123456 gives 12.3456,
            // truncated to "12.34w".
            long safeAmount = Math.Max(0L, amount);
            if (safeAmount < WanUnit)
            {
                return safeAmount.ToString(CultureInfo.InvariantCulture);
            }

            decimal wanAmount = safeAmount / 10000m;
            return FormatWanAmount(wanAmount);
        }

        public static string FormatEnergyRaw(long energyRaw)
        {
            if (energyRaw <= 0L)
            {
                return "0";
            }

            // Example: a raw value of 123456 is 12345.6, which divides to 1.23456 and gives
            // "1.23w".
            decimal energyAmount = energyRaw / 10m;
            if (energyAmount < 10000m)
            {
                return EnergyCurrencyDefine.FormatEnergyRaw(energyRaw);
            }

            return FormatWanAmount(energyAmount / 10000m);
        }

        private static string FormatWanAmount(decimal wanAmount)
        {
            // Truncation drops digits rather than rounding; for non-negative input it rounds down.
            // "0.##" omits trailing zeros, so 1.00 becomes "1w".
            decimal normalizedValue = Math.Truncate(wanAmount * 100m) / 100m;
            return normalizedValue.ToString("0.##", CultureInfo.InvariantCulture) + "w";
        }
    }
}
