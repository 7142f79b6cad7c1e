/*
 * Stores an in-progress cart for each device as JSON, so it can be restored later. Each device has
 * one row, keyed by its device id. SaveAsync serializes the cart lines and upserts them, LoadAsync
 * rebuilds them into a CartDraft, and ClearAsync deletes the row.
 */
using System.Text.Json;
using LordeVio.Core.Domain;
using Dapper;

namespace LordeVio.Infrastructure.Data;

public sealed record CartDraft(List<CartLine> Lines, decimal CartDiscountRate);

public sealed class CartDraftStore
{
    private readonly PosDatabase _database;

    public CartDraftStore(PosDatabase database) { _database = database; }

    public async Task SaveAsync(string deviceId, Cart cart, decimal cartDiscountRate, CancellationToken ct = default)
    {
        // Only the lines go into the JSON; the cart-level discount rate is stored in its own
        // column.
        var json = JsonSerializer.Serialize(cart.Lines);
        using var connection = _database.OpenConnection();
        await connection.ExecuteAsync(
            """
            INSERT INTO cart_draft (device_id, cart_json, cart_discount_rate, updated_at)
            VALUES (@DeviceId, @CartJson, @CartDiscountRate, @UpdatedAt)
            ON CONFLICT(device_id) DO UPDATE SET
              cart_json = excluded.cart_json,
              cart_discount_rate = excluded.cart_discount_rate,
              updated_at = excluded.updated_at
            """,
            new { DeviceId = deviceId, CartJson = json, CartDiscountRate = cartDiscountRate, UpdatedAt = DateTime.UtcNow.ToString("O") });
    }

    public async Task<CartDraft?> LoadAsync(string deviceId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // The nullable tuple makes a missing row come back as null instead of as a default tuple
        // with a null CartJson.
        var row = await connection.QuerySingleOrDefaultAsync<(string CartJson, decimal CartDiscountRate)?>(
            """
            SELECT cart_json AS cartJson, cart_discount_rate AS cartDiscountRate
            FROM cart_draft WHERE device_id = @DeviceId
            """,
            new { DeviceId = deviceId });

        if (row is null)
            return null;

        // A stored JSON null deserializes to null, which becomes an empty list here.
        var lines = JsonSerializer.Deserialize<List<CartLine>>(row.Value.CartJson) ?? [];
        // An empty cart is treated the same as no draft, so callers never receive a draft with
        // zero lines.
        if (lines.Count == 0)
            return null;

        return new CartDraft(lines, row.Value.CartDiscountRate);
    }

    public async Task ClearAsync(string deviceId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        await connection.ExecuteAsync(
            "DELETE FROM cart_draft WHERE device_id = @DeviceId",
            new { DeviceId = deviceId });
    }
}
