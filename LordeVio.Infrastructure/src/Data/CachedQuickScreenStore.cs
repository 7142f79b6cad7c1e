using System.Text.Json;
using Dapper;
using LordeVio.Core.Abstractions;

namespace LordeVio.Infrastructure.Data;

/// <summary>
/// Depo başına son alınan hızlı ekran düzeni (cached_quick_screen_layout); çevrimdışıyken
/// gösterilir.
/// </summary>
public sealed class CachedQuickScreenStore
{
    private readonly PosDatabase _database;

    public CachedQuickScreenStore(PosDatabase database) { _database = database; }

    public async Task SaveAsync(string warehouseId, IReadOnlyList<QuickScreenGroupDto> groups, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // The layout is stored whole as JSON in one row per warehouse, so each save replaces the
        // previous layout entirely.
        await connection.ExecuteAsync(
            """
            INSERT INTO cached_quick_screen_layout (warehouse_id, groups_json, updated_at)
            VALUES (@WarehouseId, @GroupsJson, @UpdatedAt)
            ON CONFLICT(warehouse_id) DO UPDATE SET groups_json = @GroupsJson, updated_at = @UpdatedAt
            """,
            new { WarehouseId = warehouseId, GroupsJson = JsonSerializer.Serialize(groups), UpdatedAt = DateTime.UtcNow.ToString("O") });
    }

    /// <summary>Kayıtlı düzen yoksa boş liste.</summary>
    public async Task<IReadOnlyList<QuickScreenGroupDto>> GetAsync(string warehouseId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        var json = await connection.ExecuteScalarAsync<string?>(
            "SELECT groups_json FROM cached_quick_screen_layout WHERE warehouse_id = @WarehouseId",
            new { WarehouseId = warehouseId });
        // Stored JSON that is literally null also gives an empty list. A malformed document throws
        // from the deserializer.
        return json is null ? [] : JsonSerializer.Deserialize<List<QuickScreenGroupDto>>(json) ?? [];
    }
}
