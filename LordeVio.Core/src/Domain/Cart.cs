namespace LordeVio.Core.Domain;

/// <summary>
/// A single sales line. <see cref="UnitPrice"/> is VAT-excluded; all gross figures are derived from it.
/// </summary>
public sealed class CartLine
{
    public required string ProductId { get; set; }
    public required string ProductName { get; set; }
    public required string UnitId { get; set; }
    public string UnitCode { get; set; } = "";
    public required string UnitName { get; set; }
    public decimal Quantity { get; set; }          // kg for weighed, pcs for others

    /// <summary>
    /// Quantity times UnitPrice is rounded only once, after the discount is applied. For example,
    /// 0.375 kg at 12.40 with 10% off gives 4.185, which rounds to 4.19.
    /// </summary>
    public decimal UnitPrice { get; set; }         // VAT-EXCLUDED, this is the UNDISCOUNTED list price
    public decimal DiscountRate { get; set; }      // percentage, 0-100
    public required string VatRateId { get; set; }
    public decimal VatRate { get; set; }

    /// <summary>Net amount of the line after line discount, before VAT.</summary>
    public decimal Subtotal => Math.Round(Quantity * UnitPrice * (1 - DiscountRate / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// VAT is taken from the rounded Subtotal, so LineTotal always equals Subtotal plus VatAmount
    /// to the cent. For example, Subtotal 10.05 at 8% gives 0.804, which rounds to a VAT of 0.80.
    /// </summary>
    public decimal VatAmount => Math.Round(Subtotal * VatRate / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>Gross amount of the line after discount; this is the number put on the bill.</summary>
    public decimal LineTotal => Subtotal + VatAmount;

    /// <summary>
    /// Per-unit price displayed on receipt and screen: VAT included, before discount.
    /// All money paths use <see cref="UnitPrice"/> (VAT-excluded); this property is purely for presentation.
    /// </summary>
    public decimal UnitPriceGross => Math.Round(UnitPrice * (1 + VatRate / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Gross amount of the line BEFORE discount, summed in <see cref="Cart.GrandTotalBeforeDiscount"/>.
    /// Rounded like <see cref="LineTotal"/> (net first, then VAT), so an undiscounted line shows no discount.
    /// </summary>
    public decimal LineTotalBeforeDiscount
    {
        get
        {
            var net = Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
            return net + Math.Round(net * VatRate / 100m, 2, MidpointRounding.AwayFromZero);
        }
    }
}

/// <summary>
/// The contents of the current sale. Totals are derived, not stored — a stored total that can drift
/// from the lines is how a POS prints a receipt that doesn't add up.
/// </summary>
public sealed class Cart
{
    /// <summary>
    /// Every total reads this list live, so changing the list changes the totals at once.
    /// </summary>
    public List<CartLine> Lines { get; } = new();

    /// <summary>
    /// Each line is rounded before it is summed. Totals can therefore differ by a cent from
    /// rounding the summed raw products, but they always match the printed lines.
    /// </summary>
    public decimal Subtotal => Lines.Sum(l => l.Subtotal);
    public decimal VatTotal => Lines.Sum(l => l.VatAmount);
    /// <summary>
    /// Summing the rounded parts keeps GrandTotal equal to the sum of the line totals.
    /// </summary>
    public decimal GrandTotal => Subtotal + VatTotal;

    /// <summary>Sum of the gross UNDISCOUNTED line totals; the difference from
    /// <see cref="GrandTotal"/> is the discount on the bill.</summary>
    public decimal GrandTotalBeforeDiscount => Lines.Sum(l => l.LineTotalBeforeDiscount);

    /// <summary>Sum of the amounts saved on the bill by discount.</summary>
    public decimal DiscountAmount => GrandTotalBeforeDiscount - GrandTotal;

    /// <summary>
    /// Clearing the lines resets every derived total to zero.
    /// </summary>
    public void Clear() => Lines.Clear();
}

/// <summary>One payment line of a sale. A sale can be settled across several — e.g. part cash, part card.</summary>
public sealed record Payment(PaymentMethod Method, decimal Amount);
