/*
 * Runs the terminal's outbound sync end to end against a fresh back-office SQLite database for
 * each test. A test builds payloads shaped like the App's, enqueues them in the terminal's local
 * sync_queue, starts a SyncWorker, and polls until the queue drains or a chosen event fires. It
 * then checks both the back-office tables and the raw queue rows. The worker reaches the back
 * office through the terminal's SharedDbKernelClient and judges reachability with a
 * ConnectivityMonitor, which can be pointed at a missing file to force offline. The credit test
 * also calls the client directly to read accounts and post collections.
 */
using System.Text.Json;
using Dapper;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Shared;
using LordeVio.Infrastructure.Sync;
using LordeVio.Tests.Shared;
using static LordeVio.Stubs.BackOfficeDemoDb;

namespace LordeVio.Tests.Sync;

/// <summary>
/// Shifts, sales and credit collections reach the back-office database: payloads built as the
/// App's view models build them, queued in SyncQueueStore and drained by SyncWorker.
/// </summary>
public sealed class SyncTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private readonly BackOfficeTerminal _t;
    private readonly SyncQueueStore _queue;
    /// <summary>
    /// Every worker this instance builds shares this state, so a test can watch its Changed event
    /// or read IsOnline afterwards.
    /// </summary>
    private readonly ConnectivityState _state = new();

    public SyncTests()
    {
        // Each test gets a new terminal whose data folder and demo device key are set up before
        // any store is created.
        _t = new BackOfficeTerminal();
        _queue = new SyncQueueStore(_t.Local);
    }

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// The property names match the sync_queue columns, so Dapper maps them without aliases.
    /// </summary>
    private sealed record QueueRow(long id, string status, string? synced_server_id, string? last_error, long attempt_count);

    private List<QueueRow> Rows()
    {
        // Reads the table directly instead of through the store, so tests see the raw status
        // strings and attempt counts.
        using var cn = _t.Local.OpenConnection();
        return cn.Query<QueueRow>("SELECT id, status, synced_server_id, last_error, attempt_count FROM sync_queue ORDER BY id").ToList();
    }

    /// <summary>
    /// The monitor probes the given database. The default is the real back-office file, and passing
    /// a missing file makes the worker see itself as offline.
    /// </summary>
    private SyncWorker Worker(SharedDb? probed = null) =>
        new(_queue, _t.Api, new ConnectivityMonitor(probed ?? _t.Db), _state, _t.Settings);

    /// <summary>Runs the worker until nothing is left Pending or Syncing (or <paramref name="until"/> ends).</summary>
    private async Task DrainAsync(SyncWorker worker, Task? until = null)
    {
        await worker.StartAsync(Ct);
        // Ten seconds is the limit. The loop fails the test rather than hanging if the worker
        // never finishes.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // With no until task, this waits until no row is PENDING or SYNCING. With one, it waits
        // for that task, for cases where rows stay pending by design.
        while (until is null ? Rows().Any(r => r.status is "PENDING" or "SYNCING") : !until.IsCompleted)
        {
            Assert.True(DateTime.UtcNow < deadline, "SyncWorker did not drain the queue.");
            await Task.Delay(50);
        }
        // Stopping the worker before returning keeps it from touching the queue while the test
        // reads the rows.
        await worker.StopAsync(Ct);
    }

    private async Task<CartLine> LineAsync(long productId, decimal qty, decimal discount = 0m)
    {
        // Product data comes from the client's catalog, so price, unit and VAT match the
        // back-office rows. The id is compared as text.
        var p = (await _t.Api.GetItemsAsync(null, Ct)).Single(x => x.ProductId == productId.ToString());
        return new CartLine
        {
            ProductId = p.ProductId, ProductName = p.Name, UnitId = p.UnitId, UnitCode = p.UnitCode, UnitName = p.UnitName,
            Quantity = qty, UnitPrice = p.DefaultPrice, DiscountRate = discount, VatRateId = p.VatRateId, VatRate = p.VatRate,
        };
    }

    /// <summary>The payload CheckoutViewModel.FinalizeSaleInternalAsync serializes.</summary>
    private Task<long> EnqueueSaleAsync(string invoiceId, long partnerId, string receiptNo, DateTime createdUtc,
        IEnumerable<(PaymentMethod Method, decimal Amount)> payments, params CartLine[] lines)
    {
        var payload = JsonSerializer.Serialize(new
        {
            invoice_id = invoiceId,
            document_type = "outbound",
            code = "380",
            scenario = "TEMELFATURA",
            partner_id = partnerId.ToString(),
            warehouse_id = WarehouseId.ToString(),
            cashier_id = CashierId.ToString(),
            cashier_name = CashierName,
            shift_id = "POS-dev-20250101080000000",
            zero_price_cashier_id = lines.Any(l => l.UnitPrice == 0m) ? CashierId.ToString() : null,
            created_at = createdUtc.ToString("O"),
            currency_code = "TRY",
            currency_upgrade_value = 1,
            receipt_no = receiptNo,
            payments = payments.Select(p => new { method = p.Method.ToString(), amount = p.Amount }),
            lines = lines.Select(l => new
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
        // The invoice id is the queue key, so enqueuing the same invoice twice yields two queue
        // rows with one key.
        return _queue.EnqueueAsync("CreateInvoice", "POST", "/api/invoices", payload, invoiceId, Ct);
    }

    [Fact]
    public async Task Shift_open_movements_and_close_reach_PosShifts()
    {
        var shifts = new ShiftStore(_t.Local);
        var shiftId2 = "POS-dev-20250101080000000";
        // Opens locally with a local id and a text id2. Only id2 is sent and used on the back
        // office.
        var shiftId = await shifts.OpenShiftAsync(CashierId.ToString(), CashierName, "dev", 150m, shiftId2, Ct);
        Assert.Equal(new OpenShiftInfo(shiftId, shiftId2), await shifts.GetOpenShiftAsync("dev", Ct));
        // As ShiftOpenViewModel.OpenShiftAsync queues it.
        await _queue.EnqueueAsync("PosShiftOpen", "POST", "/api/pos-shifts", JsonSerializer.Serialize(new
        {
            shiftId = shiftId2, deviceId = "dev", cashierId = CashierId.ToString(), cashierName = CashierName,
            openingCash = 150m, openedAt = DateTime.UtcNow.ToString("O")
        }), shiftId2, Ct);

        foreach (var (type, amount) in new[]
                 {
                     (CashMovementType.SaleCash, 50m), (CashMovementType.CashIn, 20m), (CashMovementType.CreditCollectionCash, 10m),
                     (CashMovementType.CashOut, 30m), (CashMovementType.SaleCard, 99m), (CashMovementType.CreditCollectionCard, 5m),
                 })
            await shifts.AddCashMovementAsync(shiftId, type, amount, "", null, Ct);
        // The expected balance is the opening 150 plus sale cash 50, cash in 20 and collection
        // cash 10, minus cash out 30, which is 200. The card sale of 99 and the card collection of
        // 5 do not touch the drawer.
        var expected = await shifts.GetShiftCashBalanceAsync(shiftId, await shifts.GetOpeningCashAsync(shiftId, Ct), Ct);
        Assert.Equal(200m, expected);

        // As ShiftCloseViewModel.CloseShiftAsync closes and queues it.
        await shifts.CloseShiftAsync(shiftId, 195m, expected, Ct);
        Assert.Null(await shifts.GetOpenShiftAsync("dev", Ct));
        // The close is addressed by id2 and queued under its own key, so it is not confused with
        // the open item keyed by id2.
        await _queue.EnqueueAsync("PosShiftClose", "PUT", $"/api/pos-shifts/by-id2/{shiftId2}/close", JsonSerializer.Serialize(new
        {
            closingCash = 195m, expectedCash = expected, closedAt = DateTime.UtcNow.ToString("O")
        }), $"close-{shiftId2}", Ct);

        await DrainAsync(Worker());

        using var cn = _t.Db.Open();
        // The close fills in the counted 195 and expected 200 on the same back-office row that the
        // open created.
        var row = cn.QuerySingle<(long Id, long DeviceId, long CashierId, string CashierName, double Opening, double Counted, double Expected, string Status)>(
            "SELECT Id, DeviceId, CashierId, CashierName, OpeningCash, ClosingCashCounted, ClosingCashExpected, Status FROM PosShifts WHERE Id2=@shiftId2", new { shiftId2 });
        Assert.Equal((DemoDeviceId, CashierId, CashierName, 150.0, 195.0, 200.0, "CLOSED"),
            (row.DeviceId, row.CashierId, row.CashierName, row.Opening, row.Counted, row.Expected, row.Status));
        // Both the open and the close rows record the PosShifts Id as their server id.
        Assert.All(Rows(), r => Assert.Equal(("SYNCED", row.Id.ToString()), (r.status, r.synced_server_id)));
    }

    [Fact]
    public async Task Sales_drain_into_documents_duplicates_count_as_synced_and_a_refused_one_does_not_stop_the_rest()
    {
        var cola = await LineAsync(VatExcludedProductId, 3m);
        var tomato = await LineAsync(WeighedProductId, 1.235m, 5m);
        var cart = new Cart();
        cart.Lines.AddRange([cola, tomato]);
        // Kola is 3 × 40.00 = 120.00 net with 20% VAT of 24.00. Domates is 1.235 × 30.00 = 37.05,
        // less 5% = 35.20, with 1% VAT of 0.35. That gives 155.20 net, 24.35 VAT and 179.55 in
        // total.
        Assert.Equal((155.20m, 24.35m, 179.55m), (cart.Subtotal, cart.VatTotal, cart.GrandTotal));
        var sale = await EnqueueSaleAsync("INV-1", WalkInPartyId, "K12025000000001", DateTime.UtcNow,
            [(PaymentMethod.Cash, 100m), (PaymentMethod.Card, 79.55m)], cola, tomato);
        var again = await EnqueueSaleAsync("INV-1", WalkInPartyId, "K12025000000001", DateTime.UtcNow,
            [(PaymentMethod.Cash, 100m), (PaymentMethod.Card, 79.55m)], cola, tomato);
        var walkInCredit = await EnqueueSaleAsync("INV-2", WalkInPartyId, "K12025000000002", DateTime.UtcNow,
            [(PaymentMethod.Cash, 10m), (PaymentMethod.Credit, 38m)], await LineAsync(VatExcludedProductId, 1m));
        var credit = await EnqueueSaleAsync("INV-3", CreditPartyId, "K12025000000003", DateTime.UtcNow,
            [(PaymentMethod.Credit, 48m)], await LineAsync(VatExcludedProductId, 1m));

        await DrainAsync(Worker());

        using var cn = _t.Db.Open();
        var doc = cn.QuerySingle<(long Id, string No, long PartyId, long Wh, double Sub, double Disc, double Vat, double Grand, long Dev, long Cashier, string Shift, string Note)>(
            "SELECT Id, No, PartyId, WarehouseId, SubTotal, DiscountTotal, VatTotal, GrandTotal, PosDeviceId, PosCashierId, PosShiftId2, Note FROM Documents WHERE ExternalId='INV-1' AND DocType=20");
        // The document's SubTotal of 157.05 is before discount (120.00 + 37.05). DiscountTotal is
        // 37.05 − 35.20 = 1.85.
        Assert.Equal(("K12025000000001", WalkInPartyId, WarehouseId, 157.05, 1.85, 24.35, 179.55),
            (doc.No, doc.PartyId, doc.Wh, doc.Sub, doc.Disc, doc.Vat, doc.Grand));
        Assert.Equal((DemoDeviceId, CashierId, "POS-dev-20250101080000000", $"POS: {DemoDeviceName} / {CashierName}"), (doc.Dev, doc.Cashier, doc.Shift, doc.Note));
        // amount_incl_vat carries the VAT-excluded price and lands in UnitPrice; Su's VAT-included 12.00 would be 10.00.
        Assert.Equal([("Kola 1 L", 3.0, 40.0, 0.0, 20.0, 120.0, 24.0), ("Domates", 1.235, 30.0, 5.0, 1.0, 35.2, 0.35)],
            cn.Query<(string, double, double, double, double, double, double)>(
                "SELECT Description, Quantity, UnitPrice, DiscountRate, VatRate, NetAmount, VatAmount FROM DocumentLines WHERE DocumentId=@Id ORDER BY SortOrder", new { doc.Id }));
        // The sale moves stock out of the warehouse, so quantities are negative.
        Assert.Equal([(VatExcludedProductId, -3.0), (WeighedProductId, -1.235)],
            cn.Query<(long, double)>("SELECT ProductId, Qty FROM StockMoves WHERE DocumentId=@Id AND WarehouseId=@WarehouseId ORDER BY Id", new { doc.Id, WarehouseId }));
        // Each payment lands on its own account: cash 100 and card 79.55.
        Assert.Equal([(CashAccountId, 100.0), (CardAccountId, 79.55)],
            cn.Query<(long, double)>("SELECT AccountId, Amount FROM CashMoves WHERE DocNo='K12025000000001' ORDER BY Id"));
        // The two documents are INV-1 and the credit sale. Neither the repeat nor the refused sale
        // added a row.
        Assert.Equal(2, cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Documents"));

        var rows = Rows().ToDictionary(r => r.id);
        Assert.Equal(("SYNCED", doc.Id.ToString()), (rows[sale].status, rows[sale].synced_server_id));
        // The repeated INV-1 counts as synced but gets no server id of its own.
        Assert.Equal(("SYNCED", null), (rows[again].status, rows[again].synced_server_id));
        // The walk-in credit sale is refused with the back-office message. The credit sale queued
        // after it still goes through.
        Assert.Equal(("FAILED", "Veresiye satış Perakende Müşteri'ye yapılamaz."), (rows[walkInCredit].status, rows[walkInCredit].last_error));
        Assert.Equal("SYNCED", rows[credit].status);
    }

    [Fact]
    public async Task Unknown_device_stops_the_drain_and_raises_SessionProblem()
    {
        var line = await LineAsync(VatExcludedProductId, 1m);
        var settings = _t.Settings.Load();
        // A key the back office does not know makes every send fail on the device check.
        settings.DeviceKey = "bilinmeyen-anahtar";
        _t.Settings.Save(settings);
        var first = await EnqueueSaleAsync("INV-1", WalkInPartyId, "K1", DateTime.UtcNow, [(PaymentMethod.Cash, 48m)], line);
        var second = await EnqueueSaleAsync("INV-2", WalkInPartyId, "K2", DateTime.UtcNow, [(PaymentMethod.Cash, 48m)], line);
        var worker = Worker();
        // RunContinuationsAsynchronously keeps the waiting code from running inline inside the
        // worker's event call.
        var problem = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        worker.SessionProblem += (_, message) => problem.TrySetResult(message);

        // The queue never empties here, so the drain waits for the SessionProblem event instead.
        await DrainAsync(worker, problem.Task);

        Assert.Contains("cihaz anahtarını kontrol edin", await problem.Task);
        var rows = Rows().ToDictionary(r => r.id);
        Assert.Equal("FAILED", rows[first].status);
        // The second item was never tried: after the session problem the worker stops draining.
        Assert.Equal(("PENDING", 0L), (rows[second].status, rows[second].attempt_count));
        Assert.Equal(0, _t.BackOfficeScalar<long>("SELECT COUNT(*) FROM Documents"));
    }

    [Fact]
    public async Task Item_left_syncing_goes_back_to_pending_at_start()
    {
        var id = await _queue.EnqueueAsync("PosShiftOpen", "POST", "/api/pos-shifts", "{}", "S", Ct);
        // Leaves the item SYNCING, as if an earlier run stopped mid-send.
        await _queue.MarkSyncingAsync(id, Ct);
        // Offline (the probed file is missing), so the recovered item is not sent again.
        var offline = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _state.Changed += () => offline.TrySetResult();

        // The missing file makes the probe fail. The drain ends on the first connectivity change
        // rather than waiting for an empty queue.
        await DrainAsync(Worker(new SharedDb(Path.Combine(_t.Dir, "yok.db"))), offline.Task);

        Assert.False(_state.IsOnline);
        var row = Assert.Single(Rows());
        // At start the worker moved the item back to PENDING with a note, and the attempt count
        // reads 1.
        Assert.Equal(("PENDING", "Önceki çalıştırma yarıda kaldı, tekrar denenecek.", 1L), (row.status, row.last_error, row.attempt_count));
    }

    [Fact]
    public async Task Credit_sales_are_listed_and_collections_pay_the_oldest_first()
    {
        var older = await LineAsync(VatExcludedProductId, 1m);   // 48.00, all on credit
        var newer = await LineAsync(VatIncludedProductId, 5m);   // 60.00, 20.00 in cash
        // The older sale is dated a day earlier, so it is the first one a collection pays.
        await EnqueueSaleAsync("INV-1", CreditPartyId, "K1-OLD", DateTime.UtcNow.AddDays(-1), [(PaymentMethod.Credit, 48m)], older);
        await EnqueueSaleAsync("INV-2", CreditPartyId, "K1-NEW", DateTime.UtcNow, [(PaymentMethod.Cash, 20m), (PaymentMethod.Credit, 40m)], newer);
        await DrainAsync(Worker());

        var account = await _t.Api.GetCreditSalesAsync(CreditPartyId.ToString(), Ct);
        // The outstanding total is 48 from the older sale plus 40 from the newer one, which is 88.
        Assert.Equal((CreditPartyTitle, 88m), (account.PartnerName, account.TotalRemaining));
        Assert.Equal([("K1-OLD", 48m, 0m, 48m), ("K1-NEW", 60m, 20m, 40m)],
            account.Sales.Select(s => (s.ReceiptNo, s.GrandTotal, s.PaidAmount, s.Remaining)));
        Assert.Equal(CashierName, account.Sales[0].CashierName);
        Assert.Equal(new CreditSaleLineDto("Su 0,5 L", 5m, 60m), Assert.Single(account.Sales[1].Lines));

        CreditCollectionRequest Collect(string id2, decimal amount) =>
            new(id2, CreditPartyId.ToString(), CashierId.ToString(), CashierName, DateTime.UtcNow, [], "Cash", amount);
        // The id2 argument is the collection's own key, used to detect a repeated collection.
        var result = await _t.Api.PostCreditCollectionAsync(Collect("COL-1", 60m), Ct);
        Assert.Equal(60m, result.Total);
        // Pays 60 oldest first: all 48 goes to K1-OLD, leaving 0. The other 12 goes to K1-NEW,
        // leaving 40 − 12 = 28.
        Assert.Equal([("K1-OLD", 48m, 0m), ("K1-NEW", 12m, 28m)], result.Allocations.Select(a => (a.ReceiptNo, a.Amount, a.Remaining)));
        Assert.Equal(28m, (await _t.Api.GetCreditSalesAsync(CreditPartyId.ToString(), Ct)).TotalRemaining);

        // 28.01 is more than the 28 still owed, so it is refused with 409 OVERPAYMENT.
        var over = await Assert.ThrowsAsync<KernelApiException>(() => _t.Api.PostCreditCollectionAsync(Collect("COL-2", 28.01m), Ct));
        // Reusing COL-1 is refused with 409 DUPLICATE even though 1 would fit. Neither refusal
        // changes the balance.
        var dup = await Assert.ThrowsAsync<KernelApiException>(() => _t.Api.PostCreditCollectionAsync(Collect("COL-1", 1m), Ct));
        Assert.Equal([(409, "OVERPAYMENT"), (409, "DUPLICATE")], new[] { over, dup }.Select(e => (e.StatusCode, e.ErrorCode)));
        Assert.Equal(28m, (await _t.Api.GetCreditSalesAsync(CreditPartyId.ToString(), Ct)).TotalRemaining);
    }
}
