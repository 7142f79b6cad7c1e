using System.Globalization;

namespace LordeVio.App;

/// <summary>
/// "Son Senkron" / "Son Bağlantı" metinleri için kısa Türkçe göreli zaman ("az önce", "5 dk önce").
/// </summary>
public static class RelativeTimeFormatter
{
    public static string Format(string? roundTripUtc)
    {
        if (string.IsNullOrWhiteSpace(roundTripUtc) ||
            !DateTime.TryParse(roundTripUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at))
            return "hiç";

        var ago = DateTime.UtcNow - at.ToUniversalTime();
        if (ago.TotalMinutes < 1) return "az önce";
        if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes} dk önce";
        if (ago.TotalDays < 1) return $"{(int)ago.TotalHours} sa önce";
        if (ago.TotalDays < 7) return $"{(int)ago.TotalDays} gün önce";
        return at.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
    }
}
