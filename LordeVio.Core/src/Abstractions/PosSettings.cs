/*
 * Holds every stored terminal option with its default: theme, serial scale, fiscal mode with Pavo
 * connection, device key, default warehouse and walk-in partner, zero-price rules, sync times,
 * customer and pole display, receipt printing, cash drawer and the ad slideshow folder.
 * ISettingsStore loads and saves the whole object at once.
 */
namespace LordeVio.Core.Abstractions;

public sealed class PosSettings
{
    public AppThemeMode ThemeMode { get; set; } = AppThemeMode.Dark;
    /// <summary>
    /// The scale starts on COM5 at 9600 baud with 8 data bits, no parity and one stop bit, and
    /// stays disabled until Enabled is set to true.
    /// </summary>
    public ScaleSettings Scale { get; set; } = new(
        PortName: "COM5",
        BaudRate: 9600,
        Parity: System.IO.Ports.Parity.None,
        DataBits: 8,
        StopBits: System.IO.Ports.StopBits.One,
        Enabled: false);

    public FiscalMode FiscalMode { get; set; } = FiscalMode.None;

    /// <summary>
    /// Starts as an empty string rather than null, like the Pavo serial and address.
    /// </summary>
    public string DeviceKey { get; set; } = string.Empty;

    public string? DefaultWarehouseId { get; set; }

    public string? DefaultWarehouseName { get; set; }

    /// <summary>Ölçümlü olarak işaretlenecek birim kodları (UBL: KGM, GRM, LTR).</summary>
    public List<string> WeighedUnitCodes { get; set; } = new() { "KGM", "GRM", "LTR" };

    public string PavoSerialNumber { get; set; } = string.Empty;

    public string PavoIpAddress { get; set; } = string.Empty;

    public bool PavoUseHttp { get; set; } = true;

    /// <summary>
    /// Port 80 is the standard HTTP port, which matches PavoUseHttp defaulting to true.
    /// </summary>
    public int PavoPort { get; set; } = 80;

    public string? WalkInPartnerId { get; set; }

    public string? WalkInPartnerName { get; set; }

    /// <summary>
    /// By default a zero-price sale is allowed and needs no approval.
    /// </summary>
    public bool AllowZeroPriceSale { get; set; } = true;

    public bool RequireApprovalForZeroPrice { get; set; } = false;

    public bool RequirePriceForUnpricedProducts { get; set; } = false;

    /// <summary>
    /// The sync and online times are kept as text, not DateTime, so the code that writes them
    /// decides their format.
    /// </summary>
    public string? LastSyncedAtUtc { get; set; }

    public string? LastOnlineAtUtc { get; set; }

    public bool ShowCustomerDisplay { get; set; } = false;

    public CustomerDisplayType CustomerDisplayType { get; set; } = CustomerDisplayType.Monitor;

    public string? PoleDisplayPortName { get; set; }

    /// <summary>
    /// Defaults to 9600 baud, the same rate as the scale default.
    /// </summary>
    public int PoleDisplayBaudRate { get; set; } = 9600;

    public bool PoleDisplaySendDecimalPoint { get; set; } = false;

    public bool PrintReceiptEnabled { get; set; } = true;

    public bool OpenCashDrawerOnPrint { get; set; } = false;

    /// <summary>
    /// The drawer command is kept as hex text, but IReceiptPrinter takes it as a byte array, so it
    /// must be converted before use.
    /// </summary>
    public string? CashDrawerCommandHex { get; set; }

    public string? ReceiptPrinterName { get; set; }

    /// <summary>
    /// Copy count passed to IReceiptPrinter.PrintAsync; defaults to one.
    /// </summary>
    public int ReceiptCopies { get; set; } = 1;

    public string? AdSlideshowFolderPath { get; set; }
}
