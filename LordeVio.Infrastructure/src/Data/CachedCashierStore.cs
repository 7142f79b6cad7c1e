using Dapper;
using LordeVio.Core.Abstractions;

namespace LordeVio.Infrastructure.Data;

/// <summary>
/// Rol ve yetkiler, son başarılı çevrimiçi girişte kaydedilen hâliyle; çevrimdışı PIN girişinde
/// kullanılır.
/// </summary>
public sealed record CachedCashierAuth(
    string Role,
    bool CanApplyDiscount,
    decimal MaxDiscountPercent,
    bool CanSwitchPartner,
    bool CanSellOnCredit);

/// <summary>
/// Depo başına son bilinen kasiyer listesi ve PIN özetleri (cached_cashiers); veritabanına
/// ulaşılamadığında kasiyer seçimi ve PIN doğrulaması buradan yapılır.
/// </summary>
public sealed class CachedCashierStore
{
    private readonly PosDatabase _database;

    public CachedCashierStore(PosDatabase database) { _database = database; }

    /// <summary>
    /// Property names match the column names so Dapper can map them. The database returns integers
    /// as long and reals as double, so flags are compared with zero and the percent is cast to
    /// decimal.
    /// </summary>
    private sealed class cached_cashier_row
    {
        public string cashier_id { get; set; } = "";
        public string name { get; set; } = "";
        public string role { get; set; } = "";
        public long can_apply_discount { get; set; }
        /// <summary>
        /// Stored as double, so the percent read back can differ slightly from the decimal that was
        /// written.
        /// </summary>
        public double max_discount_percent { get; set; }
        public long can_switch_partner { get; set; }
        public long can_sell_on_credit { get; set; }
    }

    /// <summary>
    /// Every read is scoped to one warehouse, and callers append further filters or ordering to
    /// this text.
    /// </summary>
    private const string SelectRows =
        "SELECT cashier_id, name, role, can_apply_discount, max_discount_percent, can_switch_partner, can_sell_on_credit " +
        "FROM cached_cashiers WHERE warehouse_id = @WarehouseId";

    /// <summary>
    /// Deponun listesini yenisiyle değiştirir: listede olmayanlar silinir, kalanların PIN özeti
    /// korunur.
    /// </summary>
    public async Task ReplaceListAsync(string warehouseId, IReadOnlyList<CashierDto> cashiers, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // The delete and the upserts run in one transaction. If an exception skips Commit,
        // disposing the transaction rolls it back and the old list stays.
        using var tx = connection.BeginTransaction();
        var ids = cashiers.Select(c => c.Id).ToList();
        // An empty list makes NOT IN match every row, so all of the warehouse's cached cashiers
        // are removed.
        await connection.ExecuteAsync(
            "DELETE FROM cached_cashiers WHERE warehouse_id = @WarehouseId AND cashier_id NOT IN @Ids",
            new { WarehouseId = warehouseId, Ids = ids }, tx);
        // One timestamp in round-trip format serves the whole batch, so every row of a refresh has
        // the same updated_at.
        var now = DateTime.UtcNow.ToString("O");
        foreach (var c in cashiers)
        {
            // Takes the role for this warehouse first, then the first assignment, and an empty
            // string when there are none.
            var role = c.Assignments.FirstOrDefault(a => a.WarehouseId == warehouseId)?.Role
                       ?? c.Assignments.FirstOrDefault()?.Role ?? "";
            // pin_hash is not in the insert or the update, so a refresh keeps the hash saved at
            // the last online login and gives new rows none.
            await connection.ExecuteAsync(
                """
                INSERT INTO cached_cashiers (cashier_id, warehouse_id, name, role, can_apply_discount, max_discount_percent, can_switch_partner, can_sell_on_credit, updated_at)
                VALUES (@CashierId, @WarehouseId, @Name, @Role, @CanApplyDiscount, @MaxDiscountPercent, @CanSwitchPartner, @CanSellOnCredit, @UpdatedAt)
                ON CONFLICT(cashier_id, warehouse_id) DO UPDATE SET
                    name = @Name, role = @Role, can_apply_discount = @CanApplyDiscount,
                    max_discount_percent = @MaxDiscountPercent, can_switch_partner = @CanSwitchPartner,
                    can_sell_on_credit = @CanSellOnCredit, updated_at = @UpdatedAt
                """,
                new
                {
                    CashierId = c.Id,
                    WarehouseId = warehouseId,
                    c.Name,
                    Role = role,
                    c.CanApplyDiscount,
                    c.MaxDiscountPercent,
                    c.CanSwitchPartner,
                    c.CanSellOnCredit,
                    UpdatedAt = now,
                }, tx);
        }
        tx.Commit();
    }

