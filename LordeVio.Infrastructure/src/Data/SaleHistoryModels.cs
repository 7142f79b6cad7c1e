/*
 * Holds the read-only shapes of a past sale for display: the entry with its totals, the lines sold
 * and the payments taken. Two computed properties derive display values from the stored fields
 * without extra queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace LordeVio.Infrastructure.Data
{
    public sealed record SaleHistoryLine(
        string ProductName,
        decimal Quantity,
        string UnitAbbreviation,
        decimal UnitPriceGross,
        decimal VatRate,
        decimal LineTotal);

    public sealed record SaleHistoryPayment(
        string Method,
        decimal Amount);

    public sealed record SaleHistoryEntry
    {
        public long Id { get; init; }
        public string InvoiceId2 { get; init; } = "";
        public string ReceiptNo { get; init; } = "";
        public string? FiscalReceiptNo { get; init; }
        public string CashierName { get; init; } = "";
        public string? PartnerName { get; init; }
        public DateTime CreatedAt { get; init; }
        public decimal Subtotal { get; init; }
        public decimal VatTotal { get; init; }
        public decimal DiscountRate { get; init; }
        public decimal DiscountAmount { get; init; }
        public decimal GrandTotal { get; init; }
        public List<SaleHistoryLine> Lines { get; init; } = new();
        public List<SaleHistoryPayment> Payments { get; init; } = new();
        public string SyncStatusText { get; init; } = "";

        /// <summary>
        /// True only for a positive amount; a zero or negative discount shows as none.
        /// </summary>
        public bool HasDiscount => DiscountAmount > 0m;
        /// <summary>
        /// Joins the payment methods in list order, for example Cash and Card give "Cash + Card";
        /// an empty list gives an empty string.
        /// </summary>
        public string PaymentSummary => string.Join(" + ", Payments.Select(p => p.Method));
    }
}
