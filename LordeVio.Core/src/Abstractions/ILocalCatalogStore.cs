/*
 * Keeps a local product catalog: ReplaceAllAsync swaps in the whole product list, and the barcode,
 * id, name and weighed-flag lookups then read from it.
 */
using LordeVio.Core.Domain;

namespace LordeVio.Core.Abstractions;

public interface ILocalCatalogStore
{
    Task ReplaceAllAsync(IReadOnlyList<Product> products, CancellationToken ct);
    Task<BarcodeMatch?> FindByBarcodeAsync(string barcode, CancellationToken ct = default);
    Task<Product?> FindByIdAsync(string productId, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, bool>> GetIsWeighedByIdAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Product>> SearchByNameAsync(string text, int limit, CancellationToken ct = default);
    /// <summary>
    /// Returns null when no refresh time is recorded.
    /// </summary>
    Task<DateTime?> GetLastRefreshedUtcAsync(CancellationToken ct);
}
