/*
 * Builds a WPF panel for one Konuk that turns selections and actions into commands and shows the
 * state its device reports. The constructor creates combo boxes, buttons and a zoom slider, and
 * wires handlers that call CallMotoru.KonukKomut, KonukSinir or DonusAyarla and mostly pass the
 * returned text to the bildir callback. Yenile pulls lists, selections and toggles from the
 * Konuk's Aygit JSON and Ayar values. DilKur rebuilds the localized lists and clears their
 * selections, so Yenile must follow it. Both methods set _dolduruyor while changing controls so
 * the handlers ignore those changes.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using JalteRia.Core;

namespace JalteRia.Views;

/// <summary>Konuğun yönetim paneli: aygıt seçimi, gizlilik, kamera komutları ve yayın sınırları.</summary>
internal sealed class YonetimPaneli : StackPanel
{
    /// <summary>
    /// DilKur adds _enYuk items in this order, so a selected index maps straight back to a value. 0
    /// is labelled y_oto, -1 y_yalniz_ses, and any other value as the height plus p.
    /// </summary>
    private static readonly int[] Yukseklikler = { 0, 1080, 720, 480, 360, -1 };
    /// <summary>
    /// 0 is labelled y_sinirsiz. Values from 1000 up are shown in Mbit/s with at most one decimal
    /// (2500 becomes 2.5 Mbit/s), and smaller ones in kbit/s (600 kbit/s).
    /// </summary>
    private static readonly int[] Bantlar = { 0, 8000, 4000, 2500, 1500, 1000, 600, 300 };
    private static readonly string[] Kaliteler = { "oto", "720", "540", "360" };

    private readonly CallMotoru _m;
    private readonly Konuk _k;
    private readonly Action<string> _bildir;
    private readonly TextBlock _yok;
    private readonly StackPanel _aygitlar = new();
    private readonly ComboBox _kam, _mik, _hop, _ses, _enYuk, _enKbps, _kalite;
    private readonly Button _mikD, _kamD, _cevir, _odak, _fener, _yenileD;
    private readonly Slider _zoom;
    private readonly Grid _zoomSatir, _kamSatir, _mikSatir, _hopSatir;
    private readonly WrapPanel _kameraDugme;
    /// <summary>
    /// True while code, not the user, fills or selects controls. Every selection and slider handler
    /// checks it before sending anything.
    /// </summary>
    private bool _dolduruyor;
    /// <summary>
    /// Debounces the slider: each ValueChanged restarts the timer. Only after 120 ms with no
    /// further change does Tick send a single zoom command with the value rounded to two decimals.
    /// </summary>
    private readonly DispatcherTimer _zoomZaman = new() { Interval = TimeSpan.FromMilliseconds(120) };

    public YonetimPaneli(CallMotoru m, Konuk k, Action<string> bildir)
    {
        _m = m; _k = k; _bildir = bildir;
        int n = k.No;
        Margin = new Thickness(14, 14, 14, 6);

        _yok = Ui.Yazi("yonetim_yok", "Text2", 12);
        _yok.TextWrapping = TextWrapping.Wrap; _yok.TextTrimming = TextTrimming.None;
        _yok.Margin = new Thickness(0, 0, 0, 10);
        Children.Add(_yok);
        Children.Add(_aygitlar);

        _kam = Liste($"konuk{n}-y-kamera"); _mik = Liste($"konuk{n}-y-mikrofon"); _hop = Liste($"konuk{n}-y-hoparlor");
        _kam.SelectionChanged += (_, _) => Aygit(_kam, "kamera");
        _mik.SelectionChanged += (_, _) => Aygit(_mik, "mikrofon");
        _hop.SelectionChanged += (_, _) => Aygit(_hop, "hoparlor");
        // The command comes from the state the device last reported, not from the label. If Aygit
        // has no mikAcik boolean, mikAc is sent.
        _mikD = Ui.Dugme("y_mik_kapat", $"konuk{n}-y-mik", () => Komut(Acik("mikAcik") ? "mikKapat" : "mikAc"), "y_gizlilik", Simge.Mikrofon);
        _kamD = Ui.Dugme("y_kam_kapat", $"konuk{n}-y-kam", () => Komut(Acik("kamAcik") ? "kamKapat" : "kamAc"), "y_gizlilik", Simge.Kamera);
        _mikD.Margin = new Thickness(0, 0, 3, 8); _kamD.Margin = new Thickness(3, 0, 0, 8);
        var u = new UniformGrid { Columns = 2 }; u.Children.Add(_mikD); u.Children.Add(_kamD);
        _cevir = Ui.Dugme("y_cevir", $"konuk{n}-y-cevir", () => Komut("cevir"), null, Simge.Cevir);
        _odak = Ui.Dugme("y_odak", $"konuk{n}-y-odak", () => Komut("odak"), null, Simge.Odak);
        _fener = Ui.Dugme("y_fener", $"konuk{n}-y-fener", () => Komut("fener", !Acik("fenerAcik")), null, Simge.Fener);
        _yenileD = Ui.Dugme("y_yenile", $"konuk{n}-y-yenile", () => Komut("yenile"), null, Simge.Yenile);
        _kameraDugme = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        foreach (var d in new[] { _cevir, _odak, _fener, _yenileD })
        { d.Margin = new Thickness(0, 0, 6, 6); _kameraDugme.Children.Add(d); }

        _zoom = Ui.Kimlik(new Slider { IsMoveToPointEnabled = true, VerticalAlignment = VerticalAlignment.Center }, $"konuk{n}-y-zoom");
        _zoom.ValueChanged += (_, _) => { if (_dolduruyor) return; _zoomZaman.Stop(); _zoomZaman.Start(); };
        _zoomZaman.Tick += (_, _) => { _zoomZaman.Stop(); Komut("zoom", Math.Round(_zoom.Value, 2)); };

        _ses = Liste($"konuk{n}-y-ses");
        // Index 1 is the second item DilKur adds, so it maps to muzik, and index 0 maps to
        // konusma.
        _ses.SelectionChanged += (_, _) => { if (!_dolduruyor && _ses.SelectedIndex >= 0) Komut("sesKipi", _ses.SelectedIndex == 1 ? "muzik" : "konusma"); };
        _aygitlar.Children.Add(u);
        _aygitlar.Children.Add(_kamSatir = Ui.Satir("kamera", _kam));
        _aygitlar.Children.Add(_mikSatir = Ui.Satir("mikrofon", _mik));
        _aygitlar.Children.Add(_hopSatir = Ui.Satir("hoparlor", _hop));
        _aygitlar.Children.Add(Ui.Satir("y_ses_kipi", _ses));
        _aygitlar.Children.Add(_zoomSatir = Ui.Satir("y_zoom", _zoom));
        _aygitlar.Children.Add(_kameraDugme);

        _enYuk = Liste($"konuk{n}-y-enyuk"); _enKbps = Liste($"konuk{n}-y-enkbps"); _kalite = Liste($"konuk{n}-y-kalite");
        _enYuk.SelectionChanged += (_, _) => { if (!_dolduruyor && _enYuk.SelectedIndex >= 0) bildir(m.KonukSinir(n, EnYuk: Yukseklikler[_enYuk.SelectedIndex])); };
        // The value comes from the item's int Tag rather than Bantlar, because Yenile can add an
        // item whose value Bantlar lacks.
        _enKbps.SelectionChanged += (_, _) => { if (!_dolduruyor && _enKbps.SelectedIndex >= 0 && _enKbps.SelectedItem is ComboBoxItem it && it.Tag is int v) bildir(m.KonukSinir(n, EnKbps: v)); };
        _kalite.SelectionChanged += (_, _) => { if (!_dolduruyor && _kalite.SelectedIndex >= 0) m.DonusAyarla(n, donusKalite: Kaliteler[_kalite.SelectedIndex]); };

        Children.Add(Ui.Satir("y_en_yuk", _enYuk));
        Children.Add(Ui.Satir("y_en_kbps", _enKbps));
        Children.Add(Ui.Satir("donus_kalite", _kalite));
        DilKur();
    }

    private static ComboBox Liste(string id) => Ui.Kimlik(new ComboBox { Height = 28 }, id);

    /// <summary>
    /// A null value is sent as null. Otherwise JsonValue.Create wraps it, so strings, bools and the
    /// rounded zoom double keep their JSON type.
    /// </summary>
    private void Komut(string ad, object? deger = null)
        => _bildir(_m.KonukKomut(_k.No, ad, deger == null ? null : JsonValue.Create(deger)));

    /// <summary>
    /// True only when Aygit exists and the key holds a JSON boolean true. A missing key, a null or
    /// a non-boolean value reads as false.
    /// </summary>
    private bool Acik(string ad) => _k.Aygit?[ad] is JsonValue v && v.TryGetValue(out bool b) && b;

    private void Aygit(ComboBox c, string komut)
    { if (!_dolduruyor && c.SelectedItem is ComboBoxItem it && it.Tag is string sec) Komut(komut, sec); }

    public void DilKur()
    {
        // Clearing items drops each list's selection and raises SelectionChanged, which the flag
        // suppresses. The lists stay unselected until Yenile runs.
        _dolduruyor = true;
        _ses.Items.Clear();
        _ses.Items.Add(Dil.T("y_ses_konusma")); _ses.Items.Add(Dil.T("y_ses_muzik"));
        _enYuk.Items.Clear();
        foreach (var y in Yukseklikler)
            _enYuk.Items.Add(y == 0 ? Dil.T("y_oto") : y < 0 ? Dil.T("y_yalniz_ses") : y + "p");
        _kalite.Items.Clear();
        foreach (var q in Kaliteler)
            _kalite.Items.Add(q == "oto" ? Dil.T("y_oto") : q + "p");
        _dolduruyor = false;
    }

    private static void Doldur(ComboBox c, JsonNode? liste, string secili)
    {
        var dizi = liste as JsonArray ?? new JsonArray();
        var parca = dizi.Select(x => (id: x?["id"]?.ToString() ?? "", ad: x?["ad"]?.ToString() ?? "")).ToList();
        // Each entry becomes an (id, ad) pair, with missing fields as empty strings and a
        // non-array treated as empty. The joined pairs, e.g. "(k1, Front)|(k2, Back)", form a
        // signature kept in Tag, so items are rebuilt only when ids or names change.
        string imza = string.Join("|", parca);
        if (c.IsDropDownOpen) return; // açık listenin içindeki kullanıcı elemanı sökülüp yeniden kurulmasın
        if (c.Tag as string != imza)
        {
            c.Tag = imza;
            c.Items.Clear();
            // An entry with an empty name is labelled by its 1-based position, so the second
            // becomes 2.
            for (int i = 0; i < parca.Count; i++)
                c.Items.Add(new ComboBoxItem { Content = parca[i].ad.Length > 0 ? parca[i].ad : (i + 1).ToString(), Tag = parca[i].id });
        }
        c.SelectedItem = c.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == secili);
    }

    public void Yenile()
    {
        Visibility G(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
        _dolduruyor = true;
        // All three conditions are needed. Otherwise only _yok and the limit rows added directly
        // to this panel stay visible.
        bool bagli = _k.Bagli && _k.Yonetilebilir && _k.Aygit is not null;
        _yok.Visibility = bagli ? Visibility.Collapsed : Visibility.Visible;
        _aygitlar.Visibility = bagli ? Visibility.Visible : Visibility.Collapsed;
        if (bagli)
        {
            var a = _k.Aygit!;
            Doldur(_kam, a["kam"], a["kamSecili"]?.ToString() ?? "");
            Doldur(_mik, a["mik"], a["mikSecili"]?.ToString() ?? "");
            Doldur(_hop, a["hop"], a["hopSecili"]?.ToString() ?? "");
            _kamSatir.Visibility = G(_kam.Items.Count > 0); _mikSatir.Visibility = G(_mik.Items.Count > 0); _hopSatir.Visibility = G(_hop.Items.Count > 0);
            Ui.Bagla(_mikD, ContentControl.ContentProperty, Acik("mikAcik") ? "y_mik_kapat" : "y_mik_ac");
            Ui.Renk(_mikD, Acik("mikAcik") ? "" : "kirmizi");
            Ui.Bagla(_kamD, ContentControl.ContentProperty, Acik("kamAcik") ? "y_kam_kapat" : "y_kam_ac");
            Ui.Renk(_kamD, Acik("kamAcik") ? "" : "kirmizi");
            _ses.SelectedIndex = a["sesKipi"]?.ToString() == "muzik" ? 1 : 0;
            // The switch button is shown only with at least two cameras and a Cihaz string
            // matching one of these names, ignoring case.
            _cevir.Visibility = G(_kam.Items.Count > 1 && System.Text.RegularExpressions.Regex.IsMatch(_k.Cihaz, "Android|iPhone|iPad|iOS", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            _odak.Visibility = G(Acik("odak"));
            _fener.Visibility = G(Acik("fener"));
            Ui.Renk(_fener, Acik("fenerAcik") ? "turuncu" : "");
            _zoomSatir.Visibility = G(a["zoom"] is JsonObject);
            // Zoom: kullanıcı tutarken veya kaydırma diziliyken üstüne yazma.
            if (a["zoom"] is JsonObject z && !_zoom.IsMouseCaptureWithin && !_zoomZaman.IsEnabled)
            {
                // A missing or non-numeric field reads as 1, so an empty zoom object gives a
                // 1-to-1 range.
                double Sayi(string ad) => z[ad] is JsonValue v && v.TryGetValue(out double d) ? d : 1;
                // Value is set after the bounds so it is coerced into the new range. ValueChanged
                // raised here is ignored through _dolduruyor.
                _zoom.Minimum = Sayi("en"); _zoom.Maximum = Sayi("cok"); _zoom.SmallChange = Sayi("adim"); _zoom.Value = Sayi("deger");
            }
        }
        // An open dropdown is left alone so the user's pick is not overwritten. A value missing
        // from Yukseklikler gives IndexOf -1, clamped to 0, so an EnYuk of 540 shows the first
        // item.
        if (!_enYuk.IsDropDownOpen) _enYuk.SelectedIndex = Math.Max(0, Array.IndexOf(Yukseklikler, _k.Ayar.EnYuk));
        if (!_kalite.IsDropDownOpen) _kalite.SelectedIndex = Math.Max(0, Array.IndexOf(Kaliteler, _k.Ayar.DonusKalite));
        if (!_enKbps.IsDropDownOpen)
        {
            // The signature is the active language plus any EnKbps not in Bantlar. With 2500 it is
            // just the language code; with 1200 it is the code followed by 1200. So a language
            // change or a new non-listed value rebuilds the list.
            string imza = Dil.Aktif + (Array.IndexOf(Bantlar, _k.Ayar.EnKbps) < 0 ? _k.Ayar.EnKbps.ToString() : "");
            if (_enKbps.Tag as string != imza)
            {
                _enKbps.Tag = imza;
                _enKbps.Items.Clear();
                // Distinct keeps a listed value from appearing twice, and a non-listed value is
                // added as the last item, which is then selected by its Tag.
                foreach (var v in Bantlar.Append(_k.Ayar.EnKbps).Distinct())
                    _enKbps.Items.Add(new ComboBoxItem { Content = v == 0 ? Dil.T("y_sinirsiz") : v >= 1000 ? $"{v / 1000.0:0.#} Mbit/s" : v + " kbit/s", Tag = v });
            }
            _enKbps.SelectedItem = _enKbps.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (int?)i.Tag == _k.Ayar.EnKbps);
        }
        _dolduruyor = false;
    }
}
