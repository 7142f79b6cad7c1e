/*
 * Runs the cart side of a point-of-sale checkout: applying a cart discount, suspending, recalling
 * and cancelling carts, barcode and name search, entry of zero-priced and weighed products,
 * quick-screen buttons, and the payment keypad. Products reach the cart through
 * SelectProductAsync, which holds weighed items for a scale reading and sends unpriced items
 * through TryAddProductAsync's policy checks before AddLine. The domain cart `_cart` and the
 * view-model list `CartLines` are kept in parallel, and every path that adds, removes or clears
 * lines touches both. Each such change ends in RecalculateTotals, which copies the totals,
 * recomputes change, updates the customer display and schedules a draft save. Payment rows build
 * up in Payments; RecalculatePayments derives the paid, remaining and change amounts, and
 * PrefillRemaining seeds the cash entry with the amount still due.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.Infrastructure.Data;

namespace LordeVio.App.ViewModels;

public sealed partial class CheckoutViewModel : ViewModelBase, IDisposable
{
    [RelayCommand]
    private void ConfirmDiscount()
    {
        // The preview percent only becomes the cart rate after the permission checks below pass. A
        // value of zero or below skips those checks, so removing a discount needs no permission.
        decimal applied = DiscountPreviewPercent;

        if (applied > 0)
        {
            if (!_session.CanApplyDiscount)
            {
                ShowTransientError("İndirim yapma yetkiniz yok.");
                return;
            }

            // Example: with a limit of 10 and a preview of 15, the command stops here and the cart
            // rate stays unchanged.
            if (applied > _session.MaxDiscountPercent)
            {
                ShowTransientError($"Maksimum indirim yetkiniz %{_session.MaxDiscountPercent:0.##}.");
                return;
            }
        }

        // The rate is stored on the view model as well as on the lines, because AddLine copies
        // CartDiscountRate onto every line created later.
        CartDiscountRate = applied;

        // Every existing line receives the same rate, so a cart-level discount also reaches lines
        // that were added before it.
        foreach (CartLineViewModel line in CartLines)
        {
            line.ApplyDiscountRate(applied);
        }

        // Totals are recomputed once, after every line carries the new rate.
        RecalculateTotals();
        IsDiscountOpen = false;
        DiscountEntryText = "";
    }

    [RelayCommand]
    private void CancelDiscount()
    {
        IsDiscountOpen = false;
        DiscountEntryText = "";
    }

    /// <summary>
    /// Computed from the collection count, so code that refills or clears SuspendedSales raises its
    /// change notification by hand.
    /// </summary>
    public bool IsSuspendedListLarge => SuspendedSales.Count > 10;

    private void OnWeightChanged(object? sender, decimal? weight)
    {
        // The update is queued on the application dispatcher so that LiveWeight is set on the UI
        // thread; when there is no current application, nothing is set.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => LiveWeight = weight);
    }

    private async Task SuspendCurrentCartAsync()
    {
        // The store receives the cart before it is cleared below; null cashier fields are stored
        // as empty strings.
        await _suspendedSaleStore.SuspendAsync(
            _session.DeviceId,
            _session.CashierId ?? "",
            _session.CashierName ?? "",
            _cart,
            CancellationToken.None);

        // Both the domain cart and its view-model list are emptied, and the discount rate and
        // partner override are reset, so the next sale starts empty.
        _cart.Clear();
        CartLines.Clear();
        LastAddedLine = null;
        CartDiscountRate = 0;
        RecalculateTotals();
        ClearSelectedPartnerOverride();
    }

    [RelayCommand]
    private async Task SuspendSaleAsync()
    {
        // An empty cart is never suspended.
        if (_cart.Lines.Count == 0) return;
        await SuspendCurrentCartAsync();
    }

    [RelayCommand]
    private void CancelSale()
    {
        // Performs the same reset as suspending, but nothing is stored, so the lines are
        // discarded.
        if (_cart.Lines.Count == 0) return;

        _cart.Clear();
        CartLines.Clear();
        LastAddedLine = null;
        CartDiscountRate = 0;
        RecalculateTotals();
        ClearSelectedPartnerOverride();
    }

    [RelayCommand]
    private async Task OpenSuspendedSalesAsync()
    {
        // The list is cleared before the await, so it stays empty while the store loads.
        SuspendedSales.Clear();
        var all = await _suspendedSaleStore.GetAllAsync(_session.DeviceId, CancellationToken.None);
        foreach (var s in all) SuspendedSales.Add(s);
        // IsSuspendedListLarge depends on the collection count, so its notification is raised
        // after the list is refilled.
        OnPropertyChanged(nameof(IsSuspendedListLarge));
        IsSuspendedListOpen = true;
    }

    [RelayCommand]
    private async Task ClearAllSuspendedSalesAsync()
    {
        // The on-screen list is cleared only after the store deletion completes, so a failing
        // delete leaves the list as shown.
        await _suspendedSaleStore.DeleteAllAsync(_session.DeviceId, CancellationToken.None);
        SuspendedSales.Clear();
        OnPropertyChanged(nameof(IsSuspendedListLarge));
    }

    [RelayCommand]
    private void CloseSuspendedSales() => IsSuspendedListOpen = false;

    [RelayCommand]
    private async Task RecallSuspendedSaleAsync(SuspendedSale sale)
    {
        // A recall only goes into an empty cart; it never merges with lines already present.
        if (_cart.Lines.Count > 0)
        {
            ErrorMessage = "Önce mevcut sepeti tamamlayın ya da askıya alın.";
            return;
        }

        try
        {
            // The stored copy is removed before its lines are restored; if deletion fails, the
            // cart stays empty and the sale remains in the store.
            await _suspendedSaleStore.DeleteAsync(sale.Id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Satış geri çağrılamadı, tekrar deneyin: " + ex.Message;
            return;
        }

        // Each stored line object is added to the cart as is, and its view model starts with that
        // line's own quantity.
        foreach (var line in sale.Lines)
        {
            _cart.Lines.Add(line);
            CartLines.Add(CreateLineViewModel(line, line.Quantity));
        }

        // The last recalled line becomes the highlighted one; a sale with no lines leaves none
        // highlighted.
        LastAddedLine = CartLines.Count > 0 ? CartLines[^1] : null;
        RecalculateTotals();
        IsSuspendedListOpen = false;
    }

    [RelayCommand]
    private async Task LockAsync()
    {
        // Only a non-empty cart is saved as a draft, together with the cart discount rate; the
        // draft timer is stopped first so it does not start another save.
        if (_cart.Lines.Count > 0)
        {
            _cartDraftTimer.Stop();
            await _cartDraftStore.SaveAsync(
                _session.DeviceId,
                _cart,
                CartDiscountRate,
                CancellationToken.None);
        }

        // The cashier is cleared only after the draft save has finished, and then navigation moves
        // to cashier selection.
        _session.ClearCashier();
        _navigation.NavigateTo<CashierSelectViewModel>();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The search box is treated only as a barcode here; searches by name go through
        // SearchProductsAsync.
        string text = SearchText.Trim();

        if (text.Length == 0)
        {
            return;
        }

        ErrorMessage = null;
        BarcodeMatch? match = await _catalogStore.FindByBarcodeAsync(text);

        if (match is null)
        {
            SearchText = "";
            ShowTransientError("Ürün bulunamadı — ada göre aramak için \"Ürün Ara\" butonunu kullanın.");
            return;
        }

        SearchText = "";

        // A barcode that carries its own quantity fills the multiplier entry, which
        // SelectProductAsync then reads. Example: a scanned quantity of 1.250 becomes "1.25".
        if (match.Quantity is decimal scannedQuantity)
        {
            QuantityMultiplierText = scannedQuantity.ToString("0.###", CultureInfo.InvariantCulture);
        }

        await SelectProductAsync(match.Product);
    }

    /// <summary>
    /// Callers fire and forget this method. Each call takes a new token, and after three seconds
    /// the message is cleared only if no newer call has taken a token since. Example: errors at 0 s
    /// and 2 s leave the second one visible until 5 s.
    /// </summary>
    private async void ShowTransientError(string message)
    {
        ErrorMessage = message;
        int token = ++_transientErrorToken;
        await Task.Delay(3000);

        if (_transientErrorToken == token)
        {
            ErrorMessage = null;
        }
    }

    [RelayCommand]
    private void OpenProductSearch()
    {
        // Opening resets the query and any earlier results, and the on-screen keyboard starts
        // hidden.
        ProductSearchText = "";
        SearchResults.Clear();
        IsProductSearchOpen = true;
        IsProductSearchKeyboardOpen = false;
    }

    [RelayCommand]
    private void CloseProductSearch()
    {
        IsProductSearchOpen = false;
        IsProductSearchKeyboardOpen = false;
        SearchResults.Clear();
    }

    [RelayCommand]
    private void ToggleProductSearchKeyboard() => IsProductSearchKeyboardOpen = !IsProductSearchKeyboardOpen;

    [RelayCommand]
    private async Task SearchProductsAsync()
    {
        string query = ProductSearchText.Trim();
        // Results are cleared before the empty check, so an empty query leaves no stale results.
        SearchResults.Clear();

        if (query.Length == 0)
        {
            return;
        }

        // At most 30 matches are requested.
        IReadOnlyList<Product> results = await _catalogStore.SearchByNameAsync(query, 30);

        foreach (Product product in results)
        {
            SearchResults.Add(product);
        }

        // An empty result only shows a short-lived message; the search popup stays open.
        if (results.Count == 0)
        {
            ShowTransientError("Ürün bulunamadı.");
        }
    }

    // Sale-policy evaluation uses the locally cached settings — the cashier flow must not block on
    // the network.
    private SalePolicyDto GetCachedSalePolicy()
    {
        // Only the three zero-price flags are taken from the loaded settings.
        PosSettings settings = _settingsStore.Load();
        return new SalePolicyDto(
            settings.AllowZeroPriceSale,
            settings.RequireApprovalForZeroPrice,
            settings.RequirePriceForUnpricedProducts);
    }

    private Task<bool> TryAddProductAsync(Product product, decimal quantity)
    {
        // Returns true when the product was added or a price prompt was started, and false when
        // policy refused it. The result is wrapped in a completed task because nothing here
        // awaits.
        bool alreadyInCart = _cart.Lines.Any(l => l.ProductId == product.ProductId);

        if (!product.IsWeighed && alreadyInCart)
        {
            // Merging into an existing line never needs a fresh price prompt.
            AddLine(product, quantity);
            return Task.FromResult(true);
        }

        // Any nonzero default price is added directly; only zero-priced products reach the policy
        // checks below.
        if (product.DefaultPrice != 0m)
        {
            AddLine(product, quantity);
            return Task.FromResult(true);
        }

        SalePolicyDto policy = GetCachedSalePolicy();

        // Zero-price sale not allowed and price not required means the product is refused. Not
        // allowed but price required starts a mandatory prompt. Allowed starts a voluntary prompt,
        // subject to the role check.
        if (!policy.AllowZeroPriceSale)
        {
            if (!policy.RequirePriceForUnpricedProducts)
            {
                ShowTransientError("Sıfır fiyatlı ürün satışına izin verilmiyor.");
                return Task.FromResult(false);
            }

            // Mandatory flow: cashier must input a price; cancel leaves the product out of the cart
            IsZeroPriceEntryMandatory = true;
            // Setting the pending product marks a price entry as in progress; the product reaches
            // the cart only through ConfirmZeroPrice.
            PendingZeroPriceProduct = product;
            PendingZeroPriceQuantity = quantity;
            ZeroPriceEntryText = "";
            return Task.FromResult(true);
        }

        // Voluntary flow
        bool blockedByRole = policy.RequireApprovalForZeroPrice
            && (_session.CashierRole is not ("manager" or "supervisor"));

        if (blockedByRole)
        {
            ShowTransientError("Sıfır fiyatlı ürün için yönetici onayı gerekli — yönetici/süpervizör rolündeki bir kasiyerle devam edin.");
            return Task.FromResult(false);
        }

        // In the voluntary prompt, the cashier may confirm with an empty or zero entry and sell
        // the product at zero.
        IsZeroPriceEntryMandatory = false;
        PendingZeroPriceProduct = product;
        PendingZeroPriceQuantity = quantity;
        ZeroPriceEntryText = "";
        return Task.FromResult(true);
    }

    [RelayCommand]
    private void AppendZeroPriceDigit(string digit)
    {
        // A second comma is ignored, so the entry holds at most one comma.
        if (digit == "," && ZeroPriceEntryText.Contains(','))
        {
            return;
        }

        ZeroPriceEntryText += digit;
    }

    [RelayCommand]
    private void BackspaceZeroPrice()
    {
        if (ZeroPriceEntryText.Length == 0)
        {
            return;
        }

        ZeroPriceEntryText = ZeroPriceEntryText[..^1];
    }

    [RelayCommand]
    private void ClearZeroPrice() => ZeroPriceEntryText = "";

    [RelayCommand]
    private void ConfirmZeroPrice()
    {
        if (PendingZeroPriceProduct is null)
        {
            return;
        }

        // The comma is turned into a dot and the text is parsed with the invariant culture, so
        // "12,5" reads as 12.5.
        string trimmed = ZeroPriceEntryText.Trim().Replace(',', '.');
        decimal entered;

        // Empty, unparseable or negative input becomes zero rather than an error; the mandatory
        // check below then decides whether zero is acceptable.
        if (trimmed.Length == 0 || !decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out entered) || entered < 0m)
        {
            entered = 0m;
        }

        if (IsZeroPriceEntryMandatory && entered <= 0m)
        {
            ShowTransientError("Bu ürün için fiyat girilmesi zorunlu.");
            return;
        }

        // The operator enters a VAT-INCLUSIVE price; the cart model still works on a net unit price,
        // so the entered amount is converted back to net here.
        decimal unitPriceOverride = entered > 0m
            ? decimal.Round(entered / (1m + PendingZeroPriceProduct.VatRate / 100m), 2, MidpointRounding.AwayFromZero)
            : 0m;

        // Example: 118 entered for a product with 18% VAT gives 118 / 1.18 = 100.00 net. A zero
        // entry is passed as an explicit zero override, not replaced by the default price.
        AddLine(PendingZeroPriceProduct, PendingZeroPriceQuantity, unitPriceOverride);
        // Clearing the pending product ends the prompt; because the method returns early on null,
        // a repeated confirm does nothing.
        PendingZeroPriceProduct = null;
        ZeroPriceEntryText = "";
        IsZeroPriceEntryMandatory = false;
    }

    [RelayCommand]
    private void CancelZeroPrice()
    {
        PendingZeroPriceProduct = null;
        IsZeroPriceEntryMandatory = false;
        ZeroPriceEntryText = "";
    }

    [RelayCommand]
    private async Task SelectProductAsync(Product product)
    {
        // Scanned, searched and quick-screen products all come through this command.
        ErrorMessage = null;
        SearchResults.Clear();
        IsProductSearchOpen = false;

        // Null means no usable typed quantity: the entry is empty, unparseable or not positive.
        decimal? multiplier = ParseQuantityMultiplier();

        // A weighed product with no typed quantity waits in PendingWeighedProduct for
        // ConfirmWeighedAddAsync or its manual variant, and the multiplier entry is left in place.
        if (product.IsWeighed && multiplier is null)
        {
            // No manual quantity: open the live scale popup (reads terazi / simulate).
            PendingWeighedProduct = product;
            return;
        }

        // Zero-priced products go through the policy checks, and the multiplier is cleared even
        // when the product was refused or is waiting for a price.
        if (product.DefaultPrice == 0m)
        {
            await TryAddProductAsync(product, multiplier ?? 1m);
            QuantityMultiplierText = "";
            return;
        }

        // The quantity defaults to one. Example: typing 3 and then scanning a priced item adds
        // three units and clears the entry.
        AddLine(product, multiplier ?? 1m);
        QuantityMultiplierText = "";
    }

    private decimal? ParseQuantityMultiplier()
    {
        string trimmed = QuantityMultiplierText.Trim().Replace(',', '.');

        if (trimmed.Length == 0)
        {
            return null;
        }

        // A quantity of zero or below counts as no quantity, the same as an unparseable one.
        if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value) || value <= 0m)
        {
            return null;
        }

        return value;
    }

    [RelayCommand]
    private async Task ReadScaleWeightAsync()
    {
        // Ignored while a simulation runs, so two animations never overlap.
        if (IsScaleSimulating)
        {
            return;
        }

        // With a connected scale, the latest weight pushed by OnWeightChanged is copied into the
        // quantity entry; a missing or non-positive reading shows an error instead.
        if (_scaleService.IsConnected)
        {
            decimal weight = LiveWeight ?? 0m;

            if (weight <= 0m)
            {
                ErrorMessage = "Terazi bağlı ama ağırlık okunamadı.";
                return;
            }

            QuantityMultiplierText = weight.ToString("0.###", CultureInfo.InvariantCulture);
            return;
        }

        await SimulateScaleReadingAsync();
    }

    // No physical scale wired up: animate a believable settling reading (0.3 → 8 kg range, a few
    // rapid fluctuating emissions before it stabilises) so the cashier UX can be exercised without
    // hardware. Finishes by copying the final emitted value to the program's weight variable (the
    // multiplier input).
    private async Task SimulateScaleReadingAsync()
    {
        IsScaleSimulating = true;

        try
        {
            var random = Random.Shared;

            // Settled value lands within 0.3–8 kg.
            decimal target = 0.3m + (decimal)random.NextDouble() * 7.7m;

            // Twelve readings, 90 ms apart. In the last four, the jitter is plus or minus 0.15 ×
            // (12 − i). Example: within ±0.6 at i = 8 and within ±0.15 at i = 11.
            for (int i = 0; i < 12; i++)
            {
                decimal reading = i < 8
                    ? (decimal)random.NextDouble() * 8m          // settling: anywhere within 0–8 kg
                    : target + ((decimal)(random.NextDouble() - 0.5) * 0.3m) * (12 - i); // final: converging on target

                // Negative values are clamped to zero, and each reading is rounded to three
                // decimals.
                LiveWeight = Math.Round(Math.Max(0m, reading), 3);
                await Task.Delay(90);
            }

            // The final value is the exact target rather than the last jittered reading.
            LiveWeight = Math.Round(target, 3);
            QuantityMultiplierText = LiveWeight.Value.ToString("0.###", CultureInfo.InvariantCulture);
        }
        finally
        {
            // The flag is reset even if the loop throws, so later reads are not locked out.
            IsScaleSimulating = false;
        }
    }

    [RelayCommand]
    private void AppendQuantityDigit(string digit)
    {
        // Same single-comma rule as the other keypads.
        if (digit == "," && QuantityMultiplierText.Contains(','))
        {
            return;
        }

        QuantityMultiplierText += digit;
    }

    [RelayCommand]
    private void BackspaceQuantity()
    {
        if (QuantityMultiplierText.Length == 0)
        {
            return;
        }

        QuantityMultiplierText = QuantityMultiplierText[..^1];
    }

    /// <summary>
    /// ClearQuantity can run only while the quantity entry holds text.
    /// </summary>
    private bool CanClearQuantity() => QuantityMultiplierText.Length > 0;

    [RelayCommand(CanExecute = nameof(CanClearQuantity))]
    private void ClearQuantity() => QuantityMultiplierText = "";

    private async Task LoadQuickScreenLayoutAsync()
    {
        string warehouseId = _settingsStore.Load().DefaultWarehouseId;

        // The layout is keyed by the default warehouse, so without one nothing is loaded and the
        // current buttons stay as they are.
        if (string.IsNullOrWhiteSpace(warehouseId))
        {
            // Terminal not provisioned/linked yet — quick screen unavailable (keyboard-only sales).
            return;
        }

        IsQuickScreenLoading = true;

        try
        {
            IReadOnlyList<QuickScreenGroupDto> groups;

            // The server layout is fetched and cached; any failure in either step falls back to
            // the last cached layout for this warehouse.
            try
            {
                groups = await _api.GetQuickScreenLayoutAsync(warehouseId);
                await _quickScreenCache.SaveAsync(warehouseId, groups);
            }
            catch
            {
                // Offline: show the last layout the terminal cached.
                groups = await _quickScreenCache.GetAsync(warehouseId);
            }

            // Weighed flags are reloaded with each layout, so WrapButtons marks buttons from the
            // current catalog.
            _weighedByProductId = await _catalogStore.GetIsWeighedByIdAsync();

            QuickScreenGroups.Clear();

            // Groups without buttons are left out, so group indexes refer to the filtered list.
            foreach (var group in groups.Where(g => g.Buttons.Count > 0))
            {
                QuickScreenGroups.Add(group);
            }

            // The first group becomes active, and with no groups the button list is empty.
            ActiveQuickScreenGroupIndex = 0;
            ActiveQuickScreenButtons = QuickScreenGroups.Count > 0
                ? WrapButtons(QuickScreenGroups[0].Buttons)
                : Array.Empty<QuickScreenButtonUi>();
        }
        finally
        {
            // The loading flag is cleared both on success and when an exception escapes.
            IsQuickScreenLoading = false;
        }
    }

    [RelayCommand]
    private Task RefreshQuickScreenAsync() => LoadQuickScreenLayoutAsync();

    /// <summary>
    /// Products missing from the weighed map are treated as not weighed.
    /// </summary>
    private IReadOnlyList<QuickScreenButtonUi> WrapButtons(IReadOnlyList<QuickScreenButtonDto> buttons) =>
        buttons.Select(b => new QuickScreenButtonUi(
                b,
                _weighedByProductId.TryGetValue(b.ProductId, out bool isWeighed) && isWeighed))
            .ToList();

    [RelayCommand]
    private void SelectQuickScreenGroup(QuickScreenGroupDto group)
    {
        // A group that is not in the current list, for example one from before a refresh, is
        // ignored.
        int index = QuickScreenGroups.IndexOf(group);

        if (index < 0)
        {
            return;
        }

        ActiveQuickScreenGroupIndex = index;
        ActiveQuickScreenButtons = WrapButtons(group.Buttons);
    }

    [RelayCommand]
    private async Task SelectQuickScreenProductAsync(QuickScreenButtonUi button)
    {
        // Buttons hold only a product id, so the full product is read from the local catalog; if
        // it is missing, an error is shown instead of adding anything.
        Product? product = await _catalogStore.FindByIdAsync(button.ProductId);

        if (product is null)
        {
            ErrorMessage = "Ürün yerel katalogda bulunamadı — terminal senkronizasyonunu bekleyin.";
            return;
        }

        await SelectProductAsync(product);
    }

    [RelayCommand]
    private async Task ConfirmWeighedAddAsync()
    {
        if (PendingWeighedProduct is null)
        {
            return;
        }

        // Uses the latest live weight, whether from scale events or from the simulation.
        decimal weight = LiveWeight ?? 0m;

        if (weight <= 0m)
        {
            ErrorMessage = "Terazi bağlı değil veya ağırlık okunamadı — miktarı elle girin.";
            return;
        }

        // The pending product is cleared before the add, so the weighing step ends even if policy
        // then refuses the product or starts a price prompt.
        Product product = PendingWeighedProduct;
        PendingWeighedProduct = null;
        await TryAddProductAsync(product, weight);
        QuantityMultiplierText = "";
    }

    [RelayCommand]
    private async Task ConfirmWeighedAddManualAsync(decimal manualQuantity)
    {
        // A non-positive manual quantity leaves the pending product in place.
        if (PendingWeighedProduct is null || manualQuantity <= 0m)
        {
            return;
        }

        Product product = PendingWeighedProduct;
        PendingWeighedProduct = null;
        await TryAddProductAsync(product, manualQuantity);
        QuantityMultiplierText = "";
    }

    [RelayCommand]
    private void CancelWeighed() => PendingWeighedProduct = null;

    private void AddLine(Product product, decimal quantity, decimal? unitPriceOverride = null)
    {
        // Only the first line with this product id is considered.
        CartLine? existing = _cart.Lines.FirstOrDefault(l => l.ProductId == product.ProductId);

        // Non-weighed products merge: the quantity is added to the existing line, and any price
        // override is not used. Weighed products always get a new line, so separate weighings stay
        // separate rows. Example: adding 2 and then 3 of the same non-weighed item gives one line
        // of 5.
        if (existing is not null && !product.IsWeighed)
        {
            existing.Quantity += quantity;
            // First throws if no view model wraps the line, so `_cart.Lines` and `CartLines` must
            // stay in step.
            CartLineViewModel existingVm = CartLines.First(c => ReferenceEquals(c.Line, existing));
            existingVm.Quantity = existing.Quantity;
            LastAddedLine = existingVm;
        }
        else
        {
            // A new line takes the override price when one is given, otherwise the product's
            // default price. It also inherits the current cart discount rate, and a missing VAT
            // rate id is stored as empty.
            var line = new CartLine
            {
                ProductId = product.ProductId,
                ProductName = product.Name,
                UnitId = product.UnitId,
                UnitName = product.UnitName,
                UnitCode = product.UnitCode,
                Quantity = quantity,
                UnitPrice = unitPriceOverride ?? product.DefaultPrice,
                DiscountRate = CartDiscountRate,
                VatRateId = product.VatRateId ?? "",
                VatRate = product.VatRate,
            };

            _cart.Lines.Add(line);

            var vm = CreateLineViewModel(line, quantity);
            CartLines.Add(vm);

            LastAddedLine = vm;
        }

        RecalculateTotals();
    }

    // Every line view model removes itself on request and keeps the totals in step with its quantity.
    private CartLineViewModel CreateLineViewModel(CartLine line, decimal quantity)
    {
        // Quantity is set before the handlers are attached, so creating the view model does not
        // trigger a recalculation.
        var vm = new CartLineViewModel(line) { Quantity = quantity };
        // The handlers capture this exact instance, so RemoveLine removes the right line from both
        // lists.
        vm.RemoveRequested += (_, _) => RemoveLine(vm);
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CartLineViewModel.Quantity)) RecalculateTotals(); };
        return vm;
    }

    private void RemoveLine(CartLineViewModel vm)
    {
        // Removal is by reference from both the domain cart and the view-model list.
        _cart.Lines.Remove(vm.Line);
        CartLines.Remove(vm);

        // If the removed line was highlighted, the highlight moves to the last remaining line, or
        // to none.
        if (ReferenceEquals(LastAddedLine, vm))
        {
            LastAddedLine = CartLines.Count > 0 ? CartLines[^1] : null;
        }

        RecalculateTotals();
    }

    private void RecalculateTotals()
    {
        // Totals come from the cart model; the change amount, the customer display and the draft
        // save then follow from these new values.
        Subtotal = _cart.Subtotal;
        VatTotal = _cart.VatTotal;
        GrandTotal = _cart.GrandTotal;
        GrandTotalBeforeDiscount = _cart.GrandTotalBeforeDiscount;
        DiscountAmount = _cart.DiscountAmount;
        RecalculateChange();

        // The customer display receives a fresh projection of every line on each change.
        _customerDisplay.UpdateCart(
            CartLines.Select(l => new CustomerDisplayLine
            {
                ProductName = l.ProductName,
                UnitName = l.UnitName,
                UnitAbbreviation = l.UnitAbbreviation,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                UnitPriceGross = l.UnitPriceGross,
                VatRate = l.VatRate,
                LineTotal = l.LineTotal,
            }),
            Subtotal,
            VatTotal,
            GrandTotal);

        // The draft save is only scheduled here and is not awaited.
        ScheduleCartDraftSave();
    }

    // Change is handed out on cash only: card and credit rows never overpay, so they add no change.
    private void RecalculateChange()
    {
        // Pending cash change counts only when cash is selected and something is still due.
        // Example: 50 tendered against 35.40 remaining gives 14.60.
        decimal cashierChange = SelectedPaymentMethod == PaymentMethod.Cash && RemainingDue > 0m
            ? Math.Max(0m, CashTendered - RemainingDue)
            : 0m;

        // Change from rows already added is tendered minus applied amount; for card and credit
        // rows these are equal, so those rows add zero.
        ChangeDue = Payments.Sum(p => p.Tendered - p.Amount) + cashierChange;
    }

    private void RecalculatePayments()
    {
        PaidTotal = Payments.Sum(p => p.Amount);
        // The remaining amount is clamped at zero, so overpayment shows up as change, not as a
        // negative balance.
        RemainingDue = Math.Max(0m, GrandTotal - PaidTotal);
        RecalculateChange();
    }

    private void PrefillRemaining()
    {
        // Example: 35.4 due prefills "35.4"; when nothing is due, the entry is cleared.
        CashTenderedText = RemainingDue > 0m
            ? RemainingDue.ToString("0.##", CultureInfo.InvariantCulture)
            : "";

        // This flag lets the first keypad press replace the prefill instead of appending to it.
        _cashTenderedIsPrefilled = RemainingDue > 0m;
    }

    // Adds the current method row with the CashTendered / remaining-due prefill. Card/Credit amounts are
    // capped at the remaining due — only cash can overpay.
    private bool TryAddCurrentPayment()
    {
        decimal remaining = RemainingDue;

        // Nothing is added when nothing is due or the entered amount is not positive.
        if (remaining <= 0m || CashTendered <= 0m)
        {
            return false;
        }

        // Credit without a selected customer opens the partner picker and adds no row.
        if (SelectedPaymentMethod == PaymentMethod.Credit && _selectedPartnerId is null)
        {
            ErrorMessage = "Veresiye için önce müşteri (cari) seçin.";
            OpenPartnerPickerCore(PartnerPickerPurpose.Sale);
            return false;
        }

        // Example: with 35.40 due and 50 entered in cash, the amount is 35.40 and tendered is 50,
        // so the row carries 14.60 change; the same by card records 35.40 for both.
        decimal amount = Math.Min(CashTendered, remaining);
        decimal tendered = SelectedPaymentMethod == PaymentMethod.Cash ? CashTendered : amount;

        Payments.Add(new PaymentEntry(SelectedPaymentMethod, amount, tendered));
        RecalculatePayments();
        // After a row is added, the entry is refilled with the new remaining due, so a split
        // payment can continue straight away.
        PrefillRemaining();
        return true;
    }

    [RelayCommand]
    private void AddPayment()
    {
        ErrorMessage = null;

        // A refused add shows a prompt only while something is still due.
        if (!TryAddCurrentPayment() && RemainingDue > 0m)
        {
            ErrorMessage = "Eklenecek bir tutar girin.";
        }
    }

    [RelayCommand]
    private void RemovePayment(PaymentEntry entry)
    {
        // Rows cannot be removed while busy or while the fiscal outcome is unknown.
        if (entry is null || IsBusy || IsFiscalOutcomeUnknown)
        {
            return;
        }

        Payments.Remove(entry);
        RecalculatePayments();
        PrefillRemaining();
    }

    [RelayCommand]
    private void AppendCashDigit(string digit)
    {
        if (_cashTenderedIsPrefilled)
        {
            // First keystroke replaces the prefilled remaining amount.
            CashTenderedText = "";
            _cashTenderedIsPrefilled = false;
        }

        // Same single-comma rule as the other keypads.
        if (digit == "," && CashTenderedText.Contains(','))
        {
            return;
        }

        CashTenderedText += digit;
    }

    [RelayCommand]
    private void BackspaceCash()
    {
        // With a prefill showing, backspace clears the whole entry rather than one character.
        if (_cashTenderedIsPrefilled)
        {
            CashTenderedText = "";
            _cashTenderedIsPrefilled = false;
            return;
        }

        if (CashTenderedText.Length == 0)
        {
            return;
        }

        CashTenderedText = CashTenderedText[..^1];
    }

    [RelayCommand]
    private void ClearCash()
    {
        CashTenderedText = "";
        _cashTenderedIsPrefilled = false;
    }

    [RelayCommand]
    private void SetExactCash() => PrefillRemaining();

    [RelayCommand]
    private void AddQuickCash(string amountText)
    {
        // Amounts are parsed with the invariant culture, and unparseable text is ignored. Example:
        // 35 typed plus a quick 50 gives 85, while with a prefill of 35.4 the result is 50.
        if (!decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal added))
        {
            return;
        }

        // A pending prefill belongs to the exact-change flow; quick-cash starts from the amount
        // typed so far instead of stacking onto the prefilled remainder.
        decimal current = _cashTenderedIsPrefilled ? 0m : CashTendered;
        _cashTenderedIsPrefilled = false;
        CashTenderedText = (current + added).ToString("0.##", CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    private void SelectCashMethod() => SelectedPaymentMethod = PaymentMethod.Cash;

    [RelayCommand]
    private void SelectCardMethod() => SelectedPaymentMethod = PaymentMethod.Card;

    [RelayCommand]
    private void ChangeCreditPartnerForSale()
    {
        // Uses the same CanSellOnCredit gate as SelectCreditMethod.
        if (CanSellOnCredit)
        {
            OpenPartnerPickerCore(PartnerPickerPurpose.Sale);
        }
    }

    [RelayCommand]
    private void SelectCreditMethod()
    {
        // The credit method can be selected only when CanSellOnCredit holds.
        if (!CanSellOnCredit)
        {
            return;
        }

        SelectedPaymentMethod = PaymentMethod.Credit;

        if (_selectedPartnerId is null)
        {
            // The credit method is pointless without a customer: open the partner picker right away and
            // keep the prompt visible (ErrorMessage) until one is chosen.
            ErrorMessage = "Veresiye için önce müşteri (cari) seçin.";
            OpenPartnerPickerCore(PartnerPickerPurpose.Sale);
        }
    }
}
