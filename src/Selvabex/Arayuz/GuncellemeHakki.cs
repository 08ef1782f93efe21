using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Selvabex.Arayuz;

/// <summary>
/// Güncelleme hakkı: süresi dolduğunda gösterilen diyalog ve hakkı e-postayla talep etme.
/// </summary>
public static class GuncellemeHakki
{
    /// <summary>Güncelleme hakkı talepleri için destek adresi.</summary>
    public const string Eposta = "destek@uretici.example";

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int oz, ref int deger, int boy);

    /// <summary>mailto ile e-posta istemcisini açar; sürümü, sahibi ve anahtarı mesaja ekler.</summary>
    public static void SatinAl(string sahip, string anahtar)
    {
        // Subject and body are localised text that may contain spaces, newlines or non-ASCII
        // letters, so both are URI-escaped below before going into the mailto link.
        string konu = OrtakMetin.T("gh_konu", UrunKimligi.Aktif.TamAd);
        string govde =
            $"{UrunKimligi.Aktif.TamAd} {UrunKimligi.Aktif.Surum}\n" +
            $"{OrtakMetin.T("ls_sahip")}: {sahip}\n{OrtakMetin.T("ls_anahtar")}: {LisansKarti.AnahtarGoster(anahtar)}\n";
        try
        {
            // UseShellExecute hands the mailto URI to the default mail handler; without it .NET
            // would try to run it as an executable.
            Process.Start(new ProcessStartInfo(
                $"mailto:{Eposta}?subject={Uri.EscapeDataString(konu)}&body={Uri.EscapeDataString(govde)}")
            { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>Güncelleme hakkının süresi dolduğunda yeni sürümü ve bitiş tarihini gösteren diyalog;
    /// talep etme ve kapatma düğmeleri içerir.</summary>
    public static void SureDoldu(Window sahipPencere, string yeniSurum, DateTime bitis,
        string sahip, string anahtar)
    {
        var icerik = new StackPanel { Margin = new Thickness(24, 20, 24, 18), Width = 470 };
        icerik.Children.Add(Cizim.Y(OrtakMetin.T("gh_baslik"), 20, "#E6EAEE", FontWeights.SemiBold));
        var govde = Cizim.Kimlik(
            Cizim.Y(OrtakMetin.T("gh_metin", yeniSurum, OrtakMetin.Tarih(bitis)), 14, "#D0D6DC"), "gh-metin");
        govde.Margin = new Thickness(0, 12, 0, 6);
        govde.LineHeight = 21;
        icerik.Children.Add(govde);
        icerik.Children.Add(Cizim.Y(Eposta, 13.5, UrunKimligi.Aktif.Renk));

        // The window is created before the buttons so their click handlers can close it; the
        // buttons are still added to the same content panel afterwards.
        Window pencere = PencereYap(OrtakMetin.T("gn_baslik"), icerik, sahipPencere);

        var dugmeler = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var al = Cizim.Kimlik(new Button
        {
            Content = OrtakMetin.T("ls_gunc_al"),
            Height = 34,
            Padding = new Thickness(16, 0, 16, 0),
            IsDefault = true,
        }, "gh-al");
        al.Click += (_, _) =>
        {
            SatinAl(sahip, anahtar);
            pencere.Close();
        };
        var kapat = Cizim.Kimlik(new Button
        {
            Content = OrtakMetin.T("gn_kapat"),
            Height = 34,
            MinWidth = 96,
            Padding = new Thickness(16, 0, 16, 0),
            Margin = new Thickness(8, 0, 0, 0),
            IsCancel = true,
        }, "gh-kapat");
        kapat.Click += (_, _) => pencere.Close();
        dugmeler.Children.Add(al);
        dugmeler.Children.Add(kapat);
        icerik.Children.Add(dugmeler);
        pencere.ShowDialog();
    }

    /// <summary>Ortak pencere iskeleti — varsa KoyuPencere stilini uygular, başlığı koyu yapar ve
    /// görünür sahibin ortasında, yoksa ekranın ortasında açılır.</summary>
    internal static Window PencereYap(string baslik, UIElement icerik, Window sahip)
    {
        var pencere = new Window
        {
            Title = $"{UrunKimligi.Aktif.TamAd} — {baslik}",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            Content = icerik,
            ShowInTaskbar = sahip is not { IsVisible: true },
            WindowStartupLocation = sahip != null && sahip.IsVisible
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Background = Cizim.F("#111111"),
            Foreground = Cizim.F("#D0D6DC"),
            FontFamily = new FontFamily("Segoe UI"),
        };
        if (System.Windows.Application.Current?.TryFindResource("KoyuPencere") is Style stil)
            pencere.Style = stil;
        // A hidden owner is not assigned, so the dialog does not depend on a window the user
        // cannot see and is centred on the screen instead, with its own taskbar entry.
        if (sahip != null && sahip.IsVisible)
            pencere.Owner = sahip;
        // The native handle only exists from SourceInitialized on, so the dark title bar has to be
        // requested here rather than in the constructor.
        pencere.SourceInitialized += (_, _) =>
        {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(pencere).Handle;
            int koyu = 1;
            int sonuc = DwmSetWindowAttribute(h, 20, ref koyu, sizeof(int));
            // Attribute 20 is tried first; if DWM rejects it, the call is repeated with 19. A
            // failure of both is ignored and the default title bar stays.
            if (sonuc != 0) DwmSetWindowAttribute(h, 19, ref koyu, sizeof(int));
        };
        return pencere;
    }
}
