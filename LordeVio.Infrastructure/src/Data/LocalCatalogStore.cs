/*
 * Keeps a local SQLite copy of the product catalog in the products and product_barcodes tables and
 * answers lookups from it. ReplaceAllAsync empties both tables and rewrites them from the given
 * list inside one transaction. The read methods fetch a product row, then hand it to
 * MapWithBarcodesAsync, which loads that product's barcodes and builds the domain Product. Barcode
 * lookup tries an exact match first and only then parses the scan as a weight-embedded code,
 * looking up its short code. Each call opens and disposes its own connection from PosDatabase, so
 * the database file is the only state shared between calls.
 */
using System.Globalization;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Domain;
using Dapper;
using Microsoft.Data.Sqlite;

namespace LordeVio.Infrastructure.Data;

public sealed class LocalCatalogStore : ILocalCatalogStore
{
    private readonly PosDatabase _database;
    public LocalCatalogStore(PosDatabase database) => _database = database;

    public async Task ReplaceAllAsync(IReadOnlyList<Product> products, CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        // Everything below runs in this transaction; if any statement throws, the transaction is
        // disposed without Commit and rolls back, so the previous catalog stays intact rather than
        // half-replaced.
        using var transaction = connection.BeginTransaction();

        await connection.ExecuteAsync("DELETE FROM product_barcodes", transaction: transaction);
        await connection.ExecuteAsync("DELETE FROM products", transaction: transaction);

        // One round-trip ("O") UTC timestamp is stamped on every row of this refresh, so
        // GetLastRefreshedUtcAsync, which reads MAX(updated_at), returns the moment of the latest
        // replace.
        var now = DateTime.UtcNow.ToString("O");
        foreach (var p in products)
        {
            // name_normalized is produced by the same TurkishNormalize.Normalize call that
            // SearchByNameAsync applies to the query text, so the LIKE compares like forms.
            // Booleans are stored as 0/1 integers. A repeated ProductId in the list violates the
            // primary key, throws, and rolls back the whole replace.
            await connection.ExecuteAsync(
                """
                INSERT INTO products (product_id, name, name_normalized, id2, unit_id, unit_code, unit_name,
                    vat_rate_id, vat_rate, category_id, category_name, is_weighed, default_price, active, updated_at)
                VALUES (@ProductId, @Name, @NameNormalized, @Id2, @UnitId, @UnitCode, @UnitName,
                    @VatRateId, @VatRate, @CategoryId, @CategoryName, @IsWeighed, @DefaultPrice, @Active, @UpdatedAt)
                """,
                new
                {
                    p.ProductId,
                    p.Name,
                    NameNormalized = TurkishNormalize.Normalize(p.Name),
                    p.Id2,
                    p.UnitId,
                    p.UnitCode,
                    p.UnitName,
                    p.VatRateId,
                    p.VatRate,
                    p.CategoryId,
                    p.CategoryName,
                    IsWeighed = p.IsWeighed ? 1 : 0,
                    p.DefaultPrice,
                    Active = p.Active ? 1 : 0,
                    UpdatedAt = now
                },
                transaction);

            // barcode is the table's primary key, so INSERT OR REPLACE lets a later row with the
            // same barcode overwrite an earlier one. With foreign_keys on, b.ProductId must name a
            // product already inserted in this transaction.
            foreach (var b in p.Barcodes)
            {
                await connection.ExecuteAsync(
                    """
                    INSERT OR REPLACE INTO product_barcodes (barcode, product_id, unit_id, multiplier, divisor, is_primary, is_weight_embedded)
                    VALUES (@Barcode, @ProductId, @UnitId, @Multiplier, @Divisor, @IsPrimary, @IsWeightEmbedded)
                    """,
                    new
                    {
                        b.Barcode,
                        b.ProductId,
                        b.UnitId,
                        b.Multiplier,
                        b.Divisor,
                        IsPrimary = b.IsPrimary ? 1 : 0,
                        IsWeightEmbedded = b.IsWeightEmbedded ? 1 : 0
                    },
                    transaction);
            }
        }

        // The delete and all inserts become visible to other connections together at this point.
        transaction.Commit();
    }

    public async Task<BarcodeMatch?> FindByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();

        // Exact match first; barcode is the primary key, so the subquery yields at most one
        // product_id. A hit returns the product with a null quantity.
        var product = await connection.QuerySingleOrDefaultAsync<ProductRow>(
            """
            SELECT * FROM products WHERE product_id = (
                SELECT product_id FROM product_barcodes WHERE barcode = @Barcode LIMIT 1
            )
            """,
            new { Barcode = barcode });
        if (product != null)
        {
            var full = await MapWithBarcodesAsync(connection, product);
            return new BarcodeMatch(full, null);
        }

        // A null parse means the scan is not in weight-embedded form, so there is no match at all.
        var parsed = WeightEmbeddedBarcode.TryParse(barcode);
        if (parsed == null) return null;

