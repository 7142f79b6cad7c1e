/*
 * Immutable records describing a sale's session, context, priced lines and payments.
 */
namespace LordeVio.Core.Abstractions;

public sealed record FiscalSessionHandle(string ProviderSessionId);

public sealed record FiscalSaleContext(string InvoiceId2, DateTime DateUtc);

/// <summary>
/// DiscountRate defaults to zero and UnitCode to empty when omitted.
/// </summary>
public sealed record FiscalLine(string ProductName, decimal Quantity, decimal UnitPrice, decimal VatRate, decimal DiscountRate = 0m, string UnitCode = "");

public sealed record FiscalPayment(string Method, decimal Amount);
