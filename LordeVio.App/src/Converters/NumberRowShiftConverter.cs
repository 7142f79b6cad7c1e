using System.Globalization;
using System.Windows.Data;

namespace LordeVio.App.Converters;

/// <summary>
/// Sayı satırı tuşunun ismini verir; eğer shift aktifse Türk klavye yerleşimine uygun
/// üstteki sembolü gösterir.
/// </summary>
public sealed class NumberRowShiftConverter : IValueConverter
{
    /// <summary>
    /// Keys are the labels on the unshifted number-row keys; each value is the symbol shown while
    /// shift is active.
    /// </summary>
    private static readonly Dictionary<string, string> ShiftMap = new()
    {
        ["\""] = "é",
        ["1"] = "!",
        ["2"] = "'",
        ["3"] = "^",
        ["4"] = "+",
        ["5"] = "%",
        ["6"] = "&",
        ["7"] = "/",
        ["8"] = "(",
        ["9"] = ")",
        ["0"] = "=",
        ["*"] = "?",
        ["-"] = "_"
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The key label comes from the converter parameter, while the bound value is the shift
        // state.
        var key = parameter?.ToString() ?? "";
        var shift = value is true;

        // Keys outside the map keep their own label even while shifted.
        if (shift && ShiftMap.TryGetValue(key, out var shifted))
        {
            return shifted;
        }

        return key;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
