namespace LordeVio.Licensing;

/// <summary>LordeVioLicense.Evaluate sonucu: mod, kalan demo günü, geçerli anahtarın içeriği ve mesaj.</summary>
public sealed record LicenseState(LicenseMode Mode, int DemoDaysLeft, LicensePayload? Payload, string? Message)
{
    public bool IsLicensed => Mode == LicenseMode.Licensed;
}
