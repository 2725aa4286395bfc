/*
 * Builds display strings for battery reserve and exchange amounts, clamping negative inputs to
 * zero. Energy values go through EnergyCurrencyDefine.FormatEnergyRaw, and the tooltip is
 * localized under "energy.reserveTooltip".
 */
using System;
using System.Globalization;

namespace TDPet
{
    /// <summary>
    /// Formats TDPet battery reserves.
    /// </summary>
    public static class EnergyReserveTextFormatter
    {
        public static string FormatReserveValue(long batteryEnergyRaw)
        {
            return EnergyCurrencyDefine.FormatEnergyRaw(Math.Max(0L, batteryEnergyRaw));
        }

        public static string FormatReserveTooltip(long batteryEnergyRaw)
        {
            return LanKit.Format("energy.reserveTooltip", EnergyCurrencyDefine.FormatEnergyRaw(Math.Max(0L, batteryEnergyRaw)));
        }

        public static string FormatBatteryExchangeLabel(long batteryAmount)
        {
            // Battery counts are plain integers formatted with the invariant culture, so they have
            // no locale grouping.
            return Math.Max(0L, batteryAmount).ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatEnergyExchangeGain(long energyRaw)
        {
            return EnergyCurrencyDefine.FormatEnergyRaw(Math.Max(0L, energyRaw));
        }
    }
}
