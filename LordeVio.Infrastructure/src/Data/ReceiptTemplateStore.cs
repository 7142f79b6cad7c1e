/*
 * Reads and writes receipt templates in the receipt_templates table, using the private Row class
 * as the Dapper target and Map to turn each row into a ReceiptTemplate. Saves run in one
 * transaction: marking a template active first clears the flag on every row, and the id then
 * decides between insert and update.
 */
using LordeVio.Core.Abstractions;
using LordeVio.Core.Printing;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace LordeVio.Infrastructure.Data;

public sealed class ReceiptTemplateStore : IReceiptTemplateStore
{
    private readonly PosDatabase _database;
    public ReceiptTemplateStore(PosDatabase database) { _database = database; }

    public async Task<ReceiptTemplate?> GetActiveAsync(string name, CancellationToken ct = default)
    {
        using var conn = _database.OpenConnection();
        // Takes the active row with the lowest id, so when several rows are active the oldest one
        // wins; it returns null when none is active.
        var row = await conn.QuerySingleOrDefaultAsync<Row>(
            "SELECT * FROM receipt_templates WHERE is_active = 1 ORDER BY id LIMIT 1");
        return row == null ? null : Map(row);
    }

    public async Task<IReadOnlyList<ReceiptTemplate>> GetAllAsync(CancellationToken ct)
    {
        using var conn = _database.OpenConnection();
        var rows = await conn.QueryAsync<Row>("SELECT * FROM receipt_templates ORDER BY id");
        return rows.Select(Map).ToList();
    }

    public async Task SaveAsync(ReceiptTemplate template, CancellationToken ct)
    {
        using var conn = _database.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Clearing every flag inside the same transaction, before the write below sets this one,
        // leaves the saved template as the only active row.
        if (template.IsActive)
            await conn.ExecuteAsync("UPDATE receipt_templates SET is_active = 0", transaction: tx);

        // An id of 0 marks a template that has not been stored yet, so it is inserted; any other
        // id updates the matching row.
        if (template.Id == 0)
        {
            await conn.ExecuteAsync(
                "INSERT INTO receipt_templates (name, is_active, header_text, line_format, footer_text, updated_at)\r\nVALUES (@Name, @IsActive, @HeaderText, @LineFormat, @FooterText, @Now)",
                new { template.Name, IsActive = template.IsActive ? 1 : 0, template.HeaderText, template.LineFormat, template.FooterText, Now = DateTime.UtcNow.ToString("O") }, tx);
        }
        else
        {
            await conn.ExecuteAsync(
                "UPDATE receipt_templates SET name=@Name, is_active=@IsActive, header_text=@HeaderText,\r\n    line_format=@LineFormat, footer_text=@FooterText, updated_at=@Now WHERE id=@Id",
                new { template.Id, template.Name, IsActive = template.IsActive ? 1 : 0, template.HeaderText, template.LineFormat, template.FooterText, Now = DateTime.UtcNow.ToString("O") }, tx);
        }
        tx.Commit();
    }

    private static ReceiptTemplate Map(Row r) => new()
    {
        Id = r.id,
        Name = r.name,
        IsActive = r.is_active != 0,
        HeaderText = r.header_text,
        LineFormat = r.line_format,
        FooterText = r.footer_text
    };

    /// <summary>
    /// Property names match the column names exactly so Dapper can fill them from SELECT *.
    /// </summary>
    private sealed class Row
    {
        public long id { get; set; }
        public string name { get; set; } = "";
        public int is_active { get; set; }
        public string header_text { get; set; } = "";
        public string line_format { get; set; } = "";
        public string footer_text { get; set; } = "";
    }
}
