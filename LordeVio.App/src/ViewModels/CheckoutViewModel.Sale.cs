/*
 * Runs the checkout screen's sale flow: it opens the payment panel, finalizes the sale, shows past
 * sales by day, prints the receipt and offers the bottom menu. All four finalize commands funnel
 * into FinalizeSaleInternalAsync, which validates payments, resolves the sale partner, optionally
 * drives the fiscal device (ÖKC), draws a yearly receipt number, queues an invoice payload for
 * sync, books cash movements, stores a history entry, prints and finally clears the cart. The
 * cart, Payments and the totals are shared state that must still be intact when history and
 * printing read them, so clearing comes last. IsFiscalOutcomeUnknown and LastFiscalError carry
 * fiscal failures between the finalize, cancel and dismiss commands.
 */
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using LordeVio.Core.Printing;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware;
using LordeVio.Infrastructure.Hardware.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;
using System.Windows;

namespace LordeVio.App.ViewModels;

/// <summary>
/// Satış ekranı. Sepet → ödeme → sync_queue kaydı → fiş baskı → sepeti boşalt.
/// </summary>
public sealed partial class CheckoutViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// With an empty cart the panel stays closed; otherwise any earlier attempt's payments are
    /// dropped before the remaining amount is recalculated and prefilled.
    /// </summary>
    [RelayCommand]
    private void OpenPayment()
    {
        if (_cart.Lines.Count == 0) return;
        // Varsayılan ödeme yöntemi: Nakit.
        SelectedPaymentMethod = PaymentMethod.Cash;
        Payments.Clear();
        RecalculatePayments();
        PrefillRemaining();
        IsPaymentOpen = true;
    }

    [RelayCommand]
    private void CancelPayment()
    {
        // While the fiscal device's result is unknown the panel cannot be closed; the cashier must
        // confirm, retry or dismiss first, since the receipt may already have been printed on the
        // device.
        if (IsFiscalOutcomeUnknown) return;
        LastFiscalError = null;
        IsPaymentOpen = false;
    }

    /// <summary>
    /// FinalizeSale and RetryFiscal go through the fiscal device, while ContinueWithoutFiscal and
    /// ConfirmFiscalCompleted skip it and only record the sale.
    /// </summary>
    [RelayCommand]
    private Task FinalizeSaleAsync() => FinalizeSaleInternalAsync(forceNoFiscal: false);

    /// <summary>
    /// ÖKC kullanmadan satışı tamamlar.
    /// </summary>
    [RelayCommand]
    private Task ContinueWithoutFiscalAsync() => FinalizeSaleInternalAsync(forceNoFiscal: true);

    /// <summary>
    /// ÖKC'de fişin kesildiği teyit edildiğinde cihaz yeniden çağrılmadan yalnızca kayıt yapılır.
    /// </summary>
    [RelayCommand]
    private Task ConfirmFiscalCompletedAsync() => FinalizeSaleInternalAsync(forceNoFiscal: true);

    /// <summary>
    /// ÖKC işlemini yeniden dener.
    /// </summary>
    [RelayCommand]
    private Task RetryFiscalAsync() => FinalizeSaleInternalAsync(forceNoFiscal: false);

    [RelayCommand]
    private void DismissFiscalOutcome()
    {
        // Dismissing records nothing; it only clears the fiscal state so CancelPayment works
        // again.
        IsFiscalOutcomeUnknown = false;
        LastFiscalError = null;
    }

    /// <summary>
    /// Every early return leaves the cart and Payments untouched so the cashier can correct and
    /// finalize again; only a fully recorded sale reaches the reset block at the end.
    /// </summary>
    private async Task FinalizeSaleInternalAsync(bool forceNoFiscal)
    {
        ErrorMessage = null;
        // If money is still due, the amount currently entered is first tried as one more payment;
        // the second check then decides whether the sale can go on.
        if (RemainingDue > 0)
        {
            TryAddCurrentPayment();
        }
        if (RemainingDue > 0)
        {
            // TryAddCurrentPayment may already have set a more specific error, which is kept;
            // otherwise the remainder is shown with grouping and two decimals, for example 1234.5
            // as 1,234.50 in the current culture's separators.
            if (ErrorMessage == null)
            {
                ErrorMessage = $"Kalan tutar: {RemainingDue:#,0.00} TL — ödemeyi tamamlayın.";
            }

            return;
        }

        // Veresiye yalnızca seçili bir cariye yazılabilir.
        if (Payments.Any(p => p.Method == PaymentMethod.Credit)
            && _selectedPartnerId == null)
        {
            // The partner picker opens with the Sale purpose so that, once a customer is chosen,
            // the cashier can finalize again.
            ErrorMessage = "Veresiye için önce müşteri (cari) seçin.";
            OpenPartnerPickerCore(PartnerPickerPurpose.Sale);
            return;
        }

        // IsBusy is raised only after the cheap validations, and the outer finally lowers it on
        // every path; earlier fiscal state is cleared so a retry starts fresh.
        IsBusy = true;
        LastFiscalError = null;
        IsFiscalOutcomeUnknown = false;
        try
        {
            var settings = _settingsStore.Load();
            // The same id is given to the fiscal device, the invoice payload, the sync queue entry
            // and the history entry; the UTC timestamp runs to milliseconds, giving 17 digits
            // after the shift id.
            var invoiceId = $"POS-{_session.DeviceId}-{_session.OpenShiftId}-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            string? fiscalReceiptNo = null;

            // The terminal config may be null; later reads of it use null-conditional access.
            var terminalConfig = await _terminalConfigCache.GetAsync();
            var (partnerId, partnerName) = await ResolveSalePartnerAsync(terminalConfig, settings);
            // Checked before the fiscal device is called and the sequence is drawn, so a missing
            // partner neither prints a fiscal receipt nor uses up a receipt number.
            if (string.IsNullOrEmpty(partnerId))
            {
                ErrorMessage = "\"Perakende Müşteri\" carisi henüz bu terminale hiç senkronlanmadı — "
                    + "en az bir kez veritabanı bağlıyken giriş yapıp bekleyin, sonra tekrar deneyin.";
                return;
            }

            if (!forceNoFiscal)
            {
                var device = _fiscalFactory.Resolve(settings.FiscalMode);
                // The waiting flag is raised only for devices that need a connection, and the
                // inner finally lowers it whether the device succeeds, fails or throws.
                IsAwaitingFiscalDevice = device.RequiresConnection;
                try
                {
                    // The device call order is open, then each cart line, then each payment, then
                    // finalize, all on one handle; the payment method goes to the device as the
                    // enum member's name.
                    var handle = await device.OpenSaleAsync(
                        new FiscalSaleContext(invoiceId, DateTime.UtcNow));
                    foreach (var line in _cart.Lines)
                    {
                        await device.AddLineAsync(handle, new FiscalLine(
                            line.ProductName,
                            line.Quantity,
                            line.UnitPrice,
                            line.VatRate,
                            line.DiscountRate,
                            line.UnitCode));
                    }

                    foreach (var pay in Payments)
                    {
                        await device.ApplyPaymentAsync(handle,
                            new FiscalPayment(pay.Method.ToString(), pay.Amount));
                    }

                    var outcome = await device.FinalizeAsync(handle);
                    if (!outcome.Success)
                    {
                        // An unknown outcome blocks CancelPayment until it is resolved, while a
                        // known failure only shows an error; in both cases nothing is queued and
                        // no receipt number is drawn.
                        if (outcome.IsOutcomeUnknown)
                        {
                            IsFiscalOutcomeUnknown = true;
                        }
                        else
                        {
                            LastFiscalError = outcome.ErrorMessage ?? "ÖKC işlemi tamamlanamadı.";
                        }

                        return;
                    }

                    // A null number here stays null in history and on the printed receipt, as on
                    // the no-fiscal path.
                    fiscalReceiptNo = outcome.FiscalReceiptNo;
                }
                catch (Exception ex)
                {
                    // A thrown device error is treated as a known failure: it sets LastFiscalError
                    // but not IsFiscalOutcomeUnknown, so the panel can still be cancelled.
                    LastFiscalError = ex.Message;
                    return;
                }
                finally
                {
                    IsAwaitingFiscalDevice = false;
                }
            }

            // Fiş öneki terminal yapılandırmasından gelir; 3 karakter değilse "TMP" kullanılır.
            var receiptYear = DateTime.Now.Year;
            var configuredPrefix = terminalConfig?.ReceiptPrefix;
            // For example, a prefix of "ABC" is used as is, while "AB" or a missing config gives
            // "TMP"; the year comes from the local clock, not UTC.
            var receiptPrefix = configuredPrefix != null && configuredPrefix.Length == 3 ? configuredPrefix : "TMP";

            // Numbers are drawn per year and padded to nine digits, so sequence 42 with prefix ABC
            // yields ABC, the four-digit year, then 000000042.
            var sequence = await _receiptSequence.NextAsync(receiptYear);
            var receiptNo = $"{receiptPrefix}{receiptYear}{sequence:000000000}";

            // The anonymous type's member names become the JSON property names. The payments and
            // lines projections are enumerated during Serialize, so they capture the cart before
            // it is cleared below. zero_price_cashier_id holds the cashier id only when some line
            // has a unit price of exactly zero.
            var payload = JsonSerializer.Serialize(new
            {
                invoice_id = invoiceId,
                document_type = "outbound",
                code = "380",
                scenario = "TEMELFATURA",
                partner_id = partnerId,
                warehouse_id = settings.DefaultWarehouseId,
                cashier_id = _session.CashierId,
                cashier_name = _session.CashierName,
                shift_id = _session.OpenShiftId2,
                zero_price_cashier_id = _cart.Lines.Any(l => l.UnitPrice == 0m) ? _session.CashierId : null,
                created_at = DateTime.UtcNow.ToString("O"),
                currency_code = "TRY",
                currency_upgrade_value = 1,
                receipt_no = receiptNo,
                payments = Payments.Select(p => new { method = p.Method.ToString(), amount = p.Amount }),
                lines = _cart.Lines.Select(l => new
                {
                    product_id = l.ProductId,
                    product_name = l.ProductName,
                    unit_id = l.UnitId,
                    quantity = l.Quantity,
                    amount_incl_vat = l.UnitPrice,
                    discount_rate = l.DiscountRate,
                    vat_rate_id = l.VatRateId,
                    vat_rate = l.VatRate
                })
            });
            // The invoice is only queued here with invoiceId as its key; sending happens
            // elsewhere, so a sale completes while offline.
            await _syncQueue.EnqueueAsync("CreateInvoice", "POST", "/api/invoices", payload, invoiceId);

            // Veresiye dışındaki tahsilatlar açık vardiyaya kasa hareketi olarak yazılır.
            if (_session.OpenShiftId is long shiftId)
            {
                // Credit payments are skipped, cash maps to SaleCash and every other method to
                // SaleCard; with Cash 50, Card 30 and Credit 20 this writes SaleCash 50 and
                // SaleCard 30.
                foreach (var payment in Payments.Where(p => p.Method != PaymentMethod.Credit))
                {
                    var movementType = payment.Method == PaymentMethod.Cash
                        ? CashMovementType.SaleCash
                        : CashMovementType.SaleCard;
                    await _shiftStore.AddCashMovementAsync(shiftId, movementType, payment.Amount, "", null);
                }
            }

            // History and printing both read the cart, Payments and totals, so they must run
            // before the reset block; history failures are swallowed inside SaveSaleHistoryAsync.
            await SaveSaleHistoryAsync(invoiceId, receiptNo, fiscalReceiptNo, partnerName);
            // The sale is recorded by now, so a printer failure is only reported and the sale
            // still completes.
            try { await PrintReceiptAsync(receiptNo, fiscalReceiptNo); }
            catch (Exception ex) { ErrorMessage = $"Fiş yazdırılamadı: {ex.Message}"; }

            // The view-side lines, discount, selected partner, payments and tendered cash are all
            // reset together, and totals are recalculated for the empty cart.
            _cart.Clear();
            CartLines.Clear();
            LastAddedLine = null;
            CartDiscountRate = 0m;
            RecalculateTotals();
            ClearSelectedPartnerOverride();
            IsPaymentOpen = false;
            Payments.Clear();
            CashTendered = 0m;
        }
        catch (Exception ex)
        {
            // Failures in partner resolution, numbering, queueing or shift writes end up here with
            // the cart kept for another attempt.
            ErrorMessage = $"Satış tamamlanamadı: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Totals and the discount are copied from the view model's current values, and each line's
    /// unit is shortened with CartLineViewModel.Abbreviate.
    /// </summary>
    private async Task SaveSaleHistoryAsync(string invoiceId, string receiptNo, string? fiscalReceiptNo, string partnerName)
    {
        try
        {
            await _saleHistoryStore.AddAsync(_session.DeviceId, new SaleHistoryEntry
            {
                InvoiceId2 = invoiceId,
                ReceiptNo = receiptNo,
                FiscalReceiptNo = fiscalReceiptNo,
                CashierName = _session.CashierName ?? "",
                PartnerName = partnerName,
                CreatedAt = DateTime.Now,
                Subtotal = Subtotal,
                VatTotal = VatTotal,
                DiscountRate = CartDiscountRate,
                DiscountAmount = DiscountAmount,
                GrandTotal = GrandTotal,
                Lines = _cart.Lines.Select(l => new SaleHistoryLine(
                        l.ProductName, l.Quantity,
                        CartLineViewModel.Abbreviate(l.UnitCode, l.UnitName),
                        l.UnitPriceGross, l.VatRate, l.LineTotal))
                    .ToList(),
                Payments = Payments
                    .Select(p => new SaleHistoryPayment(p.MethodName, p.Amount))
                    .ToList()
            });
        }
        catch
        {
            // Geçmiş kaydı başarısız olursa satış yine de tamamlanmış sayılır.
        }
    }

    /// <summary>
    /// Observable backing fields for the credit collection panel; the MVVM toolkit generates the
    /// public properties and change notifications from them.
    /// </summary>
    [ObservableProperty]
    private bool _isCreditCollectionOpen;

    [ObservableProperty]
    private bool _isCreditLoading;

    [ObservableProperty]
    private string? _creditPartnerId;

    [ObservableProperty]
    private string _creditPartnerName = "";

    [ObservableProperty]
    private decimal _creditTotalRemaining;

    [ObservableProperty]
    private decimal _creditSelectedRemaining;

    [ObservableProperty]
    private PaymentMethod _collectionMethod = PaymentMethod.Cash;

    [ObservableProperty]
    private string _collectionAmountText = "";

    [ObservableProperty]
    private decimal _collectionAmount;

    [ObservableProperty]
    private string? _collectionError;

    [ObservableProperty]
    private string? _collectionSuccess;

    /// <summary>
    /// Geçmiş satışlar panelinde gösterilen gün bugün mü.
    /// </summary>
    public bool IsHistoryToday => HistoryDay.Date == DateTime.Today;

    /// <summary>
    /// Geçmiş satışlar panelini bugünkü satışlarla açar.
    /// </summary>
    [RelayCommand]
    private async Task OpenSalesHistoryAsync()
    {
        // The panel always opens on today's date, whatever day was shown before.
        HistoryDay = DateTime.Today;
        IsSalesHistoryOpen = true;
        await LoadHistoryDayAsync();
    }

    [RelayCommand]
    private void CloseSalesHistory() => IsSalesHistoryOpen = false;

    [RelayCommand]
    private Task PreviousHistoryDayAsync()
    {
        HistoryDay = HistoryDay.AddDays(-1);
        return LoadHistoryDayAsync();
    }

    [RelayCommand(CanExecute = nameof(CanGoNextHistoryDay))]
    private Task NextHistoryDayAsync()
    {
        HistoryDay = HistoryDay.AddDays(1);
        return LoadHistoryDayAsync();
    }

    /// <summary>
    /// Stepping forward stops at today, so a future day can never be loaded.
    /// </summary>
    private bool CanGoNextHistoryDay() => HistoryDay.Date < DateTime.Today;

    [RelayCommand]
    private Task HistoryTodayAsync()
    {
        HistoryDay = DateTime.Today;
        return LoadHistoryDayAsync();
    }

    [RelayCommand(CanExecute = nameof(CanSelectOlderSale))]
    private void SelectOlderSale()
    {
        // Moves one index forward in HistorySales; CanSelectOlderSale ensures that element exists.
        // With three sales and index 1 selected, older gives index 2 and newer gives index 0.
        SelectedHistorySale = HistorySales[HistorySales.IndexOf(SelectedHistorySale!) + 1];
    }

    /// <summary>
    /// Both guards return false when nothing is selected, which also covers an empty list.
    /// </summary>
    private bool CanSelectOlderSale() =>
        SelectedHistorySale is not null && HistorySales.IndexOf(SelectedHistorySale) < HistorySales.Count - 1;

    [RelayCommand(CanExecute = nameof(CanSelectNewerSale))]
    private void SelectNewerSale()
    {
        SelectedHistorySale = HistorySales[HistorySales.IndexOf(SelectedHistorySale!) - 1];
    }

    private bool CanSelectNewerSale() =>
        SelectedHistorySale is not null && HistorySales.IndexOf(SelectedHistorySale) > 0;

    private async Task LoadHistoryDayAsync()
    {
        try
        {
            // On a read failure the previous day's list and total stay on screen and only an error
            // is shown.
            var sales = await _saleHistoryStore.GetByDayAsync(_session.DeviceId, HistoryDay);
            HistorySales.Clear();
            foreach (var sale in sales)
            {
                HistorySales.Add(sale);
            }

            HistoryDayTotal = sales.Sum(s => s.GrandTotal);
            // The first sale is selected, or null when the day has no sales.
            SelectedHistorySale = HistorySales.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Geçmiş satışlar okunamadı: {ex.Message}";
        }
    }

    /// <summary>
    /// Any failure, including a network error, returns null instead of throwing, so the caller gets
    /// one null case to handle.
    /// </summary>
    private async Task<WalkInPartnerDto?> TryGetWalkInPartnerAsync()
    {
        try
        {
            return await _api.GetWalkInPartnerAsync();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Etkin şablonla fişi basar; fiş basımı kapalıysa ya da şablon yoksa yalnızca
    /// (ayarlıysa) kasa çekmecesini açar.
    /// </summary>
    private async Task PrintReceiptAsync(string receiptNo, string? fiscalReceiptNo)
    {
        var printSettings = _settingsStore.Load();
        // The drawer command is used only when opening the drawer is enabled and the hex setting
        // parses; otherwise it is null and no drawer pulse is sent.
        byte[]? drawerCommand = printSettings.OpenCashDrawerOnPrint
            && CashDrawerCommand.TryParse(printSettings.CashDrawerCommandHex, out var parsedCommand)
                ? parsedCommand
                : null;

        // With printing disabled or no active template, the drawer can still open on its own, but
        // nothing is printed.
        var template = printSettings.PrintReceiptEnabled
            ? await _templateStore.GetActiveAsync("")
            : null;
        if (template is null)
        {
            if (drawerCommand is not null)
            {
                await _printer.OpenCashDrawerAsync(printSettings.ReceiptPrinterName, drawerCommand);
            }

            return;
        }

        var model = new ReceiptModel
        {
            InvoiceNo = receiptNo,
            CashierName = MaskCashierName(_session.CashierName ?? ""),
            Lines = _cart.Lines
                .Select(l => new ReceiptLineModel(l.ProductName, l.Quantity, l.UnitPriceGross, l.LineTotal))
                .ToList(),
            Subtotal = Subtotal,
            VatTotal = VatTotal,
            GrandTotal = GrandTotal,
            PaymentMethod = Payments.Count == 1
                ? Payments[0].MethodName
                : string.Join(" + ", Payments.Select(p => p.Label)),
            FiscalReceiptNo = fiscalReceiptNo
        };

        var text = ReceiptTemplateEngine.Render(template, model);
        await _printer.PrintAsync(text, drawerCommand, printSettings.ReceiptPrinterName, printSettings.ReceiptCopies);
    }

    /// <summary>
    /// Keeps every word but the last and shortens the last to its upper-cased initial, so "first
    /// middle last" becomes "first middle L."; a single word or empty text is returned unchanged,
    /// and repeated spaces are collapsed.
    /// </summary>
    private static string MaskCashierName(string fullName)
    {
        var parts = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 1)
        {
            return fullName;
        }

        var first = string.Join(' ', parts[..^1]);
        var lastInitial = parts[^1][..1].ToUpperInvariant();
        return $"{first} {lastInitial}.";
    }

    /// <summary>
    /// Bottom menu commands.
    /// </summary>
    [RelayCommand]
    private void OpenMoreMenu() => IsMoreMenuOpen = true;

    [RelayCommand]
    private void CloseMoreMenu() => IsMoreMenuOpen = false;

    /// <summary>
    /// Both menu commands leave the checkout screen through the navigation service.
    /// </summary>
    [RelayCommand]
    private void OpenShiftClose()
    {
        _navigation.NavigateTo<ShiftCloseViewModel>();
    }

    [RelayCommand]
    private void OpenEndOfDayReport()
    {
        _navigation.NavigateTo<EndOfDayReportViewModel>();
    }

    /// <summary>
    /// Unsubscribing matters because the scale service and connectivity state would otherwise keep
    /// this view model alive through their handlers; the status timer is stopped too.
    /// </summary>
    public void Dispose()
    {
        _scaleService.WeightChanged -= OnWeightChanged;
        _connectivityState.Changed -= OnConnectivityChanged;
        _syncStatusTimer.Stop();
    }
}
