/*
 * Holds the data bound by the customer display window. UpdateCart replaces the cart lines and the
 * formatted total, sets IsIdle when the cart is empty, and also sends the grand total to a pole
 * display when one is configured. While idle, an eight-second timer cycles through image files
 * loaded from the configured ad folder.
 */
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Hardware.Display;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace LordeVio.App;

public sealed class CustomerDisplayState : ObservableObject
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif"];
    private readonly ISettingsStore _settingsStore;
    private readonly PoleDisplayService _poleDisplay;

    public CustomerDisplayState(ISettingsStore settingsStore, PoleDisplayService poleDisplay)
    {
        _settingsStore = settingsStore;
        _poleDisplay = poleDisplay;
        RefreshAdFolder();
        // Boştayken reklam görselleri sırayla gösterilir.
        _adTimer.Tick += (_, _) =>
        {
            // When CurrentAdImage is null, IndexOf gets "" and returns -1, so the next image is
            // index 0. With three images and the current one at index 2, it moves to (2 + 1) % 3 =
            // 0.
            if (IsIdle && AdImages.Count > 1)
                CurrentAdImage = AdImages[(AdImages.IndexOf(CurrentAdImage ?? "") + 1) % AdImages.Count];
        };
        _adTimer.Start();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the timer already exists when the
    /// constructor subscribes to it and starts it. It ticks on the dispatcher of the thread that
    /// created this object.
    /// </summary>
    private readonly DispatcherTimer _adTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    private string? _currentAdImage;
    /// <summary>Müşteri ekranında şu an gösterilen reklam görseli; klasörde görsel yoksa null.</summary>
    public string? CurrentAdImage
    {
        get => _currentAdImage;
        private set => SetProperty(ref _currentAdImage, value);
    }

    public ObservableCollection<CustomerDisplayLine> Lines { get; } = [];

    /// <summary>Müşteri ekranında boştayken gösterilen reklam görsellerinin tam yolları.</summary>
    public ObservableCollection<string> AdImages { get; } = [];

    private string _totalFormatted = "0.00 TL";
    public string TotalFormatted
    {
        get => _totalFormatted;
        set => SetProperty(ref _totalFormatted, value);
    }

    private bool _isIdle = true;
    public bool IsIdle
    {
        get => _isIdle;
        set => SetProperty(ref _isIdle, value);
    }

    public void Clear() => UpdateCart([], 0m, 0m, 0m);

    public void UpdateCart(IEnumerable<CustomerDisplayLine> lines, decimal subtotal, decimal vatTotal, decimal grandTotal)
    {
        Lines.Clear();
        foreach (var line in lines) Lines.Add(line);
        // Formatting uses the current culture set at startup, so 1234.5 with tr-TR becomes
        // "1.234,50 TL".
        TotalFormatted = $"{grandTotal:#,0.00} TL";
        IsIdle = Lines.Count == 0;

        // Rakam göstergesi seçiliyse genel toplam, ayarlardaki Test düğmesinin yaptığı gibi gönderilir.
        var settings = _settingsStore.Load();
        if (settings.ShowCustomerDisplay && settings.CustomerDisplayType == CustomerDisplayType.DigitDisplay)
            _poleDisplay.TryShowAmount(settings.PoleDisplayPortName, settings.PoleDisplayBaudRate, grandTotal, settings.PoleDisplaySendDecimalPoint, out _);
    }

    public void RefreshAdFolder()
    {
        AdImages.Clear();
        var folder = _settingsStore.Load().AdSlideshowFolderPath;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder).Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).Order())
                AdImages.Add(file);
        CurrentAdImage = AdImages.FirstOrDefault();
    }
}

public sealed class CustomerDisplayLine
{
    public required string ProductName { get; init; }
    public required string UnitName { get; init; }
    public required string UnitAbbreviation { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal UnitPriceGross { get; init; }
    public decimal VatRate { get; init; }
    public decimal LineTotal { get; init; }
}
