/*
 * Checks that one RefreshAsync fills every local cache from the back-office database: terminal
 * config, settings, quick screen, cashiers and catalog. It then checks that a later refresh
 * applies back-office changes: a deactivated product disappears and a deleted device row marks the
 * terminal inactive.
 */
using LordeVio.Tests.Shared;
using static LordeVio.Stubs.BackOfficeDemoDb;

namespace LordeVio.Tests.BackOffice;

public class CatalogSyncTests
{
    [Fact]
    public async Task Refresh_caches_terminal_settings_catalog_quick_screen_and_cashiers()
    {
        using var t = new BackOfficeTerminal();

        await t.Sync.RefreshAsync(default);

        var config = await t.TerminalConfig.GetAsync(default);
        Assert.Equal((DemoDeviceName, "KS1", "1", true), (config!.Name, config.ReceiptPrefix, config.TerminalId, config.Active));
        var settings = t.Settings.Load();
        Assert.Equal(("1", WarehouseName), (settings.DefaultWarehouseId, settings.DefaultWarehouseName));
        Assert.Equal(("1", "Perakende Müşteri"), (settings.WalkInPartnerId, settings.WalkInPartnerName));
        Assert.False(settings.AllowZeroPriceSale);
        Assert.True(settings.RequireApprovalForZeroPrice);
        Assert.NotEmpty(await t.QuickScreenCache.GetAsync("1"));
        Assert.Equal(2, (await t.CashierCache.GetListAsync("1")).Count);

        // Prices reach the catalog VAT-excluded.
        Assert.Equal(10.00m, (await t.Catalog.FindByBarcodeAsync(VatIncludedBarcode, default))!.Product.DefaultPrice);
        Assert.Equal(40.00m, (await t.Catalog.FindByBarcodeAsync(VatExcludedBarcode, default))!.Product.DefaultPrice);
        Assert.Equal(0m, (await t.Catalog.FindByBarcodeAsync(ZeroPriceBarcode, default))!.Product.DefaultPrice);

        // Scale label: prefix 27, the 5-digit code, 01250 g, check digit.
        var weighed = await t.Catalog.FindByBarcodeAsync("27" + ScaleCode + "01250" + "8", default);
        Assert.Equal(WeighedProductId.ToString(), weighed!.Product.ProductId);
        Assert.True(weighed.Product.IsWeighed);
        // The 01250 in the label is grams, so the match carries 1.250 kg as the line quantity.
        Assert.Equal(1.250m, weighed.Quantity);

        // An ASCII query with no Turkish letters still finds the product with the Turkish name.
        var found = Assert.Single(await t.Catalog.SearchByNameAsync("cig kofte sis", 10, default));
        Assert.Equal(TurkishProductName, found.Name);
    }

    [Fact]
    public async Task Next_refresh_drops_inactive_products_and_marks_a_removed_terminal_inactive()
    {
        using var t = new BackOfficeTerminal();
        await t.Sync.RefreshAsync(default);

        t.BackOffice("UPDATE Products SET IsActive=0 WHERE Id=@VatIncludedProductId", new { VatIncludedProductId });
        t.BackOffice("DELETE FROM Devices WHERE Id=@DemoDeviceId", new { DemoDeviceId });
        await t.Sync.RefreshAsync(default);

        // Only the deactivated product is gone; the other one survives the second refresh.
        Assert.Null(await t.Catalog.FindByBarcodeAsync(VatIncludedBarcode, default));
        Assert.NotNull(await t.Catalog.FindByBarcodeAsync(VatExcludedBarcode, default));
        // The local terminal config is kept after its device row is deleted, but it is flagged
        // inactive instead of being removed.
        Assert.False((await t.TerminalConfig.GetAsync(default))!.Active);
    }
}
