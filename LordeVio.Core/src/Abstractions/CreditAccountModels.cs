/*
 * Records for a partner's outstanding credit sales, a request to collect payment against chosen
 * sales, and the resulting per-sale allocations.
 */
namespace LordeVio.Core.Abstractions;

public sealed record CreditAccountDto(
    string PartnerId,
    string PartnerName,
    decimal TotalRemaining,
    IReadOnlyList<CreditSaleDto> Sales
);

public sealed record CreditCollectionRequest(
    string Id2,
    string PartnerId,
    string? CashierId,
    string? CashierName,
    DateTime DateUtc,
    IReadOnlyList<string> SaleIds,
    string Method,
    decimal Amount
);

public sealed record CreditAllocationDto(
    string SaleId,
    string? ReceiptNo,
    decimal Amount,
    decimal Remaining
);

/// <summary>
/// Total and Allocations are set separately, and nothing here checks that Total equals the
/// allocations' sum.
/// </summary>
public sealed record CreditCollectionResult(
    decimal Total,
    IReadOnlyList<CreditAllocationDto> Allocations
);
