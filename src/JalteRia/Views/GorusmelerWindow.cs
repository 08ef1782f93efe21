/*
 * Shows the stored call records in a read-only table and lets the user export them to CSV or
 * delete them all. Ac reuses one window through TekPencere and calls Doldur to refresh it. Doldur
 * reloads the records within the retention period from GorusmeKaydi into _liste. It then builds
 * display rows, updates the summary line and enables the buttons. The CSV export and the delete
 * both work from that loaded state, and the delete calls Doldur again afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using JalteRia.Core;

namespace JalteRia.Views;

/// <summary>Görüşme geçmişi: kayıtlı görüşmeler tablo hâlinde; CSV'ye kaydetme ve tümünü silme.</summary>
internal sealed class GorusmelerWindow : Window
{
    /// <summary>Tablonun bir satırı; süreler ve tarihler gösterilecek biçimde, sıralama ham değerle.</summary>
    public sealed record Satir(Gorusme G, string Baslangic, string Bitis, string Sure, string Yayin, string Foto, string Yol);

    private readonly CallMotoru _m;
    private readonly DataGrid _tablo;
    private readonly TextBlock _ozet = Ui.Metin("", "Text2");
    private readonly Button _csv, _sil;
    /// <summary>
    /// The records behind the rows currently shown. CsvKaydet exports exactly this list, so the
    /// file matches the last load and not any later change to the store.
    /// </summary>
    private List<Gorusme> _liste = [];

    /// <summary>Açıksa öne getirip listeyi tazeler.</summary>
    public static void Ac(MainWindow w, CallMotoru m) =>
        TekPencere.Goster<GorusmelerWindow>("gorusmeler", () => new GorusmelerWindow(w, m), p => p.Doldur());

    private GorusmelerWindow(MainWindow w, CallMotoru m)
    {
        _m = m;
        Owner = w;
        ShowInTaskbar = false;
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Ui.Bagla(this, TitleProperty, "gorusmeler");
        Ui.Kimlik(this, "gorusmeler-pencere");
        Width = 1180; Height = 580; MinWidth = 640; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _tablo = Ui.Kimlik(new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Ui.F("Yuzey"), RowBackground = Ui.F("Yuzey"), AlternatingRowBackground = Ui.F("Bg2"),
            Foreground = Ui.F("Text1"), BorderBrush = Ui.F("AlanKenar"), HorizontalGridLinesBrush = Ui.F("Border2"),
            Margin = new Thickness(10, 10, 10, 0),
        }, "gorusmeler-tablo");
        // Gives the column headers the window's theme brushes and padding, in place of the default
        // header look.
        var baslik = new Style(typeof(DataGridColumnHeader));
        baslik.Setters.Add(new Setter(BackgroundProperty, Ui.F("BgTitle")));
        baslik.Setters.Add(new Setter(ForegroundProperty, Ui.F("Text2")));
        baslik.Setters.Add(new Setter(BorderBrushProperty, Ui.F("Border2")));
        baslik.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0, 0, 1, 1)));
        baslik.Setters.Add(new Setter(PaddingProperty, new Thickness(6, 4, 6, 4)));
        _tablo.ColumnHeaderStyle = baslik;
        // The same columns and header texts as the CSV file (GorusmeKaydi.Csv).
        foreach (var (anahtar, yol, sira) in new[]
        {
            ("gk_baslangic", "Baslangic", "G.Baslangic"), ("gk_bitis", "Bitis", "G.Bitis"), ("gk_konuk", "G.No", "G.No"),
            ("gk_ad", "G.Ad", "G.Ad"), ("gk_cihaz", "G.Cihaz", "G.Cihaz"), ("gk_sure", "Sure", "G.BagliSn"),
            ("gk_yayin", "Yayin", "G.YayinSn"), ("gk_kopma", "G.Kopma", "G.Kopma"), ("gk_foto", "Foto", "G.FotoSn"),
            ("gk_en_iyi", "G.EnIyiYuk", "G.EnIyiYuk"), ("gk_en_kotu", "G.EnKotuYuk", "G.EnKotuYuk"), ("gk_fps", "G.OrtFps", "G.OrtFps"),
            ("gk_kbps", "G.OrtKbps", "G.OrtKbps"), ("gk_rtt", "G.OrtRtt", "G.OrtRtt"), ("gk_kayip", "G.Kayip", "G.Kayip"), ("gk_yol", "Yol", "Yol"),
        })
            _tablo.Columns.Add(new DataGridTextColumn { Header = Dil.T(anahtar), Binding = new Binding(yol), SortMemberPath = sira });

        _csv = Ui.Dugme("gk_csv", "gorusmeler-csv", CsvKaydet, null, Simge.Kaydet);
        _sil = Ui.Dugme("gk_hepsini_sil", "gorusmeler-sil", HepsiniSil, null, Simge.Sil);
        var kapat = Ui.Dugme("kapat", "gorusmeler-kapat", Close, null, Simge.Kapat);
        // IsCancel lets the Esc key close the window through this button.
        kapat.IsCancel = true;
        Ui.Kimlik(_ozet, "gorusmeler-ozet");
        var alt = Ui.Sutunlar((_ozet, "*"), (_csv, "auto"), (_sil, "auto"), (kapat, "auto"));
        alt.Margin = new Thickness(10);

        var dp = new DockPanel();
        // The bottom bar must be added before the table: a DockPanel's last child fills the space
        // left over, so this order makes the table take the rest of the window.
        DockPanel.SetDock(alt, Dock.Bottom);
        dp.Children.Add(alt);
        dp.Children.Add(_tablo);
        Content = dp;
        Doldur();
    }

    /// <summary>Ayarlardaki saklama süresi içindeki görüşmeleri yeniden okur.</summary>
    private void Doldur()
    {
        // GorusmeGun from the settings is passed as the retention period in days.
        _liste = GorusmeKaydi.Liste(_m.Ayarlar.GorusmeGun);
        // ToLocalTime treats a DateTime of Unspecified kind as UTC, so the stored times are
        // expected to be UTC or marked as such.
        static string Tarih(DateTime t) => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        // Each row keeps the raw Gorusme, so the columns' SortMemberPath can sort on numbers and
        // dates. The formatted text would otherwise be compared character by character.
        _tablo.ItemsSource = _liste.Select(g => new Satir(g, Tarih(g.Baslangic), Tarih(g.Bitis), GorusmeKaydi.Sure(g.BagliSn),
            GorusmeKaydi.Sure(g.YayinSn), GorusmeKaydi.Sure(g.FotoSn), Dil.T(g.Aktarma ? "yol_aktarma" : "yol_dogrudan"))).ToList();
        // The summary gives the record count and the total connected time. When call recording is
        // off, it adds a note naming the settings page and option that turn it on.
        _ozet.Text = Dil.T("gk_ozet", _liste.Count, GorusmeKaydi.Sure(_liste.Sum(g => g.BagliSn)))
            + (_m.Ayarlar.GorusmeKaydi ? "" : "  ·  " + Dil.T("gk_kayit_kapali", Dil.T("ayarlar"), Dil.T("ayar_gorusme")));
        // With no records there is nothing to export or delete, so both buttons are disabled.
        _csv.IsEnabled = _sil.IsEnabled = _liste.Count > 0;
    }

    private void CsvKaydet()
    {
        var d = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = $"jalteria-{DateTime.Now:yyyy-MM-dd}.csv" };
        if (d.ShowDialog(this) != true) return;
        // A write failure, such as a locked file or a denied path, is shown as an error message
        // instead of escaping the click handler.
        try { File.WriteAllBytes(d.FileName, GorusmeKaydi.Csv(_liste)); }
        catch (Exception ex) { KoyuMesaj.Goster(this, ex.Message, "jalteRia", icon: MessageBoxImage.Error); }
    }

    private void HepsiniSil()
    {
        // Anything but an explicit Yes leaves the records untouched.
        if (KoyuMesaj.Goster(this, Dil.T("gk_sil_onay"), "jalteRia", MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        GorusmeKaydi.HepsiniSil();
        // Reloading after the delete empties the table, resets the summary and disables both
        // buttons.
        Doldur();
    }
}
