namespace LordeVio.Core.Domain;

/// <summary>
/// A cashier session from open to close. The cash drawer belongs to the register for
/// the duration of a shift.
/// </summary>
public sealed class Shift
{
    /// <summary>
    /// This has a setter rather than init because the value is assigned after the row is stored.
    /// </summary>
    public long Id { get; set; }
    public required string UserId { get; init; }
    public required string Username { get; init; }
    public required string DeviceId { get; init; }
    public DateTime OpenedAtUtc { get; init; }
    public decimal OpeningCash { get; init; }
    /// <summary>
    /// Together with ClosedAtUtc, this records that the shift has closed. Both must be set together
    /// with Status.
    /// </summary>
    public DateTime? ClosedAtUtc { get; set; }
    /// <summary>
    /// This stays null until the shift is closed and the drawer is counted.
    /// </summary>
    public decimal? ClosingCashCounted { get; set; }
    /// <summary>OpeningCash + sum of cash movements at close time. Discrepancy = counted − expected.</summary>
    public decimal? ClosingCashExpected { get; set; }
    public ShiftStatus Status { get; set; }
}

/// <summary>
/// Any drawer entry or exit other than a sale: petty cash spent, change added, or a
/// credit-customer collection.
/// </summary>
public sealed class CashMovement
{
    public long Id { get; set; }
    /// <summary>
    /// Every movement belongs to exactly one shift, which is the shift whose expected cash it
    /// changes.
    /// </summary>
    public required long ShiftId { get; init; }
    public required CashMovementType Type { get; init; }
    /// <summary>Always positive; direction is conveyed by <see cref="Type"/>.</summary>
    public required decimal Amount { get; init; }
    /// <summary>Links this movement to the sale it came from, when applicable (refund, credit collection).</summary>
    public long? InvoiceLocalRef { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// The default is UTC, to match the other *AtUtc fields. A local time here would shift the day
    /// totals.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Aggregates for the end-of-day / end-of-shift report.
/// </summary>
public sealed class EndOfDaySummary
{
    public required DateOnly Date { get; init; }
    /// <summary>Cash taken into the drawer from sales.</summary>
    public decimal TotalCash { get; init; }
    public decimal TotalCard { get; init; }
    /// <summary>
    /// These are drawer movements other than sales. They are kept apart from TotalCash so the sales
    /// cash can be reconciled on its own.
    /// </summary>
    public decimal TotalCashIn { get; init; }
    public decimal TotalCashOut { get; init; }
    /// <summary>Cash collected on account from credit customers.</summary>
    public decimal TotalCreditCollectionCash { get; init; }
    public decimal TotalCreditCollectionCard { get; init; }
    public int TransactionCount { get; init; }
    public int ShiftCount { get; init; }
}
