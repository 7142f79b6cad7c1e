/*
 * Loads and saves receipt templates; GetActiveAsync returns one template chosen by name.
 */
using LordeVio.Core.Printing;

namespace LordeVio.Core.Abstractions;

public interface IReceiptTemplateStore
{
    Task<ReceiptTemplate> GetActiveAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<ReceiptTemplate>> GetAllAsync(CancellationToken ct);
    Task SaveAsync(ReceiptTemplate template, CancellationToken ct);
}
