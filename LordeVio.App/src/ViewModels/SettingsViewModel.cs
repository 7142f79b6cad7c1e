/*
 * Backs the settings screen: Load copies the stored settings and the ini device key into bindable
 * properties, and the commands test hardware, connect the device or write the values back. Load
 * first fills the form from the store. It then starts a background read of the cached terminal
 * config, which may fill fiscal fields that are still empty. Save and ConnectDeviceAsync both
 * reload the store before writing, so fields this form does not edit keep their stored values.
 * Hardware tests use the unsaved form values.
 */
using LordeVio.App.Navigation;
using LordeVio.App.Theming;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Printing;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware.Display;
using LordeVio.Infrastructure.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO.Ports;
using System.Printing;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace LordeVio.App.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Injected services. The constructor only stores them; all reading and writing happens in
    /// Load, the commands and the change hooks.
    /// </summary>
    private readonly ISettingsStore _settingsStore;
    private readonly IScaleService _scaleService;
    private readonly CatalogSyncService _catalogSync;
    private readonly ISessionContext _session;
    private readonly INavigationService _navigation;
    private readonly CustomerDisplayManager _customerDisplayManager;
    private readonly CustomerDisplayState _customerDisplayState;
    private readonly CachedTerminalConfigStore _terminalConfigCache;
    private readonly IKernelApiClient _api;
    private readonly Infrastructure.Shared.SharedDb _sharedDb;
    private readonly LicenseService _license;
    private readonly PoleDisplayService _poleDisplay;
    private readonly IReceiptPrinter _receiptPrinter;

    public SettingsViewModel(
        ISettingsStore settingsStore,
        IScaleService scaleService,
        CatalogSyncService catalogSync,
        ISessionContext session,
        INavigationService navigation,
        CustomerDisplayManager customerDisplayManager,
        CustomerDisplayState customerDisplayState,
        CachedTerminalConfigStore terminalConfigCache,
        IKernelApiClient api,
        Infrastructure.Shared.SharedDb sharedDb,
        LicenseService license,
        PoleDisplayService poleDisplay,
        IReceiptPrinter receiptPrinter)
    {
        _settingsStore = settingsStore;
        _scaleService = scaleService;
        _catalogSync = catalogSync;
        _session = session;
        _navigation = navigation;
        _customerDisplayManager = customerDisplayManager;
        _customerDisplayState = customerDisplayState;
        _terminalConfigCache = terminalConfigCache;
        _api = api;
        _sharedDb = sharedDb;
        _license = license;
        _poleDisplay = poleDisplay;
        _receiptPrinter = receiptPrinter;
    }

    /// <summary>
    /// True once the cached terminal config read finds a config; it is never reset to false unless
    /// that read returns null.
    /// </summary>
    [ObservableProperty] private bool _isTerminalCentrallyManaged;
    [ObservableProperty] private string _receiptPrefixDisplay = "";

    public string DatabasePath => _sharedDb.FilePath;

    /// <summary>
    /// When the ini file supplies a device key, Load uses it instead of the stored key.
    /// </summary>
    public bool IsDeviceKeyFromIni => Infrastructure.Shared.PosPaths.IniDeviceKey() is not null;

    public LicenseService License => _license;

    [RelayCommand]
    private void OpenIni() => IniHelper.OpenIniFile();

    [RelayCommand]
    private void EnterLicense() => _license.ShowActivationDialog(false);

    [RelayCommand]
    private void RemoveLicense() => _license.RemoveWithConfirmation();

    [RelayCommand]
    private void CopyMachineId() => _license.CopyMachineId();

    public AppThemeMode[] AvailableThemeModes => Enum.GetValues<AppThemeMode>();

    [RelayCommand]
    private void SetThemeDark() => ThemeMode = AppThemeMode.Dark;

    [RelayCommand]
    private void SetThemeLight() => ThemeMode = AppThemeMode.Light;

    public bool IsDigitDisplay => CustomerDisplayType == CustomerDisplayType.DigitDisplay;

    /// <summary>
    /// The setter ignores false, so a radio button being unchecked does not change the display
    /// type; only the button being checked sets it.
    /// </summary>
    public bool IsMonitorDisplay
    {
        get => CustomerDisplayType == CustomerDisplayType.Monitor;
        set
        {
            if (value) CustomerDisplayType = CustomerDisplayType.Monitor;
        }
    }

    /// <summary>
    /// The generated setter also raises change notifications for the three derived bool properties,
    /// so radio buttons bound to them refresh.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsDigitDisplay))]
    [NotifyPropertyChangedFor(nameof(IsMonitorDisplay))]
    [NotifyPropertyChangedFor(nameof(IsDigitDisplaySelected))]
    [ObservableProperty] private CustomerDisplayType _customerDisplayType;

    public bool IsDigitDisplaySelected
    {
        get => IsDigitDisplay;
        set
        {
            if (value) CustomerDisplayType = CustomerDisplayType.DigitDisplay;
        }
    }

    [ObservableProperty] private string _poleDisplayPortName = "";
    [ObservableProperty] private int _poleDisplayBaudRate = 9600;
    [ObservableProperty] private bool _poleDisplaySendDecimalPoint = true;
    [ObservableProperty] private string _poleDisplayTestResult = "";

    /// <summary>
    /// Same two rates that Load accepts; any other stored rate is shown as 9600.
    /// </summary>
    public int[] AvailablePoleBaudRates => new[] { 2400, 9600 };

    [ObservableProperty] private int _receiptCopies = 1;

    [ObservableProperty] private string _deviceName = "";
    [ObservableProperty] private string _warehouseName = "";
    [ObservableProperty] private string _deviceKey = "";
    [ObservableProperty] private string _connectionMessage = "";
    [ObservableProperty] private bool _connectionOk;

    /// <summary>
    /// Asked of the system on every read, so ports plugged in later appear when the binding
    /// re-reads.
    /// </summary>
    public string[] AvailablePorts => SerialPort.GetPortNames();
    public Parity[] AvailableParities => Enum.GetValues<Parity>();
    public StopBits[] AvailableStopBits => Enum.GetValues<StopBits>();

    [ObservableProperty] private string _selectedPortName = "";
    [ObservableProperty] private int _baudRate = 9600;
    [ObservableProperty] private Parity _selectedParity = Parity.None;
    [ObservableProperty] private int _dataBits = 8;
    [ObservableProperty] private StopBits _selectedStopBits = StopBits.One;
    [ObservableProperty] private bool _scaleEnabled;
    [ObservableProperty] private string _testResult = "";

    public FiscalMode[] AvailableFiscalModes => Enum.GetValues<FiscalMode>();

    [ObservableProperty] private FiscalMode _selectedFiscalMode;
    [ObservableProperty] private string _pavoSerialNumber = "";
    [ObservableProperty] private string _pavoIpAddress = "";
    [ObservableProperty] private bool _pavoUseHttp;
    /// <summary>
    /// Default plain port; OnPavoUseHttpChanged swaps it with 4568.
    /// </summary>
    [ObservableProperty] private int _pavoPort = 4567;
    [ObservableProperty] private string _weighedUnitCodesText = "KGM, GRM";
    [ObservableProperty] private AppThemeMode _themeMode;
    [ObservableProperty] private bool _showCustomerDisplay;
    [ObservableProperty] private string _adSlideshowFolderPath = "";
    [ObservableProperty] private bool _printReceiptEnabled = true;
    [ObservableProperty] private bool _openCashDrawerOnPrint = true;
    [ObservableProperty] private string _selectedPrinterName = "";

    /// <summary>
    /// Lists local print queue names on every read. Any exception from the print system gives an
    /// empty list instead of failing the binding.
    /// </summary>
    public string[] AvailablePrinters
    {
        get
        {
            try
            {
                using var server = new LocalPrintServer();
                return server.GetPrintQueues().Select(q => q.Name).ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }
    }

    [ObservableProperty] private string _cashDrawerCommandHex = CashDrawerCommand.Default;
    [ObservableProperty] private string _cashDrawerTestResult = "";

    public void Load()
    {
        // Each value below is normalised for the form. A blank drawer code becomes the default,
        // and a pole baud rate other than 2400 or 9600 becomes 9600. A receipt copy count of 0 or
        // less becomes 1.
        var settings = _settingsStore.Load();
        SelectedPortName = settings.Scale.PortName;
        BaudRate = settings.Scale.BaudRate;
        SelectedParity = settings.Scale.Parity;
        DataBits = settings.Scale.DataBits;
        SelectedStopBits = settings.Scale.StopBits;
        ScaleEnabled = settings.Scale.Enabled;
        SelectedFiscalMode = settings.FiscalMode;
        PavoSerialNumber = settings.PavoSerialNumber;
        PavoIpAddress = settings.PavoIpAddress;
        PavoUseHttp = settings.PavoUseHttp;
        PavoPort = settings.PavoPort;
        // Setting ThemeMode fires OnThemeModeChanged, so loading also applies the stored theme to
        // the app.
        ThemeMode = settings.ThemeMode;
        WeighedUnitCodesText = string.Join(", ", settings.WeighedUnitCodes);
        ShowCustomerDisplay = settings.ShowCustomerDisplay;
        AdSlideshowFolderPath = settings.AdSlideshowFolderPath;
        PrintReceiptEnabled = settings.PrintReceiptEnabled;
        OpenCashDrawerOnPrint = settings.OpenCashDrawerOnPrint;
        SelectedPrinterName = settings.ReceiptPrinterName;
        CashDrawerCommandHex = string.IsNullOrWhiteSpace(settings.CashDrawerCommandHex)
            ? CashDrawerCommand.Default
            : settings.CashDrawerCommandHex;
        CashDrawerTestResult = "";
        CustomerDisplayType = settings.CustomerDisplayType;
        PoleDisplayPortName = settings.PoleDisplayPortName;
        PoleDisplayBaudRate = settings.PoleDisplayBaudRate is 2400 or 9600 ? settings.PoleDisplayBaudRate : 9600;
        PoleDisplaySendDecimalPoint = settings.PoleDisplaySendDecimalPoint;
        PoleDisplayTestResult = "";
        ReceiptCopies = settings.ReceiptCopies <= 0 ? 1 : settings.ReceiptCopies;

        // The ini key wins over the stored key; the stored key is used only when the ini has none.
        DeviceKey = Infrastructure.Shared.PosPaths.IniDeviceKey() ?? settings.DeviceKey;
        ConnectionMessage = "";
        DeviceName = _session.DeviceName ?? "(bağlı değil)";
        WarehouseName = settings.DefaultWarehouseName;
        // Not awaited. Fiscal fields set above may be overwritten later by LoadTerminalConfigAsync
        // once the cache answers.
        _ = LoadTerminalConfigAsync();
    }

    /// <summary>
    /// Reads the cached terminal config and shows its receipt prefix. Its fiscal values are copied
    /// only when the local fiscal mode is None and both the serial number and the IP are blank.
    /// Example: mode None, serial "", IP "", config mode "pavo" gives Pavo with the config's
    /// serial, IP, HTTP flag and port. Any local fiscal value blocks the copy.
    /// </summary>
    private async Task LoadTerminalConfigAsync()
    {
        var config = await _terminalConfigCache.GetAsync();
        IsTerminalCentrallyManaged = config is not null;
        if (config is null) return;

        ReceiptPrefixDisplay = config.ReceiptPrefix;

        if (SelectedFiscalMode != FiscalMode.None
            || !string.IsNullOrWhiteSpace(PavoSerialNumber)
            || !string.IsNullOrWhiteSpace(PavoIpAddress))
        {
            return;
        }

        // Only the exact string "pavo" maps to Pavo; any other config value maps to None.
        SelectedFiscalMode = config.FiscalMode == "pavo" ? FiscalMode.Pavo : FiscalMode.None;
        PavoSerialNumber = config.PavoSerialNumber;
        PavoIpAddress = config.PavoIpAddress;
        // Setting PavoUseHttp before PavoPort matters: the change hook may adjust the port, and
        // the next line then overwrites it with the config's port.
        PavoUseHttp = config.PavoUseHttp;
        PavoPort = config.PavoPort;
    }

    [RelayCommand]
    private async Task ConnectDeviceAsync()
    {
        // Checks the key before any network or store work: it must be non-blank after trimming and
        // contain a dot.
        var key = DeviceKey.Trim();
        ConnectionOk = false;

        if (key.Length == 0)
        {
            ConnectionMessage = "Cihaz anahtarı zorunludur.";
            return;
        }

        if (!key.Contains('.'))
        {
            ConnectionMessage = "Cihaz anahtarı \"kimlik.gizli-anahtar\" biçiminde olmalıdır — LanvelixKasa > Cihazlar ekranından kopyalayın.";
            return;
        }

        IsBusy = true;
        ConnectionMessage = "Bağlanılıyor…";

        var settings = _settingsStore.Load();
        // Kept so a failed login can put the previous key back.
        var oldKey = settings.DeviceKey;

        try
        {
            // The new key is stored before the login call. The catch block restores the old key if
            // anything later in the try throws.
            settings.DeviceKey = key;
            _settingsStore.Save(settings);

            var result = await _api.DeviceLoginAsync(key);
            _session.SetDeviceSession(result.Token, result.DeviceName);

            try
            {
                // A catalog refresh failure is swallowed, so a successful login is still reported
                // as connected.
                await _catalogSync.RefreshAsync();
            }
            catch
            {
            }

            DeviceKey = key;
            DeviceName = result.DeviceName;
            // Read from the store after the refresh rather than kept from before it.
            WarehouseName = _settingsStore.Load().DefaultWarehouseName;
            ConnectionOk = true;
            ConnectionMessage = $"Bağlantı başarılı: {result.DeviceName}";

            _ = LoadTerminalConfigAsync();
        }
        catch (Exception ex)
        {
            // Reloads before restoring, so only the key is rolled back and any other stored
            // changes made during the attempt survive.
            settings = _settingsStore.Load();
            settings.DeviceKey = oldKey;
            _settingsStore.Save(settings);

            // API errors show their own message. Any other exception is reported as the database
            // being unreachable, with the shared database path.
            ConnectionMessage = ex is KernelApiException
                ? ex.Message
                : $"Veritabanına ulaşılamadı ({_sharedDb.FilePath}) — lordevio.ini yolunu ve ağ bağlantısını kontrol edin.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ResetDeviceConnection()
    {
        // Clears the key and default warehouse in the store, then moves to device setup. The live
        // session is not touched here.
        var settings = _settingsStore.Load();
        settings.DeviceKey = "";
        settings.DefaultWarehouseId = "";
        settings.DefaultWarehouseName = "";
        _settingsStore.Save(settings);

        _navigation.NavigateTo<DeviceSetupViewModel>();
    }

    [RelayCommand]
    private void OpenReceiptTemplateEditor()
    {
        _navigation.NavigateTo<ReceiptTemplateEditorViewModel>();
    }

    [RelayCommand]
    private void SelectAdFolder()
    {
        using var dialog = new WinFormsFolderBrowserDialog
        {
            Description = "Müşteri ekranında gösterilecek reklam/görsel klasörünü seçin",
            UseDescriptionForTitle = true,
            SelectedPath = AdSlideshowFolderPath,
        };

        if (dialog.ShowDialog() == WinFormsDialogResult.OK)
            AdSlideshowFolderPath = dialog.SelectedPath;
    }

    /// <summary>
    /// Sends a fixed sample amount to the pole display with the form's port, rate and decimal-point
    /// choice. The result text shows the formatted sample so the user can compare it with the
    /// display.
    /// </summary>
    [RelayCommand]
    private void TestPoleDisplay()
    {
        var amount = 1234.56m;
        var sample = PoleDisplayService.FormatAmount(amount, PoleDisplaySendDecimalPoint);
        PoleDisplayTestResult = _poleDisplay.TryShowAmount(
            PoleDisplayPortName,
            PoleDisplayBaudRate,
            amount,
            PoleDisplaySendDecimalPoint,
            out var error)
            ? $"Gönderildi: {sample} + CR — göstergede {sample} görünmeli."
            : $"Gönderilemedi: {error}";

        // Runs after success or failure, so the test does not keep the port open.
        _poleDisplay.Close();
    }

    [RelayCommand]
    private async Task TestCashDrawerAsync()
    {
        // An unparsable code stops the test before the printer is contacted.
        if (!CashDrawerCommand.TryParse(CashDrawerCommandHex, out var bytes))
        {
            CashDrawerTestResult = "Geçersiz kod — hex baytları boşlukla ayırın (ör. 1B 70 00 19 FA).";
            return;
        }

        CashDrawerTestResult = "Gönderiliyor…";
        // Uses the printer chosen in the form, which may not be saved yet.
        var ok = await _receiptPrinter.OpenCashDrawerAsync(SelectedPrinterName, bytes);
        CashDrawerTestResult = ok
            ? "Kod yazıcıya gönderildi — çekmece açılmalı."
            : "Gönderilemedi — yazıcı adını/bağlantısını kontrol edin.";
    }

    [RelayCommand]
    private void ResetCashDrawerCommand() => CashDrawerCommandHex = CashDrawerCommand.Default;

    [RelayCommand]
    private void ClearAdFolder() => AdSlideshowFolderPath = "";

    [RelayCommand]
    private void Back()
    {
        // A scale test applied the form's unsaved values; leaving without saving restores the
        // stored ones.
        _scaleService.ApplySettings(_settingsStore.Load().Scale);
        _navigation.NavigateTo<CashierSelectViewModel>();
    }

    /// <summary>
    /// Pushes the unsaved form values into the live scale service, then tries to connect. Back
    /// later restores the stored values.
    /// </summary>
    [RelayCommand]
    private async Task TestScaleAsync()
    {
        ApplyScaleSettings();

        var connected = await _scaleService.TryConnectAsync();
        // Gives the scale 1.5 seconds to send data before LiveWeight is checked. Without it, a
        // working scale would usually report no reading yet.
        await Task.Delay(1500);

        // Three outcomes: no connection, connected with a weight shown to up to three decimals, or
        // connected with no reading yet.
        TestResult = !connected
            ? "Bağlanılamadı — port adını ve kabloyu kontrol edin."
            : _scaleService.LiveWeight is { } weight
                ? $"Bağlandı — okunan değer: {weight:0.###}"
                : "Bağlandı ama henüz veri okunmadı.";
    }

    private void ApplyScaleSettings()
    {
        _scaleService.ApplySettings(new ScaleSettings(
            SelectedPortName, BaudRate, SelectedParity, DataBits, SelectedStopBits, ScaleEnabled));
    }

    [RelayCommand]
    private void Save()
    {
        // Loads first and overwrites only the fields this form edits. Device key and warehouse
        // values stay as stored.
        var settings = _settingsStore.Load();
        settings.Scale = new ScaleSettings(
            SelectedPortName, BaudRate, SelectedParity, DataBits, SelectedStopBits, ScaleEnabled);
        settings.FiscalMode = SelectedFiscalMode;
        settings.PavoSerialNumber = PavoSerialNumber;
        settings.PavoIpAddress = PavoIpAddress;
        settings.PavoUseHttp = PavoUseHttp;
        settings.PavoPort = PavoPort;
        settings.ThemeMode = ThemeMode;
        // Split on commas with blanks dropped and entries trimmed; "KGM, ,GRM " becomes ["KGM",
        // "GRM"].
        settings.WeighedUnitCodes = WeighedUnitCodesText
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        settings.ShowCustomerDisplay = ShowCustomerDisplay;
        settings.AdSlideshowFolderPath = AdSlideshowFolderPath;
        settings.PrintReceiptEnabled = PrintReceiptEnabled;
        settings.OpenCashDrawerOnPrint = OpenCashDrawerOnPrint;
        settings.ReceiptPrinterName = SelectedPrinterName;
        // A code that does not parse is replaced by the default rather than saved; a valid one is
        // saved trimmed.
        settings.CashDrawerCommandHex = CashDrawerCommand.TryParse(CashDrawerCommandHex, out _)
            ? CashDrawerCommandHex.Trim()
            : CashDrawerCommand.Default;
        settings.CustomerDisplayType = CustomerDisplayType;
        settings.PoleDisplayPortName = PoleDisplayPortName;
        settings.PoleDisplayBaudRate = PoleDisplayBaudRate;
        settings.PoleDisplaySendDecimalPoint = PoleDisplaySendDecimalPoint;
        // Clamps so that 0 or a negative count is stored as 1.
        settings.ReceiptCopies = Math.Max(1, ReceiptCopies);
        _settingsStore.Save(settings);

        // Applied after saving, so the scale, customer display and ad folder pick up the new
        // values before navigation.
        ApplyScaleSettings();
        _customerDisplayManager.Refresh();
        _customerDisplayState.RefreshAdFolder();

        _navigation.NavigateTo<CashierSelectViewModel>();
        // Not awaited and errors are swallowed, so a failed catalog refresh never blocks leaving
        // the screen.
        _ = RefreshCatalogAfterSaveAsync();
    }

    private async Task RefreshCatalogAfterSaveAsync()
    {
        try
        {
            await _catalogSync.RefreshAsync();
        }
        catch
        {
        }
    }

    partial void OnPavoUseHttpChanged(bool value)
    {
        // Only swaps between the two default ports; a custom port is kept. Example: 4567 with HTTP
        // switched on becomes 4568, while 5000 stays 5000.
        if (PavoPort is 4567 or 4568)
            PavoPort = value ? 4568 : 4567;
    }

    /// <summary>
    /// Applies the theme as soon as it changes, before Save. Back does not revert it.
    /// </summary>
    partial void OnThemeModeChanged(AppThemeMode value) => ThemeManager.Apply(value);
}
