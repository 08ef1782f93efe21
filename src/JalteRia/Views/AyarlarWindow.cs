/*
 * Builds the settings window as six tabs, each produced by one private builder method and wrapped
 * by Sekme in a scrolling tab item. Every control reads its starting value from the engine's
 * settings object through A. When the user changes a control, the new value is written back and
 * persisted with Kaydet, or it is passed to an engine method such as TurnUygula, KopmaAyarla or
 * AltyaziGenelAyarla. Some changes also notify listeners through Bildir or restart the web panel.
 * Subscriptions to the engine's Degisti event and to a text property descriptor are removed in
 * Closed handlers, so the engine holds no handlers after the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using JalteRia.Core;
using JalteRia.Core.Engine;
using Microsoft.Win32;

namespace JalteRia.Views;

internal sealed class AyarlarWindow : Window
{
    /// <summary>
    /// Evaluated on every access, so each read and write goes to whatever settings object the
    /// engine exposes at that moment.
    /// </summary>
    private Ayarlar A => _m.Ayarlar;

    /// <summary>
    /// All six tabs are built eagerly here, so every tab's event subscriptions exist from
    /// construction, even on tabs the user never opens.
    /// </summary>
    public AyarlarWindow(MainWindow w, CallMotoru m)
    {
        _w = w; _m = m;
        // CenterOwner positioning depends on Owner being set before the window is shown.
        Owner = w;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Ui.Bagla(this, TitleProperty, "ayarlar");
        Ui.Kimlik(this, "ayarlar-pencere");
        Width = 760; Height = 640; MinWidth = 620; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var sekmeler = new TabControl { Margin = new Thickness(10) };
        sekmeler.Items.Add(Sekme("ayar_genel", Genel()));
        sekmeler.Items.Add(Sekme("ayar_web", Web()));
        sekmeler.Items.Add(Sekme("ayar_ag", Ag()));
        sekmeler.Items.Add(Sekme("ayar_gorusme", Gorusmeler()));
        sekmeler.Items.Add(Sekme("ayar_altyazi", AltyaziDublaj()));
        sekmeler.Items.Add(Sekme("ayar_hakkinda", Hakkinda()));
        Content = sekmeler;

        // Escape anywhere in the window closes it, because KeyDown bubbles up from the focused
        // child to the window.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
    }

    private static TabItem Sekme(string anahtar, UIElement icerik)
    {
        // The automatic vertical scroll bar lets long tabs such as the network tab stay usable
        // down to the 440 minimum height.
        var s = new TabItem
        {
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = icerik,
            },
        };
        Ui.Bagla(s, HeaderedContentControl.HeaderProperty, anahtar);
        return Ui.Kimlik(s, "sekme-" + anahtar);
    }

    private static TextBlock Not(string anahtar)
    {
        // Wrapping is on and trimming is off, so long explanatory notes are shown in full over
        // several lines; the 14 bottom margin separates a note from the next row.
        var t = Ui.Yazi(anahtar, "Text2");
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        t.Margin = new Thickness(0, 0, 0, 14);
        t.LineHeight = 18;
        return t;
    }

    // --- Genel ---

    private UIElement Genel()
    {
        // Each combo box gets its selection before its SelectionChanged handler is attached, so
        // filling in the current values saves nothing.
        var panel = new StackPanel { Margin = new Thickness(16) };

        var dil = Ui.Kimlik(new ComboBox { Height = 30 }, "ayar-dil");
        for (var i = 0; i < Dil.Diller.Length; i++)
            dil.Items.Add(new ComboBoxItem { Content = Dil.Adlar[i], Tag = Dil.Diller[i] });
        // If the active language is not in Dil.Diller, IndexOf returns -1 and the box opens with
        // no selection.
        dil.SelectedIndex = Array.IndexOf(Dil.Diller, Dil.Aktif);
        dil.SelectionChanged += (_, _) =>
        {
            // The order matters: the choice is stored and persisted first, then the UI language is
            // applied, then engine listeners are notified so other views can refresh.
            A.Dil = (string)((ComboBoxItem)dil.SelectedItem).Tag;
            A.Kaydet();
            Dil.Uygula(A.Dil);
            _m.Bildir();
        };
        panel.Children.Add(Ui.Satir("dil", dil));

        var bicim = Ui.Kimlik(new ComboBox { Height = 30 }, "ayar-bicim");
        foreach (var b in MotorSunucusu.Bicimler)
            bicim.Items.Add(new ComboBoxItem { Content = Ui.BicimAdi(b), Tag = b });
        // FirstOrDefault gives null when the saved format is not offered, which leaves the box
        // empty; the pattern match in the handler skips that null.
        bicim.SelectedItem = bicim.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == A.VideoBicimi);
        bicim.SelectionChanged += (_, _) =>
        {
            if (bicim.SelectedItem is ComboBoxItem { Tag: string b })
            {
                A.VideoBicimi = b;
                A.Kaydet();
            }
        };
        panel.Children.Add(Ui.Satir("kanal_bicimi", bicim));
        panel.Children.Add(Not("kanal_bicimi_not"));

        var sure = Ui.Kimlik(new ComboBox { Height = 30 }, "ayar-sure");
        // Only these hour values are offered, and the saved hour is shown only if it is one of
        // them; for example 6 matches no item and the box stays empty.
        foreach (var h in new[] { 1, 2, 4, 8, 12, 24, 48, 72, 168 })
            sure.Items.Add(h);
        sure.SelectedItem = A.LinkSuresiSaat;
        sure.SelectionChanged += (_, _) =>
        {
            if (sure.SelectedItem is int h)
            {
                A.LinkSuresiSaat = h;
                A.Kaydet();
            }
        };
        panel.Children.Add(Ui.Satir("link_suresi", sure));

        var gd = Ui.Dugme("gd_dugme", "ayar-gd", _w.GuvenlikDuvariEkle, null, Simge.Kalkan);
        gd.HorizontalAlignment = HorizontalAlignment.Left;
        gd.Margin = new Thickness(0, 10, 0, 6);
        panel.Children.Add(gd);
        panel.Children.Add(Not("gd_not"));
        return panel;
    }

    // --- Web panel ---

    private UIElement Web()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };

        var mesaj = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 12),
            Foreground = Ui.F("Orange"),
        };
        // AddValueChanged keeps a strong reference to the handler, which is why it is removed in
        // the Closed handler below.
        var izle = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
        EventHandler degisti = (_, _) =>
            mesaj.Visibility = string.IsNullOrEmpty(mesaj.Text) ? Visibility.Collapsed : Visibility.Visible;
        izle.AddValueChanged(mesaj, degisti);
        Closed += (_, _) => izle.RemoveValueChanged(mesaj, degisti);
        // Runs once by hand so the message line starts collapsed while its text is empty.
        degisti(null, EventArgs.Empty);

        var adres = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        // Rebuilds the address links from the engine's current list; the pre-increment numbers the
        // ids from 1 (ayar-adres-1, ayar-adres-2, …). A link's callback writes its text into the
        // message line. When the panel port is 0 and an error text exists, that error is appended
        // below the links.
        void AdresleriYenile()
        {
            adres.Children.Clear();
            var i = 0;
            foreach (var a in _m.Web.PanelAdresleri())
            {
                adres.Children.Add(Ui.Baglanti(a, "ayar-adres-" + ++i, x => mesaj.Text = x));
            }
            if (_m.Web.PanelPort == 0 && _m.Web.PanelHata.Length > 0)
                adres.Children.Add(new TextBlock
                {
                    Text = Dil.T("web_hata", _m.Web.PanelHata),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Ui.F("Orange"),
                });
        }

        var ac = Ui.Kimlik(
            new CheckBox { IsChecked = A.WebAcik, Margin = new Thickness(0, 0, 0, 12) },
            "web-ac");
        Ui.Bagla(ac, ContentProperty, "web_ac");
        // Click fires for user clicks but not for the initial IsChecked value, so opening the tab
        // does not restart the panel.
        ac.Click += (_, _) =>
        {
            A.WebAcik = ac.IsChecked == true;
            A.Kaydet();
            Ui.Baslat(PaneliYenidenAsync, null);
        };
        panel.Children.Add(ac);

        var parola = Ui.Kimlik(new PasswordBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center }, "web-parola");
        panel.Children.Add(Ui.Satir("web_parola", Ui.Sutunlar((parola, "*"),
            (Ui.Dugme("web_parola_degis", "web-parola-kaydet", () =>
            {
                // A password shorter than 8 characters is refused with a message, and nothing is
                // stored.
                if (parola.Password.Length < 8) { mesaj.Text = Dil.T("web_parola_kisa"); return; }
                A.WebParolaAta(parola.Password);
                A.Kaydet();
                // After the new password is stored, the box is cleared and the web server is asked
                // to close its sessions before the confirmation is shown.
                parola.Clear();
                _m.Web.OturumlariKapat();
                mesaj.Text = Dil.T("web_parola_tamam");
                _m.Bildir();
            }, null, Simge.Kaydet), "auto"))));

        var port = Ui.Kimlik(new TextBox
        {
            Text = A.WebPort.ToString(),
            Height = 30,
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
        }, "web-port");
        port.LostKeyboardFocus += (_, _) =>
        {
            // Only ports 1025–65535 that differ from the current value are accepted. "1024" or any
            // non-number puts the saved port back. " 8443 " with 8443 already saved parses
            // (surrounding spaces are allowed), matches the current value, and is rewritten as
            // "8443".
            if (int.TryParse(port.Text, out var v) && v > 1024 && v < 65536 && v != A.WebPort)
            {
                A.WebPort = v;
                A.Kaydet();
                Ui.Baslat(PaneliYenidenAsync, null);
            }
            else port.Text = A.WebPort.ToString();
        };
        panel.Children.Add(Ui.Satir("web_port", port));

        panel.Children.Add(mesaj);
        panel.Children.Add(Ui.Yazi("web_adres", "Text2"));
        panel.Children.Add(adres);
        panel.Children.Add(Not("web_sertifika_not"));

        // API anahtarı
        var anahtar = Ui.Kimlik(new TextBox
        {
            IsReadOnly = true,
            Height = 30,
            FontFamily = new FontFamily("Consolas"),
            Text = new string('•', 24),
            VerticalContentAlignment = VerticalAlignment.Center,
        }, "api-anahtar");
        // The key is masked with 24 bullets whatever its real length, and acik records whether it
        // is currently revealed.
        var acik = false;
        Button? goster = null;
        // goster is declared first so the lambda can refer to its own button; the lambda runs only
        // on a click, which happens after the assignment.
        goster = Ui.Dugme("goster", "api-goster", () =>
        {
            acik = !acik;
            anahtar.Text = acik ? A.ApiAnahtari : new string('•', 24);
            Ui.Bagla(goster!, ContentProperty, acik ? "gizle" : "goster");
            Simge.SetKod(goster!, acik ? Simge.Gizle : Simge.Goster);
        }, null, Simge.Goster);
        var kopyala = Ui.Dugme("kopyala", "api-kopyala", () =>
        {
            // Clipboard access can throw, for example when another process holds the clipboard; in
            // that case the exception text goes to the message line.
            try { System.Windows.Clipboard.SetText(A.ApiAnahtari); mesaj.Text = Dil.T("kopyalandi"); }
            catch (Exception ex) { mesaj.Text = ex.Message; }
        }, null, Simge.Kopyala);
        var yenile = Ui.Dugme("api_yenile", "api-yenile", () =>
        {
            // Any answer other than Yes leaves the current key unchanged.
            if (KoyuMesaj.Goster(this, Dil.T("api_yenile_onay"), "jalteRia", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;
            // A new random key is generated, persisted, and shown masked again.
            A.ApiAnahtari = Ayarlar.Rastgele(32);
            A.Kaydet();
            anahtar.Text = new string('•', 24);
            mesaj.Text = Dil.T("kaydet") + " ✓";
        }, null, Simge.Yenile);
        panel.Children.Add(Ui.Satir("api_anahtari", anahtar));
        // The 206 left offset is also used for the adYaz checkbox on the network tab, so both rows
        // are indented by the same amount.
        var dugmeler = new WrapPanel { Margin = new Thickness(206, -2, 0, 8) };
        foreach (var d in new[] { goster!, kopyala, yenile })
        {
            d.Margin = new Thickness(0, 0, 8, 6);
            dugmeler.Children.Add(d);
        }
        panel.Children.Add(dugmeler);
        panel.Children.Add(Ui.Yazi("api_belge", "Text2"));
        // This address always points at the loopback interface and uses the studio port, not the
        // panel port shown above.
        panel.Children.Add(Ui.Baglanti($"http://127.0.0.1:{_m.Web.StudyoPort}/api", "ayar-api-adres",
            x => mesaj.Text = x));

        // Fills the address list once at build time; PaneliYenidenAsync fills it again after each
        // restart.
        AdresleriYenile();
        return panel;

        // Disables the whole window while the panel restarts on a thread-pool thread. The lines
        // after the await touch controls, so they rely on the await resuming on the UI thread
        // before the window is re-enabled and the addresses are rebuilt.
        async Task PaneliYenidenAsync()
        {
            IsEnabled = false;
            await Task.Run(_m.Web.PanelBaslatAsync);
            IsEnabled = true;
            AdresleriYenile();
        }
    }

    // --- Ağ & TURN ---

    private UIElement Ag()
    {
        // durum holds the live TURN status that Gorunumu recomputes, while sonuc holds the outcome
        // of the most recent user action, such as a test, a port opening or a rejected input.
        var panel = new StackPanel { Margin = new Thickness(16) };
        var durum = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.F("Orange"),
            Margin = new Thickness(0, 0, 0, 8),
            LineHeight = 18,
        };
        var sonuc = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.F("Orange"),
            Margin = new Thickness(0, 0, 0, 14),
            LineHeight = 18,
        };
        Ui.Kimlik(durum, "ag-durum");
        Ui.Kimlik(sonuc, "ag-sonuc");

        // TURN
        panel.Children.Add(AltBaslik("ag_turn"));
        // The note lists the machine's local addresses, joined by ", ".
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = Ui.F("Text2"),
            Margin = new Thickness(0, 0, 0, 12),
            LineHeight = 18,
            Text = Dil.T("ag_turn_not", string.Join(", ", JalteRia.Core.Turn.PortYonlendirme.YerelAdresler())),
        });

        var ac = Ui.Kimlik(
            new CheckBox { IsChecked = A.TurnAcik, Margin = new Thickness(0, 0, 0, 12) },
            "ag-ac");
        Ui.Bagla(ac, ContentProperty, "ag_turn_ac");
        ac.Click += (_, _) =>
        {
            A.TurnAcik = ac.IsChecked == true;
            A.Kaydet();
            _m.TurnUygula();
        };
        panel.Children.Add(ac);

        // Accepts 443 or any port from 1024 to 65535; for example 80 is reverted, while 443 and
        // 1024 are stored and applied. Re-entering the current port returns before saving.
        var port = MetinKutu("ag-port", A.TurnPort.ToString(), 90, t =>
        {
            if (int.TryParse(t.Text, out var p) && (p == 443 || (p >= 1024 && p <= 65535)))
            {
                if (p == A.TurnPort) return;
                A.TurnPort = p;
                A.Kaydet();
                _m.TurnUygula();
            }
            else t.Text = A.TurnPort.ToString();
        });
        panel.Children.Add(Ui.Satir("ag_port", port));

        // A NaN width makes MetinKutu stretch the box across its column.
        var dis = MetinKutu("ag-dis", A.TurnDisAdres, double.NaN, t =>
        {
            var d = t.Text.Trim();
            if (d == A.TurnDisAdres) return;
            // An empty value is allowed and clears the manual address. Any other value must be
            // 1–120 letters, digits, dots or hyphens, so an entry with a colon or a space is
            // reverted and an error is shown.
            if (d.Length > 0 && !Regex.IsMatch(d, @"^[A-Za-z0-9.-]{1,120}$"))
            {
                t.Text = A.TurnDisAdres;
                sonuc.Text = Dil.T("hata_gecersiz");
                return;
            }
            A.TurnDisAdres = d;
            A.Kaydet();
            _m.TurnUygula();
        });
        // Keeps the stretched box at a usable width next to the auto-sized column of
        // discovered-address text.
        dis.MinWidth = 200;
        var bulunan = Ui.Metin("", "Text2");
        panel.Children.Add(Ui.Satir("ag_dis",
            Ui.Sutunlar((dis, "*"), (bulunan, "auto")), "ag_dis_ipucu"));

        var upnp = Ui.Dugme("ag_upnp", "ag-upnp", () =>
        {
            // The confirmation names the configured TURN port; the engine's result string then
            // replaces the "trying" text.
            if (KoyuMesaj.Goster(this, Dil.T("ag_upnp_onay", A.TurnPort), "jalteRia",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            sonuc.Text = Dil.T("ag_deneniyor");
            Ui.Baslat(async () =>
            {
                sonuc.Text = await _m.TurnPortAcAsync();
            }, null);
        }, null, Simge.Ag);
        var gd = Ui.Dugme("gd_dugme", "ag-gd", _w.GuvenlikDuvariEkle, "gd_not", Simge.Kalkan);
        var dene = Ui.Dugme("ag_dene", "ag-dene", () =>
        {
            sonuc.Text = Dil.T("ag_deneniyor");
            Ui.Baslat(async () =>
            {
                var s = await _m.TurnDeneAsync();
                // A non-null string from the test is shown as it is. Otherwise the last recorded
                // attempt is formatted with its IP and its UDP and TCP reachability, and with no
                // attempt recorded the line is left empty.
                sonuc.Text = s ?? (_m.SonTurnDenemesi is { } d
                    ? Dil.T("ag_deneme", d.Ip, UlasimMetni(d.Udp), UlasimMetni(d.Tcp))
                    : "");
            }, null);
        }, null, Simge.Dene);
        var dugmeler = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var d in new[] { upnp, gd, dene })
        {
            d.Margin = new Thickness(0, 0, 8, 6);
            dugmeler.Children.Add(d);
        }
        panel.Children.Add(dugmeler);

        panel.Children.Add(durum);
        panel.Children.Add(sonuc);

        // Zayıf ağ
        panel.Children.Add(AltBaslik("ag_zayif"));
        panel.Children.Add(Ui.Satir("ag_zayif_esik",
            MetinKutu("ag-zayif", A.ZayifAgKbps.ToString(), 90, t =>
            {
                // Accepts any non-negative number, 0 included, that differs from the current
                // value, and passes only the fourth argument. The text is then always rewritten
                // from the settings, so bad input reverts and accepted input shows the value the
                // settings hold after the call.
                if (int.TryParse(t.Text, out var k) && k >= 0 && k != A.ZayifAgKbps)
                    _m.KopmaAyarla(null, null, null, k);
                t.Text = A.ZayifAgKbps.ToString();
            }), "ag_zayif_not"));
        panel.Children.Add(Not("ag_zayif_not"));

        var kopma = Ui.Kimlik(new ComboBox { Height = 30 }, "ag-kopma");
        // The order of this array matches the item order, so SelectedIndex maps straight back to a
        // type name.
        string[] turler = ["foto", "gorsel", "siyah"];
        foreach (var t in turler)
            kopma.Items.Add(Dil.T("kopma_" + t));
        // An unknown saved type falls back to index 0, the first entry.
        kopma.SelectedIndex = Math.Max(0, Array.IndexOf(turler, A.KopmaGoruntu));
        // Declared early so Gorunumu can capture them; both are assigned before its first call
        // further down.
        Grid? gorselSatir = null;
        CheckBox? adYaz = null;
        var gorselAd = Ui.Metin("", "Text2");

        // Recomputes everything on this tab that depends on settings or engine state. The image
        // row is shown only for "gorsel" and the name checkbox only for "foto", so "siyah" hides
        // both. The discovered external address is shown only when TURN is on and no manual
        // address is set, with "?" until one is known. The status line shows the TURN error if
        // there is one; otherwise it shows the traffic total through Boy while a TURN instance
        // exists.
        void Gorunumu()
        {
            gorselSatir!.Visibility = A.KopmaGoruntu == "gorsel" ? Visibility.Visible : Visibility.Collapsed;
            adYaz!.Visibility = A.KopmaGoruntu == "foto" ? Visibility.Visible : Visibility.Collapsed;
            gorselAd.Text = A.KopmaGorsel.Length > 0 && File.Exists(A.KopmaGorsel)
                ? Path.GetFileName(A.KopmaGorsel) : Dil.T("yok");
            bulunan.Text = A.TurnDisAdres.Length == 0 && A.TurnAcik
                ? Dil.T("ag_dis_bulunan", _m.TurnDisAdres.Length > 0 ? _m.TurnDisAdres : "?") : "";
            bulunan.Visibility = bulunan.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            durum.Text = A.TurnAcik
                ? (_m.TurnHata.Length > 0 ? Dil.T("ag_hata", _m.TurnHata)
                    : (_m.Turn is { } t ? Dil.T("ag_calisiyor", Boy(t.Bayt)) : ""))
                : "";
            durum.Foreground = Ui.F(_m.TurnHata.Length > 0 ? "Orange" : "Green");
            durum.Visibility = durum.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        var gorselSec = Ui.Dugme("kopma_gorsel_sec", "ag-gorsel", () =>
        {
            // The chosen file is read whole into memory and passed with its name; a non-null
            // return is an error text for sonuc. The view is refreshed either way.
            var d = new OpenFileDialog { Filter = "JPEG / PNG|*.jpg;*.jpeg;*.png" };
            if (d.ShowDialog(this) != true) return;
            var hata = _m.KopmaGorselAta(File.ReadAllBytes(d.FileName), Path.GetFileName(d.FileName));
            if (hata is not null) sonuc.Text = hata;
            Gorunumu();
        }, null, Simge.Resim);
        gorselSatir = Ui.Satir("kopma_gorsel",
            Ui.Sutunlar((gorselAd, "*"), (gorselSec, "auto")));
        panel.Children.Add(Ui.Satir("ag_kopma", kopma));
        panel.Children.Add(gorselSatir);

        adYaz = Ui.Kimlik(
            new CheckBox { IsChecked = A.KopmaAd, Margin = new Thickness(206, 0, 0, 0) },
            "ag-kopma-ad");
        Ui.Bagla(adYaz, ContentProperty, "kopma_ad");
        // Only the third argument is passed; null leaves the other values as they are.
        adYaz.Click += (_, _) => _m.KopmaAyarla(null, null, adYaz.IsChecked == true, null);
        panel.Children.Add(adYaz);

        // Subscribed only after the initial SelectedIndex is set, so opening the tab does not call
        // KopmaAyarla.
        kopma.SelectionChanged += (_, _) =>
        {
            if (kopma.SelectedIndex >= 0)
                _m.KopmaAyarla(turler[kopma.SelectedIndex], null, null, null);
            Gorunumu();
        };
        Gorunumu();

        // TURN canlıysa açık kalan bu sekmedeki işaretler ve durumlar gerçeği göstersin
        Action yenile = () => Dispatcher.BeginInvoke(new Action(Gorunumu));
        _m.Degisti += yenile;
        Closed += (_, _) => _m.Degisti -= yenile;

        return panel;
    }

    /// <summary>
    /// The engine supplies settings, TURN, web and dropout state; the main window supplies the
    /// firewall, update-check and conversation-list actions.
    /// </summary>
    private readonly CallMotoru _m;
    private readonly MainWindow _w;

    /// <summary>
    /// Turns a reachability flag into its localized "reached" or "not reached" text.
    /// </summary>
    internal static string UlasimMetni(bool b) => Dil.T(b ? "ag_ulasildi" : "ag_ulasilamadi");

    // --- Hakkında ---

    private UIElement Hakkinda()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };

        var baslik = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        // A pack URI loads the icon from the application's resources rather than from disk.
        baslik.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/jalteria.png")),
            Width = 56, Height = 56,
            Margin = new Thickness(0, 0, 14, 0),
        });
        var yazilar = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        yazilar.Children.Add(new TextBlock { Text = "jalteRia", FontSize = 20, FontWeight = FontWeights.Bold });
        yazilar.Children.Add(Ui.Metin(Dil.T("surum", App.Surum), "Text2"));
        baslik.Children.Add(yazilar);
        panel.Children.Add(baslik);

        var lisans = new Selvabex.Arayuz.LisansKarti { Margin = new Thickness(0, 0, 0, 12) };
        void LisansGorunumu() => lisans.Yenile(LisansWindow.Gorunum());
        LisansGorunumu();
        panel.Children.Add(lisans);

        var satir = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var ls = Ui.Dugme("ls_dugme", "ls-ac", () =>
        {
            // The guest count is captured before the license dialog opens. ShowDialog blocks until
            // that dialog closes; then the card is refreshed and listeners are notified. A changed
            // count brings up the reopen notice.
            var once = Lisans.KonukSayisi;
            new LisansWindow(false) { Owner = this }.ShowDialog();
            LisansGorunumu();
            _m.Bildir();
            if (Lisans.KonukSayisi != once)
                KoyuMesaj.Goster(this, Dil.T("ls_yeniden_ac"), "jalteRia", MessageBoxButton.OK, MessageBoxImage.Information);
        }, null, Simge.Anahtar);
        var guncelle = Ui.Dugme("guncelleme_denetle", "guncelleme",
            () => Ui.Baslat(() => _w.GuncellemeSorAsync(true, this), null), null, Simge.Guncelle);
        guncelle.Margin = new Thickness(8, 0, 0, 0);
        satir.Children.Add(ls);
        satir.Children.Add(guncelle);
        panel.Children.Add(satir);

        panel.Children.Add(new TextBlock
        {
            Text = Dil.T("sn_goster"),
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 18, 0, 6),
        });
        panel.Children.Add(Ui.Kimlik(new TextBox
        {
            Text = JalteRia.Core.Guncelleme.KuruluNotlar
                .Replace("## ", "").Replace("# ", ""),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MinHeight = 110,
            MaxHeight = 220,
            Padding = new Thickness(8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }, "gn-not"));
        return panel;
    }

    // --- Ortak parçalar ---

    private static TextBlock AltBaslik(string anahtar)
    {
        var t = Ui.Yazi(anahtar, "Text1", 14);
        t.FontWeight = FontWeights.SemiBold;
        t.TextTrimming = TextTrimming.None;
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 0, 0, 8);
        return t;
    }

    private static TextBox MetinKutu(string id, string metin, double gen, Action<TextBox> bitti)
    {
        // A NaN width means stretch; any other width is fixed and left-aligned.
        var t = Ui.Kimlik(new TextBox
        {
            Text = metin,
            Height = 30,
            Width = gen,
            HorizontalAlignment = double.IsNaN(gen) ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
        }, id);
        // bitti can run twice for one edit, once on Enter and again when focus leaves. Each
        // callback in this class therefore does nothing, or only resets the text, when the value
        // has not changed.
        t.LostKeyboardFocus += (_, _) => bitti(t);
        t.KeyDown += (_, e) => { if (e.Key == Key.Enter) bitti(t); };
        return t;
    }

    /// <summary>
    /// Sizes below 1 GiB (1 &lt;&lt; 30 bytes) are shown in MB, and larger ones in GB, with one
    /// decimal in the current culture's format. For example 524288000 gives "500.0 MB" and
    /// 2147483648 gives "2.0 GB".
    /// </summary>
    private static string Boy(long bayt) =>
        bayt < (1 << 30)
            ? $"{bayt / 1048576.0:0.0} MB"
            : $"{bayt / 1073741824.0:0.0} GB";

    // --- Görüşmeler ---

    private UIElement Gorusmeler()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };

        var ac = Ui.Kimlik(
            new CheckBox { IsChecked = A.GorusmeKaydi, Margin = new Thickness(0, 0, 0, 6) },
            "gorusme-ac");
        Ui.Bagla(ac, ContentProperty, "gorusme_ac");
        ac.Click += (_, _) => { A.GorusmeKaydi = ac.IsChecked == true; A.Kaydet(); };
        panel.Children.Add(ac);
        panel.Children.Add(Not("gorusme_not"));

        var bekle = Ui.Kimlik(
            new CheckBox { IsChecked = A.BeklemeOdasi, Margin = new Thickness(0, 4, 0, 6) },
            "bekleme-odasi");
        Ui.Bagla(bekle, ContentProperty, "bekleme_odasi");
        bekle.Click += (_, _) => { A.BeklemeOdasi = bekle.IsChecked == true; A.Kaydet(); };
        panel.Children.Add(bekle);
        panel.Children.Add(Not("bekleme_odasi_not"));

        var gun = Ui.Kimlik(new ComboBox { Height = 30, Width = 110, HorizontalAlignment = HorizontalAlignment.Left }, "gorusme-gun");
        // The saved day count is added to the fixed choices, with duplicates removed and the
        // result sorted. A saved 14 therefore appears between 7 and 30, and SelectedItem always
        // finds a match.
        foreach (var g in new[] { 7, 30, 90, 180, 365, 730 }.Append(A.GorusmeGun).Distinct().OrderBy(x => x))
            gun.Items.Add(g);
        gun.SelectedItem = A.GorusmeGun;
        gun.SelectionChanged += (_, _) =>
        {
            if (gun.SelectedItem is int g) { A.GorusmeGun = g; A.Kaydet(); }
        };
        panel.Children.Add(Ui.Satir("gorusme_gun", gun));

        var goster = Ui.Dugme("gorusmeler", "gorusme-goster", () => GorusmelerWindow.Ac(_w, _m), null, Simge.Gecmis);
        goster!.HorizontalAlignment = HorizontalAlignment.Left;
        goster.Margin = new Thickness(0, 10, 0, 0);
        // A second Click handler closes the settings window when the conversation list is opened.
        goster.Click += (_, _) => Close();
        panel.Children.Add(goster);

        return panel;
    }

    // --- Altyazı & Dublaj ---

    private ComboBox Liste(string id, IEnumerable<int> degerler, int secili,
        Func<int, string> metin, Action<int> secildi)
    {
        // The current value is merged into the choices, deduplicated and sorted ascending. For
        // example the dB list starts at -40, and a saved -12 sits between -14 and -10. Because of
        // this merge, First always finds a match.
        var kutu = Ui.Kimlik(new ComboBox { Height = 30, Width = 130, HorizontalAlignment = HorizontalAlignment.Left }, id);
        foreach (var d in degerler.Append(secili).Distinct().OrderBy(x => x))
            kutu.Items.Add(new ComboBoxItem { Content = metin(d), Tag = d });
        kutu.SelectedItem = kutu.Items.Cast<ComboBoxItem>().First(i => (int)i.Tag == secili);
        kutu.SelectionChanged += (_, _) =>
        {
            if (kutu.SelectedItem is ComboBoxItem { Tag: int d })
                secildi(d);
        };
        return kutu;
    }

    private UIElement AltyaziDublaj()
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Not("altyazi_genel_not"));

        panel.Children.Add(Ui.Satir("dublaj_kisma", Liste("altyazi-kisma",
            [-6, -10, -14, -20, -26, -32, -40], (int)Math.Round(A.DublajKismaDb),
            v => $"{v} dB",
            v => _m.AltyaziGenelAyarla(v, null, null)), "dublaj_kisma_ipucu"));
        panel.Children.Add(Ui.Satir("altyazi_boyut", Liste("altyazi-boyut",
            [32, 38, 42, 46, 52, 58, 64, 72], A.AltyaziBoyut,
            v => $"{v} px",
            v => _m.AltyaziGenelAyarla(null, v, null))));
        panel.Children.Add(Ui.Satir("altyazi_alt", Liste("altyazi-alt",
            [3, 5, 8, 10, 12, 15, 20], A.AltyaziAltYuzde,
            v => $"{v} %",
            v => _m.AltyaziGenelAyarla(null, null, v))));
        panel.Children.Add(Not("altyazi_servis_not"));
        return panel;
    }
}