        // Only barcodes flagged is_weight_embedded = 1 qualify here, so an ordinary barcode that
        // happens to equal the short code is not matched.
        var baseProduct = await connection.QuerySingleOrDefaultAsync<ProductRow>(
            """
            SELECT * FROM products WHERE product_id = (
                SELECT product_id FROM product_barcodes WHERE barcode = @ShortCode AND is_weight_embedded = 1 LIMIT 1
            )
            """,
            new { parsed.ShortCode });
        if (baseProduct == null) return null;

        var fullBase = await MapWithBarcodesAsync(connection, baseProduct);
        // The parsed kilograms travel with the product so the caller can use the weighed quantity.
        return new BarcodeMatch(fullBase, parsed.QuantityKg);
    }

    public async Task<Product?> FindByIdAsync(string productId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        var product = await connection.QuerySingleOrDefaultAsync<ProductRow>(
            "SELECT * FROM products WHERE product_id = @ProductId",
            new { ProductId = productId });
        // Null when no row has this id; otherwise the product comes with its barcodes.
        return product == null ? null : await MapWithBarcodesAsync(connection, product);
    }

    /// <summary>
    /// Covers every product, including inactive ones; any nonzero is_weighed becomes true.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, bool>> GetIsWeighedByIdAsync(CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        var rows = await connection.QueryAsync<(string ProductId, int IsWeighed)>(
            "SELECT product_id, is_weighed FROM products");
        return rows.ToDictionary(r => r.ProductId, r => r.IsWeighed != 0);
    }

    /// <summary>
    /// Only active products whose normalized name contains the normalized text anywhere (%text%),
    /// ordered by stored name and capped at limit. Each returned row costs one further barcode
    /// query.
    /// </summary>
    public async Task<IReadOnlyList<Product>> SearchByNameAsync(string text, int limit, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        var normalized = TurkishNormalize.Normalize(text);
        var rows = await connection.QueryAsync<ProductRow>(
            "SELECT * FROM products WHERE active = 1 AND name_normalized LIKE @Pattern ORDER BY name LIMIT @Limit",
            new { Pattern = "%" + normalized + "%", Limit = limit });

        var results = new List<Product>();
        foreach (var row in rows)
        {
            results.Add(await MapWithBarcodesAsync(connection, row));
        }
        return results;
    }

    /// <summary>
    /// updated_at values are all UTC "O" strings of equal width, so MAX as text gives the latest
    /// time. On an empty table MAX yields NULL and the method returns null; RoundtripKind keeps the
    /// trailing Z, giving a UTC DateTime.
    /// </summary>
    public async Task<DateTime?> GetLastRefreshedUtcAsync(CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        var max = await connection.ExecuteScalarAsync<string?>("SELECT MAX(updated_at) FROM products");
        return max == null ? null : DateTime.Parse(max, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// REAL columns come back as double and are cast to decimal, and integer flags become true when
    /// nonzero. The barcode query uses this same connection.
    /// </summary>
    private static async Task<Product> MapWithBarcodesAsync(SqliteConnection connection, ProductRow row)
    {
        var barcodes = await connection.QueryAsync<BarcodeRow>(
            "SELECT * FROM product_barcodes WHERE product_id = @ProductId",
            new { ProductId = row.product_id });

        return new Product
        {
            ProductId = row.product_id,
            Name = row.name,
            Id2 = row.id2,
            UnitId = row.unit_id,
            UnitCode = row.unit_code,
            UnitName = row.unit_name,
            VatRateId = row.vat_rate_id,
            VatRate = (decimal)row.vat_rate,
            CategoryId = row.category_id,
            CategoryName = row.category_name,
            IsWeighed = row.is_weighed != 0,
            DefaultPrice = (decimal)row.default_price,
            Active = row.active != 0,
            Barcodes = barcodes.Select(b => new ProductBarcode
            {
                Barcode = b.barcode,
                ProductId = b.product_id,
                UnitId = b.unit_id,
                Multiplier = (decimal)b.multiplier,
                Divisor = (decimal)b.divisor,
                IsPrimary = b.is_primary != 0,
                IsWeightEmbedded = b.is_weight_embedded != 0
            }).ToList()
        };
    }

    /// <summary>
    /// Property names match column names so Dapper maps SELECT * by name; columns without a
    /// property, such as name_normalized and updated_at, are left unmapped.
    /// </summary>
    private sealed class ProductRow
    {
        public string product_id { get; set; } = "";
        public string name { get; set; } = "";
        public string id2 { get; set; } = "";
        public string unit_id { get; set; } = "";
        public string unit_code { get; set; } = "";
        public string unit_name { get; set; } = "";
        public string? vat_rate_id { get; set; }
        public double vat_rate { get; set; }
        public string? category_id { get; set; }
        public string? category_name { get; set; }
        public int is_weighed { get; set; }
        public double default_price { get; set; }
        public int active { get; set; }
    }

    /// <summary>
    /// Same by-name mapping for product_barcodes rows, later turned into ProductBarcode values.
    /// </summary>
    private sealed class BarcodeRow
    {
        public string barcode { get; set; } = "";
        public string product_id { get; set; } = "";
        public string unit_id { get; set; } = "";
        public double multiplier { get; set; }
        public double divisor { get; set; }
        public int is_primary { get; set; }
        public int is_weight_embedded { get; set; }
    }
}
