/*
 * Extracts a weight from one text frame sent by a scale by taking the last numeric token in it.
 * Whichever of '.' or ',' appears last in that token is read as the decimal point, and every
 * earlier separator is dropped as grouping. For example, "1.234,56 kg" gives the token "1.234,56",
 * which becomes "1234.56". A token such as "1,000" becomes "1.000", which is 1.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LordeVio.Infrastructure.Hardware.Scale
{
    public static partial class ScaleFrameParser
    {
        /// <summary>
        /// A token is an optional minus, then a digit, then digits or separators, ending in a
        /// digit, so a trailing "." or "," is never part of it.
        /// </summary>
        [GeneratedRegex(@"-?\d[\d,.]*\d|-?\d")]
        private static partial Regex NumberToken();

        public static bool TryParse(string raw, out decimal weight)
        {
            weight = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var matches = NumberToken().Matches(raw.Trim());
            if (matches.Count == 0)
                return false;

            var token = matches[^1].Value;
            var lastDot = token.LastIndexOf('.');
            var lastComma = token.LastIndexOf(',');
            var sep = Math.Max(lastDot, lastComma);

            string normalized;
            if (sep < 0)
            {
                normalized = token;
            }
            else
            {
                var intPart = token[..sep].Replace(".", "").Replace(",", "");
                var decPart = token[(sep + 1)..];
                normalized = decPart.Length > 0 ? $"{intPart}.{decPart}" : intPart;
            }

            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out weight);
        }
    }
}
