namespace LordeVio.Core.Printing;

/// <summary>Receipt layout template. LineFormat contains {Field,Width:Format} tokens; fields: ProductName, Quantity, UnitPrice, LineTotal.</summary>
public sealed class ReceiptTemplate
{
    public long Id { get; init; }
    public required string Name { get; init; }
    public string HeaderText { get; init; } = "";
    /// <summary>
    /// Alignment widths apply per field: a negative width left-pads to the right, so the product
    /// name is left-aligned in 20 columns and the three numbers are right-aligned.
    /// </summary>
    public string LineFormat { get; init; } = "{ProductName,-20}{Quantity,6:0.###}{UnitPrice,10:0.00}{LineTotal,10:0.00}";
    public string FooterText { get; init; } = "";
    public bool IsActive { get; init; }
}
