/*
 * Defines the calls the POS makes to the kernel server: device login, warehouses, cashiers and PIN
 * checks, products and stock, walk-in and terminal partners, balances and credit sales,
 * quick-screen layout, sale policy, and terminal configuration. SendAsync sends a free-form
 * request for anything without a typed method.
 */
namespace LordeVio.Core.Abstractions;

public interface IKernelApiClient
{
    Task<DeviceLoginResult> DeviceLoginAsync(string deviceKey, CancellationToken ct = default);
    Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct);
    Task<IReadOnlyList<CashierDto>> GetCashiersAsync(string warehouseId, CancellationToken ct = default);
    /// <summary>
    /// The PIN check is scoped to a warehouse as well as a cashier, so the same cashier id is
    /// checked per warehouse.
    /// </summary>
    Task<CashierAuthResult> VerifyCashierPinAsync(string cashierId, string pin, string warehouseId, CancellationToken ct = default);
    Task<IReadOnlyList<KernelProductDto>> GetItemsAsync(string? search, CancellationToken ct);
    
    /// <summary>
    /// Returns decimal quantities keyed by string for one warehouse, not a list of records.
    /// </summary>
    Task<IReadOnlyDictionary<string, decimal>> GetInventoryAsync(string warehouseId, CancellationToken ct);
    Task<WalkInPartnerDto> GetWalkInPartnerAsync(CancellationToken ct = default);
    Task<IReadOnlyList<QuickScreenGroupDto>> GetQuickScreenLayoutAsync(string warehouseId, CancellationToken ct = default);

    Task<SalePolicyDto> GetSalePolicyAsync(CancellationToken ct);

    /// <summary>
    /// The result is nullable, so callers must handle a missing terminal configuration.
    /// </summary>
    Task<PosTerminalConfigDto?> GetMyTerminalAsync(CancellationToken ct);

    Task<IReadOnlyList<PosPartnerOptionDto>> GetTerminalPartnersAsync(string terminalId, string? search, CancellationToken ct = default);

    Task<decimal> GetPartnerLiveBalanceAsync(string partnerId, CancellationToken ct = default);

    Task<CreditAccountDto> GetCreditSalesAsync(string partnerId, CancellationToken ct = default);

    Task<CreditCollectionResult> PostCreditCollectionAsync(CreditCollectionRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes a method, a path and a JSON body and returns the reply as raw text; these are the same
    /// three values each SyncQueueItem stores as Method, Path and PayloadJson.
    /// </summary>
    Task<string> SendAsync(string method, string path, string payloadJson, CancellationToken ct);
}
