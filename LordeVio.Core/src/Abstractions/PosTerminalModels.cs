/*
 * Immutable records that carry point-of-sale terminal settings, partner options and credit sales
 * with their lines; they hold data only.
 */
namespace LordeVio.Core.Abstractions;

/// <summary>
/// The trailing members default to null, so a config can be built without a warehouse, default
/// partner or Id.
/// </summary>
public sealed record PosTerminalConfigDto(
    string Name,
    string ReceiptPrefix,
    string FiscalMode,
    string PavoSerialNumber,
    string PavoIpAddress,
    bool PavoUseHttp,
    int PavoPort,
    string? WarehouseId = null,
    string? WarehouseName = null,
    string? DefaultPartnerId = null,
    string? DefaultPartnerName = null,
    string? Id = null
);

public sealed record WalkInPartnerDto(string Id, string Name);

public sealed record PosPartnerOptionDto(
    string Id,
    string Name,
    string? Phone,
    string? Id2,
    decimal Balance
);

public sealed record CreditSaleLineDto(string Name, decimal Quantity, decimal LineTotal);

/// <summary>
/// Remaining is stored as passed in, not computed from GrandTotal and PaidAmount.
/// </summary>
public sealed record CreditSaleDto(
    string Id,
    string ReceiptNo,
    DateTime Date,
    string CashierName,
    decimal GrandTotal,
    decimal PaidAmount,
    decimal Remaining,
    IReadOnlyList<CreditSaleLineDto> Lines
);
