/*
 * Exercises the till's local stores against a real SQLite pos.db: sale history read together with
 * sync queue state, shift end-of-day totals, parked carts, the cart draft, receipt templates with
 * rendering, and per-year receipt numbering. Each test builds its stores on the one PosDatabase of
 * its instance, so rows written by one store, such as a queue item, are seen by another, such as
 * the sale history. Carts come from the Line and CartOf helpers and go straight into the stores.
 * Several tests also write rows for a second device to show that reads are filtered by device.
 */
using LordeVio.Core.Domain;
using LordeVio.Core.Printing;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware.Printing;

namespace LordeVio.Tests.Sync;

/// <summary>The till's own pos.db stores; each test gets a fresh database file.</summary>
public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and database
    /// file, and the Guid keeps it apart from leftovers of earlier runs.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lv-local-" + Guid.NewGuid().ToString("N"));
    private readonly PosDatabase _db;
    private static readonly CancellationToken Ct = CancellationToken.None;

    public LocalStoreTests() => _db = new PosDatabase(Path.Combine(_dir, "pos.db"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, so the pools are cleared before the folder
        // is deleted. A failed delete is swallowed, so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Every line uses product id 1 and unit C62. VatRateId is the rate written as text, so rate 20
    /// gives the id "20".
    /// </summary>
    private static CartLine Line(string name, decimal qty, decimal unitPrice, decimal vat, decimal discount = 0m) => new()
    {
        ProductId = "1", ProductName = name, UnitId = "1", UnitCode = "C62", UnitName = "Adet", VatRateId = vat.ToString(),
        Quantity = qty, UnitPrice = unitPrice, VatRate = vat, DiscountRate = discount,
    };

    private static Cart CartOf(params CartLine[] lines)
    {
        var cart = new Cart();
        cart.Lines.AddRange(lines);
        return cart;
    }

    [Fact]
    public async Task Sale_history_gives_the_local_day_with_sync_state_from_the_queue()
    {
        var store = new SaleHistoryStore(_db);
        var queue = new SyncQueueStore(_db);
        var noon = DateTime.Today.AddHours(12);
        // Three sales today, five minutes apart, and one at noon yesterday. OLD must not appear in
        // today's list.
        foreach (var (id, at) in new[] { ("S1", noon), ("S2", noon.AddMinutes(5)), ("S3", noon.AddMinutes(10)), ("OLD", noon.AddDays(-1)) })
            await store.AddAsync("dev", new SaleHistoryEntry
            {
                InvoiceId2 = id, ReceiptNo = "R-" + id, CashierName = "Ayşe", CreatedAt = at, GrandTotal = 12m,
                Lines = [new SaleHistoryLine("Çay", 2m, "Ad", 6m, 20m, 12m)], Payments = [new SaleHistoryPayment("Nakit", 12m)],
            }, Ct);
        // Same day but a different device, so the read for "dev" must not return it.
        await store.AddAsync("other", new SaleHistoryEntry { InvoiceId2 = "X", ReceiptNo = "X", CreatedAt = noon }, Ct);
        // A queue item is tied to a sale by the last EnqueueAsync argument. S1 is marked synced
        // with server id 7 and S2 is marked failed. S3 gets no queue row at all.
        await queue.MarkSyncedAsync(await queue.EnqueueAsync("CreateInvoice", "POST", "/api/invoices", "{}", "S1", Ct), "7", Ct);
        await queue.MarkFailedAsync(await queue.EnqueueAsync("CreateInvoice", "POST", "/api/invoices", "{}", "S2", Ct), "hata", Ct);

        var day = await store.GetByDayAsync("dev", DateTime.Today, Ct);

        // The list is newest first. OLD is dropped by day and X is dropped by device.
        Assert.Equal(["S3", "S2", "S1"], day.Select(s => s.InvoiceId2));
        // S3 has no queue row and still gets the pending text. S2's failed row and S1's synced row
        // each map to their own text.
        Assert.Equal(["Gönderilmeyi bekliyor", "Gönderim hatası", "Gönderildi"], day.Select(s => s.SyncStatusText));
        // The stored local time comes back unchanged.
        Assert.Equal(noon, day[2].CreatedAt);
        Assert.Equal("Çay", Assert.Single(day[0].Lines).ProductName);
        Assert.Equal("Nakit", day[0].PaymentSummary);
    }

    [Fact]
    public async Task End_of_day_totals_by_movement_type_and_counts_only_sales()
    {
        var shifts = new ShiftStore(_db);
        var a = await shifts.OpenShiftAsync("1", "Ayşe", "dev", 100m, "A", Ct);
        var b = await shifts.OpenShiftAsync("2", "Can", "dev", 50m, "B", Ct);
        var other = await shifts.OpenShiftAsync("3", "Ece", "other", 0m, "C", Ct);
        foreach (var (shift, type, amount) in new[]
                 {
                     (a, CashMovementType.SaleCash, 40m), (a, CashMovementType.SaleCard, 25m), (b, CashMovementType.SaleCash, 10m),
                     (a, CashMovementType.CashIn, 5m), (b, CashMovementType.CashOut, 7m),
                     (a, CashMovementType.CreditCollectionCash, 30m), (b, CashMovementType.CreditCollectionCard, 20m),
                     (other, CashMovementType.SaleCash, 999m),
                 })
            await shifts.AddCashMovementAsync(shift, type, amount, null, null, Ct);

        // Sums over dev's shifts for today. Cash is 40 + 10 = 50, card 25, cash in 5, cash out 7,
        // and collections 30 cash and 20 card. The other device's 999 is excluded.
        var s = await shifts.GetEndOfDaySummaryAsync(DateOnly.FromDateTime(DateTime.Now), "dev", Ct);

        Assert.Equal((50m, 25m, 5m, 7m, 30m, 20m), (s.TotalCash, s.TotalCard, s.TotalCashIn, s.TotalCashOut, s.TotalCreditCollectionCash, s.TotalCreditCollectionCard));
        // Only the three sale movements count as transactions; cash in, cash out and collections
        // do not. Dev opened two shifts.
        Assert.Equal((3, 2), (s.TransactionCount, s.ShiftCount));
        // A day with no shifts gives zero counts and totals rather than an error.
        var none = await shifts.GetEndOfDaySummaryAsync(DateOnly.FromDateTime(DateTime.Now).AddDays(-1), "dev", Ct);
        Assert.Equal((0, 0m), (none.ShiftCount, none.TotalCash));
    }

    [Fact]
    public async Task Parked_carts_are_listed_newest_first_and_deleted_one_or_all_per_device()
    {
        var store = new SuspendedSaleStore(_db);
        var first = await store.SuspendAsync("dev", "1", "Ayşe", CartOf(Line("Çay", 2m, 5m, 20m)), Ct);
        var second = await store.SuspendAsync("dev", "1", "Ayşe", CartOf(Line("Simit", 1m, 10m, 1m), Line("Su", 3m, 2.5m, 20m, 10m)), Ct);
        await store.SuspendAsync("other", "2", "Can", CartOf(Line("Kek", 1m, 20m, 10m)), Ct);

        var all = await store.GetAllAsync("dev", Ct);
        // Listed newest first, using the ids returned by SuspendAsync.
        Assert.Equal([second, first], all.Select(s => s.Id));
        Assert.Equal(["Simit", "Su"], all[0].Lines.Select(l => l.ProductName));
        // Quantity, price and Su's 10% discount survive the round trip.
        Assert.Equal((3m, 2.5m, 10m), (all[0].Lines[1].Quantity, all[0].Lines[1].UnitPrice, all[0].Lines[1].DiscountRate));
        // CreatedAt is read back as local time.
        Assert.Equal(DateTimeKind.Local, all[0].CreatedAt.Kind);

        await store.DeleteAsync(first, Ct);
        Assert.Equal([second], (await store.GetAllAsync("dev", Ct)).Select(s => s.Id));
        // Clears only dev's parked carts. The other device's cart remains.
        await store.DeleteAllAsync("dev", Ct);
        Assert.Empty(await store.GetAllAsync("dev", Ct));
        Assert.Single(await store.GetAllAsync("other", Ct));
    }

    [Fact]
    public async Task Cart_draft_is_one_per_device_keeps_its_discount_and_an_empty_cart_is_no_draft()
    {
        var store = new CartDraftStore(_db);
        await store.SaveAsync("dev", CartOf(Line("Çay", 1m, 5m, 20m)), 0m, Ct);
        // A second save for the same device replaces the first draft instead of adding another.
        await store.SaveAsync("dev", CartOf(Line("Simit", 2m, 10m, 1m), Line("Su", 1m, 2.5m, 20m)), 7.5m, Ct);
        await store.SaveAsync("other", CartOf(Line("Kek", 1m, 20m, 10m)), 0m, Ct);

        var draft = await store.LoadAsync("dev", Ct);
        Assert.NotNull(draft);
        Assert.Equal(["Simit", "Su"], draft.Lines.Select(l => l.ProductName));
        Assert.Equal(7.5m, draft.CartDiscountRate);

        // Saving an empty cart removes the draft, so LoadAsync gives null rather than an empty
        // cart.
        await store.SaveAsync("dev", new Cart(), 0m, Ct);
        Assert.Null(await store.LoadAsync("dev", Ct));
        await store.ClearAsync("other", Ct);
        Assert.Null(await store.LoadAsync("other", Ct));
    }

    [Fact]
    public async Task Default_template_renders_aligned_lines_and_the_totals_block()
    {
        // A fresh database already holds an active default template.
        var template = await new ReceiptTemplateStore(_db).GetActiveAsync("", Ct);
        Assert.NotNull(template);
        // Çay is 2 × 10.00 = 20.00 net, and 20% VAT makes 24.00. Peynir is 0.375 × 12.40 = 4.65,
        // and 10% off leaves 4.185, shown as 4.19 net. Its 8% VAT adds 0.34, giving 4.53.
        var cart = CartOf(Line("Çay", 2m, 10m, 20m), Line("Peynir", 0.375m, 12.40m, 8m, 10m));
        // Built as CheckoutViewModel.PrintReceiptAsync builds it.
        var model = new ReceiptModel
        {
            InvoiceNo = "TMP2025000000042",
            CashierName = "Ayşe D.",
            Lines = cart.Lines.Select(l => new ReceiptLineModel(l.ProductName, l.Quantity, l.UnitPrice, l.LineTotal)).ToList(),
            Subtotal = cart.Subtotal,
            VatTotal = cart.VatTotal,
            GrandTotal = cart.GrandTotal,
            PaymentMethod = "Nakit + Kart",
        };

        // Line endings are normalized so the split works whatever endings the renderer emits.
        var lines = ReceiptTemplateEngine.Render(template, model).ReplaceLineEndings("\n").Split('\n');

        Assert.Contains("Fiş No: TMP2025000000042", lines);
        Assert.Contains(lines, l => l.EndsWith("Kasiyer: Ayşe D."));
        var cay = Assert.Single(lines, l => l.StartsWith("Çay "));
        var peynir = Assert.Single(lines, l => l.StartsWith("Peynir "));
        // Item lines are padded to 42 characters, and the quantity column ends at character 25:
        // "Peynir" plus 13 spaces plus "0.375x" is 25.
        Assert.All(new[] { cay, peynir }, l => Assert.Equal(42, l.Length));
        Assert.EndsWith("2x", cay[..25]);
        Assert.EndsWith("=   24.00", cay);
        Assert.StartsWith("Peynir             0.375x", peynir);
        Assert.EndsWith("=    4.53", peynir);
        // The subtotal is 20.00 + 4.19 = 24.19 and VAT is 4.00 + 0.34 = 4.34, for a grand total of
        // 28.53. The next three lines must follow it directly.
        var total = Array.IndexOf(lines, "Ara Toplam:      24.19");
        Assert.True(total > 0);
        Assert.Equal(["KDV:       4.34", "GENEL TOPLAM:      28.53", "Odeme: Nakit + Kart"], lines[(total + 1)..(total + 4)]);
        // Trailing empty lines are skipped to reach the closing text.
        Assert.Equal("Bizi tercih ettiğiniz için teşekkür ederiz.", lines.Last(l => l.Length > 0));
    }

    [Fact]
    public async Task Saving_an_active_template_leaves_exactly_one_active_and_receipt_numbers_count_per_year()
    {
        var templates = new ReceiptTemplateStore(_db);
        // A fresh database holds exactly one template, the seeded default.
        var seeded = Assert.Single(await templates.GetAllAsync(Ct));
        // Saving a new active template deactivates the seeded one. The inactive Taslak then leaves
        // the active choice alone.
        await templates.SaveAsync(new ReceiptTemplate { Name = "Yeni", IsActive = true, LineFormat = "{ProductName}" }, Ct);
        await templates.SaveAsync(new ReceiptTemplate { Name = "Taslak", IsActive = false }, Ct);

        var all = await templates.GetAllAsync(Ct);
        Assert.Equal("Yeni", Assert.Single(all, t => t.IsActive).Name);
        Assert.Equal("Yeni", (await templates.GetActiveAsync("", Ct))!.Name);

        // Saving with the seeded Id updates that row and makes it the only active template again.
        await templates.SaveAsync(new ReceiptTemplate { Id = seeded.Id, Name = seeded.Name, IsActive = true, LineFormat = seeded.LineFormat }, Ct);
        Assert.Equal(seeded.Id, Assert.Single(await templates.GetAllAsync(Ct), t => t.IsActive).Id);

        var seq = new ReceiptSequenceStore(_db);
        var got = new List<long>();
        // Each year keeps its own counter. 2025 gives 1 and 2, 2026 starts at 1, and 2025 then
        // continues with 3.
        foreach (var year in new[] { 2025, 2025, 2026, 2025 }) got.Add(await seq.NextAsync(year, Ct));
        Assert.Equal([1L, 2L, 1L, 3L], got);
    }

    [Fact]
    public async Task Overlapping_calls_never_share_a_receipt_number()
    {
        // LongRunning gives each task its own thread, and GetResult blocks that thread, so the
        // sixteen loops really hit the database at the same time.
        var seq = new ReceiptSequenceStore(_db);
        // Sixteen threads draw 60 numbers each at the same time.
        var drawn = await Task.WhenAll(Enumerable.Range(0, 16).Select(_ => Task.Factory.StartNew(
            () => Enumerable.Range(0, 60).Select(_ => seq.NextAsync(2025, Ct).GetAwaiter().GetResult()).ToList(),
            TaskCreationOptions.LongRunning)));

        // There are 16 × 60 = 960 draws. Sorted, they must be exactly 1 to 960, so no number was
        // repeated or skipped.
        Assert.Equal(Enumerable.Range(1, 960).Select(i => (long)i), drawn.SelectMany(n => n).Order());
    }
}
