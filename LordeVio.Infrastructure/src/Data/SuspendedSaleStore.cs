/*
 * Parks a device's unfinished carts as JSON so they can be resumed later, lists them newest first,
 * and deletes them one at a time or all at once for a device. Only the cart's lines are stored,
 * along with who parked the cart and when.
 */
using LordeVio.Core.Domain;
using Dapper;
using System.Text.Json;

namespace LordeVio.Infrastructure.Data;

public sealed record SuspendedSale(long Id, string CashierName, DateTime CreatedAt, List<CartLine> Lines);

public sealed class SuspendedSaleStore
{
    private readonly PosDatabase _db;

    public SuspendedSaleStore(PosDatabase database) => _db = database;

    /// <summary>
    /// Returns the new row id, read with last_insert_rowid() in the same batch. A later DeleteAsync
    /// uses this id.
    /// </summary>
    public async Task<long> SuspendAsync(string deviceId, string cashierId, string cashierName, Cart cart, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        // Only cart.Lines is serialized, so any other state on the Cart is not kept with the
        // suspended sale.
        var json = JsonSerializer.Serialize(cart.Lines);
        var id = await conn.ExecuteScalarAsync<long>("""
            INSERT INTO suspended_sales (device_id, cashier_id, cashier_name, created_at, cart_json)
            VALUES (@DeviceId, @CashierId, @CashierName, @CreatedAt, @CartJson);
            SELECT last_insert_rowid();
            """, new
        {
            DeviceId = deviceId,
            CashierId = cashierId,
            CashierName = cashierName,
            CreatedAt = DateTime.UtcNow.ToString("O"),
            CartJson = json
        });
        return id;
    }

    public async Task<List<SuspendedSale>> GetAllAsync(string deviceId, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        // Dapper fills value tuples by position, so the order of the selected columns must match
        // the tuple's field order. The aliases do not affect the mapping.
        var rows = await conn.QueryAsync<(long Id, string CashierName, string CreatedAtUtc, string CartJson)>("""
            SELECT id, cashier_name AS cashierName, created_at AS createdAt, cart_json AS cartJson
            FROM suspended_sales WHERE device_id = @DeviceId ORDER BY id DESC
            """,
            new { DeviceId = deviceId });

        // The stored UTC text is shown in local time. Null JSON gives an empty line list.
        return rows.Select(r => new SuspendedSale(
            r.Id,
            r.CashierName,
            DateTime.Parse(r.CreatedAtUtc).ToLocalTime(),
            JsonSerializer.Deserialize<List<CartLine>>(r.CartJson) ?? new List<CartLine>())).ToList();
    }

    /// <summary>
    /// Deletes by row id alone, without checking the device.
    /// </summary>
    public async Task DeleteAsync(long id, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM suspended_sales WHERE id = @Id", new { Id = id });
    }

    public async Task DeleteAllAsync(string deviceId, CancellationToken ct)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM suspended_sales WHERE device_id = @DeviceId", new { DeviceId = deviceId });
    }
}
