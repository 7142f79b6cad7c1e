/*
 * Holds the data for one printed receipt: company and cashier details, the invoice number, line
 * items, totals and an optional fiscal receipt number. The invoice number and lines must be set at
 * initialisation.
 */
namespace LordeVio.Core.Printing;

public sealed record ReceiptLineModel(string ProductName, decimal Quantity, decimal UnitPrice, decimal LineTotal);

public sealed class ReceiptModel
{
    public string CompanyName { get; init; } = "";
    public string CompanyAddress { get; init; } = "";
    /// <summary>
    /// If not set, this defaults to the local time at construction, not UTC.
    /// </summary>
    public DateTime DateTime { get; init; } = DateTime.Now;
    public required string InvoiceNo { get; init; }
    public string CashierName { get; init; } = "";
    public string PaymentMethod { get; init; } = "";
    public required IReadOnlyList<ReceiptLineModel> Lines { get; init; }
    public decimal Subtotal { get; init; }
    public decimal VatTotal { get; init; }
    public decimal GrandTotal { get; init; }
    public string? FiscalReceiptNo { get; init; }
}
