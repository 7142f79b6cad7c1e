/*
 * Wraps one CartLine for display and editing in the cart. Most properties read straight through to
 * the wrapped line. Quantity and discount rate are written back to the line, and each write is
 * followed by a LineTotal change notification so bindings show the recomputed total. The Increase,
 * Decrease and Remove commands either change the quantity or raise RemoveRequested, which leaves
 * the actual removal to whichever subscriber owns the list of lines.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LordeVio.Core.Domain;

namespace LordeVio.App.ViewModels;

public sealed partial class CartLineViewModel : ObservableObject
{
  // Birim kodlarına göre kısa birim gösterimleri.
  private static readonly Dictionary<string, string> UnitAbbreviationsByCode = new()
  {
    ["NIU"] = "Ad",
    ["KGM"] = "kg",
    ["GRM"] = "gr",
    ["TNE"] = "ton",
    ["MTR"] = "m",
    ["CMT"] = "cm",
    ["MMT"] = "mm",
    ["KTM"] = "km",
    ["MTK"] = "m²",
    ["MTQ"] = "m³",
    ["LTR"] = "LT",
    ["MLT"] = "mL",
    ["CLT"] = "cL",
    ["PA"] = "pkt",
    ["BX"] = "kutu",
    ["CT"] = "koli",
    ["PR"] = "çift",
    ["DZN"] = "dzn",
    ["SET"] = "set",
    ["HUR"] = "sa",
    ["DAY"] = "gün",
    ["MON"] = "ay",
    ["ANN"] = "yıl",
    ["NCL"] = "yük"
  };

  /// <summary>
  /// A mapped code always wins. Otherwise a name of three characters or fewer is kept whole, and a
  /// longer one is cut to its first two characters, so "Paket" gives "Pa".
  /// </summary>
  internal static string Abbreviate(string unitCode, string unitName)
  {
    if (UnitAbbreviationsByCode.TryGetValue(unitCode, out var abbreviation))
    {
      return abbreviation;
    }

    return unitName.Length <= 3 ? unitName : unitName[..2];
  }

  [ObservableProperty]
  private decimal _quantity;

  public CartLineViewModel(CartLine line)
  {
    Line = line;
  }

  public event EventHandler? RemoveRequested;

  public CartLine Line { get; }

  public string ProductName => Line.ProductName;

  public string UnitName => Line.UnitName;

  // UnitCode'dan türetilir; eşleşme yoksa birim adı kısaltılır.
  public string UnitAbbreviation => Abbreviate(Line.UnitCode, Line.UnitName);

  public decimal UnitPrice => Line.UnitPrice;

  public decimal UnitPriceGross => Line.UnitPriceGross;

  public decimal VatRate => Line.VatRate;

  public decimal LineTotal => Line.LineTotal;

  // İndirim oranını satıra uygula ve LineTotal gösterimini yenile.
  public void ApplyDiscountRate(decimal rate)
  {
    Line.DiscountRate = rate;
    OnPropertyChanged(nameof(LineTotal));
  }

  /// <summary>
  /// This generated hook runs after Quantity changes. The value has to reach Line before the
  /// notification, because LineTotal reads from Line.
  /// </summary>
  partial void OnQuantityChanged(decimal value)
  {
    Line.Quantity = value;
    OnPropertyChanged(nameof(LineTotal));
  }

  [RelayCommand]
  private void Increase()
  {
    Quantity += 1m;
  }

  [RelayCommand]
  private void Decrease()
  {
    // At quantity 1 or below, decreasing asks for removal instead of reaching zero. With quantity
    // 1, RemoveRequested is raised and the quantity stays 1.
    if (Quantity > 1m)
    {
      Quantity -= 1m;
      return;
    }

    RemoveRequested?.Invoke(this, EventArgs.Empty);
  }

  [RelayCommand]
  private void Remove()
  {
    RemoveRequested?.Invoke(this, EventArgs.Empty);
  }
}
