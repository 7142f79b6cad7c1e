using System.Linq;
using System.Windows;
using LordeVio.Core.Abstractions;

namespace LordeVio.App.Theming;

public static class ThemeManager
{
    private static readonly Uri DarkUri = new("/Theming/Brushes.Dark.xaml", UriKind.Relative);
    private static readonly Uri LightUri = new("/Theming/Brushes.Light.xaml", UriKind.Relative);

    public static AppThemeMode Current { get; private set; } = AppThemeMode.Dark;

    /// <summary>
    /// Does nothing before an Application exists, and Current then keeps its previous value.
    /// </summary>
    public static void Apply(AppThemeMode mode)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var uri = mode == AppThemeMode.Light ? LightUri : DarkUri;
        var newDict = new ResourceDictionary { Source = uri };

        var merged = app.Resources.MergedDictionaries;

        // mevcut tema dictionary'sini bul (xaml başlangıcında eklenmiş olan)
        var existing = merged.FirstOrDefault(d =>
            d.Source is not null &&
            (d.Source.OriginalString.Contains("Brushes.Dark.xaml") ||
             d.Source.OriginalString.Contains("Brushes.Light.xaml")));

        if (existing is not null)
        {
            var idx = merged.IndexOf(existing);
            // Replacing in place keeps the dictionary's position among the merged dictionaries, so
            // lookup precedence stays the same.
            merged[idx] = newDict;
        }
        else
        {
            // Inserting at index zero gives the theme the lowest precedence among the merged
            // dictionaries, so later dictionaries can override its brushes.
            merged.Insert(0, newDict);
        }

        Current = mode;
    }
}
