using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BelbeZa.Haushaltsplan.Models
{
    /// <summary>Amount storage: decimal, Round-Half-Up, rounded directly after each calculation.
    /// Net = Income - Expenses; values may be negative.</summary>
    public static class Money
    {
        /// <summary>
        /// German culture for showing amounts with a decimal comma.
        /// </summary>
        public static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

        public static decimal Round(decimal value)
        {
            // Half-cent values round away from zero: 0,005 becomes 0,01 and -0,005 becomes -0,01.
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>The largest amount accepted, positive or negative: 9.999.999.999,99 EUR.</summary>
        public const decimal Maximum = 9999999999.99m;

        /// <summary>
        /// Converts to whole cents after rounding, e.g. 12,345 becomes 1235. The limit keeps the
        /// product well within the range of long.
        /// </summary>
        public static long Cents(decimal value)
        {
            if (Math.Abs(value) > Maximum)
                throw new ArgumentOutOfRangeException("value", "Betrag ist zu groß.");
            return (long)(Round(value) * 100m);
        }

        /// <summary>The amount a position has per month. One stored amount covers <paramref name="interval"/>
        /// months, so 180,00 EUR with an interval of 12 is 15,00 EUR a month, and 120,00 EUR with an
        /// interval of 3 is 40,00 EUR a month. Only the four known cycles are accepted.</summary>
        public static decimal Monthly(long? cents, int interval)
        {
            switch (interval)
            {
                case 1:
                case 3:
                case 6:
                case 12:
                    // Rounded to cents after dividing, so 100,00 EUR quarterly gives 33,33 EUR a
                    // month; three months then total 99,99, one cent less than the instalment.
                    return Round((cents ?? 0) / 100m / interval);
                default:
                    throw new ArgumentOutOfRangeException("interval");
            }
        }

        public static string Edit(long? cents)
        {
            if (cents == null) return "";
            // Always two decimals with a comma and no thousands grouping, e.g. 123456 cents gives
            // "1234,56", which TryParse reads back to the same value.
            return (cents.Value / 100m).ToString("0.00", German);
        }

        /// <summary>Accepts an optional minus sign, digits and up to two decimal places after a comma
        /// or a dot. With a decimal comma, dots may group thousands, e.g. 1.234,56.
        /// Not recognised: text, or a comma separator typed in thousands blocks, e.g. 1,234.56.
        /// Empty input is valid and stores null - it is not turned into 0.</summary>
        public static bool TryParse(string input, out long? cents)
        {
            // A failed parse also leaves null, so callers must check the return value rather than
            // the cents.
            cents = null;
            string text = (input ?? "").Trim();
            if (text.Length == 0) return true;

            // Either plain digits with an optional comma or dot and one or two decimals, or
            // dot-grouped thousands that must end in a comma part. "1.234" therefore counts as
            // 1,234 EUR, not 1234.
            if (!Regex.IsMatch(text, @"^-?(?:\d+(?:[,.]\d{1,2})?|\d{1,3}(?:\.\d{3})+,\d{1,2})$"))
                return false;

            decimal amount;
            // With a comma present, dots are grouping marks and are dropped, and the comma becomes
            // the invariant decimal point; without a comma a single dot already is the decimal
            // point.
            string normalised = text.Contains(",") ? text.Replace(".", "").Replace(',', '.') : text;
            if (!decimal.TryParse(normalised, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out amount))
                return false;

            // Checked here so that Cents never throws for too large input; instead the input is
            // reported as invalid.
            if (Math.Abs(amount) > Maximum) return false;

            cents = Cents(amount);
            return true;
        }
    }
}
