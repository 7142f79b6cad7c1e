using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LordeVio.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value switch
        {
            true => Visibility.Visible,
            int i when i > 0 => Visibility.Visible,
            _ => Visibility.Collapsed
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Hidden converts back to false, the same as Collapsed.
        return value is Visibility v && v == Visibility.Visible;
    }
}
