/*
 * Renders a license state as a card. Each `Yenile` call rebuilds the card's whole content from one
 * `LisansGorunumu`. The status picks one colour, icon, title and subtitle, which drive the round
 * badge and the header text. Only a licensed state gets the two-column detail table and the
 * optional verification warning. `AnahtarGoster` normalises the key for both the visible text and
 * the copy button, and the renew button hands off to `GuncellemeHakki.SatinAl`.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selvabex.Lisanslama;

namespace Selvabex.Arayuz;

/// <summary>
/// Lisans ekranındaki kart: durum rozeti, başlık ve alt yazı; lisanslıysa sahip, anahtar, ek bilgiler,
/// bilgisayar ve güncelleme satırları.
/// </summary>
public sealed class LisansKarti : Border
{
    /// <summary>
    /// Icon font for the glyph drawn in the centre of the status badge; one instance is shared by
    /// every card.
    /// </summary>
    private static readonly FontFamily Simge = new("Segoe MDL2 Assets");

    /// <summary>
    /// Only the fixed border look is set here, so a new card stays empty until `Yenile` supplies
    /// its `Child`.
    /// </summary>
    public LisansKarti()
    {
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(4);
        Padding = new Thickness(18, 16, 18, 14);
        Background = Cizim.F("#16191D");
        BorderBrush = Cizim.F("#343B42");
        Cizim.Kimlik(this, "ls-kart");
    }

    /// <summary>24 karakterlik anahtarı 4-5-5-5-5 gruplarıyla okunaklı hâle getirir; uzunluk farklıysa
    /// kırpılmış hâlini döndürür.</summary>
    public static string AnahtarGoster(string a)
    {
        // A null key is treated as empty, and every character that is not a letter or digit
        // (dashes, spaces) is dropped before counting.
        string san = new([.. (a ?? "").Where(char.IsLetterOrDigit)]);
        san = san.ToUpperInvariant();
        // If the key does not have exactly 24 characters, the trimmed original text is returned,
        // not the stripped and upper-cased form.
        if (san.Length != 24) return (a ?? "").Trim();
        // A 24-character key becomes 4 + 4×5 characters, e.g. ABCD1EFGH2IJKL3MNOP4QRST with 24
        // symbols gives "ABCD-1EFGH-2IJKL-3MNOP-4QRST".
        return san[..4] + "-" + string.Join("-", Enumerable.Range(0, 4).Select(i => san.Substring(4 + i * 5, 5)));
    }

    /// <summary>
    /// Builds a new tree each time and assigns it to `Child`, so nothing from an earlier state
    /// carries over. Any status other than licensed or trial falls to the last switch arm, which
    /// shows `EngelMetni` as the subtitle.
    /// </summary>
    public void Yenile(LisansGorunumu g)
    {
        // Başlık rozeti
        var (renk, simge, baslik, altYazi) = g.Durum switch
        {
            LisansDurumu.Lisansli => ("#04BF6A", "\uE73E", OrtakMetin.T("ls_lisansli"),
                g.LisansBitis is { } b ? OrtakMetin.T("ls_sureli", OrtakMetin.Tarih(b)) : OrtakMetin.T("ls_suresiz")),
            LisansDurumu.Deneme => ("#D89549", "\uE823", OrtakMetin.T("ls_deneme"), OrtakMetin.T("ls_deneme_kalan", g.DenemeKalan)),
            _ => ("#E05050", "\uE72E", OrtakMetin.T("ls_yok"), g.EngelMetni),
        };

        var dikey = new StackPanel();

        var ustSatir = new DockPanel { LastChildFill = true };
        var rozet = new Grid
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        rozet.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = Cizim.F(renk, 0.16),
            Stroke = Cizim.F(renk),
            StrokeThickness = 1.5,
        });
        rozet.Children.Add(new TextBlock
        {
            Text = simge,
            FontFamily = Simge,
            FontSize = 20,
            Foreground = Cizim.F(renk),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        DockPanel.SetDock(rozet, Dock.Left);
        ustSatir.Children.Add(rozet);

        var metinler = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        metinler.Children.Add(Cizim.Kimlik(
            Cizim.Y(baslik, 19, "#E6EAEE", FontWeights.SemiBold), "ls-durum"));
        metinler.Children.Add(Cizim.Kimlik(Cizim.Y(altYazi, 13, renk), "ls-durum-alt"));
        ustSatir.Children.Add(metinler);
        dikey.Children.Add(ustSatir);

        // Satırlar
        var tablo = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        // The label column grows to its widest label, but never below 150. The value column takes
        // the remaining width.
        tablo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 150 });
        tablo.ColumnDefinitions.Add(new ColumnDefinition());

        if (g.Durum == LisansDurumu.Lisansli)
        {
            // Appends one auto-height row per call. The new row's index is the row count read
            // before the row is added. Each row, including the first, gets a top border across
            // both columns as a separator.
            void Satir(string ad, UIElement deger)
            {
                int satir = tablo.RowDefinitions.Count;
                tablo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var cizgi = new Border { BorderBrush = Cizim.F("#24292F"), BorderThickness = new Thickness(0, 1, 0, 0) };
                Grid.SetRow(cizgi, satir);
                Grid.SetColumnSpan(cizgi, 2);
                tablo.Children.Add(cizgi);

                var etiket = Cizim.Y(ad, 13, "#8E969E");
                etiket.Margin = new Thickness(0, 8, 18, 8);
                etiket.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(etiket, satir);
                tablo.Children.Add(etiket);

                // Margin and centring are applied only when the value is a `FrameworkElement`.
                // Other elements keep their own layout.
                if (deger is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(0, 6, 0, 6);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                }
                Grid.SetRow(deger, satir);
                Grid.SetColumn(deger, 1);
                tablo.Children.Add(deger);
            }

            Satir(OrtakMetin.T("ls_sahip"), Cizim.Kimlik(Cizim.Y(g.Sahip, 13.5), "ls-sahip"));

            // Anahtar + Kopyala
            var anaht = new StackPanel { Orientation = Orientation.Horizontal };
            anaht.Children.Add(Cizim.Kimlik(new TextBlock
            {
                Text = AnahtarGoster(g.Anahtar),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                Foreground = Cizim.F("#E6EAEE"),
                VerticalAlignment = VerticalAlignment.Center,
            }, "ls-kod"));
            var kopya = Cizim.Kimlik(new Button
            {
                Content = OrtakMetin.T("ls_kopyala"),
                Height = 24,
                MinWidth = 0,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(12, 0, 0, 0),
                FontSize = 12,
            }, "ls-kopyala");
            // If the clipboard throws, the handler returns without changing the label. Otherwise
            // the button shows the copied text for 1.5 seconds, then reverts.
            kopya.Click += async (_, _) =>
            {
                try { Clipboard.SetText(AnahtarGoster(g.Anahtar)); } catch { return; }
                kopya.Content = OrtakMetin.T("ls_kopyalandi");
                await Task.Delay(1500);
                kopya.Content = OrtakMetin.T("ls_kopyala");
            };
            anaht.Children.Add(kopya);
            Satir(OrtakMetin.T("ls_anahtar"), anaht);

            foreach (var (ad, deger) in g.Ek)
                Satir(ad, Cizim.Y(deger, 13.5));

            Satir(OrtakMetin.T("ls_bilgisayar"), Cizim.Y(g.Bilgisayar, 13.5));

            // A null update end date means unlimited updates. An expired date shows the orange
            // text plus a renew button.
            if (g.GuncellemeBitis is { } gBit)
            {
                var kutu = new StackPanel();
                kutu.Children.Add(Cizim.Kimlik(
                    Cizim.Y(g.GuncellemeVar ? OrtakMetin.T("ls_gunc_var", OrtakMetin.Tarih(gBit))
                                            : OrtakMetin.T("ls_gunc_doldu", OrtakMetin.Tarih(gBit)),
                        13.5, g.GuncellemeVar ? "#E6EAEE" : "#D89549"), "ls-gunc"));
                if (!g.GuncellemeVar)
                {
                    var al = Cizim.Kimlik(new Button
                    {
                        Content = OrtakMetin.T("ls_gunc_al"),
                        Height = 28,
                        Padding = new Thickness(12, 0, 12, 0),
                        Margin = new Thickness(0, 6, 0, 0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                    }, "ls-gunc-al");
                    al.Click += (_, _) => GuncellemeHakki.SatinAl(g.Sahip, g.Anahtar);
                    kutu.Children.Add(al);
                }
                Satir(OrtakMetin.T("ls_guncelleme"), kutu);
            }
            else
            {
                Satir(OrtakMetin.T("ls_guncelleme"), Cizim.Y(OrtakMetin.T("ls_gunc_sinirsiz"), 13.5));
            }

            // The warning appears whenever less than 7 days remain, including past dates. The day
            // count is rounded up and never drops below 1. For example, 2.3 days shows 3, 0.2
            // shows 1, and −1.5 gives a ceiling of −1, which shows 1.
            if (g.DogrulamaBitis is { } dogBit && (dogBit - DateTime.Now).TotalDays < 7)
            {
                var uyari = Cizim.Kimlik(Cizim.Y(
                    OrtakMetin.T("ls_dogrula", Math.Max(1, (int)Math.Ceiling((dogBit - DateTime.Now).TotalDays))),
                    13, "#D89549"), "ls-dogrula");
                uyari.Margin = new Thickness(0, 8, 0, 0);
                dikey.Children.Add(uyari);
            }

            // Index 0 holds the header row, so the table goes directly under it. A verification
            // warning added earlier is pushed below the table.
            dikey.Children.Insert(1, tablo);
        }

        // Replacing `Child` drops the previous tree along with its buttons and handlers.
        Child = dikey;
    }
}
