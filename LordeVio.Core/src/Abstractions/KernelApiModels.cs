/*
 * Immutable records carry fiscal finalize outcomes, device login data, warehouses, and cashiers
 * with per-warehouse roles and permissions.
 */
namespace LordeVio.Core.Abstractions;

/// <summary>
/// Only Success is required; the receipt number, raw JSON and error message default to null, and
/// IsOutcomeUnknown defaults to false.
/// </summary>
public sealed record FiscalFinalizeResult(
    bool Success,
    string? FiscalReceiptNo = null,
    string? RawResponseJson = null,
    string? ErrorMessage = null,
    bool IsOutcomeUnknown = false);

public sealed record DeviceLoginResult(string Token, string DeviceName);

public sealed record WarehouseDto(string Id, string Name);

public sealed record CashierAssignmentDto(string WarehouseId, string Role);

/// <summary>
/// Omitted permission flags default to false and MaxDiscountPercent to 0m.
/// </summary>
public sealed record CashierDto(
    string Id,
    string Name,
    IReadOnlyList<CashierAssignmentDto> Assignments,
    bool CanApplyDiscount = false,
    decimal MaxDiscountPercent = 0m,
    bool CanSwitchPartner = false,
    bool CanSellOnCredit = false);

/// <summary>
/// Holds one Role string, unlike CashierDto's list of assignments.
/// </summary>
public sealed record CashierAuthResult(
    string CashierId,
    string Name,
    string Role,
    bool CanApplyDiscount = false,
    decimal MaxDiscountPercent = 0m,
    bool CanSwitchPartner = false,
    bool CanSellOnCredit = false);
