/*
 * Tracks cashier shifts and the cash movements inside them. A shift is opened with a starting
 * float, movements are appended as typed rows, and it is closed with the counted and expected
 * amounts. Movement types are written as enum-name text, and the balance and end-of-day methods
 * both classify rows by matching those exact strings. GetShiftCashBalanceAsync expects the opening
 * cash from the caller, usually read with GetOpeningCashAsync. Each method opens its own
 * connection, and all timestamps are written as UTC round-trip text.
 */
using LordeVio.Core.Domain;
using Dapper;

namespace LordeVio.Infrastructure.Data;

/// <summary>
/// Id is the local row id used by cash movements. Id2 is the separate identifier the caller
/// supplies when opening a shift.
/// </summary>
public sealed record OpenShiftInfo(long Id, string Id2);

public sealed class ShiftStore
{
    private readonly PosDatabase _db;

    public ShiftStore(PosDatabase database) => _db = database;

    /// <summary>
    /// Returns null when no open shift exists for the device. If several are open, the one with the
    /// highest id wins.
    /// </summary>
    public async Task<OpenShiftInfo?> GetOpenShiftAsync(string deviceId, CancellationToken ct = default)
    {
        using var conn = _db.OpenConnection();
        return await conn.QuerySingleOrDefaultAsync<OpenShiftInfo>(
            "SELECT id AS Id, id2 AS Id2 FROM shifts WHERE device_id = @DeviceId AND status = 'OPEN' ORDER BY id DESC LIMIT 1",
            new { DeviceId = deviceId });
    }

    public async Task<long> OpenShiftAsync(string cashierId, string cashierName, string deviceId, decimal openingCash, string id2, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        // Both statements run as one batch on one connection, so last_insert_rowid() returns the
        // id of the row just inserted.
        const string sql = """
            INSERT INTO shifts (id2, cashier_id, cashier_name, device_id, opened_at, opening_cash, status)
            VALUES (@Id2, @CashierId, @CashierName, @DeviceId, @OpenedAt, @OpeningCash, 'OPEN');
            SELECT last_insert_rowid();
            """;
        var id = await conn.ExecuteScalarAsync<long>(sql, new
        {
            Id2 = id2,
            CashierId = cashierId,
            CashierName = cashierName,
            DeviceId = deviceId,
            OpenedAt = DateTime.UtcNow.ToString("O"),
            OpeningCash = openingCash
        });
        return id;
    }

    public async Task AddCashMovementAsync(long shiftId, CashMovementType type, decimal amount, string? note, long? invoiceLocalRef = null, CancellationToken ct = default)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("""
            INSERT INTO cash_movements (shift_id, type, amount, note, invoice_local_ref, created_at)
            VALUES (@ShiftId, @Type, @Amount, @Note, @InvoiceLocalRef, @CreatedAt)
            """,
            new
            {
                ShiftId = shiftId,
                Type = type.ToString(),
                Amount = amount,
                Note = note,
                InvoiceLocalRef = invoiceLocalRef,
                CreatedAt = DateTime.UtcNow.ToString("O")
            });
    }

    public async Task<decimal> GetOpeningCashAsync(long shiftId, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        var v = await conn.ExecuteScalarAsync<double>(
            "SELECT opening_cash FROM shifts WHERE id = @Id",
            new { Id = shiftId });
        return (decimal)v;
    }

    /// <summary>
    /// Starts from openingCash, adds SaleCash, CashIn and CreditCollectionCash, and subtracts
    /// CashOut. Card types and anything unknown add nothing. For example, opening 100, SaleCash 50,
    /// SaleCard 30 and CashOut 20 give 130.
    /// </summary>
    public async Task<decimal> GetShiftCashBalanceAsync(long shiftId, decimal openingCash, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        var rows = await conn.QueryAsync<(string type, double amount)>(
            "SELECT type, amount FROM cash_movements WHERE shift_id = @ShiftId",
            new { ShiftId = shiftId });

        decimal balance = openingCash;
        foreach (var (type, amount) in rows)
        {
            balance += type switch
            {
                "SaleCash" or "CashIn" or "CreditCollectionCash" => (decimal)amount,
                "CashOut" => -(decimal)amount,
                _ => 0m
            };
        }
        return balance;
    }

    /// <summary>
    /// Stores both the counted and the expected drawer amounts so any difference can be seen later.
    /// The shift's status becomes CLOSED.
    /// </summary>
    public async Task CloseShiftAsync(long shiftId, decimal closingCashCounted, decimal closingCashExpected, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("""
            UPDATE shifts SET status='CLOSED', closed_at=@ClosedAt, closing_cash_counted=@Counted, closing_cash_expected=@Expected
            WHERE id = @Id
            """,
            new
            {
                Id = shiftId,
                ClosedAt = DateTime.UtcNow.ToString("O"),
                Counted = closingCashCounted,
                Expected = closingCashExpected
            });
    }

    public async Task<EndOfDaySummary> GetEndOfDaySummaryAsync(DateOnly date, string deviceId, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        // The bounds run from local midnight to the last tick of the day, converted to UTC text so
        // they compare correctly against opened_at.
        var start = date.ToDateTime(TimeOnly.MinValue).ToUniversalTime().ToString("O");
        var end = date.ToDateTime(TimeOnly.MaxValue).ToUniversalTime().ToString("O");

        // Shifts are picked by when they were opened. Every movement of such a shift is counted,
        // even one recorded after midnight.
        var shiftIds = (await conn.QueryAsync<long>(
            "SELECT id FROM shifts WHERE device_id = @DeviceId AND opened_at BETWEEN @Start AND @End",
            new { DeviceId = deviceId, Start = start, End = end })).ToList();

        // Returning early also keeps the IN list below from ever being empty.
        if (shiftIds.Count == 0)
        {
            return new EndOfDaySummary
            {
                Date = date,
                TotalCash = 0, TotalCard = 0, TotalCashIn = 0, TotalCashOut = 0,
                TransactionCount = 0, ShiftCount = 0
            };
        }

        // The list is the numeric shift ids joined by commas, for example ids 3 and 7 give IN
        // (3,7).
        var rows = await conn.QueryAsync<(string type, double amount)>(
            "SELECT type, amount FROM cash_movements WHERE shift_id IN (" + string.Join(",", shiftIds) + ")");

        decimal totalCash = 0, totalCard = 0, totalIn = 0, totalOut = 0, totalCreditCollCash = 0, totalCreditCollCard = 0;
        int txCount = 0;

        foreach (var (type, amount) in rows)
        {
            switch (type)
            {
                // TransactionCount counts only sale rows, both cash and card. Cash in and out and
                // credit collections add to their own totals but not to the count. Unknown types
                // are ignored.
                case "SaleCash": totalCash += (decimal)amount; txCount++; break;
                case "SaleCard": totalCard += (decimal)amount; txCount++; break;
                case "CashIn":   totalIn   += (decimal)amount; break;
                case "CashOut":  totalOut  += (decimal)amount; break;
                case "CreditCollectionCash": totalCreditCollCash += (decimal)amount; break;
                case "CreditCollectionCard": totalCreditCollCard += (decimal)amount; break;
            }
        }

        return new EndOfDaySummary
        {
            Date = date,
            TotalCash = totalCash,
            TotalCard = totalCard,
            TotalCashIn = totalIn,
            TotalCashOut = totalOut,
            TotalCreditCollectionCash = totalCreditCollCash,
            TotalCreditCollectionCard = totalCreditCollCard,
            TransactionCount = txCount,
            ShiftCount = shiftIds.Count
        };
    }
}
