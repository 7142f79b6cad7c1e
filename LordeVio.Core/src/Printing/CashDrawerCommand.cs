namespace LordeVio.Core.Printing;

/// <summary>
/// Cash-drawer kick command. The exact command is printer/drawer-specific, so
/// the operator enters it in settings.
/// </summary>
public static class CashDrawerCommand
{
    /// <summary>A default value to seed the setting text box.</summary>
    public const string Default = "1B 70 00 19 FA";

    /// <summary>Parses "1B 70 00 19 FA" / "1b,70,00,19,fa" / "1B-70-00-19-FA" into raw bytes. False if invalid.</summary>
    public static bool TryParse(string? hex, out byte[] bytes)
    {
        // The out value is assigned first so every false return leaves an empty array, never a
        // null.
        bytes = Array.Empty<byte>();
        // Strip whitespace, commas and dashes; every remaining char must be a hex digit.
        var clean = new string((hex ?? "").Where(Uri.IsHexDigit).ToArray());
        // Keeps everything except the allowed separators, so its length equals the digit count
        // only when no other characters are present.
        var cleanWithSpaces = (hex ?? "").Where(c => !char.IsWhiteSpace(c) && c != ',' && c != '-').ToArray();
        // Rejects an empty or odd-length digit run, and any character that is not whitespace, a
        // comma, a dash or a hex digit. For example, "1B 7" fails on odd length and "1B;70" fails
        // because ';' survives the separator filter.
        if (clean.Length == 0 || clean.Length % 2 != 0 || cleanWithSpaces.Length != clean.Length) return false;
        bytes = Convert.FromHexString(clean);
        return true;
    }
}
