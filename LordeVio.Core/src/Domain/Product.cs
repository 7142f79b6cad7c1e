namespace LordeVio.Core.Domain;

/// <summary>
/// A catalog item. Deliberately no single `Barcode` string on the product: a product can carry
/// several barcodes at several unit levels, which needs a list, not a column — see
/// <see cref="ProductBarcode"/>.
/// </summary>
public sealed class Product
{
    /// <summary>Unique product identifier. Immutable.</summary>
    public required string ProductId { get; init; }
    /// <summary>Human-readable product code, for display on screen and receipt.</summary>
    public string Id2 { get; init; } = "";
    public required string Name { get; init; }
    /// <summary>Identifier of the product's unit. Immutable.</summary>
    public required string UnitId { get; init; }
    /// <summary>Unit code ("ADET","KG","PAKET"), read from the catalog, not hardcoded.</summary>
    public required string UnitCode { get; init; }
    public required string UnitName { get; init; }
    /// <summary>`null` when the product is VAT-exempt.</summary>
    public string? VatRateId { get; init; }
    /// <summary>
    /// This is a percentage such as 18, not a fraction such as 0.18.
    /// </summary>
    public decimal VatRate { get; init; }
    public string? CategoryId { get; init; }
    public string? CategoryName { get; init; }
    public bool Active { get; init; } = true;

    /// <summary>
    /// When this is true, Quantity on the cart line is in kg, and a weight barcode can supply it.
    /// </summary>
    public bool IsWeighed { get; init; }
    /// <summary>
    /// This is a list price in the same VAT-excluded basis as CartLine.UnitPrice.
    /// </summary>
    public decimal DefaultPrice { get; init; }   // VAT-excluded
    /// <summary>
    /// The default is an empty array, so code that reads it never sees null.
    /// </summary>
    public IReadOnlyList<ProductBarcode> Barcodes { get; init; } = Array.Empty<ProductBarcode>();
}

/// <summary>
/// A barcode carried by a product, together with which unit level it counts toward.
/// Several barcodes may share a level, and one product may carry several pack sizes.
/// </summary>
public sealed class ProductBarcode
{
    public required string Barcode { get; init; }
    public required string ProductId { get; init; }
    /// <summary>
    /// This may differ from the product's own UnitId when the barcode marks a pack level.
    /// </summary>
    public required string UnitId { get; init; }      // unit this barcode scans AS
    public bool IsPrimary { get; init; }
    /// <summary>
    /// True for weight-embedded barcodes (20-29 prefix), see <see cref="WeightEmbeddedBarcode"/>.
    /// </summary>
    public bool IsWeightEmbedded { get; init; }
    /// <summary>Base quantity of the package carrying this barcode = <see cref="Multiplier"/>/<see cref="Divisor"/>; 1/1 for a single unit.</summary>
    public decimal Multiplier { get; init; } = 1m;
    /// <summary>
    /// A Divisor of zero would make the Multiplier/Divisor quantity undefined. For example, a
    /// six-pack barcode has a Multiplier of 6 and a Divisor of 1.
    /// </summary>
    public decimal Divisor { get; init; } = 1m;
}

/// <summary>
/// Result of scanning any barcode.
/// `Quantity` for a weight-embedded barcode: the embedded kg value.
/// </summary>
public sealed record BarcodeMatch(Product Product, decimal? Quantity);
