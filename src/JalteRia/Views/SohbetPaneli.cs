using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteRia.Core;

namespace JalteRia.Views;

/// <summary>Konukla yazışma paneli: konuğun Sohbet listesi, mesaj yazma ve gönderme.</summary>
internal sealed class SohbetPaneli : Border
{
    private readonly CallMotoru _m;
    private readonly Konuk _k;
    private readonly StackPanel _satirlar = new() { Margin = new Thickness(8) };
    private readonly ScrollViewer _kaydir;
    private readonly TextBox _yaz;
    /// <summary>Listenin son kurulduğu hâlin izi; değişmedikçe balonlar yeniden kurulmaz.</summary>
    private string _iz = "";

    /// <summary>Panel açılıp kapanınca; kart rengi ve okunmamış sayısı buna göre yenilenir.</summary>
    public event Action? Degisti;

    public bool Acik => Visibility == Visibility.Visible;

    public SohbetPaneli(CallMotoru m, Konuk k)
    {
        _m = m; _k = k;
        int n = k.No;
        Visibility = Visibility.Collapsed;
        Background = Ui.F("Bg2");
        BorderBrush = Ui.F("AlanKenar");
        BorderThickness = new Thickness(1, 0, 0, 0);
        Ui.Kimlik(this, $"konuk{n}-sohbet-panel");

        var baslik = Ui.Yazi("sohbet", "Text1", 12.5);
        baslik.FontWeight = FontWeights.SemiBold;
        var kapat = Ui.SimgeDugme(Simge.Kapat, $"konuk{n}-sohbet-kapat", "kapat", () => Goster(false));
        kapat.Width = 26; kapat.Height = 24; kapat.FontSize = 10;
        var ust = new Border { Background = Ui.F("BgTitle"), Padding = new Thickness(10, 0, 4, 0), Height = 30, Child = Ui.Sutunlar((baslik, "*"), (kapat, "auto")) };

        _kaydir = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _satirlar };
        // The engine drops messages over 300 characters, so the box stops there.
        _yaz = Ui.Kimlik(new TextBox { MaxLength = 300, Height = 28, VerticalContentAlignment = VerticalAlignment.Center }, $"konuk{n}-sohbet-yaz");
        _yaz.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Gonder(); e.Handled = true; } };
        var gonder = Ui.SimgeDugme(Simge.Gonder, $"konuk{n}-sohbet-gonder", "gonder", Gonder);
        gonder.Height = 28;
        var alt = Ui.Sutunlar((_yaz, "*"), (gonder, "auto"));
        alt.Margin = new Thickness(6);

        var dp = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        dp.Children.Add(ust);
        dp.Children.Add(alt);
        dp.Children.Add(_kaydir);
        Child = dp;
    }

    public void Goster(bool ac)
    {
        Visibility = ac ? Visibility.Visible : Visibility.Collapsed;
        if (ac)
        {
            Yenile();
            _yaz.Focus();
        }
        Degisti?.Invoke();
    }

    /// <summary>Açıksa listeyi günceller; açık paneldeki mesajlar okunmuş sayılır.</summary>
    public void Yenile()
    {
        if (!Acik) return;
        // SohbetOkundu does nothing (no Bildir) while nothing is unread.
        _m.SohbetOkundu(_k.No);
        SohbetSatiri[] liste;
        lock (_k.Sohbet) liste = _k.Sohbet.ToArray();
        // The list is capped at 200 and loses its head, so the count alone can stay the same; the
        // last message time and the guest name complete the fingerprint.
        string iz = $"{liste.Length}|{(liste.Length > 0 ? liste[^1].Zaman.Ticks : 0)}|{_k.GorunenAd}|{Dil.Aktif}";
        if (iz == _iz) return;
        _iz = iz;
        _satirlar.Children.Clear();
        if (liste.Length == 0) _satirlar.Children.Add(Ui.Yazi("sohbet_bos", "Text2"));
        foreach (var s in liste) _satirlar.Children.Add(Balon(s));
        _kaydir.ScrollToEnd();
    }

    /// <summary>Stüdyonun mesajları sağda, konuğunkiler solda.</summary>
    private Border Balon(SohbetSatiri s)
    {
        string kim = s.Studyo ? Dil.T("sohbet_studyo") : _k.GorunenAd.Length > 0 ? _k.GorunenAd : Dil.T("konuk_no", _k.No);
        var ic = new StackPanel();
        ic.Children.Add(Ui.Metin($"{kim} · {s.Zaman.ToLocalTime():HH:mm}", "Text2", 10.5));
        ic.Children.Add(new TextBlock { Text = s.Metin, TextWrapping = TextWrapping.Wrap, Foreground = Ui.F("Text1"), FontSize = 12.5 });
        return new Border
        {
            Background = Ui.F(s.Studyo ? "DugmeZemin" : "Secili"),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 4, 8, 5),
            Margin = s.Studyo ? new Thickness(28, 0, 0, 6) : new Thickness(0, 0, 28, 6),
            HorizontalAlignment = s.Studyo ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = ic,
        };
    }

    private void Gonder()
    {
        var t = _yaz.Text.Trim();
        if (t.Length == 0) return;
        _m.MesajGonder(_k.No, t);
        _yaz.Clear();
        Yenile();
    }
}
