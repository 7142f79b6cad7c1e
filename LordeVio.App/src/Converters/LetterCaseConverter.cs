using System.Globalization;
using System.Windows.Data;

namespace LordeVio.App.Converters;

public sealed class LetterCaseConverter : IValueConverter
{
    /// <summary>
    /// Invariant uppercasing would turn 'i' into 'I' and leave 'ı' as it is, so Turkish letters are
    /// mapped explicitly: i to İ and ı to I.
    /// </summary>
    private static readonly Dictionary<char, char> TurkishUpperMap = new()
    {
        ['i'] = 'İ',
        ['ı'] = 'I',
        ['ş'] = 'Ş',
        ['ğ'] = 'Ğ',
        ['ü'] = 'Ü',
        ['ö'] = 'Ö',
        ['ç'] = 'Ç'
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var letter = parameter?.ToString() ?? "";
        // Parameters longer than one character come back unchanged even with shift on.
        if (value is true && letter.Length == 1)
        {
            var c = letter[0];
            return (TurkishUpperMap.TryGetValue(c, out var upper) ? upper : char.ToUpperInvariant(c)).ToString();
        }

        return letter;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
