/*
 * Replaces {Name}, {Name,width} and {Name:format} placeholders with dictionary values, formatted
 * with the invariant culture.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LordeVio.Infrastructure.Hardware.Printing;

public static partial class TokenFormatter
{
    /// <summary>
    /// The format part runs to the first closing brace, so a format can never contain "}".
    /// </summary>
    [GeneratedRegex(@"\{(?<name>\w+)(?<align>,-?\d+)?(?<format>:[^}]+)?\}")]
    private static partial Regex TokenPattern();

    public static string Format(string template, IReadOnlyDictionary<string, object?> tokens)
    {
        return TokenPattern().Replace(template, match =>
        {
            var name = match.Groups["name"].Value;
            // Unknown names and null values both render as empty text.
            if (!tokens.TryGetValue(name, out var value) || value is null)
                return "";

            // Rebuilds a composite format around index 0, so {Subtotal,10:0.00} becomes
            // {0,10:0.00}.
            var pattern = new StringBuilder("{0");
            if (match.Groups["align"].Success) pattern.Append(match.Groups["align"].Value);
            if (match.Groups["format"].Success) pattern.Append(match.Groups["format"].Value);
            pattern.Append('}');

            // If the value rejects the format, its plain ToString is used and the alignment is
            // dropped too.
            try { return string.Format(CultureInfo.InvariantCulture, pattern.ToString(), value); }
            catch (FormatException) { return value.ToString() ?? ""; }
        });
    }
}
