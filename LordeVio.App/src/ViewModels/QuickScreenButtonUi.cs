using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordeVio.Core.Abstractions;

namespace LordeVio.App.ViewModels;

/// <summary>
/// Hızlı ekran ızgarasındaki bir butonun görüntü modeli. Görsel ve zemin
/// fırçası nesne kurulurken bir kez üretilir.
/// </summary>
public sealed record QuickScreenButtonUi(QuickScreenButtonDto Source, bool IsWeighed)
{
    // Aynı data URL'nin tekrar tekrar çözülmesini önleyen görsel önbelleği.
    private static readonly ConcurrentDictionary<string, ImageSource> ImageCache = new();

    // Açık zeminli butonlarda kullanılan koyu yazı fırçası.
    private static readonly Brush DarkText = Freeze(new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28)));

    private readonly ImageSource? _image = DecodeImage(Source.Image);
    private readonly Brush? _backgroundBrush = ParseColor(Source.Color);

    /// <summary>
    /// #RGB / #RRGGBB renginden dondurulmuş fırça üretir. Boş ya da geçersiz
    /// renkte null döner.
    /// </summary>
    internal static Brush? ParseColor(string? color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return null;
        var hex = color.Trim().TrimStart('#');
        if (hex.Length == 3)
            hex = string.Concat(hex.Select(static ch => $"{ch}{ch}"));
        // Only six hex digits are accepted; a four- or eight-digit value with alpha returns null
        // instead of a brush.
        if (hex.Length != 6 ||
            !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return null;

        // Brushes are frozen so they can be shared across threads and cached instances without
        // change notifications.
        return Freeze(new SolidColorBrush(Color.FromRgb(
            (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)));
    }

    /// <summary>`data:image/*;base64,` görselini çözer. Hatalı ya da
    /// desteklenmeyen görselde null döner.</summary>
    internal static ImageSource? DecodeImage(string? dataUrl)
    {
        if (string.IsNullOrEmpty(dataUrl) ||
            !dataUrl.StartsWith("data:image/", StringComparison.Ordinal))
            return null;

        // The cache is keyed by the full data URL and also stores failed decodes as null, so a bad
        // image is not retried; entries are never evicted.
        return ImageCache.GetOrAdd(dataUrl, url =>
        {
            try
            {
                var comma = url.IndexOf(',');
                // Only base64 payloads are decoded; a data URL without ";base64" before the comma
                // yields null.
                if (comma < 0 ||
                    !url.AsSpan(0, comma).EndsWith(";base64", StringComparison.Ordinal))
                    return null;
                using var stream = new MemoryStream(
                    Convert.FromBase64String(url[(comma + 1)..]));
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image stays valid after the
                // using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                // Any decode failure, such as bad base64 or unsupported image bytes, falls back to
                // no image rather than throwing.
                return null;
            }
        });
    }

    public string ProductId => Source.ProductId;
    public string ProductName => Source.ProductName;
    public string DisplayText => string.IsNullOrWhiteSpace(Source.Label)
        ? Source.ProductName : Source.Label!;
    public ImageSource? Image => _image;
    /// <summary>
    /// Without a decoded image the button always shows text, whatever Display asks for; unknown
    /// Display values also mean text.
    /// </summary>
    private string Mode =>
        Image is null ? "text"
        : Source.Display switch
        {
            "image" => "image",
            "imageText" => "imageText",
            _ => "text",
        };
    public bool ShowImage => Mode != "text";
    public bool ShowText => Mode != "image";
    public bool IsImageText => Mode == "imageText";

    /// <summary>
    /// Buton zemin fırçası; renk boş ya da geçersizse null.
    /// </summary>
    public Brush? BackgroundBrush => _backgroundBrush;
    public bool HasColor => BackgroundBrush is not null;

    /// <summary>
    /// Yazı fırçası: zemin parlaklığı 0.55'in üstündeyse koyu, değilse beyaz.
    /// Renksiz butonda null.
    /// </summary>
    public Brush? ForegroundBrush => BackgroundBrush is SolidColorBrush s
        ? (Luminance(s.Color) > 0.55 ? DarkText : Brushes.White)
        : null;

    private static Brush Freeze(Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Weighted perceived brightness, ranging from 0 for black to 1 for white.
    /// </summary>
    private static double Luminance(Color c) =>
        ((0.299 * c.R) + (0.587 * c.G) + (0.114 * c.B)) / 255.0;
}
