namespace LordeVio.Core.Domain;

/// <summary>
/// Reads the weight from a 13-digit scale-printed barcode.
/// Shape: 2-digit prefix (20-29) + 5-digit item code + 5-digit weight in grams + EAN-13 check digit.
/// </summary>
public static class WeightEmbeddedBarcode
{
    /// <summary>
    /// Parses a weight-embedded barcode.
    /// </summary>
    /// <returns>Item code (5 digits) + weight in kg; null if the barcode is not valid.</returns>
    public static Match? TryParse(string raw)
    {
        // Checking the length first ensures the fixed slices below never go out of range.
        if (raw.Length != 13) return null;
        foreach (var c in raw) if (!char.IsAsciiDigit(c)) return null;
        int prefix = int.Parse(raw.AsSpan(0, 2));
        if (prefix < 20 || prefix > 29) return null;
        // The check digit is validated before any fields are trusted, so a misread scan is
        // rejected rather than sold at a wrong weight.
        if (Ean13CheckDigit(raw.AsSpan(0, 12)) != raw[12] - '0') return null;
        var code = raw.Substring(2, 5);
        int grams = int.Parse(raw.AsSpan(7, 5));
        // For example, a weight field of 01250 gives 1.250 kg.
        return new Match(code, grams / 1000m);
    }

    private static int Ean13CheckDigit(ReadOnlySpan<char> digits12)
    {
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            int d = digits12[i] - '0';
            // Even positions, counted from zero, are weighted 1 and odd positions are weighted 3.
            sum += i % 2 == 0 ? d : d * 3;
        }
        // The outer modulo maps a sum already ending in 0 to a check digit of 0 rather than 10.
        return (10 - sum % 10) % 10;
    }

    public sealed record Match(string ShortCode, decimal QuantityKg);
}
