namespace LordeVio.Licensing;

/// <summary>Lisans anahtarının imzalı JSON içeriği.</summary>
public sealed class LicensePayload
{
    public int Version { get; set; }
    public string Product { get; set; } = "";
    /// <summary>Boşsa anahtar bir makineye bağlı değildir.</summary>
    public string? MachineId { get; set; }
    /// <summary>Null ise süresiz.</summary>
    public DateTime? ExpiresAt { get; set; }
}
