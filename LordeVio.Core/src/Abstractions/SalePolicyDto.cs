namespace LordeVio.Core.Abstractions
{
    /// <summary>
    /// Satış anında uygulanacak politika (örneğin sıfır fiyat kuralları).
    /// </summary>
    public sealed record SalePolicyDto(
        bool AllowZeroPriceSale,
        bool RequireApprovalForZeroPrice,
        bool RequirePriceForUnpricedProducts
    );
}
