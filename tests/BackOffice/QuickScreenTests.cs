/*
 * Checks how the quick-sale screen is built. A designed layout is served with its own labels and
 * images, falling back to the product's name and first image, and is kept in the local cache after
 * a refresh. Without a design, buttons come from products grouped by category, and products
 * flagged PosQuick take precedence.
 */
using LordeVio.Tests.Shared;
using static LordeVio.Stubs.BackOfficeDemoDb;

namespace LordeVio.Tests.BackOffice;

public class QuickScreenTests
{
    /// <summary>
    /// Stored as image bytes and expected back as a base64 data URI.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A];

    [Fact]
    public async Task Designed_layout_is_served_and_kept_for_offline_use()
    {
        using var t = new BackOfficeTerminal();
        // One layout with a single group, so the cache must hold exactly one group.
        t.BackOffice("INSERT INTO PosQuickLayouts(Id, Name) VALUES (1, 'Ana'); INSERT INTO PosQuickGroups(Id, LayoutId, Name) VALUES (1, 1, 'Sıcak')");
        t.BackOffice("INSERT INTO PosQuickItems(GroupId, ProductId, Label, Color, Display, Image, SortOrder) VALUES (1, @TurkishProductId, 'Dürüm', '#C0392B', 'image', @Png, 0)",
            new { TurkishProductId, Png });
        // This item has no label, colour or image of its own; the product image inserted next is
        // its fallback.
        t.BackOffice("INSERT INTO PosQuickItems(GroupId, ProductId, SortOrder) VALUES (1, @WeighedProductId, 1)", new { WeighedProductId });
        t.BackOffice("INSERT INTO ProductImages(ProductId, Data) VALUES (@WeighedProductId, @Png)", new { WeighedProductId, Png });

        await t.Sync.RefreshAsync(default);
        var group = Assert.Single(await t.QuickScreenCache.GetAsync(WarehouseId.ToString()));

        Assert.Equal("Sıcak", group.Name);
        Assert.Equal(("Dürüm", "#C0392B", "image", "data:image/png;base64," + Convert.ToBase64String(Png)),
            (group.Buttons[0].Label, group.Buttons[0].Color, group.Buttons[0].Display, group.Buttons[0].Image));
        // Without its own label and image the button takes the product name and its first image.
        Assert.Equal(("Domates", "imageText"), (group.Buttons[1].Label, group.Buttons[1].Display));
        Assert.StartsWith("data:image/png;base64,", group.Buttons[1].Image);
    }

    [Fact]
    public async Task Without_design_flagged_products_else_at_most_24_a_category()
    {
        using var t = new BackOfficeTerminal();
        t.BackOffice("INSERT INTO Products(Name, UnitId, CategoryId) VALUES (@Name, 1, @DrinksCategoryId)",
            Enumerable.Range(1, 30).Select(i => new { Name = $"Meyve Suyu {i:00}", DrinksCategoryId }));

        var byCategory = await t.Api.GetQuickScreenLayoutAsync("1", default);
        // With 30 new drinks added, İçecek is capped at 24 buttons while Gıda shows all 3 of its
        // products.
        Assert.Equal([("Gıda", 3), ("İçecek", 24)], byCategory.Select(g => (g.Name, g.Buttons.Count)));

        // Once any product carries PosQuick=1, only flagged products are shown, still grouped
        // under their category.
        t.BackOffice("UPDATE Products SET PosQuick=1 WHERE Id=@VatExcludedProductId", new { VatExcludedProductId });
        var flagged = Assert.Single(await t.Api.GetQuickScreenLayoutAsync("1", default));
        Assert.Equal(("İçecek", "Kola 1 L"), (flagged.Name, Assert.Single(flagged.Buttons).Label));
    }
}
