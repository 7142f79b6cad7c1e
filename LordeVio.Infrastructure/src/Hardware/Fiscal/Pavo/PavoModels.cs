namespace LordeVio.Infrastructure.Hardware.Fiscal.Pavo;

/// <summary>Her Pavo isteğinin başındaki işlem kimliği: cihaz seri no, parmak izi ve artan sıra.</summary>
public sealed class TransactionHandle
{
    public string? SerialNumber { get; set; }
    public string? Fingerprint { get; set; }
    public long TransactionSequence { get; set; }
    /// <summary>
    /// Filled by the adapter with the current UTC time as "yyyy-MM-ddTHH:mm:ss.fffZ".
    /// </summary>
    public string? TransactionDate { get; set; }
}

public abstract class PavoRequest
{
    public TransactionHandle? TransactionHandle { get; set; }
}

public abstract class PavoResponse
{
    public bool HasError { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
}

public sealed class PairingRequest : PavoRequest;

public sealed class PairingResponse : PavoResponse;

public sealed class PaymentMediatorsRequest : PavoRequest;

public sealed class PaymentMediatorsResponse : PavoResponse
{
    public PaymentMediatorsData? Data { get; set; }
}

public sealed class PaymentMediatorsData
{
    public List<PaymentMediatorModel>? PaymentMediators { get; set; }
}

/// <summary>Cihazdaki ödeme aracı; PaymentTypeId 1 nakit, 2 kredi kartı.</summary>
public sealed class PaymentMediatorModel
{
    public int Id { get; set; }
    public int PaymentTypeId { get; set; }
    public string? Name { get; set; }
}

public sealed class SaleRequest : PavoRequest
{
    public SaleModel? Sale { get; set; }
}

public sealed class SaleModel
{
    public string? OrderNo { get; set; }
    /// <summary>
    /// The adapter sets GrossPrice and TotalPrice to the same sale total.
    /// </summary>
    public double GrossPrice { get; set; }
    public double TotalPrice { get; set; }
    public bool ShowCreditCardMenu { get; set; }
    /// <summary>
    /// Sent only together with PaymentInformations. When the terminal shows its own card menu, both
    /// stay null.
    /// </summary>
    public List<string>? SelectedSlots { get; set; }
    public List<PaymentInformationModel>? PaymentInformations { get; set; }
    public List<SaleItemModel>? AddedSaleItems { get; set; }
}

public sealed class SaleItemModel
{
    public string? Name { get; set; }
    /// <summary>
    /// Falls back to "C62" when the line gives no unit code.
    /// </summary>
    public string? UnitCode { get; set; }
    /// <summary>
    /// Built as "KDV" plus the whole-number VAT rate, for example "KDV20".
    /// </summary>
    public string? TaxGroupCode { get; set; }
    /// <summary>
    /// Amounts here are doubles. The adapter does its rounding in decimal and converts only when
    /// filling these fields.
    /// </summary>
    public double ItemQuantity { get; set; }
    public double UnitPriceAmount { get; set; }
    public double GrossPriceAmount { get; set; }
    public double TotalPriceAmount { get; set; }
    public PriceEffectModel? PriceEffect { get; set; }
}

/// <summary>Satıra uygulanan fiyat etkisi; Type 1 indirim.</summary>
public sealed class PriceEffectModel
{
    public int Type { get; set; }
    public double Rate { get; set; }
}

public sealed class PaymentInformationModel
{
    public int Mediator { get; set; }
    public double Amount { get; set; }
}

public sealed class SaleResponse : PavoResponse
{
    public SaleResponseData? Data { get; set; }
}

public sealed class SaleResponseData
{
    /// <summary>
    /// A StatusId in the adapter's FailureStatuses set marks the sale as failed even when HasError
    /// is false.
    /// </summary>
    public int StatusId { get; set; }
    public string? OrderNo { get; set; }
    public string? SaleNumber { get; set; }
    public List<FinancialDocumentModel>? FinancialDocuments { get; set; }
}

public sealed class FinancialDocumentModel
{
    public string? DocumentNo { get; set; }
    public string? InvoiceNo { get; set; }
}

public sealed class CancelSaleRequest : PavoRequest
{
    public CancelSaleModel? Sale { get; set; }
}

public sealed class CancelSaleModel
{
    public string? OrderNo { get; set; }
}
