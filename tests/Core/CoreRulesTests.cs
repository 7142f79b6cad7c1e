/*
 * Checks the core money and parsing rules: reading weight-embedded scale barcodes, rounding of
 * cart line and cart totals, and parsing a cash drawer command written as hex bytes.
 */
using LordeVio.Core.Domain;
using LordeVio.Core.Printing;

namespace LordeVio.Tests.Core;

public class WeightEmbeddedBarcodeTests
{
    [Fact]
    public void Valid_scale_label_gives_code_and_kilograms()
    {
        // 27 + 12345 + 01250 + check digit
        var match = WeightEmbeddedBarcode.TryParse("2712345012508");

        Assert.NotNull(match);
        Assert.Equal("12345", match!.ShortCode);
        Assert.Equal(1.250m, match.QuantityKg);
    }

    [Theory]
    [InlineData("2712345012509")] // wrong check digit
    [InlineData("1912345012503")] // prefix below 20 (valid check digit)
    [InlineData("3012345012508")] // prefix above 29 (valid check digit)
    [InlineData("271234501250")]  // 12 digits
    [InlineData("27123450125A9")]
    public void Invalid_labels_are_rejected(string raw) => Assert.Null(WeightEmbeddedBarcode.TryParse(raw));
}

public class CartTotalsTests
{
    /// <summary>
    /// Builds a line whose text fields are fixed, so only quantity, price, VAT and discount vary
    /// between cases.
    /// </summary>
    private static CartLine Line(decimal qty, decimal unitPrice, decimal vat, decimal discount = 0m) => new()
    {
        ProductId = "1", ProductName = "Ürün", UnitId = "1", UnitName = "Adet", VatRateId = "1",
        Quantity = qty, UnitPrice = unitPrice, VatRate = vat, DiscountRate = discount,
    };

    [Fact]
    public void Discounted_line_is_rounded_once_and_vat_comes_from_the_rounded_net()
    {
        // 0.375 × 12.40 = 4.65; 10% off gives 4.185, rounded once to 4.19, and the VAT is 8% of
        // 4.19.
        var line = Line(0.375m, 12.40m, 8m, 10m);

        Assert.Equal(4.19m, line.Subtotal);          // 4.185 → 4.19
        Assert.Equal(0.34m, line.VatAmount);         // 0.3352 → 0.34
        Assert.Equal(4.53m, line.LineTotal);
        // Before discount: 4.65 plus 8% VAT is 5.022, which rounds to 5.02.
        Assert.Equal(5.02m, line.LineTotalBeforeDiscount); // 5.0220
    }

    [Fact]
    public void Cart_totals_sum_the_rounded_lines_and_discount_is_the_gross_difference()
    {
        var cart = new Cart();
        cart.Lines.Add(Line(3m, 10m, 20m, 10m));  // net 27.00, vat 5.40
        cart.Lines.Add(Line(1m, 10.05m, 8m));     // net 10.05, vat 0.80

        Assert.Equal(37.05m, cart.Subtotal);
        Assert.Equal(6.20m, cart.VatTotal);
        Assert.Equal(43.25m, cart.GrandTotal);
        // The first line undiscounted is 30 + 6 VAT = 36.00; the second is 10.05 + 0.804 VAT =
        // 10.854, which rounds to 10.85.
        Assert.Equal(36.00m + 10.85m, cart.GrandTotalBeforeDiscount);
        // 46.85 before discount minus the 43.25 grand total leaves 3.60.
        Assert.Equal(3.60m, cart.DiscountAmount);

        cart.Clear();
        Assert.Equal(0m, cart.GrandTotal);
    }
}

public class CashDrawerCommandTests
{
    [Theory]
    [InlineData("1B 70 00 19 FA")]
    [InlineData("1b,70,00,19,fa")]
    [InlineData("1B-70-00-19-FA")]
    public void Separators_are_accepted(string hex)
    {
        // Space, comma and hyphen separators are all accepted, and hex digits may be in either
        // case.
        Assert.True(CashDrawerCommand.TryParse(hex, out var bytes));
        Assert.Equal(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }, bytes);
    }

    [Theory]
    [InlineData("1B 7")]
    [InlineData("1B;70")]
    [InlineData("")]
    [InlineData(null)]
    public void Invalid_commands_give_an_empty_array(string? hex)
    {
        // An odd digit, an unknown separator, an empty string and null all fail and return an
        // empty array, never null.
        Assert.False(CashDrawerCommand.TryParse(hex, out var bytes));
        Assert.Empty(bytes);
    }
}
