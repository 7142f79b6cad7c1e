/*
 * Buffers one sale's lines and payments in memory, then sends them to a Pavo device as JSON over
 * HTTP in a single CompleteSale request. The expected call order is OpenSaleAsync, then any number
 * of AddLineAsync and ApplyPaymentAsync calls, then FinalizeAsync or VoidAsync. The order number
 * and pending lists are instance fields that these methods share, so one instance tracks one sale
 * at a time. Every request carries a transaction handle built from the state store's next
 * fingerprint and sequence and the configured serial number.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware.Fiscal.Pavo;

namespace LordeVio.Infrastructure.Hardware.Fiscal;

public sealed class PavoFiscalDeviceAdapter : IFiscalDevice
{
    private readonly HttpClient _http;
    private readonly PavoStateStore _stateStore;
    private readonly ISettingsStore _settingsStore;
    /// <summary>
    /// Filled by AddLineAsync and ApplyPaymentAsync, cleared only by OpenSaleAsync, and sent as-is
    /// by FinalizeAsync.
    /// </summary>
    private readonly List<SaleItemModel> _pendingItems = [];
    private readonly List<FiscalPayment> _pendingPayments = [];
    /// <summary>
    /// Set by OpenSaleAsync, replaced by the device's order number after a successful sale, and
    /// sent by VoidAsync to cancel that sale.
    /// </summary>
    private string _orderNo = "";

    public PavoFiscalDeviceAdapter(HttpClient httpClient, PavoStateStore stateStore, ISettingsStore settingsStore)
    {
        _http = httpClient;
        _stateStore = stateStore;
        _settingsStore = settingsStore;
    }

    public string DisplayName => "Pavo Pay";
    public bool RequiresConnection => true;

    public Task<FiscalSessionHandle> OpenSaleAsync(FiscalSaleContext context, CancellationToken ct = default)
    {
        _pendingItems.Clear();
        _pendingPayments.Clear();
        // The number is the sale timestamp down to milliseconds, giving 17 digits.
        _orderNo = context.DateUtc.ToString("yyyyMMddHHmmssfff");
        return Task.FromResult(new FiscalSessionHandle(_orderNo));
    }

    public Task AddLineAsync(FiscalSessionHandle session, FiscalLine line, CancellationToken ct = default)
    {
        // KDV dahil birim fiyat ve indirimsiz brüt tutar (2 ondalık).
        var baseUnitPrice = Math.Round(line.UnitPrice * (1m + line.VatRate / 100m), 2, MidpointRounding.AwayFromZero);
        // Example with UnitPrice 10, VatRate 20, Quantity 3: the VAT-inclusive unit price is 12.00
        // and the gross is 36.00.
        var baseGross = Math.Round(baseUnitPrice * line.Quantity, 2, MidpointRounding.AwayFromZero);

        // İndirimli satırda toplam: indirimli net tutar + onun KDV'si.
        var discountedNet = Math.Round(
            line.UnitPrice * line.Quantity * (1m - line.DiscountRate / 100m), 2, MidpointRounding.AwayFromZero);
        var discountedVat = Math.Round(discountedNet * line.VatRate / 100m, 2, MidpointRounding.AwayFromZero);
        // Continuing the example with DiscountRate 10: net 27.00 plus VAT 5.40 gives 32.40, while
        // the gross stays 36.00; with no discount the total equals the gross.
        var totalAmount = line.DiscountRate > 0m ? discountedNet + discountedVat : baseGross;

        // An empty unit code falls back to C62, a VAT rate of 20 becomes "KDV20", and decimals
        // become doubles for the device model.
        _pendingItems.Add(new SaleItemModel
        {
            Name = line.ProductName,
            UnitCode = string.IsNullOrWhiteSpace(line.UnitCode) ? "C62" : line.UnitCode,
            TaxGroupCode = $"KDV{(int)Math.Round(line.VatRate)}",
            ItemQuantity = (double)line.Quantity,
            UnitPriceAmount = (double)baseUnitPrice,
            GrossPriceAmount = (double)baseGross,
            TotalPriceAmount = (double)totalAmount,
            // PriceEffect type 1 = indirim.
            PriceEffect = line.DiscountRate > 0m
                ? new PriceEffectModel { Type = 1, Rate = (double)line.DiscountRate }
                : null,
        });
        return Task.CompletedTask;
    }

    public Task ApplyPaymentAsync(FiscalSessionHandle session, FiscalPayment payment, CancellationToken ct = default)
    {
        // The method string is not checked here; FinalizeAsync only resolves "Cash", "Card" and
        // "Credit", and any other name fails there with the cash error message.
        _pendingPayments.Add(payment);
        return Task.CompletedTask;
    }

    public async Task<FiscalFinalizeResult> FinalizeAsync(FiscalSessionHandle session, CancellationToken ct = default)
    {
        // With no lines, FinalizeAsync fails at once and contacts no device.
        if (_pendingItems.Count == 0)
            return new FiscalFinalizeResult(false, null, null, "Pavo'ya gönderilecek satış kalemi yok.");

        try
        {
            // Any pairing failure is swallowed, and a fixed 500 ms pause follows before the sale
            // is sent.
            try
            {
                var pairingHandle = await NextTransactionHandleAsync(ct);
                var pairing = new PairingRequest { TransactionHandle = pairingHandle };
                await PostAsync<PairingRequest, PairingResponse>("/Pairing", pairing, ct);
            }
            catch { /* handshake isteğe bağlı */ }
            await Task.Delay(500, ct);

            // Example: cash 20.00 plus card 12.40 gives 32.40; with no payments, the line totals
            // are summed instead.
            var totalAmount = _pendingPayments.Count > 0
                ? _pendingPayments.Sum(p => p.Amount)
                : _pendingItems.Sum(i => (decimal)i.TotalPriceAmount);

            List<PaymentInformationModel>? paymentInformations = null;
            // Mediators are fetched only if some payment is non-cash; an all-cash sale or one with
            // no payments sends no payment information and lets the device show its card menu.
            if (_pendingPayments.Any(p => p.Method != "Cash"))
            {
                var mediators = await GetPaymentMediatorsAsync(ct);
                var byMethod = new Dictionary<string, PaymentMediatorModel?>
                {
                    ["Cash"] = mediators.FirstOrDefault(m => m.PaymentTypeId == 1),
                    ["Card"] = mediators.FirstOrDefault(m => m.PaymentTypeId == 2),
                    ["Credit"] = FindOpenAccountMediator(mediators),
                };
                // Every distinct method used must resolve to a mediator, and the sale stops before
                // CompleteSale if any does not.
                foreach (var method in _pendingPayments.Select(p => p.Method).Distinct())
                {
                    if (byMethod.GetValueOrDefault(method) is null)
                    {
                        var error = method switch
                        {
                            "Card" =>
                                "Pavo cihazında tanımlı bir kredi kartı ödeme aracısı bulunamadı — cihazın banka POS entegrasyonunu kontrol edin.",
                            "Credit" =>
                                "Pavo cihazında veresiye için bir \"Açık Hesap / Cari\" ödeme aracısı bulunamadı. Cihazdaki ödeme araçları: " +
                                string.Join(", ", mediators.Select(m => m.Name ?? $"#{m.Id}")) + ".",
                            _ =>
                                "Pavo cihazında tanımlı bir nakit ödeme aracısı bulunamadı — parçalı ödeme yapılamıyor.",
                        };
                        return new FiscalFinalizeResult(false, null, null, error);
                    }
                }

                // Each payment becomes its own entry, so two card payments stay two entries; the
                // null-forgiving operator relies on the check above.
                paymentInformations = _pendingPayments
                    .Select(p => new PaymentInformationModel
                    {
                        Mediator = byMethod[p.Method]!.Id,
                        Amount = (double)p.Amount,
                    })
                    .ToList();
            }

            // GrossPrice and TotalPrice both carry the same total computed above.
            var sale = new SaleModel
            {
                OrderNo = _orderNo,
                GrossPrice = (double)totalAmount,
                TotalPrice = (double)totalAmount,
                ShowCreditCardMenu = paymentInformations is null,
                SelectedSlots = paymentInformations is not null
                    ? ["rf", "icc", "magneticStripe", "qr", "manual"]
                    : null,
                PaymentInformations = paymentInformations,
                AddedSaleItems = _pendingItems,
            };

            // 2 dk + nakit dışı ödeme başına 3 dk (en az 5 dk).
            var completeSaleTimeout = TimeSpan.FromMinutes(
                2 + 3 * Math.Max(1, _pendingPayments.Count(p => p.Method != "Cash")));

            var request = new SaleRequest
            {
                TransactionHandle = await NextTransactionHandleAsync(ct),
                Sale = sale,
            };
            // With two card payments the timeout is 2 + 3 × 2 = 8 minutes; with none, Math.Max
            // still counts one, giving 5.
            var response = await PostAsync<SaleRequest, SaleResponse>("/CompleteSale", request, ct, completeSaleTimeout);

            // A response without HasError still counts as a failure when its StatusId is in
            // FailureStatuses; the raw response is kept in the result.
            if (response.HasError || (response.Data is not null && FailureStatuses.Contains(response.Data.StatusId)))
            {
                var statusNote = response.Data is not null ? $" (StatusId: {response.Data.StatusId})" : "";
                var detail = response.HasError
                    ? $"Pavo POS hata döndürdü ({response.ErrorCode}): {response.Message}"
                    : $"Ödeme tamamlanmadı — işlem cihazda iptal edildi veya vazgeçildi{statusNote}.";
                return new FiscalFinalizeResult(false, null, JsonSerializer.Serialize(response), detail);
            }

            // A device order number overrides the local one, and the document number falls back
            // from DocumentNo to InvoiceNo to SaleNumber.
            _orderNo = response.Data?.OrderNo ?? _orderNo;
            var documentNo = response.Data?.FinancialDocuments?.FirstOrDefault()?.DocumentNo
                             ?? response.Data?.FinancialDocuments?.FirstOrDefault()?.InvoiceNo
                             ?? response.Data?.SaleNumber;
            return new FiscalFinalizeResult(true, documentNo, JsonSerializer.Serialize(response));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the timeout path sets IsOutcomeUnknown, because the sale may still have
            // completed on the device.
            return new FiscalFinalizeResult(false, null, null, "Pavo cihazından zamanında cevap gelmedi.", IsOutcomeUnknown: true);
        }
        catch (Exception ex)
        {
            // Catches HTTP, JSON and mediator lookup errors, and also cancellation by the caller's
            // token, which the timeout filter above lets through.
            return new FiscalFinalizeResult(false, null, null, $"Pavo POS cihazına bağlanılamadı: {ex.Message}");
        }
    }

    /// <summary>
    /// Errors propagate to the caller, and the response is not inspected; the order number
    /// cancelled is whatever the last sale left in _orderNo.
    /// </summary>
    public async Task VoidAsync(FiscalSessionHandle session, CancellationToken ct)
    {
        var request = new CancelSaleRequest
        {
            TransactionHandle = await NextTransactionHandleAsync(ct),
            Sale = new CancelSaleModel { OrderNo = _orderNo },
        };
        await PostAsync<CancelSaleRequest, SaleResponse>("/CancelSale", request, ct);
    }

    // CompleteSale'in PaymentInformations[].Mediator alanı bu listedeki
    // ödeme aracılarından birinin id'sini taşır.
    private async Task<List<PaymentMediatorModel>> GetPaymentMediatorsAsync(CancellationToken ct)
    {
        var request = new PaymentMediatorsRequest { TransactionHandle = await NextTransactionHandleAsync(ct) };
        var response = await PostAsync<PaymentMediatorsRequest, PaymentMediatorsResponse>("/PaymentMediators", request, ct);
        // Thrown errors surface in FinalizeAsync's general catch as a connection failure.
        if (response.HasError || response.Data?.PaymentMediators is null)
            throw new InvalidOperationException($"Ödeme aracıları alınamadı ({response.ErrorCode}): {response.Message}");
        return response.Data.PaymentMediators;
    }

    // Nakit (1) ve kart (2) dışındaki, adı açık hesap/veresiye/cari olan ilk aracı.
    private static PaymentMediatorModel? FindOpenAccountMediator(IEnumerable<PaymentMediatorModel> mediators)
    {
        string[] keywords = ["açık hesap", "acik hesap", "açık", "acik", "veresiye", "cari"];
        return mediators
            .Where(m => m.PaymentTypeId is not (1 or 2) && !string.IsNullOrWhiteSpace(m.Name))
            .FirstOrDefault(m => keywords.Any(k => m.Name!.Contains(k, StringComparison.CurrentCultureIgnoreCase) || m.Name.ToLower(new CultureInfo("tr-TR")).Contains(k)));
    }

    /// <summary>
    /// Each call consumes a new fingerprint and sequence from the state store, so a failed request
    /// still advances the sequence.
    /// </summary>
    private async Task<TransactionHandle> NextTransactionHandleAsync(CancellationToken ct)
    {
        var (fingerprint, seq) = await _stateStore.NextAsync(ct);
        return new TransactionHandle
        {
            SerialNumber = _settingsStore.Load().PavoSerialNumber,
            Fingerprint = fingerprint,
            TransactionSequence = seq,
            TransactionDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        };
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The linked token cancels on the caller's token or after the timeout, 30 seconds by
        // default; FinalizeAsync tells the two apart by checking its own token.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
        ct = timeoutCts.Token;
        var content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        var response = await _http.PostAsync(path, content, ct);
        // The body is read before the status check, and EnsureSuccessStatusCode then throws on any
        // non-success code.
        var json = await response.Content.ReadAsStringAsync(ct);
        response.EnsureSuccessStatusCode();
        // A JSON null body throws instead of returning null.
        return JsonSerializer.Deserialize<TResponse>(json)
               ?? throw new InvalidOperationException("Pavo cihazından boş yanıt döndü.");
    }

    /// <summary>
    /// StatusId values that FinalizeAsync treats as a cancelled or abandoned payment.
    /// </summary>
    private static readonly HashSet<int> FailureStatuses = [7, 8, 10, 11, 13, 14, 16, 21, 23];
}