    public async Task<IReadOnlyList<CashierDto>> GetListAsync(string warehouseId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        var rows = await connection.QueryAsync<cached_cashier_row>(
            SelectRows + " ORDER BY name",
            new { WarehouseId = warehouseId });
        // Each cached row gives exactly one assignment, for this warehouse, whatever other
        // warehouses the cashier had online.
        return [.. rows.Select(r => new CashierDto(
            r.cashier_id, r.name, [new CashierAssignmentDto(warehouseId, r.role)],
            r.can_apply_discount != 0, (decimal)r.max_discount_percent, r.can_switch_partner != 0, r.can_sell_on_credit != 0))];
    }

    /// <summary>
    /// Başarılı çevrimiçi girişten sonra PIN özetini ve o anki yetkileri saklar; kasiyer listede
    /// henüz yoksa satırı açar.
    /// </summary>
    public async Task SavePinHashAsync(string warehouseId, string cashierId, string pinHash, bool canApplyDiscount,
        decimal maxDiscountPercent, bool canSwitchPartner, bool canSellOnCredit, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // Inserting with an empty name covers a cashier who logs in before the list is cached. The
        // update never touches name or role, so a later list refresh fills them.
        await connection.ExecuteAsync(
            """
            INSERT INTO cached_cashiers (cashier_id, warehouse_id, name, pin_hash, can_apply_discount, max_discount_percent, can_switch_partner, can_sell_on_credit, updated_at)
            VALUES (@CashierId, @WarehouseId, '', @PinHash, @CanApplyDiscount, @MaxDiscountPercent, @CanSwitchPartner, @CanSellOnCredit, @UpdatedAt)
            ON CONFLICT(cashier_id, warehouse_id) DO UPDATE SET
                pin_hash = @PinHash, can_apply_discount = @CanApplyDiscount,
                max_discount_percent = @MaxDiscountPercent, can_switch_partner = @CanSwitchPartner,
                can_sell_on_credit = @CanSellOnCredit, updated_at = @UpdatedAt
            """,
            new
            {
                CashierId = cashierId,
                WarehouseId = warehouseId,
                PinHash = pinHash,
                CanApplyDiscount = canApplyDiscount,
                MaxDiscountPercent = maxDiscountPercent,
                CanSwitchPartner = canSwitchPartner,
                CanSellOnCredit = canSellOnCredit,
                UpdatedAt = DateTime.UtcNow.ToString("O"),
            });
    }

    public async Task<string?> GetPinHashAsync(string warehouseId, string cashierId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // Null both when the cashier is not cached for this warehouse and when no hash has been
        // saved yet.
        return await connection.ExecuteScalarAsync<string?>(
            "SELECT pin_hash FROM cached_cashiers WHERE warehouse_id = @WarehouseId AND cashier_id = @CashierId",
            new { WarehouseId = warehouseId, CashierId = cashierId });
    }

    public async Task<CachedCashierAuth?> GetOfflineAuthAsync(string warehouseId, string cashierId, CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        var r = await connection.QueryFirstOrDefaultAsync<cached_cashier_row>(
            SelectRows + " AND cashier_id = @CashierId",
            new { WarehouseId = warehouseId, CashierId = cashierId });
        // A missing or empty role reads as "cashier". Rows first created by SavePinHashAsync set
        // no role at all.
        return r is null
            ? null
            : new CachedCashierAuth(string.IsNullOrEmpty(r.role) ? "cashier" : r.role, r.can_apply_discount != 0,
                (decimal)r.max_discount_percent, r.can_switch_partner != 0, r.can_sell_on_credit != 0);
    }
}
