using LordeVio.Core.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace LordeVio.App;

public sealed class CustomerDisplayState : ObservableObject
{
    public ObservableCollection<CustomerDisplayLine> Lines { get; } = [];

    private string _totalFormatted = "0.00 TL";
    public string TotalFormatted
    {
        get => _totalFormatted;
        set => SetProperty(ref _totalFormatted, value);
    }

    private bool _isIdle = true;
    public bool IsIdle
    {
        get => _isIdle;
        set => SetProperty(ref _isIdle, value);
    }
}

public sealed class CustomerDisplayLine
{
    public required string ProductName { get; init; }
    public required string UnitName { get; init; }
    public required string UnitAbbreviation { get; init; }
    public decimal Quantity { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal UnitPriceGross { get; init; }
    public decimal VatRate { get; init; }
    public decimal LineTotal { get; init; }
}
