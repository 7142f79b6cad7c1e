/*
 * Holds the product name constants and the license modes with fixed numeric values.
 */
namespace LordeVio.Licensing;

public static class LordeVioProducts
{
    public const string Kasa = "LanvelixKasa";
    public const string Pos = "LordeVio";
}

public enum LicenseMode
{
    Licensed = 0,
    Demo = 1,
    DemoExpired = 2,
    LicenseExpired = 3
}
