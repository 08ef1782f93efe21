/*
 * Static helpers that build the WPF pieces the views share. Texts, contents and tooltips bind by
 * key to DilKaynagi.Ornek, and colours are looked up in application resources. Most builders set
 * an automation id through Kimlik. The file also provides grid and box layouts, a dB slider paired
 * with Ata so that programmatic assignments do not echo back as user changes, and a runner that
 * executes async UI work and reports its failures.
 */
using JalteRia.Core;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace JalteRia.Views;

/// <summary>
/// Arayüz yapı taşları. Metinler dil kaynağına bağlanır, renkler tema kaynaklarından gelir.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// FindResource throws when the key is missing, so every colour key used here must exist in the
    /// application resources.
    /// </summary>
    public static Brush F(string ad) => (Brush)Application.Current.FindResource(ad);

    private static Brush Dondur(byte r, byte g, byte b)
    {
        var f = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is read-only and usable from any thread, which suits a shared static
        // field.
        f.Freeze();
        return f;
    }

    /// <summary>Otomasyon kimliği; dil ve metin değişince sabit kalır.</summary>
    public static T Kimlik<T>(T e, string id) where T : DependencyObject
    {
        System.Windows.Automation.AutomationProperties.SetAutomationId(e, id);
        return e;
    }

    public static TextBlock Yazi(string anahtar, string renk = "Text1", double boy = 12)
    {
        // Text comes from the binding rather than a fixed string, unlike Metin, which takes the
        // text directly.
        var t = new TextBlock { FontSize = boy, Foreground = F(renk), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Bagla(t, TextBlock.TextProperty, anahtar);
        return t;
    }

    public static TextBlock Metin(string s = "", string renk = "Text1", double boy = 12) =>
        new()
        {
            Text = s,
            FontSize = boy,
            Foreground = F(renk),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

    public static readonly Brush YayinKirmizi = Dondur(0xE0, 0x3A, 0x2E);

    public static readonly Brush Siyah = Brushes.Black;

    public static void Bagla(FrameworkElement e, DependencyProperty p, string anahtar) =>
        e.SetBinding(p, new System.Windows.Data.Binding("[" + anahtar + "]") { Source = DilKaynagi.Ornek });

    public static Button Dugme(string anahtar, string id, Action tikla, string? ipucu = null, string? icon = null)
    {
        var b = new Button { Height = 30, Padding = new Thickness(10, 0, 10, 0) };
        Simge.SetKod(b, icon);
        Bagla(b, ContentControl.ContentProperty, anahtar);
        if (ipucu is not null) Bagla(b, FrameworkElement.ToolTipProperty, ipucu);
        b.Click += (_, _) => tikla();
        return Kimlik(b, id);
    }

    public static Button SimgeDugme(string simge, string id, string ipucu, Action tikla)
    {
        var b = new Button
        {
            Width = 32,
            Height = 30,
            Padding = new Thickness(0),
            Content = simge,
            FontFamily = (FontFamily)Application.Current.FindResource("Simge"),
            FontSize = 14
        };
        Bagla(b, FrameworkElement.ToolTipProperty, ipucu);
        b.Click += (_, _) => tikla();
        return Kimlik(b, id);
    }

    public static void Renk(Control b, string durum)
    {
        // Any other state, including null, falls through to the default button look.
        var (zemin, on) = durum switch
        {
            "yesil" => (F("Program"), Brushes.White),
            "turuncu" => (F("Vurgu"), Brushes.Black),
            "kirmizi" => (F("Canli"), Brushes.White),
            _ => (F("DugmeZemin"), Brushes.WhiteSmoke),
        };
        // If the resulting brush is the instance already set, the control is left untouched, so
        // repeated calls with the same state cost nothing.
        if (!ReferenceEquals(b.Background, zemin)) { b.Background = zemin; b.Foreground = on; }
    }

    /// <summary>Tıklanınca tarayıcıda açılan, yanı sıra kopyalanabilir bağlantı.</summary>
    public static FrameworkElement Baglanti(string adres, string id, Action<string> bildir)
    {
        var baglanti = new Hyperlink(new Run(adres))
        {
            Foreground = F("VurguAcik"),
            TextDecorations = TextDecorations.Underline,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        baglanti.Click += (_, _) =>
        {
            Gunluk.Yaz("Bağlantı açılıyor: " + adres);
            // Shell execution lets the default handler open the address, and failures are reported
            // through bildir instead of propagating.
            try { Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true }); }
            catch (Exception e) { bildir(e.Message); }
        };
        var yazi = new TextBlock(baglanti)
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Kimlik(yazi, id);
        Bagla(yazi, FrameworkElement.ToolTipProperty, "link_ac_ipucu");
        var baglam = new ContextMenu();
        // The header is read once through Dil.T, so unlike the bound tooltip it keeps the text of
        // the language active when it was built.
        var kopyalaOgesi = new MenuItem { Header = Dil.T("kopyala") };
        Action kopyala = () =>
        {
            // Clipboard access can fail, for example while another process holds the clipboard,
            // and the message is reported instead.
            try { System.Windows.Clipboard.SetText(adres); bildir(Dil.T("kopyalandi") + ": " + adres); }
            catch (Exception e) { bildir(e.Message); }
        };
        kopyalaOgesi.Click += (_, _) => kopyala();
        baglam.Items.Add(kopyalaOgesi);
        yazi.ContextMenu = baglam;
        // The copy button gets an id derived from the link's id, and its click runs the same
        // action as the menu item.
        var dugme = SimgeDugme(Simge.Kopyala, id + "-kopyala", "kopyala", kopyala);
        dugme.Width = 28;
        dugme.Height = 26;
        var kutu = Sutunlar((yazi, "*"), (dugme, "auto"));
        kutu.Margin = new Thickness(0, 0, 0, 4);
        return kutu;
    }

    /// <summary>Görüntü biçimi adını kısaltır: "1080p5994" → "1080p59.94", "720p5000" → "720p50".</summary>
    public static string BicimAdi(string b)
    {
        // Input must be digits, p or i, then exactly four digits. "1080i2500" gives "1080i25",
        // because int.Parse drops nothing here and "00" adds no fraction. Non-matching text comes
        // back unchanged, and null becomes empty.
        var m = Regex.Match(b ?? "", @"^(\d+)([pi])(\d{2})(\d{2})$");
        return m.Success ? m.Groups[1].Value + m.Groups[2].Value + int.Parse(m.Groups[3].Value) + (m.Groups[4].Value == "00" ? "" : "." + m.Groups[4].Value) : b ?? "";
    }

    public static MenuItem MenuOgesi(string anahtar, string id, Action tikla, string? icon = null, bool? secili = null, bool etkin = true)
    {
        var mo = Kimlik(new MenuItem { Header = Dil.T(anahtar), IsEnabled = etkin, IsChecked = secili == true }, id);
        // The icon is set only for unchecked items, so a checked item shows only its check mark.
        if (icon is not null && secili != true)
            mo.Icon = new TextBlock { Text = icon, FontFamily = (FontFamily)Application.Current.FindResource("Simge"), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        mo.Click += (_, _) => tikla();
        return mo;
    }

    /// <summary>Sütun genişlikleri: "*" oranı, "auto" içeriğe göre, sayı sabit.</summary>
    public static Grid Sutunlar(params (UIElement u, string gen)[] s)
    {
        var g = new Grid();
        for (var i = 0; i < s.Length; i++)
        {
            // "*" becomes star weight 1 and "2*" star weight 2, with the number parsed
            // invariantly. Any other text is parsed as a fixed pixel width, so "40" gives 40, and
            // text that is not a number throws.
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = s[i].gen == "auto"
                    ? GridLength.Auto
                    : s[i].gen.EndsWith('*')
                        ? new GridLength(s[i].gen.Length == 1 ? 1 : double.Parse(s[i].gen[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star)
                        : new GridLength(double.Parse(s[i].gen))
            });
            Grid.SetColumn(s[i].u, i);
            // Every column after the first gets a 6-pixel left gap, but only when its element's
            // margin is still all zero.
            if (i > 0 && s[i].u is FrameworkElement f && f.Margin == default) f.Margin = new Thickness(6, 0, 0, 0);
            g.Children.Add(s[i].u);
        }
        return g;
    }

    /// <summary>Kutu: üstte başlık şeridi, altında gövde; ince kenarlık.</summary>
    public static Border Kutu(UIElement baslik, UIElement govde)
    {
        var ic = new DockPanel();
        var h = new Border { Background = F("BgTitle"), Padding = new Thickness(10, 0, 6, 0), MinHeight = 32, Child = baslik };
        // The header docks on top, and the body, added last, fills the remaining space.
        DockPanel.SetDock(h, Dock.Top);
        ic.Children.Add(h);
        ic.Children.Add(govde);
        return new Border { Background = F("Yuzey"), BorderBrush = F("AlanKenar"), BorderThickness = new Thickness(1), Child = ic };
    }

    /// <summary>Etiket + denetim satırı.</summary>
    public static Grid Satir(string anahtar, UIElement e, string? ipucu = null, double width = 150)
    {
        var ey = Yazi(anahtar, "Text2", 12);
        ey.TextWrapping = TextWrapping.Wrap;
        // The label column is fixed at the given width, 150 by default, and the control takes the
        // rest.
        var g = Sutunlar((ey, $"{width}"), (e, "*"));
        g.Margin = new Thickness(0, 0, 0, 8);
        g.MinHeight = 28;
        // The tooltip goes on both the label and the control, so hovering either shows it.
        if (ipucu is not null) { Bagla(ey, FrameworkElement.ToolTipProperty, ipucu); if (e is FrameworkElement f) Bagla(f, FrameworkElement.ToolTipProperty, ipucu); }
        return g;
    }

    /// <summary>dB göstergeli kaydırıcı; değer değişince hemen bildirilir.</summary>
    public static (Grid g, Slider s) Kaydirici(double enAz, double enCok, string id, Action<double> degisti)
    {
        // Whole-number ticks with snapping keep dragged values on integers, which matches the "0
        // dB" readout format.
        var s = new Slider { Minimum = enAz, Maximum = enCok, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
        Kimlik(s, id);
        var oku = Metin("0 dB", "Text2");
        oku.TextAlignment = TextAlignment.Right;
        s.ValueChanged += (_, e) =>
        {
            oku.Text = $"{e.NewValue:0} dB";
            // The readout always updates, but the callback is skipped while Ata marks the slider
            // with its Tag.
            if (s.Tag as string != "dolduruyor") degisti(e.NewValue);
        };
        // Çift tık sıfıra (aralık içinde kalarak) döndürür.
        s.MouseDoubleClick += (_, _) => s.Value = Math.Clamp(0, enAz, enCok);
        // The readout sits in a fixed 52-pixel column to the right of the slider.
        return (Sutunlar((s, "*"), (oku, "52")), s);
    }

    /// <summary>Programın kendi ataması değişiklik bildirimi doğurmaz; kullanıcı sürgüyü tutarken değer atanmaz.</summary>
    public static void Ata(Slider s, double v)
    {
        // For example, with the slider at 3, v=3.4 is skipped and v=3.6 is assigned. While the
        // user drags, which holds mouse capture, nothing is assigned.
        if (s.IsMouseCaptureWithin || Math.Abs(s.Value - v) < 0.5) return;
        // ValueChanged runs during the assignment, so the Tag must be set before it and cleared
        // after it.
        s.Tag = "dolduruyor"; s.Value = v; s.Tag = null;
    }

    /// <summary>İşi arayüz iş parçacığında çalıştırır; hata günlüğe yazılır ve ana pencerede bildirilir.</summary>
    public static void Baslat(Func<Task> is_, Window? w = null) =>
        Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await is_();
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Arayüz: " + e);
                // The given window is used if it is a MainWindow, otherwise the application's main
                // window. If neither is one, the error is only logged.
                var p = w as MainWindow ?? Application.Current.MainWindow as MainWindow;
                p?.Bildir(e.Message);
            }
        });
}
