/*
 * Stores each finished sale for a device as one sales_history row and reads back one local
 * calendar day of them together with its sync state. AddAsync flattens an entry into columns,
 * writing the time as UTC round-trip text and the lines and payments as JSON. GetByDayAsync
 * reverses this: it turns the local day into a UTC text range, reads the rows through the private
 * Row shape, and rebuilds entries with local times and deserialized lists. Each call opens and
 * disposes its own connection from the shared PosDatabase.
 */
using LordeVio.Infrastructure.Data;
using System.Data;
using System.Text.Json;
using Dapper;

namespace LordeVio.Infrastructure.Data;

public sealed class SaleHistoryStore
{
    private readonly PosDatabase _db;

    public SaleHistoryStore(PosDatabase database) => _db = database;

    public async Task AddAsync(string deviceId, SaleHistoryEntry entry, CancellationToken ct = default)
    {
        using var conn = _db.OpenConnection();
        // The caller's deviceId is stored rather than any value on the entry, so the same entry
        // type serves every device.
        await conn.ExecuteAsync("""
            INSERT INTO sales_history (device_id, invoice_id2, receipt_no, fiscal_receipt_no, cashier_name, partner_name, created_at,
              subtotal, vat_total, discount_rate, discount_amount, grand_total, lines_json, payments_json)
            VALUES (@DeviceId, @InvoiceId2, @ReceiptNo, @FiscalReceiptNo, @CashierName, @PartnerName, @CreatedAt,
              @Subtotal, @VatTotal, @DiscountRate, @DiscountAmount, @GrandTotal, @LinesJson, @PaymentsJson)
            """,
            new
            {
                DeviceId = deviceId,
                entry.InvoiceId2,
                entry.ReceiptNo,
                entry.FiscalReceiptNo,
                entry.CashierName,
                entry.PartnerName,
                CreatedAt = entry.CreatedAt.ToUniversalTime().ToString("O"),
                entry.Subtotal,
                entry.VatTotal,
                entry.DiscountRate,
                entry.DiscountAmount,
                entry.GrandTotal,
                LinesJson = JsonSerializer.Serialize(entry.Lines),
                PaymentsJson = JsonSerializer.Serialize(entry.Payments)
            });
    }

    public async Task<List<SaleHistoryEntry>> GetByDayAsync(string deviceId, DateTime localDay, CancellationToken ct = default)
    {
        // Timestamps are stored and compared as UTC round-trip text, so the local day's bounds are
        // converted the same way. For example, at UTC+3 the day runs from 21:00 UTC the day before
        // up to, but not including, 21:00 UTC on the day itself.
        var from = localDay.Date.ToUniversalTime().ToString("O");
        var to = localDay.Date.AddDays(1).ToUniversalTime().ToString("O");

        using var conn = _db.OpenConnection();
        // The LEFT JOIN keeps sales that have no sync_queue row, which leaves sync_status null.
        // Sorting by id after created_at gives a stable newest-first order when two sales share a
        // timestamp.
        var rows = await conn.QueryAsync<Row>("""
            SELECT h.*, q.status AS sync_status
            FROM sales_history h
            LEFT JOIN sync_queue q ON q.idempotency_key = h.invoice_id2
            WHERE h.device_id = @DeviceId AND h.created_at >= @From AND h.created_at < @To
            ORDER BY h.created_at DESC, h.id DESC
            """, new { DeviceId = deviceId, From = from, To = to });

        // Money columns come back as double and are cast to decimal here. JSON that deserializes
        // to null becomes an empty list, so Lines and Payments are never null.
        return rows.Select(r => new SaleHistoryEntry
        {
            Id = r.id,
            InvoiceId2 = r.invoice_id2,
            ReceiptNo = r.receipt_no,
            FiscalReceiptNo = r.fiscal_receipt_no,
            CashierName = r.cashier_name,
            PartnerName = r.partner_name,
            CreatedAt = DateTime.Parse(r.created_at).ToLocalTime(),
            Subtotal = (decimal)r.subtotal,
            VatTotal = (decimal)r.vat_total,
            DiscountRate = (decimal)r.discount_rate,
            DiscountAmount = (decimal)r.discount_amount,
            GrandTotal = (decimal)r.grand_total,
            Lines = JsonSerializer.Deserialize<List<SaleHistoryLine>>(r.lines_json) ?? new(),
            Payments = JsonSerializer.Deserialize<List<SaleHistoryPayment>>(r.payments_json) ?? new(),
            SyncStatusText = r.sync_status switch
            {
                "SYNCED" => "Gönderildi",
                "FAILED" => "Gönderim hatası",
                _ => "Gönderilmeyi bekliyor"
            }
        }).ToList();
    }

    /// <summary>
    /// Property names match the snake_case columns so Dapper maps them without aliases. sync_status
    /// is filled from the joined alias.
    /// </summary>
    private sealed class Row
    {
        public long id { get; set; }
        public string invoice_id2 { get; set; } = "";
        public string receipt_no { get; set; } = "";
        public string? fiscal_receipt_no { get; set; }
        public string cashier_name { get; set; } = "";
        public string? partner_name { get; set; }
        public string created_at { get; set; } = "";
        public double subtotal { get; set; }
        public double vat_total { get; set; }
        public double discount_rate { get; set; }
        public double discount_amount { get; set; }
        public double grand_total { get; set; }
        public string lines_json { get; set; } = "";
        public string payments_json { get; set; } = "";
        public string? sync_status { get; set; }
    }
}
