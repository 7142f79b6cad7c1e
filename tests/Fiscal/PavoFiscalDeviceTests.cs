/*
 * Runs the real PavoFiscalDeviceAdapter over loopback HTTP against the PavoDeviceServer, with
 * settings and the sequence state kept in a temporary data directory. Each test calls Adapter
 * first to start a server on a free port, then sells the same two lines through OpenSaleAsync,
 * AddLineAsync, ApplyPaymentAsync and FinalizeAsync. The server's Requests and Orders are then
 * checked.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LordeVio.Core.Abstractions;
using LordeVio.Infrastructure.Data;
using LordeVio.Infrastructure.Hardware.Fiscal;
using LordeVio.Infrastructure.Settings;
using LordeVio.Infrastructure.Shared;
using Microsoft.Data.Sqlite;
using PavoDevice;

namespace LordeVio.Tests.Fiscal;

/// <summary>
/// PosPaths.DataDir is static, so every test class in this xUnit collection runs one at a time
/// instead of in parallel.
/// </summary>
[Collection("PosPaths")]
public sealed class PavoFiscalDeviceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pavo-").FullName;
    private readonly CancellationToken _ct = CancellationToken.None;
    /// <summary>
    /// Set only by Adapter, which every test calls first; Dispose uses ?. in case it was never set.
    /// </summary>
    private PavoDeviceServer _device = null!;

    // Joined as App.ConfigureServices joins them: settings point the HttpClient at the device (here
    // the stand-in on 127.0.0.1; ephemeral ports are never 4567, so the scheme is http), and
    // PavoStateStore keeps its sequence in PosDatabase.
    private PavoFiscalDeviceAdapter Adapter(bool openAccount = true)
    {
        // Settings and the Pavo state database both land in this test's own directory, so the
        // sequence starts afresh at 1.
        PosPaths.DataDir = _dir;
        // Binding to port 0 lets the system pick a free port, which is then freed and handed to
        // the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _device = new PavoDeviceServer(port, openAccount);
        var store = new JsonSettingsStore();
        // Saved and loaded back so that the adapter reads the settings in their stored form.
        store.Save(new PosSettings { FiscalMode = FiscalMode.Pavo, PavoSerialNumber = "PAV0001", PavoIpAddress = "127.0.0.1", PavoPort = port });
        var settings = store.Load();
        var http = new HttpClient(new HttpClientHandler())
        {
            BaseAddress = new Uri($"http://{settings.PavoIpAddress}:{settings.PavoPort}/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        return new PavoFiscalDeviceAdapter(http, new PavoStateStore(new PosDatabase()), store);
    }

    private async Task<FiscalFinalizeResult> SellAsync(IFiscalDevice device, params FiscalPayment[] payments)
    {
        var handle = await device.OpenSaleAsync(new FiscalSaleContext("POS-T-1", DateTime.UtcNow), _ct);
        // 2 × 10 at 10% VAT is 22.00 gross. The second line is 3 × 10 = 30, which is 27.00 after
        // 10% off, plus 20% VAT = 32.40, giving a sale total of 54.40.
        await device.AddLineAsync(handle, new FiscalLine("Ekmek", 2m, 10m, 10m), _ct);
        await device.AddLineAsync(handle, new FiscalLine("Peynir", 3m, 10m, 20m, DiscountRate: 10m, UnitCode: "KGM"), _ct);
        foreach (var payment in payments)
            await device.ApplyPaymentAsync(handle, payment, _ct);
        return await device.FinalizeAsync(handle, _ct);
    }

    /// <summary>
    /// Single throws unless /CompleteSale was sent exactly once.
    /// </summary>
    private JsonNode SentSale => _device.Requests.Single(r => r.Route == "/CompleteSale").Body["Sale"]!;

    [Fact]
    public async Task Cash_sale_gets_the_device_document_number_and_each_request_the_next_sequence()
    {
        var result = await SellAsync(Adapter(), new FiscalPayment("Cash", 54.40m));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Assert.Single(_device.Orders).Value.DocumentNo, result.FiscalReceiptNo);
        // A cash-only sale needs no /PaymentMediators lookup.
        Assert.Equal(["/Pairing", "/CompleteSale"], _device.Requests.Select(r => r.Route));
        var handles = _device.Requests.Select(r => r.Body["TransactionHandle"]!).ToList();
        // Each request carries the next sequence, starting from 1 in the fresh state database, and
        // all share one fingerprint.
        Assert.Equal([1L, 2L], handles.Select(h => (long)h["TransactionSequence"]!));
        Assert.Single(handles.Select(h => (string)h["Fingerprint"]!).Distinct(), f => f.StartsWith("LordeVio-"));
        Assert.All(handles, h => Assert.Equal("PAV0001", (string)h["SerialNumber"]!));

        // Cash only: no payment list, the device shows its own menu. 10 × 3 at 10% off with 20% VAT
        // is 27.00 net + 5.40 VAT; the undiscounted line is its gross.
        Assert.Null(SentSale["PaymentInformations"]);
        Assert.Equal(54.4, (double)SentSale["TotalPrice"]!);
        var items = SentSale["AddedSaleItems"]!.AsArray();
        // A line without a UnitCode is sent as C62 and has no PriceEffect because it has no
        // discount.
        Assert.Equal((22.0, "C62"), ((double)items[0]!["TotalPriceAmount"]!, (string)items[0]!["UnitCode"]!));
        Assert.Null(items[0]!["PriceEffect"]);
        Assert.Equal((32.4, 36.0, 10.0), ((double)items[1]!["TotalPriceAmount"]!, (double)items[1]!["GrossPriceAmount"]!,
            (double)items[1]!["PriceEffect"]!["Rate"]!));
    }

    [Fact]
    public async Task Split_payment_sends_each_part_to_its_mediator_and_void_cancels_the_order()
    {
        var pavo = Adapter();
        // 30 + 14.40 + 10 = 54.40. Card maps to mediator 2, Cash to 1, and Credit to the
        // open-account mediator 3.
        var result = await SellAsync(pavo, new("Card", 30m), new("Cash", 14.40m), new("Credit", 10m));

        Assert.True(result.Success, result.ErrorMessage);
        // Non-cash parts make the adapter fetch the device's mediators before the sale.
        Assert.Equal(["/Pairing", "/PaymentMediators", "/CompleteSale"], _device.Requests.Select(r => r.Route));
        Assert.Equal([(2, 30.0), (1, 14.4), (3, 10.0)],
            SentSale["PaymentInformations"]!.AsArray().Select(p => ((int)p!["Mediator"]!, (double)p["Amount"]!)));
        Assert.False((bool)SentSale["ShowCreditCardMenu"]!);

        // Even with an empty handle, the void cancels the single completed order.
        await pavo.VoidAsync(new FiscalSessionHandle(""), _ct);
        Assert.True(Assert.Single(_device.Orders).Value.Cancelled);
    }

    [Fact]
    public async Task Credit_without_an_open_account_mediator_fails_naming_the_device_mediators()
    {
        // Without mediator 3 the Credit part has nowhere to go, so the sale fails before
        // /CompleteSale is sent.
        var result = await SellAsync(Adapter(openAccount: false), new("Cash", 44.40m), new("Credit", 10m));

        Assert.False(result.Success);
        Assert.Contains("Cihazdaki ödeme araçları: Nakit, Kredi Kartı.", result.ErrorMessage);
        Assert.DoesNotContain(_device.Requests, r => r.Route == "/CompleteSale");
    }

    [Fact]
    public async Task Sale_declined_on_the_device_fails_with_its_status()
    {
        var pavo = Adapter();
        _device.DeclineNextSale(8);

        var result = await SellAsync(pavo, new FiscalPayment("Cash", 54.40m));

        Assert.False(result.Success);
        Assert.Contains("StatusId: 8", result.ErrorMessage);
        // A declined sale is not stored as an order on the device.
        Assert.Empty(_device.Orders);
    }

    [Fact]
    public async Task Factory_gives_the_null_device_for_none_and_the_adapter_for_pavo()
    {
        var pavo = Adapter();
        var factory = new FiscalDeviceFactory(new NullFiscalDevice(), () => pavo);

        // Adapter saved FiscalMode.Pavo, so the mode loaded from settings resolves to the same
        // adapter instance.
        Assert.Same(pavo, factory.Resolve(new JsonSettingsStore().Load().FiscalMode));
        var result = await SellAsync(factory.Resolve(FiscalMode.None), new FiscalPayment("Cash", 54.40m));
        // The null device succeeds with no receipt number and sends nothing to the device.
        Assert.Equal(new FiscalFinalizeResult(true), result);
        Assert.Empty(_device.Requests);
    }

    public void Dispose()
    {
        _device?.Dispose();
        // Pooled SQLite connections keep the database file open; clearing them lets
        // Directory.Delete remove the directory.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }
}
