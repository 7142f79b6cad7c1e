using CommunityToolkit.Mvvm.ComponentModel;
using LordeVio.Core.Abstractions;

namespace LordeVio.App.ViewModels;

/// <summary>Toplu Ödeme listesindeki bir satırı temsil eder; seçim durumı taşır.</summary>
public sealed partial class CreditSaleRow : ObservableObject
{
    /// <summary>
    /// Generated IsSelected property raises change notifications, so the list can react when rows
    /// are ticked.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public CreditSaleRow(CreditSaleDto sale)
    {
        Sale = sale;
    }

    /// <summary>
    /// Fixed at construction; only the selection flag changes afterwards.
    /// </summary>
    public CreditSaleDto Sale { get; }
}
