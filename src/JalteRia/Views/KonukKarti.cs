/*
 * Builds and keeps current one guest's card in the studio view. The card has three parts: a title
 * bar with number, name, measurements and status badge; a black video area with message and
 * waiting strips, a chat panel and a level meter; and a bottom stack of action buttons, output
 * selectors, the link row and three popup panels. User actions go straight to the CallMotoru
 * instance or its Sinyal and Ses members, and results are reported through MainWindow.Bildir.
 * Yenile then pulls the guest's state back into every control. While Yenile and ListeleriKur write
 * into controls, _dolduruyor is raised so that guarded handlers do not send those writes back to
 * the engine.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Selvabex.Konusma;
using JalteRia.Core;
using JalteRia.Core.Engine;

namespace JalteRia.Views;

/// <summary>Studyo'daki bir satır: durum armatürü, link, bir tık bağlantı/ses düğmeleri, kaynaklar.</summary>
internal sealed class KonukKarti : Border
{
    /// <summary>
    /// Engine, guest and owning window are fixed for the card's lifetime; every action and refresh
    /// reads the guest through _k and acts through _m.
    /// </summary>
    readonly CallMotoru _m;
    readonly Konuk _k;
    readonly MainWindow _w;
    /// <summary>
    /// Wraps the _konus button; its own Click action is empty, so pressing and releasing is handled
    /// entirely by this object.
    /// </summary>
    public KonusTusu Tus { get; }
    readonly TextBlock _ad = Ui.Metin("", "Text1", 13);
    readonly TextBlock _durum = Ui.Metin("", "Text2", 11.5);
    /// <summary>
    /// Holds _durum as its child; Yenile recolours its background according to the connection
    /// state.
    /// </summary>
    readonly Border _rozet;
    readonly TextBlock _olcum = Ui.Metin("", "Text2", 11);
    readonly TextBlock _link = Ui.Metin("", "Orange", 11.5);
    readonly Border _goruntu = new() { Background = Ui.Siyah };
    readonly VuMetre _vu = new() { Width = 14, Margin = new Thickness(2, 0, 0, 0) };
    readonly Button _konus, _dinle, _ses, _yayin, _ndi, _omt, _kopya, _kare, _paylas, _oldur, _yeni;
    readonly ComboBox _dl;
    readonly Popup _ayar, _yonetPencere;
    readonly YonetimPaneli _yonetim;
    readonly Button _yonet, _sohbet, _renk;
    readonly SohbetPaneli _sohbetPanel;
    /// <summary>
    /// Message strip and waiting strip; both start collapsed and Yenile switches their visibility.
    /// </summary>
    readonly Border _serit, _bekleSerit;
    /// <summary>
    /// A LineHeight of 19 under a MaxHeight of 78 leaves room for four full lines before the text
    /// is cut with an ellipsis.
    /// </summary>
    readonly TextBlock _seritMetin = new()
    {
        TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 19, MaxHeight = 78,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
    };
    readonly TextBlock _bekleMetin = new()
    {
        TextWrapping = TextWrapping.Wrap, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
    };
    readonly TextBox _etiket, _ndiAd, _omtAd;
    readonly ComboBox _cift, _uyum;
    readonly Slider _donusDb, _cikisDb;
    readonly CheckBox _diger, _donusGoruntu;
    readonly Button _altyazi;
    readonly Popup _altyaziPencere;
    readonly CheckBox _aAcik, _dAcik;
    readonly ComboBox _aKonusma, _aDil, _dDil, _dSes;
    readonly TextBlock _aDurum = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 2, 0, 6) };
    /// <summary>
    /// Outer borders of the three popups, collected by Pencere so the SizeChanged handler can
    /// resize them together.
    /// </summary>
    readonly List<Border> _kutular = new();
    /// <summary>
    /// Last speaking-language plus UI-language signature the subtitle lists were built for; an
    /// empty value forces a rebuild.
    /// </summary>
    string _aIz = "";
    GpuOnizlemeHost? _onizleme;
    /// <summary>
    /// Last DeckLink list signature; cleared by ListeleriKur so that the next Yenile rebuilds the
    /// list in the new language.
    /// </summary>
    string _dlIz = "";
    /// <summary>
    /// _yonetKuruldu lets the first Yenile fill the management panel once, even though its popup is
    /// still closed.
    /// </summary>
    bool _dolduruyor, _yonetKuruldu;

    /// <summary>
    /// The order of construction matters: ListeleriKur near the end calls Yenile, which reads
    /// almost every field, including the popups and _yonetim, so it must run after all of them
    /// exist.
    /// </summary>
    public KonukKarti(MainWindow w, CallMotoru m, Konuk k)
    {
        _w = w; _m = m; _k = k;
        int n = k.No;
        Background = Ui.F("Yuzey");
        BorderBrush = Ui.F("AlanKenar");
        BorderThickness = new Thickness(1);
        Margin = new Thickness(4);
        Ui.Kimlik(this, $"konuk{n}");
        Ui.Kimlik(_durum, $"konuk{n}-durum");
        Ui.Kimlik(_ad, $"konuk{n}-ad");
        Ui.Kimlik(_olcum, $"konuk{n}-olcum");
        Ui.Kimlik(_link, $"konuk{n}-link");
        _ad.FontWeight = FontWeights.SemiBold;
        _durum.FontWeight = FontWeights.SemiBold;

        var noRozeti = new Border { Background = Ui.F("DugmeZemin"), CornerRadius = new CornerRadius(2), Padding = new Thickness(8, 1, 8, 1) };
        noRozeti.VerticalAlignment = VerticalAlignment.Center;
        noRozeti.Child = Ui.Metin($"{n}", "Text1", 13);
        _rozet = new Border { CornerRadius = new CornerRadius(2), Padding = new Thickness(8, 2, 8, 2) };
        _rozet.VerticalAlignment = VerticalAlignment.Center;
        _rozet.Child = _durum;
        _ad.Margin = new Thickness(8, 0, 0, 0);
        _olcum.Margin = new Thickness(8, 0, 8, 0);
        _olcum.TextAlignment = TextAlignment.Right;
        // Star widths split the free space so that the measurement text gets 1.4 times the width
        // the name gets.
        var ustSatir = Ui.Sutunlar((noRozeti, "auto"), (_ad, "*"), (_olcum, "1.4*"), (_rozet, "auto"));
        var ust = new Border { Background = Ui.F("BgTitle"), Padding = new Thickness(6, 0, 6, 0), Height = 32, Child = ustSatir };

        var izgara = new DockPanel { Background = Ui.Siyah };

        _sohbetPanel = new SohbetPaneli(m, k);
        // Any change in the chat panel is first reported to the engine and then redrawn on this
        // card.
        _sohbetPanel.Degisti += () => { _m.Bildir(); Yenile(); };

        Ui.Kimlik(_seritMetin, $"konuk{n}-mesaj-metin");
        var yanitla = Ui.Dugme("yanitla", $"konuk{n}-mesaj-yanitla", () => _sohbetPanel.Goster(true), icon: Simge.Sohbet);
        yanitla.Height = 28;
        yanitla.Margin = new Thickness(10, 0, 4, 0);
        Ui.Renk(yanitla, "turuncu");
        // Marks the chat as read through the engine; the strip only stays visible while unread
        // messages exist and the chat panel is closed.
        var okundu = Ui.SimgeDugme(Simge.Kapat, $"konuk{n}-mesaj-kapat", "okundu", () => _m.SohbetOkundu(n));
        okundu.Height = 28;
        okundu.FontSize = 10;
        _serit = Ui.Kimlik(new Border
        {
            Visibility = Visibility.Collapsed, Background = Ui.F("Secili"),
            BorderBrush = Ui.F("Vurgu"), BorderThickness = new Thickness(4, 1, 0, 1), Padding = new Thickness(10, 6, 6, 6),
            Cursor = Cursors.Hand, Child = Ui.Sutunlar((_seritMetin, "*"), (yanitla, "auto"), (okundu, "auto")),
        }, $"konuk{n}-mesaj-serit");
        _serit.MouseLeftButtonUp += (_, _) => _sohbetPanel.Goster(true);
        // DockPanel gives earlier children the outer edge, so the message strip sits lowest, the
        // waiting strip sits above it, and the chat panel and meter only use the height left over.
        DockPanel.SetDock(_serit, Dock.Bottom);
        izgara.Children.Add(_serit);

        Ui.Kimlik(_bekleMetin, $"konuk{n}-bekleme-metin");
        var bekleAl = Ui.Dugme("bekleme_al", $"konuk{n}-bekleme-al",
            () => _m.Sinyal.BekleyeniKararAsync(n, true), icon: Simge.Onay);
        bekleAl.Height = 28;
        bekleAl.Margin = new Thickness(10, 0, 4, 0);
        Ui.Renk(bekleAl, "yesil");
        var bekleRed = Ui.Dugme("bekleme_reddet", $"konuk{n}-bekleme-reddet",
            () => _m.Sinyal.BekleyeniKararAsync(n, false), icon: Simge.Kapat);
        bekleRed.Height = 28;
        _bekleSerit = Ui.Kimlik(new Border
        {
            Visibility = Visibility.Collapsed, Background = Ui.F("Secili"),
            BorderBrush = Ui.F("Program"), BorderThickness = new Thickness(4, 1, 0, 1), Padding = new Thickness(10, 6, 6, 6),
            Child = Ui.Sutunlar((_bekleMetin, "*"), (bekleAl, "auto"), (bekleRed, "auto")),
        }, $"konuk{n}-bekleme-serit");
        DockPanel.SetDock(_bekleSerit, Dock.Bottom);
        izgara.Children.Add(_bekleSerit);

        DockPanel.SetDock(_sohbetPanel, Dock.Right);
        izgara.Children.Add(_sohbetPanel);
        DockPanel.SetDock(_vu, Dock.Right);
        izgara.Children.Add(_vu);
        // Added last, so with the DockPanel's default last-child fill it takes all remaining
        // space.
        izgara.Children.Add(new OranKutusu { Child = _goruntu });

        _konus = Ui.Dugme("konus", $"konuk{n}-konus", () => { }, "konus_ipucu", Simge.Mikrofon); // basma-bırakma: aşağı Tus
        // Toggles by reading the current local listening state and requesting its opposite.
        _dinle = Ui.Dugme("dinle", $"konuk{n}-dinle", () => _m.Ses.YerelDinle(n, !_m.Ses.YerelDinliyor(n)), "dinle_ipucu", Simge.Kulaklik);
        _ses = Ui.Dugme("cikis_sesi", $"konuk{n}-ses", () => Ui.Baslat(() => _m.CikisSesiAsync(n, !k.Ayar.CikisSesi)), "cikis_sesi_ipucu", Simge.Ses);
        _yayin = Ui.Dugme("yayinda", $"konuk{n}-yayinda", () => _m.YayindaAta(n, !k.Yayinda), "yayinda_ipucu", Simge.Yayin);
        foreach (var d in new[] { _konus, _dinle, _ses, _yayin })
        {
            d.Height = 36;
            d.FontWeight = FontWeights.SemiBold;
            d.Padding = new Thickness(4, 0, 4, 0);
        }
        // The factory returns only this guest's number, so talking from this card targets one
        // guest.
        Tus = new KonusTusu(_konus, m.Ses, () => new[] { n });

        // The negative margin cancels the 3-unit margin each button gets below, so the outer
        // button edges line up with the rows beneath.
        var dugmeSatiri = new UniformGrid { Columns = 4, Margin = new Thickness(-3) };
        foreach (var d in new[] { _konus, _dinle, _ses, _yayin }) { d.Margin = new Thickness(3); dugmeSatiri.Children.Add(d); }

        _dl = Ui.Kimlik(new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center }, $"konuk{n}-decklink");
        // Each item's Tag is a device number, with 0 for the "none" entry. The _dolduruyor check
        // keeps Yenile's rebuild and reselection from triggering an output change.
        _dl.SelectionChanged += (_, _) =>
        {
            if (!_dolduruyor && _dl.SelectedItem is ComboBoxItem { Tag: int no })
                Ui.Baslat(async () =>
                {
                    _w.Bildir(await m.DeckLinkCikisAsync(n, no));
                    Yenile();
                });
        };
        _ndi = new Button { Content = "NDI", Padding = new Thickness(9, 0, 9, 0), Height = 30 };
        // The bool argument picks NDI (false) or OMT (true), and the requested state is the
        // negation of the current setting.
        _ndi.Click += (_, _) => Ui.Baslat(async () =>
        {
            _w.Bildir(await m.AgCikisAsync(n, false, !k.Ayar.Ndi));
        });
        _omt = new Button { Content = "OMT", Padding = new Thickness(9, 0, 9, 0), Height = 30 };
        _omt.Click += (_, _) => Ui.Baslat(async () =>
        {
            _w.Bildir(await m.AgCikisAsync(n, true, !k.Ayar.Omt));
        });
        Simge.SetKod(_ndi, Simge.Ag);
        Simge.SetKod(_omt, Simge.Ag);
        Ui.Kimlik(_ndi, $"konuk{n}-ndi");
        Ui.Kimlik(_omt, $"konuk{n}-omt");
        // This click action and those of _yonet and _altyazi are empty because Pencere attaches
        // the handler that opens their popup.
        var ayar = Ui.SimgeDugme(Simge.Ayarlar, $"konuk{n}-ayar", "diger_ayarlar", () => { });
        _renk = Ui.SimgeDugme(Simge.Renk, $"konuk{n}-renk", "renk", () => RenkWindow.Ac(_w, m, n));
        _yonet = Ui.SimgeDugme(Simge.Yonet, $"konuk{n}-yonet", "yonetim", () => { });
        _sohbet = Ui.SimgeDugme(Simge.Sohbet, $"konuk{n}-sohbet", "sohbet", () => _sohbetPanel.Goster(!_sohbetPanel.Acik));
        _altyazi = Ui.SimgeDugme(Simge.Altyazi, $"konuk{n}-altyazi", "altyazi_dublaj", () => { });
        var dlAd = Ui.Metin("DeckLink", "Text2", 12);
        // Nine columns: the label, the combo box and seven buttons. The two rows let the narrow
        // layout move the buttons to row 1 while _dl spans columns 1 to 8.
        var cikisSatiri = Ui.Sutunlar((dlAd, "auto"), (_dl, "*"), (_ndi, "auto"), (_omt, "auto"), (_sohbet, "auto"), (_yonet, "auto"), (_renk, "auto"), (_altyazi, "auto"), (ayar, "auto"));
        cikisSatiri.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cikisSatiri.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _kopya = Ui.SimgeDugme(Simge.Kopyala, $"konuk{n}-kopyala", "kopyala", Kopyala);
        // Shows a QR window only when a link address exists, titled with the number and display
        // name.
        _kare = Ui.SimgeDugme("\uED14", $"konuk{n}-karekod", "karekod", () =>
        {
            string? a = m.Sinyal.LinkAdresi(n);
            if (a != null) KarekodWindow.Goster(_w, a, $"{n} · {k.GorunenAd}");
        });
        _paylas = Ui.SimgeDugme("\uE72D", $"konuk{n}-paylas", "paylas", Paylas);
        _yeni = Ui.Dugme("link_yeni", $"konuk{n}-yeni", YeniLink, icon: Simge.Baglanti);
        Ui.Renk(_yeni, "turuncu");
        _oldur = Ui.Dugme("link_oldur", $"konuk{n}-oldur", LinkOldur, icon: Simge.Sil);
        var linkKutu = new Border
        {
            Background = Ui.F("Alan"), BorderBrush = Ui.F("AlanKenar"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
            Padding = new Thickness(8, 0, 8, 0), Height = 30, Child = _link,
        };
        _link.FontFamily = new FontFamily("Consolas");
        linkKutu.Cursor = Cursors.Hand;
        Ui.Kimlik(linkKutu, $"konuk{n}-linkkutu");
        // Clicking anywhere on the link box copies it, the same as the copy button.
        linkKutu.MouseLeftButtonUp += (_, _) => Kopyala();
        // Six columns, which matches the ColumnSpan of 6 the narrow layout gives linkKutu.
        var linkSatiri = Ui.Sutunlar((linkKutu, "*"), (_kopya, "auto"), (_kare, "auto"), (_paylas, "auto"), (_yeni, "auto"), (_oldur, "auto"));
        linkSatiri.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        linkSatiri.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Commits at most 40 characters, trimmed, on Enter or focus loss (see Kutu).
        _etiket = Kutu($"konuk{n}-etiket", 40, t => _m.EtiketAta(n, t));
        _cift = Ui.Kimlik(new ComboBox { Height = 28 }, $"konuk{n}-donus");
        // The index goes to the engine unchanged: 0 is off and n is the nth channel pair, so index
        // 3 is the item for channels 5 and 6.
        _cift.SelectionChanged += (_, _) =>
        {
            if (!_dolduruyor && _cift.SelectedIndex >= 0)
                m.DonusAyarla(n, _cift.SelectedIndex);
        };
        // Both sliders range from -40 to 12; the output slider goes through Ui.Baslat because
        // CikisSesiAsync returns a task.
        var (donusGrid, donus) = Ui.Kaydirici(-40, 12, $"konuk{n}-donusdb", v => m.DonusAyarla(n, duzeyDb: v));
        var (cikisGrid, cikis) = Ui.Kaydirici(-40, 12, $"konuk{n}-cikisdb", v => Ui.Baslat(() => m.CikisSesiAsync(n, duzeyDb: v)));
        _donusDb = donus; _cikisDb = cikis;
        _diger = Ui.Kimlik(new CheckBox { VerticalAlignment = VerticalAlignment.Center }, $"konuk{n}-diger");
        // Click fires only on user interaction, not when Yenile sets IsChecked, so these two check
        // boxes need no _dolduruyor test.
        _diger.Click += (_, _) => m.DonusAyarla(n, digerKonuklar: _diger.IsChecked == true);
        _donusGoruntu = Ui.Kimlik(new CheckBox { VerticalAlignment = VerticalAlignment.Center }, $"konuk{n}-donusgoruntu");
        _donusGoruntu.Click += (_, _) => m.DonusAyarla(n, donusGoruntu: _donusGoruntu.IsChecked == true);
        _uyum = Ui.Kimlik(new ComboBox { Height = 28 }, $"konuk{n}-uyum");
        // Index 1 maps to "doldur" and anything else to "sigdir"; Yenile maps the setting back the
        // same way.
        _uyum.SelectionChanged += (_, _) =>
        {
            if (!_dolduruyor && _uyum.SelectedIndex >= 0)
                m.UyumAta(n, _uyum.SelectedIndex == 1 ? "doldur" : "sigdir");
        };
        _ndiAd = Kutu($"konuk{n}-ndiad", 60, t => Ui.Baslat(async () => { _w.Bildir(await m.AgCikisAsync(n, false, ad: t)); }));
        _omtAd = Kutu($"konuk{n}-omtad", 60, t => Ui.Baslat(async () => { _w.Bildir(await m.AgCikisAsync(n, true, ad: t)); }));
        var o = new StackPanel { Margin = new Thickness(14, 14, 14, 6) };
        o.Children.Add(Ui.Satir("konuk_adi", _etiket, width: 150));
        o.Children.Add(Ui.Satir("donus_sesi", _cift, "donus_sesi_ipucu", 150));
        o.Children.Add(Ui.Satir("donus_duzeyi", donusGrid, width: 150));
        o.Children.Add(Ui.Satir("diger_konuklar", _diger, "diger_konuklar_ipucu", 150));
        o.Children.Add(Ui.Satir("donus_goruntu", _donusGoruntu, width: 150));
        o.Children.Add(Ui.Satir("cikis_duzeyi", cikisGrid, width: 150));
        o.Children.Add(Ui.Satir("goruntu_uyumu", _uyum, width: 150));
        o.Children.Add(Ui.Satir("ndi_adi", _ndiAd, width: 150));
        o.Children.Add(Ui.Satir("omt_adi", _omtAd, width: 150));
        _yonetim = new YonetimPaneli(m, k, _w.Bildir);

        static CheckBox IsaretKutusu(string id) => Ui.Kimlik(new CheckBox { VerticalAlignment = VerticalAlignment.Center }, id);
        _aAcik = IsaretKutusu($"konuk{n}-altyazi-ac");
        _dAcik = IsaretKutusu($"konuk{n}-dublaj-ac");
        // Both check boxes share one handler shape; the altyazi flag decides whether the state
        // goes to the subtitle or the dub parameter.
        foreach (var (kutu, altyazi) in new[] { (_aAcik, true), (_dAcik, false) })
        {
            // Checked and Unchecked also fire when AltyaziYenile sets IsChecked during Yenile,
            // which is why _dolduruyor is tested first.
            RoutedEventHandler degisti = (_, _) =>
            {
                if (_dolduruyor) return;
                bool secili = kutu.IsChecked == true;
                if (altyazi) AltyaziAyarla(acik: secili);
                else AltyaziAyarla(dublaj: secili);
            };
            kutu.Checked += degisti;
            kutu.Unchecked += degisti;
        }
        _aKonusma = SecimKutusu($"konuk{n}-konusma-dili", t => AltyaziAyarla(konusmaDili: t));
        _aDil = SecimKutusu($"konuk{n}-altyazi-dili", t => AltyaziAyarla(dil: t));
        _dDil = SecimKutusu($"konuk{n}-dublaj-dili", t => AltyaziAyarla(dublajDili: t));
        _dSes = SecimKutusu($"konuk{n}-dublaj-sesi", t => AltyaziAyarla(ses: t));
        Ui.Kimlik(_aDurum, $"konuk{n}-altyazi-durum");
        var pnl = new StackPanel { Margin = new Thickness(14, 14, 14, 6) };
        pnl.Children.Add(Ui.Satir("konusma_dili", _aKonusma, "konusma_dili_ipucu", 150));
        pnl.Children.Add(Ui.Satir("altyazi_ac", _aAcik, "altyazi_ipucu", 150));
        pnl.Children.Add(Ui.Satir("altyazi_dili", _aDil, width: 150));
        pnl.Children.Add(Ui.Satir("dublaj_ac", _dAcik, "dublaj_ipucu", 150));
        pnl.Children.Add(Ui.Satir("dublaj_dili", _dDil, width: 150));
        pnl.Children.Add(Ui.Satir("dublaj_sesi", _dSes, width: 150));
        pnl.Children.Add(_aDurum);

        _ayar = Pencere(ayar, "diger_ayarlar", o);
        _yonetPencere = Pencere(_yonet, "yonetim", _yonetim);
        // The management panel is refreshed on every opening, because Yenile only refreshes it
        // while the popup is open.
        _yonetPencere.Opened += (_, _) => _yonetim.Yenile();
        _altyaziPencere = Pencere(_altyazi, "altyazi_dublaj", pnl);
        ContextMenu = new ContextMenu();
        // The menu is rebuilt on every opening, so checked and enabled states match the moment it
        // opens.
        ContextMenuOpening += (_, _) => SagMenuKur();
        SizeChanged += (_, _) =>
        {
            foreach (var kutu in _kutular)
            {
                // Popup width stays between 300 and 440. A card 500 wide gives min(440, 484) =
                // 440; one 350 wide gives 334; one 250 wide gives 300.
                kutu.Width = Math.Max(300, Math.Min(440, ActualWidth - 16));
                kutu.MaxHeight = Math.Max(200, ActualHeight - 8);
            }
            // Below 480 the chat panel moves under the video with 40% of the height, clamped to
            // 150–320; otherwise it sits at the right with 42% of the width, clamped to 220–380,
            // so a card 700 wide gives 294.
            bool dar = ActualWidth < 480;
            DockPanel.SetDock(_sohbetPanel, dar ? Dock.Bottom : Dock.Right);
            _sohbetPanel.BorderThickness = dar ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
            _sohbetPanel.Width = dar ? double.NaN : Math.Clamp(ActualWidth * 0.42, 220, 380);
            _sohbetPanel.Height = dar ? Math.Clamp(ActualHeight * 0.4, 150, 320) : double.NaN;
            // Below 540 the four main buttons wrap to two columns, and the link box and DeckLink
            // combo take a full first row with their buttons moved to row 1.
            bool darSatir = ActualWidth < 540;
            dugmeSatiri.Columns = darSatir ? 2 : 4;
            Grid.SetColumnSpan(linkKutu, darSatir ? 6 : 1);
            foreach (UIElement c in linkSatiri.Children)
                if (c != linkKutu) Grid.SetRow(c, darSatir ? 1 : 0);
            linkKutu.Margin = new Thickness(0, 0, 0, darSatir ? 6 : 0);
            Grid.SetColumnSpan(_dl, darSatir ? 8 : 1);
            foreach (UIElement c in cikisSatiri.Children)
                if (c != dlAd && c != _dl) Grid.SetRow(c, darSatir ? 1 : 0);
            _dl.Margin = new Thickness(6, 0, 0, darSatir ? 6 : 0);
        };
        // On a language change the lists are rebuilt through the dispatcher instead of inside the
        // event handler itself.
        Dil.Degisti += () => Dispatcher.BeginInvoke(new Action(ListeleriKur));
        ListeleriKur();
        var alt = new StackPanel { Margin = new Thickness(6) };
        // One chained assignment gives both rows the same top margin.
        linkSatiri.Margin = cikisSatiri.Margin = new Thickness(0, 6, 0, 0);
        alt.Children.Add(dugmeSatiri);
        alt.Children.Add(cikisSatiri);
        alt.Children.Add(linkSatiri);
        alt.Children.Add(_ayar);
        alt.Children.Add(_yonetPencere);
        alt.Children.Add(_altyaziPencere);
        var kok = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(ust);
        kok.Children.Add(alt);
        // Added last, so it fills the space between the title bar and the bottom stack.
        kok.Children.Add(izgara);
        Child = kok;
    }

    /// <summary>
    /// Reports only when the text differs from its value at focus gain or last send, which is
    /// updated on each send. Typing "Ab " and pressing Enter sends "Ab"; the focus loss that
    /// follows sends nothing.
    /// </summary>
    static TextBox Kutu(string id, int enCok, Action<string> degisti)
    {
        var t = Ui.Kimlik(new TextBox { Height = 28, MaxLength = enCok, VerticalContentAlignment = VerticalAlignment.Center }, id);
        string son = "";
        t.GotKeyboardFocus += (_, _) => son = t.Text;
        void Gonder()
        {
            if (t.Text != son) { son = t.Text; degisti(t.Text.Trim()); }
        }
        t.LostKeyboardFocus += (_, _) => Gonder();
        t.KeyDown += (_, e) => { if (e.Key == Key.Enter) Gonder(); };
        return t;
    }

    /// <summary>
    /// An instance method rather than a static one, because the handler must read _dolduruyor;
    /// every item is expected to carry a string Tag.
    /// </summary>
    ComboBox SecimKutusu(string id, Action<string> secildi)
    {
        var c = Ui.Kimlik(new ComboBox { Height = 28 }, id);
        c.SelectionChanged += (_, _) =>
        {
            if (!_dolduruyor && c.SelectedItem is ComboBoxItem { Tag: string tag })
                secildi(tag);
        };
        return c;
    }

    /// <summary>
    /// Clearing Items resets the selection and fires SelectionChanged, so the guard is raised
    /// around the rebuild.
    /// </summary>
    void ListeleriKur()
    {
        _dolduruyor = true;
        _cift.Items.Clear();
        _cift.Items.Add(Dil.T("donus_kapali"));
        // Adds eight pair items after the off item, for channels (1,2) through (15,16).
        for (int i = 1; i <= 8; i++) _cift.Items.Add(Dil.T("kanal_cifti", i * 2 - 1, i * 2));
        _uyum.Items.Clear();
        _uyum.Items.Add(Dil.T("uyum_sigdir"));
        _uyum.Items.Add(Dil.T("uyum_doldur"));
        _dolduruyor = false;
        _dlIz = "";
        _aIz = "";
        _yonetim.DilKur();
        // Yenile raises and lowers _dolduruyor on its own, so it is called after the guard is
        // dropped here.
        Yenile();
    }

    /// <summary>Konuğun canlı önizlemesini karta bağlar.</summary>
    public void OnizlemeBagla()
    {
        // The preview host is created from the engine's preview name for this guest's source.
        _onizleme = new GpuOnizlemeHost(_m.OnizlemeAdi(MotorSunucusu.Kaynak(_k.No)));
        _goruntu.Child = _onizleme;
    }

    /// <summary>
    /// Reads all guest, engine and language state into the controls, with _dolduruyor raised for
    /// the whole pass. Text boxes with keyboard focus and combo boxes with an open dropdown are
    /// left alone so the user's editing is not overwritten.
    /// </summary>
    public void Yenile()
    {
        var a = _k.Ayar;
        int n = _k.No;
        _dolduruyor = true;
        _ad.Text = _k.GorunenAd.Length > 0 ? _k.GorunenAd : Dil.T("konuk_no", n);
        string link = _m.Sinyal.LinkAdresi(n) ?? "";
        (string anahtar, string zemin, string metin) = _k.Yayinda && _k.Bagli
            ? ("yayinda", "Canli", "Text1")
            : _k.Baglanti switch
            {
                "connected" => ("durum_bagli", "Program", "Text1"),
                "connecting" or "new" => ("durum_baglaniyor", "Secili", "Orange"),
                "disconnected" => ("durum_zayif", "Secili", "Orange"),
                "failed" => ("durum_koptu", "Canli", "Text1"),
                _ when link.Length == 0 => ("durum_bos", "DugmeZemin", "Text2"),
                _ => ("durum_bekliyor", "Secili", "Orange"),
            };
        _durum.Text = Dil.T(anahtar);
        _rozet.Background = Ui.F(zemin);
        // "Text1" is mapped to plain white instead of the themed brush; other keys use the theme.
        _durum.Foreground = metin == "Text1" ? Brushes.White : Ui.F(metin);
        BorderBrush = _k.Yayinda ? Ui.YayinKirmizi : Ui.F("AlanKenar");
        BorderThickness = new Thickness(_k.Yayinda ? 2 : 1);

        _olcum.Text = OlcumMetni();
        // The tooltip repeats the measurements and adds the device text on a second line when
        // present.
        _olcum.ToolTip = _olcum.Text.Length > 0
            ? _olcum.Text + (_k.Cihaz.Length > 0 ? "\n" + _k.Cihaz : null) : null;
        // Unread counts of 0 or less show nothing, 1 to 9 show the digit, and 10 or more show
        // "9+".
        string sayi = _k.Okunmamis <= 0 ? "" : _k.Okunmamis <= 9 ? $"{_k.Okunmamis}" : "9+";
        // The button content is rebuilt only when the badge text changes, using Tag as the last
        // value.
        if (_sohbet.Tag as string != sayi)
        {
            _sohbet.Tag = sayi;
            _sohbet.Content = sayi.Length == 0 ? Simge.Sohbet
                : new TextBlock { Inlines = { new Run(Simge.Sohbet), new Run(sayi)
                    { FontFamily = new FontFamily("Segoe UI"), FontSize = 11, FontWeight = FontWeights.Bold } } };
            _sohbet.Width = sayi.Length == 0 ? 32 : 44;
        }
        Ui.Renk(_sohbet, sayi.Length > 0 || _sohbetPanel.Acik ? "turuncu" : "");
        _sohbetPanel.Yenile();
        SohbetSatiri? son = null;
        // The latest message not sent by the studio is read under a lock on the chat list; it is
        // looked up only when something is unread and the panel is closed.
        if (_k.Okunmamis > 0 && !_sohbetPanel.Acik)
            lock (_k.Sohbet) son = _k.Sohbet.LastOrDefault(x => !x.Studyo);
        _serit.Visibility = son is null ? Visibility.Collapsed : Visibility.Visible;
        _bekleSerit.Visibility = _k.Bekliyor ? Visibility.Visible : Visibility.Collapsed;
        // Waiting time is shown in whole seconds since BeklemeBas, clamped at 0 if that time is
        // ahead of the clock.
        if (_k.Bekliyor)
            _bekleMetin.Text = Dil.T("bekleme_konuk", _k.Ad.Length > 0 ? _k.Ad : Dil.T("konuk_no", n),
                Math.Max(0, (int)(DateTime.UtcNow - _k.BeklemeBas).TotalSeconds));
        if (son is not null)
        {
            // The inlines are rebuilt only when the unread count, the name or the message time
            // changes.
            string imza = $"{_k.Okunmamis}|{_ad.Text}|{son.Zaman.Ticks}";
            if (_seritMetin.Tag as string != imza)
            {
                _seritMetin.Tag = imza;
                _seritMetin.Inlines.Clear();
                // Shows, for example, "name (3):  " before the message; the count only appears
                // when more than one message is unread.
                _seritMetin.Inlines.Add(new Run(_ad.Text + (_k.Okunmamis > 1 ? $" ({_k.Okunmamis})" : "") + ":  ")
                { FontWeight = FontWeights.SemiBold, Foreground = Ui.F("VurguAcik") });
                _seritMetin.Inlines.Add(new Run(son.Metin));
                _seritMetin.ToolTip = son.Metin;
            }
        }

        Ui.Renk(_renk, a.Renk.Etkin || a.Yakinlik > 1 ? "yesil" : "");
        // After the first pass, the management panel is refreshed only while its popup is open.
        if (_yonetPencere.IsOpen || !_yonetKuruldu)
        {
            _yonetKuruldu = true;
            _yonetim.Yenile();
        }
        Tus.Esitle();
        Ui.Renk(_konus, _m.Ses.KonusuyorMu(n) ? "turuncu" : "");
        Ui.Renk(_dinle, _m.Ses.YerelDinliyor(n) ? "yesil" : "");
        Ui.Renk(_ses, a.CikisSesi ? "yesil" : "");
        Ui.Renk(_yayin, _k.Yayinda ? "kirmizi" : "");
        Ui.Renk(_ndi, _k.NdiDurum switch { "acik" => "yesil", "hata" => "kirmizi", _ => "" });
        _ndi.ToolTip = _m.NdiAdi(_k);
        Ui.Renk(_omt, _k.OmtDurum switch { "acik" => "yesil", "hata" => "kirmizi", _ => "" });
        _omt.ToolTip = _m.OmtAdi(_k);
        _link.Text = link.Length > 0 ? link : Dil.T("link_yok");
        _link.Foreground = Ui.F(link.Length > 0 ? "VurguAcik" : "Text2");
        // The tooltip appears only when a link object exists and shows its expiry in local time in
        // the short "g" format.
        _link.ToolTip = _m.Sinyal.Link(n) is { } lk
            ? Dil.T("link_kopya_ipucu") + "\n" + Dil.T("link_bitis", lk.Bitis.ToLocalTime().ToString("g")) : null;
        _paylas.IsEnabled = _oldur.IsEnabled = _kare.IsEnabled = _kopya.IsEnabled = link.Length > 0;
        Ui.Renk(_oldur, link.Length > 0 ? "kirmizi" : "");

        // DeckLink listesi yalnızca yapı değişince yeniden kurulur.
        string dlKimlik = string.Join("|", _m.DeckLinkler.Where(x => x.Cikis).Select(x => x.Etiket)) + a.DeckLinkNo + Dil.Aktif;
        // Skipped while the dropdown is open so the list does not change under the user; the next
        // Yenile picks up the change.
        if (dlKimlik != _dlIz && !_dl.IsDropDownOpen)
        {
            _dlIz = dlKimlik;
            _dl.Items.Clear();
            _dl.Items.Add(new ComboBoxItem { Content = Dil.T("yok"), Tag = 0 });
            foreach (var d in _m.DeckLinkler.Where(x => x.Cikis))
                _dl.Items.Add(new ComboBoxItem { Content = d.Etiket, Tag = d.No });
            // When the saved device number is not among the output devices, an extra item keeps
            // the selection visible and marks the device as missing, for example "3: " plus the
            // aygit_yok text.
            if (a.DeckLinkNo > 0 && _m.DeckLinkler.All(x => x.No != a.DeckLinkNo || !x.Cikis))
                _dl.Items.Add(new ComboBoxItem { Content = $"{a.DeckLinkNo}: {Dil.T("aygit_yok")}", Tag = a.DeckLinkNo });
            // Every item carries an int Tag, so the cast holds; no match leaves nothing selected.
            _dl.SelectedItem = _dl.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int)i.Tag == a.DeckLinkNo);
        }
        _dl.BorderBrush = _k.DeckLinkDurum switch { "acik" => Ui.F("Green"), "hata" => Ui.YayinKirmizi, _ => Ui.F("AlanKenar") };
        if (!_etiket.IsKeyboardFocused) _etiket.Text = a.Etiket;
        if (!_ndiAd.IsKeyboardFocused) _ndiAd.Text = _m.NdiAdi(_k);
        if (!_omtAd.IsKeyboardFocused) _omtAd.Text = _m.OmtAdi(_k);
        if (!_cift.IsDropDownOpen) _cift.SelectedIndex = a.DonusCifti;
        if (!_uyum.IsDropDownOpen) _uyum.SelectedIndex = a.Uyum == "doldur" ? 1 : 0;
        Ui.Ata(_donusDb, a.DonusDb);
        Ui.Ata(_cikisDb, a.CikisDb);
        _diger.IsChecked = a.DigerKonuklar;
        _donusGoruntu.IsChecked = a.DonusGoruntu;
        // Runs inside the same guard so its check box and combo box writes are not echoed back.
        AltyaziYenile();
        _dolduruyor = false;
    }

    static ComboBoxItem Oge(string metin, string tag) =>
        new() { Content = metin, Tag = tag };

    /// <summary>
    /// Leaves an open combo box untouched; when no Tag matches, the selection becomes empty.
    /// </summary>
    static void Sec(ComboBox c, string tag)
    {
        if (!c.IsDropDownOpen)
            c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag);
    }

    /// <summary>
    /// The four subtitle and dub lists are rebuilt only when the speaking language or UI language
    /// changes, since the subtitle and dub choices depend on the speaking language. This is
    /// deferred while any of the four dropdowns is open.
    /// </summary>
    void AltyaziYenile()
    {
        var a = _k.Ayar;
        var d = _m.AltyaziDurumu(_k.No);
        string id = a.KonusmaDili + Dil.Aktif;
        if (id != _aIz && !_aKonusma.IsDropDownOpen && !_aDil.IsDropDownOpen
            && !_dDil.IsDropDownOpen && !_dSes.IsDropDownOpen)
        {
            _aIz = id;
            _aKonusma.Items.Clear();
            foreach (var kod in CallMotoru.KonusmaDilleri)
                _aKonusma.Items.Add(Oge(Dil.T("dil_" + kod), kod));
            _aDil.Items.Clear();
            foreach (var kod in CallMotoru.AltyaziDilleri(a.KonusmaDili))
                _aDil.Items.Add(Oge(Dil.T("dil_" + kod), kod));
            _dDil.Items.Clear();
            foreach (var kod in CallMotoru.DublajDilleri(a.KonusmaDili))
                _dDil.Items.Add(Oge(Dil.T("dil_" + kod), kod));
            _dSes.Items.Clear();
            foreach (var ses in DublajSesi.Hepsi)
                _dSes.Items.Add(Oge(Dil.T(ses.Cinsiyet == "erkek" ? "ses_erkek" : "ses_kadin") + ": "
                    + ses.Etiket(Dil.Aktif), ses.Id));
        }
        Sec(_aKonusma, a.KonusmaDili);
        Sec(_aDil, a.AltyaziDili);
        Sec(_dDil, a.DublajDili);
        Sec(_dSes, a.DublajSesi);
        _dSes.ToolTip = (_dSes.SelectedItem as ComboBoxItem)?.Content;
        _aAcik.IsChecked = a.Altyazi;
        _dAcik.IsChecked = a.Dublaj;
        bool acik = a.Altyazi || a.Dublaj;
        // Priority order: an engine error, then off, then waiting, then running with an optional
        // reduced-dub note and the latest text on a second line.
        _aDurum.Text = d.Hata.Length > 0 ? d.Hata
            : !acik ? Dil.T("altyazi_kapali")
            : !d.Calisiyor ? Dil.T("altyazi_bekliyor")
            : Dil.T("altyazi_calisiyor") + (d.Kisik ? " · " + Dil.T("dublaj_kisik") : "")
              + (d.Metin.Length > 0 ? "\n" + d.Metin : "");
        _aDurum.Foreground = Ui.F(d.Hata.Length > 0 ? "Orange" : "Text2");
        // While the popup is open the button keeps the orange colour Pencere gives it; the closing
        // handler calls Yenile, which restores this colour.
        if (!_altyaziPencere.IsOpen)
            Ui.Renk(_altyazi, d.Hata.Length > 0 && acik ? "kirmizi" : acik ? "yesil" : "");
        // With both on, the tooltip reads the title, the subtitle language, " / ", the dub label
        // and the dub language; with neither on, only the title.
        _altyazi.ToolTip = Dil.T("altyazi_dublaj") + (acik
            ? " · " + (a.Altyazi ? Dil.T("dil_" + a.AltyaziDili) : "")
              + (a.Dublaj ? (a.Altyazi ? " / " : "") + Dil.T("dublaj_ac") + " " + Dil.T("dil_" + a.DublajDili) : "")
            : "");
    }

    string OlcumMetni()
    {
        // Values are parsed with the invariant culture; a missing or unparseable key counts as 0.
        double G(string ad) => _k.Olcum.TryGetValue(ad, out var v) && double.TryParse(v?.ToString(),
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
        bool Kapali(string ad) => _k.Olcum.TryGetValue(ad, out var v) && v?.ToString() == "false";
        // Returns an empty string when the guest is not connected or has no measurements.
        if (!_k.Bagli || _k.Olcum.Count == 0) return "";
        // The video part appears only when a height is reported; kbps is divided by 1000, so 2500
        // shows as "2.5 Mbit/s".
        string s = G("yuk") > 0 ? $"{G("gen"):0}×{G("yuk"):0} {G("fps"):0} fps · {G("kbps") / 1000:0.0} Mbit/s · {G("rtt"):0} ms" : "";
        if (G("kayip") > 0) s += " · " + Dil.T("kayip", G("kayip"));
        // A "role" value of "true" picks the yol_aktarma text, and any other value picks
        // yol_dogrudan.
        if (_k.Olcum.TryGetValue("role", out object? r))
            s += (s.Length > 0 ? " · " : "") + Dil.T(r?.ToString() == "true" ? "yol_aktarma" : "yol_dogrudan");
        // Each prefix below is prepended, so the final text reads camera, microphone, mode, then
        // the measurements.
        if (_k.Kip != "video") s = Dil.T(_k.Kip == "foto" ? "kip_foto" : "kip_ses") + " · " + s;
        if (Kapali("mik")) s = Dil.T("mik_kapali") + " · " + s;
        if (Kapali("kam")) s = Dil.T("kam_kapali") + " · " + s;
        return s;
    }

    /// <summary>Ses göstergesini konuğun tepe seviyeleriyle günceller.</summary>
    public void Seviye()
    {
        // KonukTepe is indexed by No - 1, with column 0 for left and 1 for right.
        _vu.Sol = _m.Ses.KonukTepe[_k.No - 1, 0];
        _vu.Sag = _m.Ses.KonukTepe[_k.No - 1, 1];
    }

    void Kopyala()
    {
        string? a = _m.Sinyal.LinkAdresi(_k.No);
        if (a == null) return;
        // A clipboard failure is reported through Bildir as its message instead of being thrown.
        try { Clipboard.SetText(a); _w.Bildir(Dil.T("link_kopyalandi")); } catch (Exception ex) { _w.Bildir(ex.Message); }
    }

    /// <summary>Linki WhatsApp veya e-postayla paylaşır.</summary>
    void Paylas()
    {
        string? a = _m.Sinyal.LinkAdresi(_k.No);
        if (a == null) return;
        // A new menu is built on each call and opened above the share button.
        var menu = new ContextMenu { PlacementTarget = _paylas, Placement = PlacementMode.Top };
        // The share text is escaped once and reused in both the wa.me and mailto addresses; the
        // mail subject is escaped on its own.
        string metin = Uri.EscapeDataString(Dil.T("paylas_metin", a));
        void Oge(string anahtar, Func<string> adres)
        {
            var o = new MenuItem { Header = Dil.T(anahtar) };
            o.Click += (_, _) =>
            {
                // UseShellExecute hands the address to the system's default handler; a failure is
                // reported as its message.
                try { Process.Start(new ProcessStartInfo(adres()) { UseShellExecute = true }); }
                catch (Exception ex) { _w.Bildir(ex.Message); }
            };
            menu.Items.Add(o);
        }
        Oge("paylas_whatsapp", () => "https://wa.me/?text=" + metin);
        Oge("paylas_eposta", () => "mailto:?subject=" + Uri.EscapeDataString(Dil.T("paylas_konu")) + "&body=" + metin);
        menu.IsOpen = true;
    }

    /// <summary>Kartın sağ tık menüsünü kurar.</summary>
    void SagMenuKur()
    {
        int n = _k.No;
        var a = _k.Ayar;
        bool linkVar = _m.Sinyal.LinkAdresi(n) != null;
        var menu = ContextMenu!;
        // Opening the popup is deferred to Input priority on the dispatcher instead of being done
        // inside the menu's click.
        void Ac(Popup p) =>
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Func<bool>(() => p.IsOpen = true));
        menu.Items.Clear();
        menu.MinWidth = 210;
        Ui.Kimlik(menu, $"konuk{n}-menu");
        // The header item only shows the number and name; it cannot be clicked or focused.
        menu.Items.Add(new MenuItem { Header = $"{n} · {_ad.Text}", FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false, Focusable = false });
        menu.Items.Add(new Separator());
        if (_k.Bekliyor)
        {
            // Şeritteki yeşil/kırmızı düğmelerle aynı karar.
            menu.Items.Add(Ui.MenuOgesi("bekleme_al", $"konuk{n}-menu-al", () => _m.Sinyal.BekleyeniKararAsync(n, true), icon: Simge.Onay));
            menu.Items.Add(Ui.MenuOgesi("bekleme_reddet", $"konuk{n}-menu-reddet", () => _m.Sinyal.BekleyeniKararAsync(n, false), icon: Simge.Kapat));
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(Ui.MenuOgesi("m_dinle", $"konuk{n}-menu-dinle",
            () => _m.Ses.YerelDinle(n, !_m.Ses.YerelDinliyor(n)), icon: Simge.Kulaklik, secili: _m.Ses.YerelDinliyor(n)));
        menu.Items.Add(Ui.MenuOgesi("m_cikis_sesi", $"konuk{n}-menu-ses",
            () => Ui.Baslat(() => _m.CikisSesiAsync(n, !_k.Ayar.CikisSesi)), icon: Simge.Ses, secili: a.CikisSesi));
        menu.Items.Add(Ui.MenuOgesi("m_yayinda", $"konuk{n}-menu-yayinda",
            () => _m.YayindaAta(n, !_k.Yayinda), icon: Simge.Yayin, secili: _k.Yayinda));
        menu.Items.Add(new Separator());
        menu.Items.Add(Ui.MenuOgesi("sohbet", $"konuk{n}-menu-sohbet",
            () => _sohbetPanel.Goster(!_sohbetPanel.Acik), icon: Simge.Sohbet, secili: _sohbetPanel.Acik));
        menu.Items.Add(Ui.MenuOgesi("yonetim", $"konuk{n}-menu-yonet", () => Ac(_yonetPencere), icon: Simge.Yonet));
        menu.Items.Add(Ui.MenuOgesi("renk", $"konuk{n}-menu-renk",
            () => RenkWindow.Ac(_w, _m, n), icon: Simge.Renk));
        menu.Items.Add(Ui.MenuOgesi("altyazi_dublaj", $"konuk{n}-menu-altyazi", () => Ac(_altyaziPencere), icon: Simge.Altyazi));
        menu.Items.Add(Ui.MenuOgesi("diger_ayarlar", $"konuk{n}-menu-ayar", () => Ac(_ayar), icon: Simge.Ayarlar));
        menu.Items.Add(new Separator());
        // Link actions other than creating a new link are disabled when no link address exists.
        menu.Items.Add(Ui.MenuOgesi("m_link_kopyala", $"konuk{n}-menu-kopyala", Kopyala, icon: Simge.Kopyala, etkin: linkVar));
        menu.Items.Add(Ui.MenuOgesi("karekod", $"konuk{n}-menu-karekod", () =>
        {
            string? ad = _m.Sinyal.LinkAdresi(n);
            if (ad != null) KarekodWindow.Goster(_w, ad, $"{n} · {_k.GorunenAd}");
        }, icon: "\uED14", etkin: linkVar));
        menu.Items.Add(Ui.MenuOgesi("link_yeni", $"konuk{n}-menu-yeni", YeniLink, icon: Simge.Baglanti));
        menu.Items.Add(Ui.MenuOgesi("link_oldur", $"konuk{n}-menu-oldur", LinkOldur, icon: Simge.Sil, etkin: linkVar));
    }

    /// <summary>Konuğa yeni link üretir; mevcut bir link varsa önce onay ister.</summary>
    void YeniLink()
    {
        // Confirmation is asked only when a link object already exists; a fresh link is created
        // without asking.
        bool mevcut = _m.Sinyal.Link(_k.No) != null;
        if (mevcut && KoyuMesaj.Goster(_w, Dil.T("link_yeni_onay", _k.No), "jalteRia",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Ui.Baslat(async () =>
        {
            // The button stays disabled while the request runs and is re-enabled in finally, even
            // if the request throws.
            _yeni.IsEnabled = false;
            try { _w.Bildir(await _m.Sinyal.YeniLinkAsync(_k.No)); } finally { _yeni.IsEnabled = true; }
        });
    }

    void LinkOldur()
    {
        // Always asks for confirmation; declining leaves the link untouched.
        if (KoyuMesaj.Goster(_w, Dil.T("link_oldur_onay", _k.No), "jalteRia",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Ui.Baslat(() => _m.Sinyal.LinkOldurAsync(_k.No));
    }

    /// <summary>Altyazı/dublaj ayarlarını motora iletir ve kartı yeniler.</summary>
    void AltyaziAyarla(bool? acik = null, string? dil = null, bool? dublaj = null, string? dublajDili = null,
        string? ses = null, string? konusmaDili = null)
        => Ui.Baslat(async () =>
        {
            // Only the arguments the caller set are non-null; the engine's reply is reported and
            // the card is refreshed afterwards.
            _w.Bildir(await _m.AltyaziAyarlaAsync(_k.No, acik, dil, dublaj, dublajDili, ses, konusmaDili));
            Yenile();
        });

    Popup Pencere(Button dugme, string baslik, UIElement icerik)
    {
        // Starts as null so the close button, Escape handler and placement callback can capture
        // the variable that is assigned below.
        Popup pencere = null!;
        var kapat = Ui.SimgeDugme(Simge.Kapat, AutomationProperties.GetAutomationId(dugme) + "-kapat", "kapat", () => pencere.IsOpen = false);
        kapat.Width = 26; kapat.Height = 24; kapat.FontSize = 10;
        var t = Ui.Yazi(baslik, "Text1", 12.5);
        t.FontWeight = FontWeights.SemiBold;
        var ustCubuk = new Border
        {
            Background = Ui.F("BgTitle"), Padding = new Thickness(12, 0, 4, 0), Height = 32,
            Child = Ui.Sutunlar((t, "*"), (kapat, "auto")),
        };
        var dp = new DockPanel();
        DockPanel.SetDock(ustCubuk, Dock.Top);
        dp.Children.Add(ustCubuk);
        dp.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = icerik });
        var kutu = new Border
        {
            Background = Ui.F("Bg2"), BorderBrush = Ui.F("AlanUzerinde"), BorderThickness = new Thickness(1),
            Child = dp,
        };
        // Escape closes the popup and is marked handled so it goes no further.
        kutu.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                pencere.IsOpen = false;
                e.Handled = true;
            }
        };
        _kutular.Add(kutu);
        long kapandi = 0;
        pencere = new Popup
        {
            PlacementTarget = this,
            Placement = PlacementMode.Custom, StaysOpen = false, AllowsTransparency = true, Child = kutu,
            // Pencere, kendisini açan düğmenin sağ kenarına hizalanarak düğmenin üstünde açılır.
            CustomPopupPlacementCallback = (boyut, _, _) =>
            {
                // The point is scaled by DpiScaleX to the units of the popup size. With the
                // button's right edge at x = 300, a scale of 1.5 and a popup 400 wide, the left
                // edge is 450 - 400 = 50. Vertically the popup ends 4 scaled units above the
                // button, and both values are clamped at 0.
                double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
                System.Windows.Point p = dugme.TranslatePoint(new System.Windows.Point(dugme.ActualWidth, 0), this);
                return [new CustomPopupPlacement(new System.Windows.Point(
                    Math.Max(0, p.X * dpi - boyut.Width), Math.Max(0, p.Y * dpi - boyut.Height - 4 * dpi)),
                    PopupPrimaryAxis.None)];
            },
        };
        // StaysOpen is false, so pressing the button while the popup is open first closes it;
        // without the 250 ms check, the Click that follows would reopen it at once.
        dugme.Click += (_, _) => { if (Environment.TickCount64 - kapandi > 250) pencere.IsOpen = true; };
        pencere.Opened += (_, _) => Ui.Renk(dugme, "turuncu");
        // The close time is recorded for that check, the button colour is cleared, and Yenile runs
        // to restore state-based colours.
        pencere.Closed += (_, _) => { kapandi = Environment.TickCount64; Ui.Renk(dugme, ""); Yenile(); };
        TextElement.SetForeground(pencere, Ui.F("Text1"));
        return pencere;
    }

}
