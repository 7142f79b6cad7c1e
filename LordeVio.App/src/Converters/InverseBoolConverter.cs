using System.Globalization;
using System.Windows.Data;

namespace LordeVio.App.Converters;

public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not exactly true, including null or a non-bool, becomes true.
        return value is not true;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Mirrors Convert, so null converts back to true as well.
        return value is not true;
    }
}
