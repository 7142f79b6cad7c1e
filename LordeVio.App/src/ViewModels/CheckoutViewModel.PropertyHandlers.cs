/*
 * Declares the checkout screen's overlay and entry state as CommunityToolkit observable
 * properties, plus the generated change hooks that keep derived values current. Opening or closing
 * an overlay, or setting a pending product, raises a notification for the computed
 * IsAnyOverlayOpen so bindings re-read it. Typed amounts are parsed into decimals with either
 * comma or dot as the decimal separator, and the parsed values then drive the change and discount
 * previews.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.Core.Domain;
using LordeVio.Infrastructure.Data;

namespace LordeVio.App.ViewModels;

public sealed partial class CheckoutViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty]
    private bool isDiscountOpen;

    /// <summary>
    /// Raw typed discount; every edit recomputes the preview.
    /// </summary>
    [ObservableProperty]
    private string discountEntryText = string.Empty;

    [ObservableProperty]
    private decimal discountPreviewPercent;

    [ObservableProperty]
    private decimal discountPreviewNetAmount;

    [ObservableProperty]
    private decimal discountPreviewGrossAmount;

    partial void OnIsDiscountOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnDiscountEntryTextChanged(string value) => RecalculateDiscountPreview();

    /// <summary>
    /// The same entry text means something different in each mode, so the preview is recomputed and
    /// the displayed unit suffix is refreshed.
    /// </summary>
    partial void OnIsDiscountAmountModeChanged(bool value)
    {
        RecalculateDiscountPreview();
        OnPropertyChanged(nameof(DiscountUnitSuffix));
    }

    [ObservableProperty]
    private Product? pendingZeroPriceProduct;

    /// <summary>
    /// Starts at one unit.
    /// </summary>
    [ObservableProperty]
    private decimal pendingZeroPriceQuantity = 1m;

    [ObservableProperty]
    private bool isProductSearchOpen;

    [ObservableProperty]
    private string productSearchText = string.Empty;

    [ObservableProperty]
    private bool isProductSearchKeyboardOpen;

    [ObservableProperty]
    private string zeroPriceEntryText = string.Empty;

    [ObservableProperty]
    private bool isZeroPriceEntryMandatory;

    [ObservableProperty]
    private decimal paidTotal;

    [ObservableProperty]
    private decimal remainingDue;

    [ObservableProperty]
    private bool isSalesHistoryOpen;

    /// <summary>
    /// Changing the selection makes the older and newer navigation commands re-check whether they
    /// can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectOlderSaleCommand))]
    [NotifyCanExecuteChangedFor(nameof(SelectNewerSaleCommand))]
    private SaleHistoryEntry? selectedHistorySale;

    [ObservableProperty]
    private decimal historyDayTotal;

    partial void OnIsCreditCollectionOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    /// <summary>
    /// Any change to the collection method or amount drops the stored pending id, so a later step
    /// starts without it.
    /// </summary>
    partial void OnCollectionMethodChanged(PaymentMethod value)
        => _pendingCollectionId2 = null;

    partial void OnCollectionAmountTextChanged(string value)
    {
        _pendingCollectionId2 = null;
        // Example: "12,50" becomes 12.50. "1,234.5" becomes "1.234.5", which fails to parse, so
        // the amount is 0. Empty text also gives 0.
        CollectionAmount = decimal.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var amount) ? amount : 0m;
    }

    partial void OnIsPartnerPickerOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnPartnerSearchTextChanged(string value)
    {
        // Below three trimmed characters, the results are cleared and a hint is shown. At three or
        // more characters, this hook does nothing.
        if (value.Trim().Length < 3)
        {
            PartnerSearchResults.Clear();
            PartnerSearchStatusText = "Aramak için en az 3 karakter yazın.";
        }
    }

    partial void OnPendingWeighedProductChanged(Product? value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnIsPaymentOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnSelectedPaymentMethodChanged(PaymentMethod value) => RecalculateChange();

    partial void OnCashTenderedTextChanged(string value)
    {
        var text = value.Trim().Replace(',', '.');
        // Setting CashTendered fires its own hook, so every text edit flows on to
        // RecalculateChange.
        CashTendered = decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture,
            out var amount) ? amount : 0m;
    }

    partial void OnCashTenderedChanged(decimal value) => RecalculateChange();

    partial void OnIsSuspendedListOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnIsMoreMenuOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnIsProductSearchOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnPendingZeroPriceProductChanged(Product? value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    partial void OnIsSalesHistoryOpenChanged(bool value)
        => OnPropertyChanged(nameof(IsAnyOverlayOpen));

    /// <summary>
    /// IsHistoryToday depends on HistoryDay, so its bindings are refreshed here.
    /// </summary>
    partial void OnHistoryDayChanged(DateTime value)
        => OnPropertyChanged(nameof(IsHistoryToday));
}
