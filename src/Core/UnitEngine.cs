/*
 * Turns typed amounts into values in a metric base unit and formats such values back for display,
 * following the process-wide CurrentSystem setting. Parsing strips letters, reads a decimal,
 * fraction or mixed number, and scales it only in imperial mode; formatting divides by the same
 * factors. All three switches key on the lowercased base unit, and unknown units pass through
 * unscaled.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MakersApp.Core
{
    public static class UnitEngine
    {
        public enum UnitSystemType
        {
            Metric,
            Imperial
        }

        /// <summary>
        /// Shared static state: changing it affects every later parse and format call.
        /// </summary>
        public static UnitSystemType CurrentSystem { get; set; } = UnitSystemType.Metric;

        /// <summary>
        /// Blank input gives 0; any unit text the user typed is stripped, so targetBaseUnit alone
        /// picks the factor.
        /// </summary>
        public static decimal ParseToMetricBase(string input, string targetBaseUnit)
        {
            if (string.IsNullOrWhiteSpace(input))
                return 0m;

            decimal parsed = ParseFraction(input);

            if (CurrentSystem == UnitSystemType.Metric)
            {
                return parsed; 
            }
            else
            {
                return ConvertImperialToMetricBase(parsed, targetBaseUnit);
            }
        }

        /// <summary>
        /// Metric output rounds to two places and imperial output to three, e.g. 50.8 with "mm"
        /// gives 50.8 / 25.4 = 2 in.
        /// </summary>
        public static string FormatFromMetricBase(decimal metricBaseValue, string targetBaseUnit)
        {
            if (CurrentSystem == UnitSystemType.Metric)
            {
                return $"{Math.Round(metricBaseValue, 2)} {targetBaseUnit}";
            }
            else
            {
                decimal converted = ConvertMetricBaseToImperial(metricBaseValue, targetBaseUnit);
                string unitName = GetImperialUnitName(targetBaseUnit);
                return $"{Math.Round(converted, 3)} {unitName}";
            }
        }

        /// <summary>
        /// Factors are one inch for mm and cm, one foot for m, one ounce for g, one pound for kg,
        /// one fluid ounce for ml and one gallon for l, e.g. 2 with "cm" gives 5.08.
        /// </summary>
        private static decimal ConvertImperialToMetricBase(decimal imperialValue, string baseUnit)
        {
            switch (baseUnit.ToLowerInvariant())
            {
                case "mm": return imperialValue * 25.4m;
                case "cm": return imperialValue * 2.54m;
                case "m": return imperialValue * 0.3048m;
                case "g": return imperialValue * 28.3495m;
                case "kg": return imperialValue * 0.453592m;
                case "ml": return imperialValue * 29.5735m;
                case "l": return imperialValue * 3.78541m;
                default: return imperialValue;
            }
        }

        private static decimal ConvertMetricBaseToImperial(decimal metricValue, string baseUnit)
        {
            switch (baseUnit.ToLowerInvariant())
            {
                case "mm": return metricValue / 25.4m;
                case "cm": return metricValue / 2.54m;
                case "m": return metricValue / 0.3048m;
                case "g": return metricValue / 28.3495m;
                case "kg": return metricValue / 0.453592m;
                case "ml": return metricValue / 29.5735m;
                case "l": return metricValue / 3.78541m;
                default: return metricValue;
            }
        }

        /// <summary>
        /// Kept in step with both conversion switches: mm and cm both show as in because both
        /// convert through inches.
        /// </summary>
        private static string GetImperialUnitName(string metricBaseUnit)
        {
            switch (metricBaseUnit.ToLowerInvariant())
            {
                case "mm": return "in";
                case "cm": return "in";
                case "m": return "ft";
                case "g": return "oz";
                case "kg": return "lb";
                case "ml": return "fl oz";
                case "l": return "gal";
                default: return metricBaseUnit;
            }
        }

        /// <summary>
        /// Commas become dots, so "1 1/2 in" reads as 1 + 0.5 = 1.5 and "3,5" as 3.5; unreadable
        /// text gives 0.
        /// </summary>
        public static decimal ParseFraction(string input)
        {
            input = input.Trim().ToLowerInvariant();
            input = Regex.Replace(input, @"[a-z]", "").Trim();
            if (string.IsNullOrEmpty(input)) return 0m;

            input = input.Replace(',', '.');

            // With other than two space-separated parts, it falls through to plain fraction
            // parsing.
            if (input.Contains(" ") && input.Contains("/"))
            {
                string[] parts = input.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    decimal whole = decimal.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var w) ? w : 0m;
                    decimal fraction = ParseSimpleFraction(parts[1]);
                    return whole + fraction;
                }
            }
            
            if (input.Contains("/"))
            {
                return ParseSimpleFraction(input);
            }

            if (decimal.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
            {
                return val;
            }

            return 0m;
        }

        /// <summary>
        /// Needs one slash and two readable numbers; "3/4" gives 0.75, while "3/0" or a malformed
        /// part gives 0.
        /// </summary>
        private static decimal ParseSimpleFraction(string fractionStr)
        {
            string[] parts = fractionStr.Split('/');
            if (parts.Length == 2 && 
                decimal.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var num) && 
                decimal.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var den) && 
                den != 0)
            {
                return num / den;
            }
            return 0m;
        }
    }
}
