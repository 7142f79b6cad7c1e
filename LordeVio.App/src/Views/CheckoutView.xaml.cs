using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LordeVio.App.ViewModels;

namespace LordeVio.App.Views;

/// <summary>
/// Checkout sayfası + barkod tarayıcı klavye köprüsü.
/// Global key listener yok — tarayıcı girdisi bu sayfadaki SearchBox üzerinden akar.
/// </summary>
public partial class CheckoutView : UserControl
{
    /// <summary>
    /// One-shot timer that restores SearchBox focus 500 ms after it is lost; it is restarted on
    /// every loss and stopped as soon as SearchBox regains focus.
    /// </summary>
    private readonly DispatcherTimer _refocusDelay;

    public CheckoutView()
    {
        InitializeComponent();

        Loaded += (_, _) => SearchBox.Focus();

        // PreviewKeyDown tunnels BEFORE the focused TextBox can swallow the key.
        PreviewKeyDown += OnPreviewKeyDown;

        // Sepete eklenen son satırı izlemek için viewmodel değişikliği dinlenir.
        DataContextChanged += OnDataContextChanged;

        // SearchBox odağı kaybettiğinde kısa bir gecikmeden sonra odağı geri al.
        _refocusDelay = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(500) };
        // Stop before refocusing so a single loss produces at most one refocus attempt.
        _refocusDelay.Tick += (_, _) => { _refocusDelay.Stop(); TryRefocusSearchBox(); };
        SearchBox.LostKeyboardFocus += (_, _) => _refocusDelay.Start();
        // Focus coming back by any other route cancels the pending refocus.
        SearchBox.GotKeyboardFocus += (_, _) => _refocusDelay.Stop();
    }

    /// <summary>Modal paneller açıkken arama kutucuğuna otomatik focus vermeyiz.</summary>
    private static bool IsAutoFocusBlocked(CheckoutViewModel vm) =>
        vm.IsPaymentOpen
        || vm.IsSuspendedListOpen
        || vm.IsSalesHistoryOpen
        || vm.IsCreditCollectionOpen
        || vm.IsMoreMenuOpen
        || vm.PendingWeighedProduct is not null
        || vm.PendingZeroPriceProduct is not null
        || vm.IsProductSearchOpen
        || vm.IsDiscountOpen
        || vm.IsPartnerPickerOpen;

    /// <summary>
    /// SearchBox odağı kaybettiyse ve hiçbir modal panel açık değilse odağı
    /// SearchBox'a geri verir, böylece barkod tarayıcı girdisi kaybolmaz.
    /// </summary>
    private void TryRefocusSearchBox()
    {
        // Ticks can arrive after the view is unloaded; focusing a detached control is skipped.
        if (!IsLoaded) { return; }
        if (DataContext is not CheckoutViewModel vm) { return; }
        if (IsAutoFocusBlocked(vm)) { return; }
        // The timer may fire after focus already came back through a click or handler, so nothing
        // needs doing then.
        if (SearchBox.IsKeyboardFocused) { return; }

        // Overlay search boxes and the quantity box (its Enter hands focus back) keep their focus.
        if (Keyboard.FocusedElement == ProductSearchBox
            || Keyboard.FocusedElement == PartnerSearchBox
            || Keyboard.FocusedElement == QuantityBox)
        {
            return;
        }

        // Returns focus to SearchBox so scanner keystrokes that follow a stray tap still reach it.
        SearchBox.Focus();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous view model so a replaced one neither keeps this view alive
        // nor scrolls it.
        if (e.OldValue is CheckoutViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnCheckoutViewModelPropertyChanged;
        }

        if (e.NewValue is CheckoutViewModel newVm)
        {
            newVm.PropertyChanged += OnCheckoutViewModelPropertyChanged;
        }
    }

    private void OnCheckoutViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only LastAddedLine changes scroll the cart; every other notification is ignored.
        if (e.PropertyName != nameof(CheckoutViewModel.LastAddedLine))
        {
            return;
        }

        // A null LastAddedLine (for example a cleared cart) gives no scroll target.
        if (sender is not CheckoutViewModel vm || vm.LastAddedLine is null)
        {
            return;
        }

        // Defer one layout pass so newly added cart rows are measured before scrolling.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            // Scrolls to the end because new lines are appended at the bottom of the cart.
            CartScrollViewer.ScrollToEnd();
        }));
    }

    /// <summary>
    /// Escape tunneling:
    ///   * Zero-price entry open: Escape cancels the entry.
    ///   * Discount panel open: Escape cancels the discount.
    /// Zero-price entry mode:
    ///   * digits and the decimal separator are routed into the entry buffer,
    ///     Backspace removes the last character, Enter confirms the price.
    ///
    /// Always tunnel these in PreviewKeyDown so focused TextBoxes
    /// (search, quantity) cannot swallow them first.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are ignored until a CheckoutViewModel is bound.
        if (DataContext is not CheckoutViewModel vm)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Zero-price entry is checked before the discount panel, so with both open Escape
            // cancels only the zero-price entry.
            if (vm.PendingZeroPriceProduct is not null)
            {
                if (vm.CancelZeroPriceCommand.CanExecute(null))
                {
                    vm.CancelZeroPriceCommand.Execute(null);
                }
                // Marked handled even when the command cannot execute, so the focused TextBox
                // never sees the Escape.
                e.Handled = true;
                return;
            }
            if (vm.IsDiscountOpen)
            {
                if (vm.CancelDiscountCommand.CanExecute(null))
                {
                    vm.CancelDiscountCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }
            // Escape with neither panel open is left unhandled for the focused control.
            return;
        }

        // Outside zero-price entry, every non-Escape key passes through to the focused control
        // unchanged.
        if (vm.PendingZeroPriceProduct is null) { return; }

        // Zero-price entry mode keypad mapping.

        string? digit = KeyToZeroPriceDigit(e.Key);
        if (digit is not null)
        {
            if (vm.AppendZeroPriceDigitCommand.CanExecute(digit))
            {
                vm.AppendZeroPriceDigitCommand.Execute(digit);
            }
            // Handled unconditionally so the digit never also lands in SearchBox or QuantityBox
            // text.
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Back)
        {
            if (vm.BackspaceZeroPriceCommand.CanExecute(null))
            {
                vm.BackspaceZeroPriceCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            if (vm.ConfirmZeroPriceCommand.CanExecute(null))
            {
                vm.ConfirmZeroPriceCommand.Execute(null);
            }
            // Handling Enter here stops SearchBox_KeyDown from also running a barcode search.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Key mapping for zero-price entry mode: top-row and numpad digits map to
    /// "0".."9"; comma, period and numpad decimal map to ",".
    /// </summary>
    private static string? KeyToZeroPriceDigit(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => ((int)key - (int)Key.NumPad0).ToString(),
        Key.OemComma or Key.OemPeriod or Key.Decimal => ",",
        _ => null,
    };

    /// <summary>
    /// Barkod okuyucu Enter ile bitirdiğinde arama tetiklenir ve odak
    /// SearchBox'ta kalır.
    /// </summary>
    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Scanners end each barcode with Enter; other keys just type into the box.
        if (e.Key != Key.Enter) { return; }

        if (DataContext is CheckoutViewModel vm && vm.SearchCommand.CanExecute(null))
        {
            vm.SearchCommand.Execute(null);
        }
        // Keeps focus here after the search so the next scan goes to SearchBox.
        SearchBox.Focus();
    }

    /// <summary>
    /// Cancel sale requires an explicit confirmation because it voids the full cart.
    /// </summary>
    private void CancelSaleButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CheckoutViewModel vm) { return; }
        // CanExecute is checked before asking, so no confirmation appears when cancelling cannot
        // run.
        if (!vm.CancelSaleCommand.CanExecute(null)) { return; } // empty cart = no action

        var result = AppDialog.Show(
            "Sepetteki tüm ürünler kaldırılacak. Satışı iptal etmek istediğinize emin misiniz?",
            "Satışı İptal Et",
            AppDialogButtons.YesNo,
            AppDialogIcon.Warning);

        if (result == AppDialogResult.Yes)
        {
            vm.CancelSaleCommand.Execute(null);
        }
    }

    private void ClearAllSuspendedSalesButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CheckoutViewModel vm) { return; }
        if (!vm.ClearAllSuspendedSalesCommand.CanExecute(null)) { return; }

        // The count in the message is read before confirmation and shows how many sales will be
        // deleted.
        var result = AppDialog.Show(
            $"Bu terminaldeki {vm.SuspendedSales.Count} bekleyen satışın TÜMÜ silinecek. Emin misiniz?",
            "Bekleyen Satışları Temizle",
            AppDialogButtons.YesNo,
            AppDialogIcon.Warning);

        if (result == AppDialogResult.Yes)
        {
            vm.ClearAllSuspendedSalesCommand.Execute(null);
        }
    }

    /// <summary>
    /// Quantity box Enter hands focus back to the search box.
    /// </summary>
    private void QuantityBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) { return; }

        SearchBox.Focus();
    }

    /// <summary>
    /// Product search: Enter searches, Escape closes the overlay.
    /// </summary>
    private void ProductSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CheckoutViewModel vm) { return; }

        // Escape closes the overlay; its IsVisibleChanged handler then moves focus back.
        if (e.Key == Key.Escape)
        {
            if (vm.CloseProductSearchCommand.CanExecute(null))
            {
                vm.CloseProductSearchCommand.Execute(null);
            }
            return;
        }

        if (e.Key != Key.Enter) { return; }

        if (vm.SearchProductsCommand.CanExecute(null))
        {
            vm.SearchProductsCommand.Execute(null);
        }
    }

    /// <summary>
    /// Customer picker: Enter starts a search, Escape closes the overlay.
    /// </summary>
    private void PartnerSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CheckoutViewModel vm) { return; }

        if (e.Key == Key.Escape)
        {
            if (vm.ClosePartnerPickerCommand.CanExecute(null))
            {
                vm.ClosePartnerPickerCommand.Execute(null);
            }
            return;
        }

        if (e.Key != Key.Enter) { return; }

        if (vm.SearchPartnersCommand.CanExecute(null))
        {
            vm.SearchPartnersCommand.Execute(null);
        }
    }

    /// <summary>
    /// Moves focus into the overlay's search box when it opens, and back to the
    /// main search box when it closes.
    /// </summary>
    private void ProductSearchOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focus is deferred to Loaded priority because the overlay's TextBox cannot take focus
        // until it has been laid out visible.
        if (e.NewValue is bool isOpen && isOpen)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // Focus() sets logical focus and Keyboard.Focus sets keyboard focus; both are
                // called so typing reaches the overlay box.
                ProductSearchBox.Focus();
                Keyboard.Focus(ProductSearchBox);
            }));
        }
        else
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // On close, focus returns to SearchBox only if no other modal panel has opened in
                // the meantime.
                if (DataContext is CheckoutViewModel vm && !IsAutoFocusBlocked(vm))
                {
                    SearchBox.Focus();
                    Keyboard.Focus(SearchBox);
                }
            }));
        }
    }

    /// <summary>
    /// Same focus hand-off as the product search overlay, for the customer picker.
    /// </summary>
    private void PartnerPickerOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool isOpen && isOpen)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                PartnerSearchBox.Focus();
                Keyboard.Focus(PartnerSearchBox);
            }));
        }
        else
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (DataContext is CheckoutViewModel vm && !IsAutoFocusBlocked(vm))
                {
                    SearchBox.Focus();
                    Keyboard.Focus(SearchBox);
                }
            }));
        }
    }
}
