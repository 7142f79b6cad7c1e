using LordeVio.Core.Domain;

namespace LordeVio.App.ViewModels;

/// <summary>
/// Sepetteki bir tahsilat satırının ekrandaki hali: ödeme yöntemi, tutar ve
/// verilen para.
/// </summary>
public sealed record PaymentEntry(PaymentMethod Method, decimal Amount, decimal Tendered)
{
    /// <summary>
    /// Cash and Credit get their own names; every other payment method, including any added later, is
    /// labelled as card.
    /// </summary>
    public string MethodName => Method switch
    {
        PaymentMethod.Cash => "Nakit",
        PaymentMethod.Credit => "Veresiye",
        _ => "Kart",
    };

    public string Label => $"{MethodName} {Amount:#,0.00} TL";
}
