/*
 * Immutable record that flattens a product with its unit, VAT rate, category, default price,
 * active flag and barcodes into one value.
 */
using System.Collections.Generic;
using LordeVio.Core.Domain;

namespace LordeVio.Core.Abstractions
{
    /// <summary>
    /// Record equality compares Barcodes by list reference, so two instances holding equal but
    /// separate barcode lists are unequal.
    /// </summary>
    public sealed record KernelProductDto(
    string ProductId,
    string Name,
    string Id2,
    string UnitId,
    string UnitCode,
    string UnitName,
    string VatRateId,
    decimal VatRate,
    string CategoryId,
    string CategoryName,
    decimal DefaultPrice,
    bool Active,
    IReadOnlyList<ProductBarcode> Barcodes);
}
