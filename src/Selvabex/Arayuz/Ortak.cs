/*
 * Holds the product identity that every screen reads, plus small WPF helpers built on it: frozen
 * brushes from hex colours, wrapping text blocks, automation IDs and the product icon.
 * UrunKimligi.Aktif is a settable static. Logo and the shared text lookup therefore use whatever
 * identity was assigned to it last.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Selvabex.Arayuz;

/// <summary>Ürünün kimliği (marka, renk, ikon, sürüm) – hem kabuk hem tüm ekranlar okur.</summary>
public sealed record UrunKimligi(string Kod, string Ad, string Renk, string IkonUri, string Surum, Func<string> Dil)
{
    /// <summary>
    /// The default identity uses Turkish ("tr") and a warm accent colour until the product assigns
    /// its own.
    /// </summary>
    public static UrunKimligi Aktif { get; set; } = new("", "", "#D89549", "", "", () => "tr");
    public string TamAd => "selvabex " + Ad;
}

/// <summary>Her ürün aynı görünümü paylaşır; ortak çizim araçları burada.</summary>
internal static class Cizim
{
    public static SolidColorBrush F(string hex, double saydamlik = 1)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Opacity = saydamlik;
        // A frozen brush is read-only and can be shared across threads and elements.
        b.Freeze();
        return b;
    }

    public static TextBlock Y(string s, double boy, string renk = "#E6EAEE", FontWeight? kalin = null) => new()
    {
        Text = s, FontSize = boy, Foreground = F(renk),
        FontWeight = kalin ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap
    };

    public static T Kimlik<T>(T e, string id) where T : UIElement
    {
        AutomationProperties.SetAutomationId(e, id);   // insan arayüzünde görünmez, otomasyonda görünür
        return e;
    }

    public static BitmapSource? Logo()
    {
        try
        {
            var dec = BitmapDecoder.Create(new Uri(UrunKimligi.Aktif.IkonUri), BitmapCreateOptions.None,
                                           BitmapCacheOption.OnLoad);
            // An icon file can hold several sizes, so the widest frame is used.
            var img = dec.Frames.OrderByDescending(x => x.PixelWidth).First();
            if (img.CanFreeze) img.Freeze();
            return img;
        }
        catch { return null; }
    }
}
