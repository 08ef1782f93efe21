/*
 * Builds the main window entirely in code: a top bar for picking the program input, a grid with
 * one card per engine guest, a right column with the program return preview, intercom audio
 * controls and web panel addresses, and a status bar. Engine events can arrive off the UI thread,
 * so they are marshalled through the dispatcher, and change notifications are merged into a single
 * Yenile pass that refreshes every part of the window. The _dolduruyor flag mutes selection
 * handlers while combo boxes are refilled by code. Closing is intercepted so the engine can be
 * disposed asynchronously before the application shuts down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selvabex.Arayuz;
using System.Windows.Threading;
using JalteRia.Core;
using JalteRia.Core.Engine;

namespace JalteRia.Views;

public sealed partial class MainWindow : Window
{
    private readonly Ayarlar _a;
    private readonly CallMotoru _m;
    /// <summary>
    /// One card per entry of _m.Konuklar, in the same order; F1 to F4 index into this list, so F1
    /// drives card 0.
    /// </summary>
    private readonly List<KonukKarti> _kartlar = new();
    private readonly ComboBox _girisTur, _girisKaynak, _girisBicim;
    private readonly Border _girisRozet;
    /// <summary>
    /// Stays empty until OnizlemeleriBagla puts a GPU preview host inside it after the engine has
    /// started.
    /// </summary>
    private readonly Border _donusGoruntu = new() { Background = Ui.Siyah };
    private readonly Button _herkes, _pgmDinle;
    private readonly ComboBox _mikrofon, _kulaklik;
    private readonly Slider _mikDb, _kulDb, _kisma;
    private KonusTusu _herkesTus;
    private readonly TextBlock _girisDurum = Ui.Metin("", "Text1");
    private readonly TextBlock _girisSimge = Ui.Metin("", "Text1", 14);
    private readonly TextBlock _durum = Ui.Metin("", "Text2");
    private readonly TextBlock _sag = Ui.Metin("", "Text2");
    private readonly TextBlock _uyari = Ui.Metin("", "Orange");
    private readonly TextBlock _mikHata = Ui.Metin("", "Orange", 11);
    private readonly StackPanel _webAdres = new();
    /// <summary>
    /// Fingerprint of the last web address render. The start value "?" can never match a computed
    /// fingerprint, which always contains "#", so the first WebAdresYenile call always builds the
    /// list.
    /// </summary>
    private string _webIz = "?";
    private readonly VuMetre _pgmVu = new() { Width = 14, Margin = new Thickness(2, 0, 0, 0) };
    private readonly VuMetre _mikVu = new() { Height = 10, Yatay = true };
    /// <summary>
    /// _dolduruyor starts true so that SelectionChanged events raised while the constructor builds
    /// the combos apply nothing; it is cleared near the end of the constructor. _kapaniyor is set
    /// once closing begins and stops refreshes, device refills and the licence loop.
    /// </summary>
    private bool _dolduruyor = true, _kapaniyor;
    /// <summary>
    /// A 0/1 flag switched with Interlocked, so at most one refresh is queued on the dispatcher at
    /// a time.
    /// </summary>
    private int _yenileBekliyor;
    /// <summary>
    /// Set when an update install closes the window, so KapanisSor skips the live-guest
    /// confirmation.
    /// </summary>
    private bool _kapanisOnayli;
    /// <summary>
    /// Last state other than Minimized, so a window that was minimized before closing still saves
    /// whether it was maximized.
    /// </summary>
    private WindowState _sonDurum;
    /// <summary>
    /// 50 ms means about 20 meter updates per second; the timer starts only at the end of
    /// AcilisAsync and stops on close.
    /// </summary>
    private readonly DispatcherTimer _sevZaman = new(DispatcherPriority.Render)
    { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Bildir restarts this timer, so each warning stays visible for a full 8 seconds before the
    /// tick clears it.
    /// </summary>
    private readonly DispatcherTimer _uyariZaman = new() { Interval = TimeSpan.FromSeconds(8) };

    public MainWindow(Ayarlar a, int konukSayisi)
    {
        _a = a;
        Title = "jalteRia " + App.Surum;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        MinWidth = 1120; MinHeight = 680;
        // The engine is created with the guest count; its Konuklar list sets how many cards are
        // built below.
        _m = new CallMotoru(a, konukSayisi);

        var marka = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/jalteria.png")),
            Width = 26, Height = 26, Margin = new Thickness(0, 0, 8, 0)
        };
        // Nearest-neighbour scaling keeps the 26 px icon crisp instead of smoothing it.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(marka, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        var baslik = Ui.Metin("jalteRia", "Text1", 16);
        baslik.FontWeight = FontWeights.SemiBold;
        baslik.Margin = new Thickness(0, 0, 22, 0);
        _girisTur = Ui.Kimlik(new ComboBox { Width = 110, Height = 30 }, "giris-tur");
        _girisKaynak = Ui.Kimlik(new ComboBox { Width = 300, Height = 30 }, "giris-kaynak");
        _girisBicim = Ui.Kimlik(new ComboBox { Width = 140, Height = 30 }, "giris-bicim");
        _girisTur.SelectionChanged += (_, _) => { if (!_dolduruyor) GirisTurDegisti(); };
        // The first source item is a placeholder without a Tag, so picking it applies nothing;
        // only a real source triggers GirisUygula.
        _girisKaynak.SelectionChanged += (_, _) => { if (!_dolduruyor && _girisKaynak.SelectedItem is ComboBoxItem s && s.Tag != null) GirisUygula(); };
        // The format only matters for DeckLink, so format changes are ignored for the other types.
        _girisBicim.SelectionChanged += (_, _) => { if (!_dolduruyor && SeciliTur == "decklink") GirisUygula(); };
        // GirisYenile postpones rebuilds while any of these dropdowns is open, so closing one lets
        // a pending rebuild catch up.
        foreach (var cb in new[] { _girisTur, _girisKaynak, _girisBicim })
            cb.DropDownClosed += (_, _) => GirisYenile();
        _girisDurum.FontWeight = FontWeights.SemiBold;
        _girisSimge.FontFamily = (FontFamily)Application.Current.FindResource("Simge");
        _girisSimge.Margin = new Thickness(0, 0, 7, 0);
        var rozetIc = new StackPanel { Orientation = Orientation.Horizontal };
        rozetIc.Children.Add(_girisSimge);
        rozetIc.Children.Add(Ui.Kimlik(_girisDurum, "giris-durum"));
        _girisRozet = new Border { CornerRadius = new CornerRadius(2), Height = 30,
            Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(12, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = rozetIc };
        var girisEtiket = Ui.Yazi("program_girisi", "Text2");
        Ui.Bagla(girisEtiket, ToolTipProperty, "program_girisi_ipucu");
        var soldakiler = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var el in new FrameworkElement[] { marka, baslik, girisEtiket, _girisTur, _girisKaynak, _girisBicim })
        {
            // The logo and title keep their own margins; the other elements get an 8 px right gap.
            if (el != marka && el != baslik) el.Margin = new Thickness(0, 0, 8, 0);
            soldakiler.Children.Add(el);
        }
        var bitir = Ui.Dugme("yayini_bitir", "yayini-bitir", YayiniBitir, icon: Simge.Durdur);
        Ui.Renk(bitir, "kirmizi");
        bitir.FontWeight = FontWeights.SemiBold;
        bitir.Padding = new Thickness(16, 0, 16, 0);
        var ayarlar = Ui.Dugme("ayarlar", "ayarlar", () => new AyarlarWindow(this, _m).ShowDialog(), icon: Simge.Ayarlar);
        var sag = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var gorusme = Ui.SimgeDugme(Simge.Gecmis, "gorusmeler", "gorusmeler",
            () => Views.GorusmelerWindow.Ac(this, _m));
        foreach (var d in new[] { gorusme, ayarlar })
            d.Margin = new Thickness(0, 0, 8, 0);
        sag.Children.Add(gorusme);
        sag.Children.Add(ayarlar);
        sag.Children.Add(bitir);
        var ust = new Grid();
        // Left group at auto width, badge centred in the star column, buttons on the right at auto
        // width.
        foreach (var w in new GridLength[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        Grid.SetColumn(_girisRozet, 1);
        Grid.SetColumn(sag, 2);
        ust.Children.Add(soldakiler);
        ust.Children.Add(_girisRozet);
        ust.Children.Add(sag);
        var topbar = new Border { Background = Ui.F("BgTitle"),
            BorderBrush = Ui.F("Border2"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 8, 12, 8),
            Child = ust };

        // 1 guest gives a 1x1 grid, 2 guests give 2 columns in 1 row, and 3 or 4 give 2x2. With 3
        // guests, one cell stays empty.
        var liste = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = konukSayisi == 1 ? 1 : 2,
            Rows = konukSayisi <= 2 ? 1 : 2,
            Margin = new Thickness(4)
        };
        foreach (var k in _m.Konuklar)
        {
            var kart = new KonukKarti(this, _m, k);
            _kartlar.Add(kart);
            liste.Children.Add(kart);
        }

        // Program çıkışı (+ dönüş) ve yerel dinleme düğmesi
        var programP = new DockPanel { Background = Ui.Siyah };
        DockPanel.SetDock(_pgmVu, Dock.Right);
        programP.Children.Add(_pgmVu);
        programP.Children.Add(new OranKutusu { Child = _donusGoruntu });
        // Toggles local program listening by passing the opposite of the current state; Yenile
        // colours the button green while it is on.
        _pgmDinle = Ui.Dugme("program_dinle", "program-dinle", () =>
            _m.Ses.YerelProgramDinle(!_m.Ses.YerelDinleme.Program), icon: Simge.Kulaklik);
        _pgmDinle.Margin = new Thickness(8);
        var programIcerik = new StackPanel();
        programIcerik.Children.Add(programP);
        programIcerik.Children.Add(_pgmDinle);

        // Ses intercom'u
        _herkes = Ui.Dugme("herkese_konus", "herkese-konus", () => { }, "konus_ipucu", Simge.Megafon);
        _herkes.Height = 44; _herkes.FontSize = 14; _herkes.FontWeight = FontWeights.Bold;
        _herkes.Margin = new Thickness(0, 0, 0, 10);
        _herkesTus = new KonusTusu(_herkes, _m.Ses, () => _m.Konuklar.Select(k => k.No));
        var sesPanel = new StackPanel { Margin = new Thickness(10, 10, 10, 2) };
        _mikrofon = Ui.Kimlik(new ComboBox { Height = 28 }, "mikrofon");
        _kulaklik = Ui.Kimlik(new ComboBox { Height = 28 }, "kulaklik");
        _mikrofon.SelectionChanged += (_, _) => AygitSecildi(_mikrofon, true);
        _kulaklik.SelectionChanged += (_, _) => AygitSecildi(_kulaklik, false);
        // The device lists are refilled on every open, so devices plugged in since the last fill
        // show up.
        _mikrofon.DropDownOpened += (_, _) => AygitDoldur(_mikrofon, true);
        _kulaklik.DropDownOpened += (_, _) => AygitDoldur(_kulaklik, false);
        // Ranges in dB: microphone -20 to +20, headphones -40 to +12, ducking -40 to 0. Each
        // change is written to the settings and saved at once.
        var (mikGrid, dbMik) = Ui.Kaydirici(-20, 20, "mik-db", v => { _a.MikrofonDb = v; _a.Kaydet(); });
        var (kulGrid, dbKul) = Ui.Kaydirici(-40, 12, "kul-db", v => { _a.KulaklikDb = v; _a.Kaydet(); });
        var (kisGrid, dbKis) = Ui.Kaydirici(-40, 0, "kisma-db", v => { _a.KismaDb = v; _a.Kaydet(); });
        _mikDb = dbMik; _kulDb = dbKul; _kisma = dbKis;
        sesPanel.Children.Add(_herkes);
        sesPanel.Children.Add(Ui.Satir("mikrofon", _mikrofon));
        // Vu'lar konuşma alanına binmesin diye kendi çizgileri var (sesin altında).
        _mikHata.TextWrapping = TextWrapping.Wrap; _mikHata.TextTrimming = TextTrimming.None;
        _mikHata.LineHeight = 16; _mikHata.Margin = new Thickness(0, 0, 0, 8);
        _mikVu.Margin = new Thickness(116, 0, 0, 8);
        sesPanel.Children.Add(_mikVu);
        sesPanel.Children.Add(_mikHata);
        sesPanel.Children.Add(Ui.Satir("mik_duzeyi", mikGrid));
        sesPanel.Children.Add(Ui.Satir("kulaklik", _kulaklik));
        sesPanel.Children.Add(Ui.Satir("kulaklik_duzeyi", kulGrid));
        sesPanel.Children.Add(Ui.Satir("kisma", kisGrid));

        // Sağ kolon
        var webIcerik = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        webIcerik.Children.Add(Ui.Kimlik(_webAdres, "web-adres"));
        var sagSutun = new StackPanel { Width = 380, Margin = new Thickness(0, 8, 8, 8) };
        // Wraps each section of the right column in a titled box with an 8 px gap below it.
        void Ekle(string anahtar, UIElement g)
        {
            var kutu = Ui.Kutu(Baslik(anahtar), g);
            kutu.Margin = new Thickness(0, 0, 0, 8);
            sagSutun.Children.Add(kutu);
        }
        Ekle("program_donusu", programIcerik);
        Ekle("intercom", sesPanel);
        Ekle("ayar_web", webIcerik);

        var sagKaydirma = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sagSutun };

        // Durum satırı
        _uyari.HorizontalAlignment = HorizontalAlignment.Center;
        var durumBar = new Border { Background = Ui.F("BgTitle"), BorderBrush = Ui.F("Border2"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 4, 12, 4), MinHeight = 28,
            Child = Ui.Sutunlar((Ui.Kimlik(_durum, "durum"), "auto"),
                                (Ui.Kimlik(_uyari, "uyari"), "*"),
                                (Ui.Kimlik(_sag, "durum-sag"), "auto")) };

        // A DockPanel lets its last child fill the remaining space, so the guest grid must be
        // added after the top bar, status bar and right column.
        var dock = new DockPanel();
        DockPanel.SetDock(topbar, Dock.Top);
        DockPanel.SetDock(durumBar, Dock.Bottom);
        DockPanel.SetDock(sagKaydirma, Dock.Right);
        dock.Children.Add(topbar);
        dock.Children.Add(durumBar);
        dock.Children.Add(sagKaydirma);
        dock.Children.Add(liste);
        Content = dock;

        // Size and position are set before the window is shown.
        KonumYukle();
        // Degisti can fire repeatedly from background work; YenileIste merges these calls into one
        // dispatcher refresh.
        _m.Degisti += YenileIste;
        _m.Uyari += s => Dispatcher.BeginInvoke(() => Bildir(s));
        _m.MotorBasladi += () => Dispatcher.BeginInvoke(OnizlemeleriBagla);
        _m.GuvenlikDuvariGerekli += () => Dispatcher.BeginInvoke(() =>
        {
            if (KoyuMesaj.Goster(this, Dil.T("gd_soru"), "jalteRia",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                GuvenlikDuvariEkle();
        });
        _m.Ses.AygitlarDegisti += () => Dispatcher.BeginInvoke(() =>
        {
            if (_kapaniyor) return;
            AygitDoldur(_mikrofon, true); AygitDoldur(_kulaklik, false);
        });
        // Clearing _girisIz forces GirisYenile to rebuild the input combos with texts in the new
        // language.
        Dil.Degisti += () => Dispatcher.BeginInvoke(() =>
        {
            _girisIz = "";
            AygitDoldur(_mikrofon, true); AygitDoldur(_kulaklik, false); Yenile();
        });
        _uyariZaman.Tick += (_, _) => { _uyariZaman.Stop(); _uyari.Text = ""; };
        _sevZaman.Tick += (_, _) => Seviyeler();
        // AcilisEkrani.Bitir runs in finally, so the splash screen closes even if startup throws.
        Loaded += async (_, _) => { try { await AcilisAsync(); } finally { AcilisEkrani.Bitir(); } };
        Closing += KapanisSor;
        // Previews are turned off while the window is minimized and turned back on for any other
        // state.
        StateChanged += (_, _) => Ui.Baslat(() => _m.OnizlemeAsync(WindowState != WindowState.Minimized));
        PreviewKeyDown += Tus;
        PreviewKeyUp += TusBirak;
        // A key release is not delivered after the window loses focus, so every talk key is
        // released here to avoid a stuck talkback.
        Deactivated += (_, _) => { foreach (var k in _kartlar) k.Tus.Birak(); };
        // A mouse press that reaches the window removes keyboard focus from a text box.
        MouseDown += (_, _) =>
        {
            if (Keyboard.FocusedElement is TextBox)
            {
                FocusManager.SetFocusedElement(this, null);
                Keyboard.ClearFocus();
            }
        };

        // From here, user-driven selection changes take effect. AygitDoldur saves and restores the
        // flag itself.
        _dolduruyor = false;
        AygitDoldur(_mikrofon, true);
        AygitDoldur(_kulaklik, false);
        Ui.Ata(_mikDb, a.MikrofonDb); Ui.Ata(_kulDb, a.KulaklikDb); Ui.Ata(_kisma, a.KismaDb);
        // _girisIz is still empty at this point, so this first refresh builds the input combos.
        Yenile();
    }

    private static TextBlock Baslik(string anahtar)
    {
        var t = Ui.Yazi(anahtar, "Text1", 13);
        t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    /// <summary>
    /// Turns the previews on, then starts the engine. A startup failure is logged and shown, but
    /// the meter timer, the first refresh, the optional update check and the licence loop still
    /// run.
    /// </summary>
    private async Task AcilisAsync()
    {
        Bildir(Dil.T("motor_basliyor"));
        try
        {
            await _m.OnizlemeAsync(true);
            // Task.Run keeps the synchronous start of BaslatAsync off the UI thread.
            await Task.Run(_m.BaslatAsync);
            // Removes the "engine starting" message once the start succeeds.
            _uyari.Text = "";
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("Açılış: " + ex);
            KoyuMesaj.Goster(this, Dil.T("motor_baslamadi", ex.Message), "jalteRia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        _sevZaman.Start();
        Yenile();
        await AcilisEkrani.HazirAsync();
        if (_a.GuncellemeDenetle && Guncelleme.Kurulu)
            await GuncellemeSorAsync(false);

        // Not awaited; the licence loop runs for the life of the window.
        _ = LisansYenileAsync();
    }

    /// <summary>
    /// Re-checks the licence hourly, with the first check one hour after startup. The loop exits at
    /// the first check after _kapaniyor is set. A non-null result means the licence was removed and
    /// shows a warning. A changed, positive guest count only asks for a reopen, because the number
    /// of cards is fixed when the window is built.
    /// </summary>
    private async Task LisansYenileAsync()
    {
        while (!_kapaniyor)
        {
            await Task.Delay(TimeSpan.FromHours(1));
            int once = Lisans.KonukSayisi;
            string? kayip = await Lisans.YenileAsync();
            if (kayip != null)
                KoyuMesaj.Goster(this, Dil.T("ls_kaldirildi_uyari", kayip), "jalteRia",
                    icon: MessageBoxImage.Warning);
            else if (Lisans.KonukSayisi != once && Lisans.KonukSayisi > 0)
                Bildir(Dil.T("ls_yeniden_ac"));
        }
    }

    /// <summary>Yeni sürüm denetler. `elle` = düğme/menü; mesajı her zaman gösterir.</summary>
    internal async Task GuncellemeSorAsync(bool elle, Window? sahip = null)
    {
        // A null version means there is no update, reported only for a manual check. Without an
        // update right, an automatic check stays silent for a version already reported. If an
        // expiry date exists, the version is recorded and the expiry dialog is shown. Otherwise
        // the user is asked, and a confirmed install closes the window without the live-guest
        // prompt. Errors are logged and shown only for manual checks.
        try
        {
            string? surum = await Guncelleme.DenetleAsync();
            if (surum == null) { if (elle) Bildir(Dil.T("guncelleme_yok")); return; }
            bool hak = Lisans.GuncellemeHakkiVar;
            if (!hak && !elle && _a.BildirilenSurum == surum) return;
            if (!hak && Lisans.GuncellemeBitis is { } bitis)
            {
                _a.BildirilenSurum = surum; _a.Kaydet();
                GuncellemeHakki.SureDoldu(sahip ?? this, surum, bitis,
                    Lisans.Gecerli?.Sahip ?? "", Lisans.KayitliAnahtar ?? "");
                return;
            }
            // Release notes longer than 1500 characters are cut to 1500 and end with an ellipsis.
            if (KoyuMesaj.Goster(sahip ?? this, Dil.T("guncelleme_var", surum) +
                (string.IsNullOrEmpty(Guncelleme.Notlar) ? "" :
                    "\n\n" + (Guncelleme.Notlar!.Length > 1500 ? Guncelleme.Notlar[..1500] + "…" : Guncelleme.Notlar)),
                "jalteRia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            if (!GuncellemePenceresi.Goster(sahip ?? this, surum, Guncelleme.IndirAsync,
                () => { Guncelleme.CikistaUygula("--yeniden-baslat"); return Task.CompletedTask; }))
                return;
            // Lets KapanisSor skip the confirmation so the update can apply on exit.
            _kapanisOnayli = true;
            Close();
        }
        catch (Exception ex)
        {
            Gunluk.Yaz("Güncelleme: " + ex.Message);
            if (elle) Bildir(Dil.T("guncelleme_hata", ex.Message));
        }
    }

    /// <summary>
    /// Closing cannot wait for an async disposal, so this first pass always cancels the close,
    /// disposes the engine, unhooks itself and shuts the application down. A second close request
    /// during disposal is cancelled as well. With 2 connected guests, the prompt shows 2 and a "No"
    /// keeps the window open.
    /// </summary>
    private async void KapanisSor(object? s, System.ComponentModel.CancelEventArgs e)
    {
        if (_kapaniyor) { e.Cancel = true; return; }
        int canli = _m.Konuklar.Count(k => k.Bagli);
        if (canli > 0 && !_kapanisOnayli &&
            KoyuMesaj.Goster(this, Dil.T("kapat_onay", canli), "jalteRia",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        { e.Cancel = true; return; }
        // The cancel is set before the first await, because the event arguments are read as soon
        // as the handler returns.
        e.Cancel = true;
        _kapaniyor = true;
        _sevZaman.Stop();
        KonumKaydet();
        // Blocks user input while the engine is disposed.
        IsEnabled = false;
        Gunluk.Yaz("Kapanıyor");
        await _m.DisposeAsync();
        Gunluk.Yaz("Kapandı");
        // Unhooking this handler prevents the window close caused by Shutdown from being cancelled
        // again.
        Closing -= KapanisSor;
        // Kapanış takılırsa süreç 3 sn sonra zorla sonlanır.
        new System.Threading.Thread(() => { Thread.Sleep(3000); Environment.Exit(0); })
        { IsBackground = true }.Start();
        Application.Current.Shutdown();
    }

    private void KonumYukle()
    {
        // A saved width under 600 counts as no saved layout, so the window opens at 1600x920 in
        // the centre of the screen.
        if (_a.PencereGen < 600) { Width = 1600; Height = 920; WindowStartupLocation = WindowStartupLocation.CenterScreen; }
        else
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Width = _a.PencereGen; Height = _a.PencereYuk;
            Left = _a.PencereSol; Top = _a.PencereUst;
            var ekran = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // Tests a 200x40 strip near the top-left of the window against the virtual screen. For
            // example, Left 5000 on a 1920-wide desktop puts the strip at 5060, which misses, so
            // the window moves to 40,40.
            if (!ekran.IntersectsWith(new Rect(Left + 60, Top + 10, 200, 40))) { Left = Top = 40; }
        }
        bool buyuk = _a.PencereBuyuk;
        _sonDurum = buyuk ? WindowState.Maximized : WindowState.Normal;
        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) _sonDurum = WindowState; };
        // The maximized state is applied only after the window handle exists, while Left, Top,
        // Width and Height keep the saved normal bounds.
        SourceInitialized += (_, _) => { if (buyuk) WindowState = WindowState.Maximized; };
    }

    private void KonumKaydet()
    {
        // When maximized or minimized, RestoreBounds gives the normal-state rectangle that should
        // be saved.
        var b = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        if (b.IsEmpty || double.IsNaN(b.Left)) return;
        _a.PencereSol = b.Left; _a.PencereUst = b.Top;
        _a.PencereGen = b.Width; _a.PencereYuk = b.Height;
        // A minimized window takes its maximized flag from _sonDurum.
        _a.PencereBuyuk = (WindowState == WindowState.Minimized ? _sonDurum : WindowState) == WindowState.Maximized;
    }

    // ---- Ana giriş ----------------------------------------------------------

    private string? _girisSecilen;

    /// <summary>
    /// Gives "yok" when nothing is selected or the Tag is not a string.
    /// </summary>
    private string SeciliTur => (_girisTur.SelectedItem as ComboBoxItem)?.Tag as string ?? "yok";

    private void GirisTurDegisti()
    {
        string tur = SeciliTur;
        // Keeps a type that was picked but not yet applied, so a GirisYenile rebuild does not
        // reset the type combo to the saved type.
        _girisSecilen = tur == "yok" || tur == _a.Giris.Tur ? null : tur;
        KaynakDoldur(tur);
        // "yok" needs no source, so it is applied at once.
        if (tur == "yok") { GirisUygula(); return; }
        Ui.Baslat(async () =>
        {
            await _m.KaynaklariYenileAsync(true);
            // The source list is refilled only if the user is still on the same type when the
            // refresh finishes.
            if (SeciliTur == tur && tur != _a.Giris.Tur) KaynakDoldur(tur);
        });
    }

    /// <summary>
    /// Reads the selections on the UI thread before the async call. The source name is passed only
    /// for NDI and OMT, and the DeckLink number and format only for DeckLink. An empty error string
    /// makes Bildir show nothing.
    /// </summary>
    private void GirisUygula()
    {
        string tur = SeciliTur;
        _girisSecilen = null;                       // artık kaydedilmiş seçim belli
        object? kaynakTag = (_girisKaynak.SelectedItem as ComboBoxItem)?.Tag;
        string bicim = (_girisBicim.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        Ui.Baslat(async () =>
        {
            string hata = await _m.GirisSecAsync(tur,
                (tur == "ndi" || tur == "omt") ? kaynakTag as string ?? "" : "",
                tur == "decklink" && kaynakTag is int dl ? dl : 0,
                tur == "decklink" ? bicim : "");
            Bildir(hata);
            _girisIz = "";
            Yenile();
        });
    }

    /// <summary>Verilen türün kaynak kutusu. Canlı liste; o anki ayar listede yoksa
    /// etiketiyle geçici olarak eklenir — başka türün kimlikleri kutuya asla karışmaz.</summary>
    private void KaynakDoldur(string tur)
    {
        // Saves and restores the flag instead of clearing it, so a call from inside GirisYenile,
        // which has already set it, does not re-enable handlers too early.
        bool eski = _dolduruyor; _dolduruyor = true;
        var kayit = _a.Giris;
        _girisKaynak.Items.Clear();
        _girisKaynak.Items.Add(new ComboBoxItem { Content = Dil.T("kaynak_sec") });
        if (tur == "decklink")
        {
            foreach (var d in _m.DeckLinkler.Where(x => x.Giris))
                _girisKaynak.Items.Add(new ComboBoxItem { Content = d.Etiket, Tag = d.No });
        }
        else if (tur == "ndi" || tur == "omt")
        {
            var liste = tur == "ndi" ? _m.NdiKaynaklari : _m.OmtKaynaklari;
            foreach (string ad in liste)
                _girisKaynak.Items.Add(new ComboBoxItem { Content = ad, Tag = ad });
        }
        // The saved source is preselected only when the saved type matches: a DeckLink number
        // above 0, or a non-empty source name for the other types.
        object? secili = kayit.Tur != tur ? null
            : tur == "decklink" ? (kayit.DeckLinkNo > 0 ? kayit.DeckLinkNo : null)
            : string.IsNullOrEmpty(kayit.Kaynak) ? null : kayit.Kaynak;
        var item = secili == null ? null
            : _girisKaynak.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, secili));
        // A saved source that is not in the live list is added with a "missing" suffix, so an
        // offline NDI source "CAM 2" still shows as selected. Equals compares the boxed DeckLink
        // numbers by value.
        if (secili != null && item == null)
        {
            item = new ComboBoxItem { Content = $"{secili} ({Dil.T("aygit_yok")})", Tag = secili };
            _girisKaynak.Items.Add(item);
        }
        _girisKaynak.SelectedItem = item ?? _girisKaynak.Items[0];
        _girisKaynak.Visibility = tur == "yok" ? Visibility.Collapsed : Visibility.Visible;
        _girisBicim.Visibility = tur == "decklink" ? Visibility.Visible : Visibility.Collapsed;
        _dolduruyor = eski;
    }

    private string _girisIz = "";
    private void GirisYenile()
    {
        var g = _a.Giris;
        // The fingerprint combines the saved input, the active language and every live source
        // label, so a new NDI source appearing triggers a rebuild.
        string iz = $"{g.Tur}|{g.Kaynak}|{g.DeckLinkNo}|{g.Bicim}|{Dil.Aktif}|" +
            string.Join(",", _m.DeckLinkler.Select(x => x.Etiket)
                .Concat(_m.NdiKaynaklari).Concat(_m.OmtKaynaklari));
        // Clearing Items under an open dropdown would disturb the user's choice, so rebuilds wait
        // until no dropdown is open.
        if (iz != _girisIz && !_girisTur.IsDropDownOpen && !_girisKaynak.IsDropDownOpen && !_girisBicim.IsDropDownOpen)
        {
            string tur = _girisSecilen ?? g.Tur;
            _girisIz = iz;
            _dolduruyor = true;
            _girisTur.Items.Clear();
            foreach ((string tag, string ad) in new[] { ("yok", Dil.T("giris_yok")),
                ("decklink", "DeckLink"), ("ndi", "NDI"), ("omt", "OMT") })
                _girisTur.Items.Add(new ComboBoxItem { Content = ad, Tag = tag });
            // First requires the chosen type to be one of the four tags, and the saved format to
            // be "" or one of MotorSunucusu.Bicimler.
            _girisTur.SelectedItem = _girisTur.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == tur);
            _girisBicim.Items.Clear();
            _girisBicim.Items.Add(new ComboBoxItem { Content = Dil.T("bicim_oto"), Tag = "" });
            foreach (string bicim in MotorSunucusu.Bicimler)
                _girisBicim.Items.Add(new ComboBoxItem { Content = Ui.BicimAdi(bicim), Tag = bicim });
            _girisBicim.SelectedItem = _girisBicim.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == g.Bicim);
            KaynakDoldur(tur);
            _dolduruyor = false;
        }
        bool hata = _m.GirisDurum == "hata";
        _girisDurum.Text = Dil.T(hata ? "giris_hata" : "giris_acik");
        _girisSimge.Text = hata ? Simge.Uyari : Simge.Yayin;
        _girisDurum.Foreground = _girisSimge.Foreground = Brushes.White;
        _girisRozet.Background = Ui.F(hata ? "Canli" : "Program");
        // The badge is hidden while GirisDurum is empty. "hata" shows the error text on the Canli
        // colour; any other state shows the input as open.
        _girisRozet.Visibility = _m.GirisDurum.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Ses aygıtları / seviye --------------------------------------------

    private void AygitDoldur(ComboBox c, bool mikrofon)
    {
        bool eski = _dolduruyor; _dolduruyor = true;
        string secili = mikrofon ? _a.MikrofonKimlik : _a.KulaklikKimlik;
        c.Items.Clear();
        // Tag "" means the system default device and "yok" means off; real devices follow, using
        // their ids as tags.
        c.Items.Add(new ComboBoxItem { Content = Dil.T("varsayilan_aygit"), Tag = "" });
        c.Items.Add(new ComboBoxItem { Content = Dil.T("kapali_aygit"), Tag = "yok" });
        foreach (var (kimlik, ad) in SesSantrali.AygitListesi(mikrofon))
            c.Items.Add(new ComboBoxItem { Content = ad, Tag = kimlik });
        var item = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag! == secili);
        // Keeps the saved id selectable and stored even while the device is unplugged.
        if (item == null)
        {   // ayarlanmış ama şu an takılı olmayan aygıt
            item = new ComboBoxItem { Content = Dil.T("aygit_yok"), Tag = secili };
            c.Items.Add(item);
        }
        c.SelectedItem = item;
        _dolduruyor = eski;
    }

    private void AygitSecildi(ComboBox c, bool mikrofon)
    {
        // Ignores selections made while the list is being filled, so refills never overwrite the
        // setting.
        if (_dolduruyor || c.SelectedItem is not ComboBoxItem { Tag: string kimlik }) return;
        if (mikrofon) _a.MikrofonKimlik = kimlik;
        else _a.KulaklikKimlik = kimlik;
        _a.Kaydet();
        // Device setup runs on the thread pool after the setting is saved.
        _ = Task.Run(_m.Ses.AygitlariKur);
    }

    // ---- Durum -------------------------------------------------------------

    private void YenileIste()
    {
        // Arka plan çağrıları tek bir yenilemede birleşir.
        if (Interlocked.Exchange(ref _yenileBekliyor, 1) == 1) return;
        // Exchange returns the old value: the first caller sets 1 and queues the refresh, and
        // later callers return until the callback resets it to 0. Resetting before Yenile lets a
        // change made during Yenile queue another refresh.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        { Volatile.Write(ref _yenileBekliyor, 0); if (!_kapaniyor) Yenile(); });
    }

    private void Yenile()
    {
        foreach (var k in _kartlar) k.Yenile();
        GirisYenile();
        _herkesTus.Esitle();
        // The talk-to-all button turns orange only when every guest is being talked to locally.
        Ui.Renk(_herkes, _m.Konuklar.All(k => _m.Ses.YerelKonusuyor(k.No)) ? "turuncu" : "");
        Ui.Renk(_pgmDinle, _m.Ses.YerelDinleme.Program ? "yesil" : "");
        WebAdresYenile();
        // The first matching condition wins: engine not ready, engine not running, signalling
        // offline, pending closes with their count, then ready.
        string hazir = !_m.MotorHazir ? Dil.T("motor_basliyor")
            : !_m.Motor.Calisiyor ? Dil.T("motor_kapali")
            : !_m.Sinyal.Cevrimici ? Dil.T("internet_yok")
            : _m.Sinyal.BekleyenKapatma > 0 ? Dil.T("bekleyen_kapatma", _m.Sinyal.BekleyenKapatma)
            : Dil.T("hazir");
        _durum.Text = hazir + "  ·  " + Ui.BicimAdi(_m.Motor.VideoBicimi);
        // Licensed users see the owner and guest count; otherwise the remaining trial days are
        // shown.
        _sag.Text = (Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Lisansli && Lisans.Gecerli is { } ls
                ? Dil.T("ls_ozet_lisansli", ls.Sahip, _m.KonukSayisi)
                : Dil.T("ls_deneme_kisa", Lisans.DenemeKalanGun))
            + "  ·  " + App.Surum;
    }

    /// <summary>Web paneli adresleri; `_webIz` (liste+hata+dil) değişmedikçe
    /// kutular yeniden kurulmaz.</summary>
    private void WebAdresYenile()
    {
        // No panel port means no addresses. The message is the panel error, or "off" when there is
        // no error. With a port, the message warns only when no password is set.
        var adresler = _m.Web.PanelPort > 0 ? _m.Web.PanelAdresleri() : new List<string>();
        string hata = _m.Web.PanelPort == 0 ? _m.Web.PanelHata.Length > 0 ? Dil.T("web_hata", _m.Web.PanelHata) : Dil.T("kapali_aygit")
            : _a.WebParolaOzet.Length == 0 ? Dil.T("web_parola_yok") : "";
        string iz = string.Join("|", adresler) + "#" + hata + "#" + Dil.Aktif;
        if (iz == _webIz) return;
        _webIz = iz;
        _webAdres.Children.Clear();
        for (int i = 0; i < adresler.Count; i++)
            _webAdres.Children.Add(Ui.Baglanti(adresler[i], "web-adres-" + (i + 1), Bildir));
        if (hata.Length > 0)
            _webAdres.Children.Add(new TextBlock { Text = hata, TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.F("Orange") });
    }

    private void Seviyeler()
    {
        // Meters are not updated while the window is minimized.
        if (WindowState == WindowState.Minimized) return;
        foreach (var k in _kartlar) k.Seviye();
        _pgmVu.Sol = _m.Ses.ProgramTepe[0]; _pgmVu.Sag = _m.Ses.ProgramTepe[1];
        // The microphone level is a single value, shown on both bars.
        _mikVu.Sol = _mikVu.Sag = _m.Ses.MikTepe;
        // A microphone error takes priority over the waiting message. The text and colour are set
        // only when the text changes.
        string hata = _m.Ses.MikrofonHata.Length > 0 ? _m.Ses.MikrofonHata
            : _m.Ses.MikrofonBekliyor ? Dil.T("mik_bekliyor") : "";
        if (_mikHata.Text != hata)
        { _mikHata.Text = hata; _mikHata.Foreground = Ui.F(_m.Ses.MikrofonHata.Length > 0 ? "Red" : "Text2"); }
    }

    private void OnizlemeleriBagla()
    {
        foreach (var k in _kartlar) k.OnizlemeBagla();
        // Preview 1 is the program return shown in the right column.
        _donusGoruntu.Child = new GpuOnizlemeHost(_m.OnizlemeAdi(1));
        Yenile();
    }

    internal void Bildir(string? s)
    {
        // Null or empty messages are ignored, so callers can pass results that are empty on
        // success.
        if (string.IsNullOrEmpty(s)) return;
        _uyari.Text = s; _uyari.ToolTip = s;
        _uyariZaman.Stop(); _uyariZaman.Start();
    }

    // ---- Eylemler ----------------------------------------------------------

    private void YayiniBitir()
    {
        // Captures the checkbox state only when the user confirms; IsCancel makes Esc act as
        // cancel.
        bool yeni = false;
        var w = new Window
        {
            Title = "jalteRia", Style = (Style)Application.Current.FindResource("KoyuPencere"),
            Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        Ui.Kimlik(w, "yayini-bitir-pencere");
        var d = new StackPanel { Margin = new Thickness(20), Width = 420 };
        d.Children.Add(new TextBlock { Text = Dil.T("yayini_bitir_onay"),
            TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20 });
        var chk = Ui.Kimlik(new CheckBox { Content = Dil.T("yeni_linkler_de"),
            Margin = new Thickness(0, 14, 0, 0) }, "yeni-linkler");
        d.Children.Add(chk);
        var butonlar = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        var evet = Ui.Dugme("yayini_bitir", "bitir-evet", () =>
        { yeni = chk.IsChecked == true; w.DialogResult = true; }, icon: Simge.Durdur);
        Ui.Renk(evet, "kirmizi");
        var iptal = Ui.Dugme("iptal", "bitir-iptal", () => w.DialogResult = false, icon: Simge.Kapat);
        iptal.IsCancel = true;
        evet.MinWidth = iptal.MinWidth = 100; iptal.Margin = new Thickness(0, 0, 8, 0);
        butonlar.Children.Add(iptal); butonlar.Children.Add(evet);
        d.Children.Add(butonlar);
        w.Content = d;
        // Ending the broadcast runs asynchronously after the dialog closes, and its result message
        // goes to Bildir.
        if (w.ShowDialog() == true)
            Ui.Baslat(async () => { string? h = await _m.Sinyal.YayiniBitirAsync(yeni); Bildir(h); });
    }

    internal void GuvenlikDuvariEkle()
    {
        // Firewall bekleyişinde UI donmasın; kural ekleme arka planda.
        Ui.Baslat(async () =>
        {
            // Uses the running panel port if there is one, otherwise the configured port. The TURN
            // port is passed only when TURN is enabled, and 0 otherwise.
            int port = _m.Web.PanelPort > 0 ? _m.Web.PanelPort : _a.WebPort;
            bool ok = await Task.Run(() => GuvenlikDuvari.KurallariEkle(port, _a.TurnAcik ? _a.TurnPort : 0));
            Bildir(Dil.T(ok ? "gd_tamam" : "gd_olmadi"));
        });
    }

    /// <summary>
    /// Relies on F1 to F4 being consecutive Key values: F1 gives 0 and F4 gives 3, and any other
    /// key gives -1.
    /// </summary>
    private static int FTusu(KeyEventArgs e) =>
        e.Key >= Key.F1 && e.Key <= Key.F4 ? e.Key - Key.F1 : -1;

    private void Tus(object s, KeyEventArgs e)
    {
        int i = FTusu(e);
        // Only keys that have a matching card are handled. Auto-repeat does not press again, but
        // the event is still marked handled so focused controls do not react to it.
        if (i >= 0 && i < _kartlar.Count)
        {
            if (!e.IsRepeat) _kartlar[i].Tus.Bas();
            e.Handled = true;
        }
    }

    private void TusBirak(object s, KeyEventArgs e)
    {
        int i = FTusu(e);
        if (i >= 0 && i < _kartlar.Count) { _kartlar[i].Tus.Birak(); e.Handled = true; }
    }
}
