/*
 * Caches one terminal's configuration in a single database row fixed at id 1, so each save
 * replaces whatever was stored before. SaveAsync upserts every field along with a UTC timestamp.
 * GetAsync reads that row back into a CachedTerminalConfig, and MarkInactiveAsync changes only the
 * active flag. Each method opens and disposes its own connection from the shared PosDatabase, so
 * the methods can be called in any order and a read before any save simply returns null.
 */
using Dapper;

namespace LordeVio.Infrastructure.Data;

/// <summary>
/// The optional trailing parameters default to null, and Active defaults to true, so a caller can
/// build a config from the first seven values alone; GetAsync passes its values positionally, so
/// the parameter order must stay in step with its SELECT column order.
/// </summary>
public sealed record CachedTerminalConfig(
    string Name,
    string ReceiptPrefix,
    string FiscalMode,
    string? PavoSerialNumber,
    string? PavoIpAddress,
    bool PavoUseHttp,
    int PavoPort,
    string? WarehouseId = null,
    string? WarehouseName = null,
    string? DefaultPartnerId = null,
    string? DefaultPartnerName = null,
    bool Active = true,
    string? TerminalId = null);

public sealed class CachedTerminalConfigStore
{
    private readonly PosDatabase _database;

    public CachedTerminalConfigStore(PosDatabase database) { _database = database; }

    public async Task SaveAsync(CachedTerminalConfig config, CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        // ON CONFLICT(id) turns a repeated save into an update of row 1 instead of a duplicate-key
        // error; because the update branch reuses the same parameters, a null optional field in
        // the new config overwrites any value stored earlier.
        await connection.ExecuteAsync(
            """
            INSERT INTO terminal_config (id, name, receipt_prefix, fiscal_mode, pavo_serial_number, pavo_ip_address, pavo_use_http, pavo_port, warehouse_id, warehouse_name, default_partner_id, default_partner_name, active, terminal_id, updated_at)
            VALUES (1, @Name, @ReceiptPrefix, @FiscalMode, @PavoSerialNumber, @PavoIpAddress, @PavoUseHttp, @PavoPort, @WarehouseId, @WarehouseName, @DefaultPartnerId, @DefaultPartnerName, @Active, @TerminalId, @UpdatedAt)
            ON CONFLICT(id) DO UPDATE SET
                name = @Name, receipt_prefix = @ReceiptPrefix, fiscal_mode = @FiscalMode,
                pavo_serial_number = @PavoSerialNumber, pavo_ip_address = @PavoIpAddress,
                pavo_use_http = @PavoUseHttp, pavo_port = @PavoPort, warehouse_id = @WarehouseId,
                warehouse_name = @WarehouseName,
                default_partner_id = @DefaultPartnerId, default_partner_name = @DefaultPartnerName,
                active = @Active, terminal_id = @TerminalId, updated_at = @UpdatedAt
            """,
            new
            {
                config.Name,
                config.ReceiptPrefix,
                config.FiscalMode,
                config.PavoSerialNumber,
                config.PavoIpAddress,
                config.PavoUseHttp,
                config.PavoPort,
                config.WarehouseId,
                config.WarehouseName,
                config.DefaultPartnerId,
                config.DefaultPartnerName,
                config.Active,
                config.TerminalId,
                UpdatedAt = DateTime.UtcNow.ToString("O"),
            });
    }

    public async Task<CachedTerminalConfig?> GetAsync(CancellationToken ct = default)
    {
        using var connection = _database.OpenConnection();
        // Dapper fills the value tuple from the columns in SELECT order; when the table has no
        // row, QueryFirstOrDefaultAsync yields the default tuple, with Name null and the other
        // fields zero or false.
        var row = await connection.QueryFirstOrDefaultAsync<(string Name, string ReceiptPrefix, string FiscalMode, string? PavoSerialNumber, string? PavoIpAddress, bool PavoUseHttp, int PavoPort, string? WarehouseId, string? WarehouseName, string? DefaultPartnerId, string? DefaultPartnerName, bool Active, string? TerminalId)>(
            "SELECT name, receipt_prefix, fiscal_mode, pavo_serial_number, pavo_ip_address, pavo_use_http, pavo_port, warehouse_id, warehouse_name, default_partner_id, default_partner_name, active, terminal_id FROM terminal_config WHERE id = 1");
        // A null Name is the only marker of a missing row, so it maps to null rather than to a
        // record built from default values.
        return row.Name is null
            ? null
            : new CachedTerminalConfig(row.Name, row.ReceiptPrefix, row.FiscalMode, row.PavoSerialNumber, row.PavoIpAddress, row.PavoUseHttp, row.PavoPort, row.WarehouseId, row.WarehouseName, row.DefaultPartnerId, row.DefaultPartnerName, row.Active, row.TerminalId);
    }

    /// <summary>
    /// Clears only the active flag and timestamp; all other settings stay cached. It does nothing
    /// when no row exists.
    /// </summary>
    public async Task MarkInactiveAsync(CancellationToken ct)
    {
        using var connection = _database.OpenConnection();
        await connection.ExecuteAsync(
            "UPDATE terminal_config SET active = 0, updated_at = @UpdatedAt WHERE id = 1",
            new { UpdatedAt = DateTime.UtcNow.ToString("O") });
    }
}
