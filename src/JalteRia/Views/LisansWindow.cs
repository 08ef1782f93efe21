using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteRia.Core;
using Selvabex.Arayuz;
using Selvabex.Lisanslama;

namespace JalteRia.Views;

/// <summary>
/// Lisans penceresi: durum kartı, anahtar girme ve bilgisayardan kaldırma. Zorunlu kipte açılışın
/// lisans kapısıdır: yalnızca lisans ya da süren deneme varken "devam" DialogResult true verir.
/// </summary>
internal sealed class LisansWindow : Window
{
    private readonly bool _zorunlu;
    private readonly LisansKarti _kart = new() { Margin = new Thickness(0, 0, 0, 14) };
    private readonly TextBox _anahtar;
    private readonly TextBlock _sonuc = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), LineHeight = 18 };
    private readonly StackPanel _makineler = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly Button _etkinlestir, _birak, _dene, _son;

    /// <summary>Kartın gösterdiği lisans durumu (Ayarlar › Hakkında da bunu kullanır).</summary>
    public static LisansGorunumu Gorunum()
    {
        var g = Lisans.Gecerli;
        var ek = g is null ? new List<(string, string)>()
            : [(OrtakMetin.T("ls_konuk"), OrtakMetin.T("ls_konuk_n", g.Konuk)), (OrtakMetin.T("ls_koltuk"), g.Koltuk.ToString())];
        var engel = Lisans.Engel switch
        {
            DenemeEngeli.InternetGerekli => Dil.T("ls_engel_internet"),
            DenemeEngeli.SureDoldu => Dil.T("ls_engel_sure", Lisans.DenemeGun),
            DenemeEngeli.SanalMakine => Dil.T("ls_engel_sanal"),
            DenemeEngeli.SaatYanlis => Dil.T("ls_engel_saat"),
            _ => "",
        };
        // The token's end is the date by which the licence must be checked online again; the
        // card warns when it is under a week away.
        return new LisansGorunumu(Lisans.Durum, engel, Lisans.DenemeKalanGun, g?.Sahip ?? "",
            g?.Anahtar ?? Lisans.KayitliAnahtar ?? "", g?.LisansBitis, Lisans.GuncellemeBitis,
            Lisans.GuncellemeHakkiVar, g?.BelirtecBitis, Lisans.BilgisayarAdi, ek);
    }

    /// <summary>Devam yalnızca lisanslı ya da süren denemede ve en az bir konuk hakkıyla.</summary>
    private static bool Gecer =>
        (Lisans.Durum is LisansDurumu.Lisansli or LisansDurumu.Deneme) && Lisans.KonukSayisi > 0;

    public LisansWindow(bool zorunlu)
    {
        _zorunlu = zorunlu;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Ui.Bagla(this, TitleProperty, "lisans");
        Ui.Kimlik(this, "lisans-pencere");
        Width = 600;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // At start there is no main window yet, so the gate stands alone in the task bar.
        ShowInTaskbar = zorunlu;
        WindowStartupLocation = zorunlu ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        var kok = new StackPanel { Margin = new Thickness(20) };
        kok.Children.Add(_kart);

        var etiket = Ui.Metin(OrtakMetin.T("ls_anahtar"), "Text2");
        etiket.Margin = new Thickness(0, 0, 0, 6);
        kok.Children.Add(etiket);
        _anahtar = Ui.Kimlik(new TextBox { Height = 30, FontFamily = new FontFamily("Consolas"), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center }, "ls-anahtar-kutu");
        _etkinlestir = Ui.Dugme("ls_etkinlestir", "ls-etkinlestir", Etkinlestir, null, Simge.Anahtar);
        _etkinlestir.IsDefault = true;
        kok.Children.Add(Ui.Sutunlar((_anahtar, "*"), (_etkinlestir, "auto")));
        Ui.Kimlik(_sonuc, "ls-sonuc");
        kok.Children.Add(_sonuc);
        kok.Children.Add(_makineler);

        _birak = Ui.Dugme("ls_birak", "ls-birak", Birak, null, Simge.Sil);
        _dene = Ui.Dugme("ls_yeniden_dene", "ls-dene", Dene, null, Simge.Yenile);
        // In the gate the last button goes on to the program; otherwise it just closes.
        _son = zorunlu
            ? Ui.Dugme("ls_devam", "ls-devam", () => { if (Gecer) DialogResult = true; }, null, Simge.Ileri)
            : Ui.Dugme("kapat", "ls-kapat", Close, null, Simge.Kapat);
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var d in new[] { _birak, _dene, _son })
        {
            d.Margin = new Thickness(8, 0, 0, 0);
            dugmeler.Children.Add(d);
        }
        if (zorunlu)
        {
            var cikis = Ui.Dugme("ls_cikis", "ls-cikis", () => DialogResult = false, null, Simge.Cikis);
            cikis.Margin = new Thickness(8, 0, 0, 0);
            cikis.IsCancel = true;
            dugmeler.Children.Add(cikis);
        }
        else _son.IsCancel = true;
        var alt = new Border { BorderBrush = Ui.F("Border2"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 14, 0, 0), Margin = new Thickness(0, 16, 0, 0), Child = dugmeler };
        kok.Children.Add(alt);
        Content = kok;
        Loaded += (_, _) => _anahtar.Focus();
        Yenile();
    }

    /// <summary>Kartı ve düğmeleri güncel lisans durumuna göre kurar.</summary>
    private void Yenile()
    {
        _kart.Yenile(Gorunum());
        bool lisansli = Lisans.Durum == LisansDurumu.Lisansli;
        _birak.Visibility = lisansli ? Visibility.Visible : Visibility.Collapsed;
        _dene.Visibility = lisansli || Lisans.Durum == LisansDurumu.Deneme ? Visibility.Collapsed : Visibility.Visible;
        if (_zorunlu)
        {
            _son.IsEnabled = Gecer;
            Ui.Bagla(_son, ContentProperty, lisansli || !Gecer ? "ls_devam" : "ls_denemeyle_devam");
        }
    }

    private void Etkinlestir()
    {
        var a = _anahtar.Text.Trim();
        if (a.Length == 0) { Yaz(Dil.T("ls_anahtar_gir"), "Orange"); return; }
        Is(async () =>
        {
            var r = await Lisans.EtkinlestirAsync(a);
            if (r.Durum == "tamam") _anahtar.Clear();
            Sonuc(r, r.Durum == "tamam", "ls_etkinlesti");
        });
    }

    private void Birak()
    {
        if (KoyuMesaj.Goster(this, Dil.T("ls_birak_onay"), "jalteRia", MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Is(async () =>
        {
            var r = await Lisans.BirakAsync();
            Sonuc(r, r.Durum == "birakildi", "ls_birakildi");
        });
    }

    /// <summary>Engel kalkmış olabilir (internet geldi, saat düzeldi): kayıtlı anahtar ve deneme yeniden denetlenir.</summary>
    private void Dene() => Is(async () =>
    {
        Yaz("", "Text2");
        _makineler.Children.Clear();
        await Lisans.AcilisAsync();
    });

    /// <summary>Sunucu işi sürerken pencere kilitlenir; bitince kart yenilenir.</summary>
    private void Is(Func<Task> is_) => Ui.Baslat(async () =>
    {
        IsEnabled = false;
        try { await is_(); }
        finally { IsEnabled = true; Yenile(); }
    });

    private void Yaz(string metin, string renk)
    {
        _sonuc.Text = metin;
        _sonuc.Foreground = Ui.F(renk);
    }

    /// <summary>Sunucunun cevabı: mesajı, lisansı kullanan bilgisayarlar ve varsa taşıma adresi.</summary>
    private void Sonuc(LisansSonucu r, bool iyi, string iyiMetin)
    {
        Yaz(r.Mesaj.Length > 0 ? r.Mesaj : iyi ? Dil.T(iyiMetin) : Dil.T("ls_hata", r.Durum), iyi ? "Green" : "Orange");
        _makineler.Children.Clear();
        if (r.Makineler.Count > 0)
        {
            _makineler.Children.Add(Ui.Metin(Dil.T("ls_makineler"), "Text2"));
            foreach (var (ad, tarih) in r.Makineler)
                _makineler.Children.Add(Ui.Metin($"•  {ad}  ·  {OrtakMetin.Tarih(tarih)}", "Text1"));
        }
        if (r.TasimaAdresi is { Length: > 0 } t)
        {
            var e = Ui.Metin(Dil.T("ls_tasima"), "Text2");
            e.Margin = new Thickness(0, 8, 0, 2);
            _makineler.Children.Add(e);
            _makineler.Children.Add(Ui.Baglanti(t, "ls-tasima", s => Yaz(s, "Orange")));
        }
    }
}
