/*
 * Lets the user edit a receipt template's header, line format and footer while a live preview is
 * re-rendered on each edit. LoadAsync fills the three texts from the store's active template. Each
 * change to a text triggers UpdatePreview, which renders a draft template against fixed sample
 * data. SaveAsync writes the texts back as an active template, and both Save and Back return to
 * the settings screen.
 */
using LordeVio.App.Navigation;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.Infrastructure.Hardware.Printing;


namespace LordeVio.App.ViewModels;

/// <summary>
/// Fiş şablonu düzenleyicisi: başlık, satır biçimi ve alt bilgi metinleri ile
/// örnek bir fiş üzerinde canlı önizleme.
/// </summary>
public sealed partial class ReceiptTemplateEditorViewModel : ViewModelBase
{
    private readonly IReceiptTemplateStore _templateStore;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Keeps its default until LoadAsync finds an active template; both the preview draft and the
    /// saved template carry it.
    /// </summary>
    private long _templateId;

    [ObservableProperty] private string _headerText = "";
    [ObservableProperty] private string _lineFormat = "";
    [ObservableProperty] private string _footerText = "";
    [ObservableProperty] private string _preview = "";

    public ReceiptTemplateEditorViewModel(
        IReceiptTemplateStore templateStore,
        INavigationService navigation)
    {
        _templateStore = templateStore;
        _navigation = navigation;
    }

    /// <summary>Düzenleyicide gösterilen kullanılabilir alanların listesi.</summary>
    public string TokenCheatSheet =>
        "{CompanyName} {CompanyAddress} {InvoiceNo} {DateTime} {CashierName}\n" +
        "Satır: {ProductName} {Quantity} {UnitPrice} {LineTotal}\n" +
        "Toplam: {Subtotal} {VatTotal} {GrandTotal} {PaymentMethod} {FiscalReceiptNo}\n" +
        "Örnek: {ProductName,-18}{Quantity,6:0.###}x{UnitPrice,8:0.00}";

    public async Task LoadAsync()
    {
        var template = await _templateStore.GetActiveAsync("", CancellationToken.None);
        if (template is null)
            return;
        _templateId = template.Id;
        // Each assignment raises its OnChanged hook and re-renders the preview, but the toolkit
        // skips the hook when the value is unchanged, so the explicit call below still guarantees
        // one render.
        HeaderText = template.HeaderText;
        LineFormat = template.LineFormat;
        FooterText = template.FooterText;
        UpdatePreview();
    }

    partial void OnHeaderTextChanged(string value) => UpdatePreview();
    partial void OnLineFormatChanged(string value) => UpdatePreview();
    partial void OnFooterTextChanged(string value) => UpdatePreview();

    private void UpdatePreview()
    {
        var draft = new ReceiptTemplate
        {
            Id = _templateId,
            Name = "preview",
            IsActive = false,
            HeaderText = HeaderText,
            LineFormat = LineFormat,
            FooterText = FooterText,
        };
        // The sample totals add up: 2 × 49.90 = 99.80 and 0.350 × 120.00 = 42.00 give 141.80, plus
        // 14.18 VAT makes 155.98. FiscalReceiptNo is left null.
        var sample = new ReceiptModel
        {
            CompanyName = "LordeVio Mağaza",
            CompanyAddress = "Örnek Cadde No:1",
            InvoiceNo = "POS-ornek-0001",
            CashierName = "Kasiyer Adı",
            Lines =
            [
                new ReceiptLineModel("Örnek Ürün A", 2m, 49.90m, 99.80m),
                new ReceiptLineModel("Örnek Ürün B (Tartılı)", 0.350m, 120.00m, 42.00m),
            ],
            Subtotal = 141.80m,
            VatTotal = 14.18m,
            GrandTotal = 155.98m,
            PaymentMethod = "Nakit",
            FiscalReceiptNo = null,
        };
        Preview = ReceiptTemplateEngine.Render(draft, sample);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        IsBusy = true;
        try
        {
            await _templateStore.SaveAsync(new ReceiptTemplate
            {
                Id = _templateId,
                Name = "Varsayılan 80mm Fiş",
                IsActive = true,
                HeaderText = HeaderText,
                LineFormat = LineFormat,
                FooterText = FooterText,
            }, CancellationToken.None);
        }
        finally
        {
            // IsBusy is cleared even if saving throws, but the exception then skips the navigation
            // below, so the editor stays open.
            IsBusy = false;
        }
        _navigation.NavigateTo<SettingsViewModel>();
    }

    [RelayCommand]
    private void Back()
    {
        _navigation.NavigateTo<SettingsViewModel>();
    }
}
