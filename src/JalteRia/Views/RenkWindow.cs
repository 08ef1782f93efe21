/*
 * Builds a color grading window for one guest at a time, with three color wheels, sliders, framing
 * controls and a LUT library. Every control writes through Ver, which copies the guest's current
 * color settings, applies one change and hands the copy to the engine with RenkAta. The engine's
 * change events trigger Yenile, which pushes the stored values back into the controls through the
 * _doldur callbacks. While that runs, the _dolduruyor flag stops control handlers from writing
 * again. The LUT list is rebuilt by ListeKur, and thumbnails are drawn in the background under a
 * version counter, so an older run stops once a newer one starts.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalteRia.Core;
using JalteRia.Core.Engine;
using JalteRia.Core.Renk;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.DataFormats;

namespace JalteRia.Views;

/// <summary>
/// Renk penceresi: üç renk tekerleği, temel kaydırıcılar, kadraj ve LUT kitaplığı;
/// sonuç canlı olarak önizlemede görülür.
/// </summary>
internal sealed class RenkWindow : Window
{
	/// <summary>
	/// Engine that owns every guest's settings; all reads and writes go through it.
	/// </summary>
	private readonly CallMotoru _m;
	/// <summary>
	/// Number of the guest being edited. It changes through KonukSec, and R and A read it each time
	/// they are used.
	/// </summary>
	private int _no;
	private readonly UniformGrid _konuklar = new() { Rows = 1 };
	/// <summary>
	/// One button per guest, in the same order as _m.Konuklar, so Yenile can match them by index.
	/// </summary>
	private readonly List<Button> _konukDugme = [];
	private readonly ToggleButton _acik;
	private readonly Border _goruntu = new() { Background = Ui.Siyah };
	private readonly TextBlock _durum = Ui.Metin("", "Orange", 12);
	/// <summary>
	/// Refresh callbacks registered by each slider row and wheel; Yenile runs them all to copy
	/// stored values into the controls.
	/// </summary>
	private readonly List<Action> _doldur = [];

	/// <summary>
	/// Read fresh from the engine on every access, so it follows the selected guest and never holds
	/// an old snapshot.
	/// </summary>
	private RenkAyari R => _m.K(_no).Ayar.Renk;
	private KonukAyari A => _m.K(_no).Ayar;

	/// <summary>Renk pencesini açar — zaten açıksa önüne getirir.</summary>
	public static void Ac(MainWindow w, CallMotoru m, int konuk)
		=> TekPencere.Goster<RenkWindow>("renk", () => new RenkWindow(w, m, konuk), p => p.KonukSec(konuk));

	/// <summary>
	/// Private so that windows are created only through Ac.
	/// </summary>
	private RenkWindow(MainWindow w, CallMotoru m, int konuk)
	{
		_m = m;
		_no = konuk;
		Owner = w;
		ShowInTaskbar = false;
		Style = (Style)Application.Current.FindResource("KoyuPencere");
		Ui.Bagla(this, TitleProperty, "renk");
		Ui.Kimlik(this, "renk-pencere");
		var ekran = SystemParameters.WorkArea;
		// Fits the default size inside the work area with a 40 px margin. For example, a 1366×728
		// area gives 1180×688.
		Width = Math.Min(1180, ekran.Width - 40);
		Height = Math.Min(860, ekran.Height - 40);
		MinWidth = 1000;
		MinHeight = 560;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		// Each button captures its own guest number in e, so a click selects that guest even
		// though the loop variable moves on.
		foreach (var k in m.Konuklar)
		{
			var e = k.No;
			var dugme = Ui.Kimlik(new Button { Height = 32, MinWidth = 110, MaxWidth = 190,
				Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(10, 0, 10, 0) }, $"renk-konuk{e}");
			dugme.Click += (_, _) => KonukSec(e);
			_konukDugme.Add(dugme);
			_konuklar.Children.Add(dugme);
		}

		_acik = Ui.Kimlik(new ToggleButton { Height = 32, MinWidth = 120, Padding = new Thickness(10, 0, 10, 0) }, "renk-acik");
		Ui.Bagla(_acik, ContentProperty, "renk_ac");
		// Passes ac: false so that the toggle's own checked state decides Acik, instead of Ver
		// forcing it on.
		_acik.Click += (_, _) => Ver(r => r.Acik = _acik.IsChecked == true, ac: false);

		// Runs the automatic color pass asynchronously and shows the text it returns in the status
		// bar.
		var oto = Ui.Dugme("renk_oto", "renk-oto", () => Ui.Baslat(async () => Yaz(await _m.RenkOtomatikAsync(_no))), "renk_oto_ipucu", Simge.Oto);
        // Replaces the guest's color settings with a fresh default RenkAyari, which also clears
        // the LUT choice.
        var sifirla = Ui.Dugme("sifirla", "renk-sifirla", () => _m.RenkAta(_no, new RenkAyari()), icon: Simge.Geri);
		var tumune = Ui.Dugme("renk_tumune", "renk-tumune", () =>
		{
			// Copying this guest's color settings to everyone changes other guests, so the user
			// must confirm first.
			if (KoyuMesaj.Goster(this, Dil.T("renk_tumune_onay", _no), "jalteRia", MessageBoxButton.YesNo,
				MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				_m.RenkTumune(_no);
				Yaz(Dil.T("renk_tumune_tamam"));
			}
		}, icon: Simge.Kisiler);
		foreach (var d in (Button[])[oto, sifirla, tumune]) d.Height = 32;
		// Copying to all guests means nothing with only one guest, so the button is hidden then.
		tumune.Visibility = m.KonukSayisi > 1 ? Visibility.Visible : Visibility.Collapsed;

		var araclar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		foreach (FrameworkElement d in (FrameworkElement[])[_acik, oto, sifirla, tumune]) { d.Margin = new Thickness(6, 0, 0, 0); araclar.Children.Add(d); }

		var kafa = new DockPanel { Margin = new Thickness(10), LastChildFill = true };
		DockPanel.SetDock(araclar, Dock.Right);
		kafa.Children.Add(araclar);
		_konuklar.HorizontalAlignment = HorizontalAlignment.Left;
		kafa.Children.Add(_konuklar);

		var g = new Border { Background = Ui.Siyah, BorderBrush = Ui.F("AlanKenar"), BorderThickness = new(1), MinHeight = 150, Child = new OranKutusu { Child = _goruntu } };

		var tekerlekler = new UniformGrid { Rows = 1, Margin = new(0, 8, 0, 2) };
		// Lift and gamma are neutral at 0 and gain at 1, so each wheel's channel range is its
		// neutral value ±1.
		tekerlekler.Children.Add(Tekerlek("r_lift", "lift", r => r.Lift, 0));
		tekerlekler.Children.Add(Tekerlek("r_gamma", "gamma", r => r.Gamma, 0));
		tekerlekler.Children.Add(Tekerlek("r_gain", "gain", r => r.Gain, 1));

		var temel = new StackPanel { Margin = new(10, 8, 10, 4) };
		temel.Children.Add(Kaydirici("r_isi", "isi", -1, 1, 0, () => R.Isi, (r, v) => r.Isi = v));
		temel.Children.Add(Kaydirici("r_tint", "tint", -1, 1, 0, () => R.RenkTonu, (r, v) => r.RenkTonu = v));
		temel.Children.Add(Kaydirici("r_pozlama", "pozlama", -2, 2, 0, () => R.Pozlama, (r, v) => r.Pozlama = v));
		temel.Children.Add(Kaydirici("r_kontrast", "kontrast", -1, 1, 0, () => R.Kontrast, (r, v) => r.Kontrast = v));
		// Black and white points use three decimals because their ranges are narrow.
		temel.Children.Add(Kaydirici("r_siyah", "siyah", -0.3, 0.3, 0, () => R.Siyah, (r, v) => r.Siyah = v, "0.000"));
		temel.Children.Add(Kaydirici("r_beyaz", "beyaz", 0.5, 1.5, 1, () => R.Beyaz, (r, v) => r.Beyaz = v, "0.000"));

		var doy = new StackPanel { Margin = new(10, 8, 10, 4) };
		doy.Children.Add(Kaydirici("r_ton", "ton", -1, 1, 0, () => R.Ton, (r, v) => r.Ton = v));
		doy.Children.Add(Kaydirici("r_doygunluk", "doygunluk", -1, 1, 0, () => R.Doygunluk, (r, v) => r.Doygunluk = v));

		var kad = new StackPanel { Margin = new(10, 8, 10, 4) };
		// Framing values are not part of RenkAyari, so these rows use the overload that calls
		// KadrajAta directly instead of Ver.
		kad.Children.Add(Kaydirici("k_yakinlik", "yakinlik", 1, 4, 1, () => A.Yakinlik, v => _m.KadrajAta(_no, yakinlik: v)));
		kad.Children.Add(Kaydirici("k_yatay", "yatay", -1, 1, 0, () => A.KaymaX, v => _m.KadrajAta(_no, kayX: v)));
		kad.Children.Add(Kaydirici("k_dikey", "dikey", -1, 1, 0, () => A.KaymaY, v => _m.KadrajAta(_no, kayY: v)));

		var sag = new StackPanel();
		sag.Children.Add(Kutu("r_tekerlek", doy));
		var kadrajKutu = Kutu("kadraj", kad);
		kadrajKutu.Margin = new(0, 8, 0, 0);
		sag.Children.Add(kadrajKutu);

		var ust = Ui.Sutunlar((Kutu("r_temel", temel), "*"), (sag, "*"));
		ust.Margin = new(0, 8, 0, 0);
		var ustParca = new StackPanel();
		ustParca.Children.Add(tekerlekler);
		ustParca.Children.Add(ust);
		var ayarKaydir = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = ustParca };
		var ayarlar = new DockPanel();
		DockPanel.SetDock(ayarKaydir, Dock.Bottom);
		ayarlar.Children.Add(ayarKaydir);
		ayarlar.Children.Add(g);
		// Caps the scrollable settings area so the preview above it keeps about 170 px. For
		// example, a 700 px panel allows 530 px of settings, and the cap never drops below 160.
		ayarlar.SizeChanged += (_, e) => ayarKaydir.MaxHeight = Math.Max(160, e.NewSize.Height - 170);

		// --- LUT ---
		_liste = Ui.Kimlik(new ListBox { BorderThickness = new(0), Background = System.Windows.Media.Brushes.Transparent, AllowDrop = true }, "lut-liste");
		ScrollViewer.SetHorizontalScrollBarVisibility(_liste, ScrollBarVisibility.Disabled);
		_liste.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
		// Ignores selection changes caused by ListeKur or Yenile. Each item's Tag holds the LUT
		// id, and the empty string means no LUT.
		_liste.SelectionChanged += (_, _) =>
		{
			if (_dolduruyor || _liste.SelectedItem is not ListBoxItem li || li.Tag is not string kimlik) return;
			Ver(r =>
			{
				r.Lut = kimlik;
				// Choosing a real LUT turns color on and raises a zero strength to 1 so the LUT
				// shows at once. Choosing "none" leaves Acik as it is.
				if (kimlik.Length > 0 && r.LutGuc <= 0) r.LutGuc = 1;
			}, kimlik.Length > 0);
		};
		var lutGuc = Kaydirici("lut_guc", "lutguc", 0, 1, 1, () => R.LutGuc, (r, v) => r.LutGuc = v);
		lutGuc.Margin = new(10, 8, 10, 0);

		var tumu = Ui.Dugme("lut_tumune", "lut-tumune", () =>
		{
			// LutTumune returns an error text or null; null means success, so the success message
			// is shown instead.
			var hata = _m.LutTumune(R.Lut, R.LutGuc);
			Yaz(hata ?? Dil.T("lut_tumune_tamam"));
		}, "lut_tumune_ipucu", Simge.Kisiler);
		tumu.Visibility = m.KonukSayisi > 1 ? Visibility.Visible : Visibility.Collapsed;
		Ui.Renk(tumu, "turuncu");
		tumu.Height = 34;
		tumu.FontWeight = FontWeights.SemiBold;
		var surukle = Ui.Yazi("lut_surukle", "Text2", 11);
		surukle.TextWrapping = TextWrapping.Wrap;
		surukle.TextTrimming = TextTrimming.None;
		surukle.Margin = new(0, 0, 0, 8);
		var ic = new UniformGrid { Columns = 2, Margin = new(0, 0, 0, 6) };
        var iceAktar = Ui.Dugme("lut_ice", "lut-ice", IceAktar, icon: Simge.Indir);
        var kaydet = Ui.Dugme("lut_kaydet", "lut-kaydet", GorunumKaydet, "lut_kaydet_not", Simge.Kaydet);
        iceAktar.Margin = new(0, 0, 3, 0);
		kaydet.Margin = new(3, 0, 0, 0);
		ic.Children.Add(iceAktar);
		ic.Children.Add(kaydet);
		var altPanel = new StackPanel { Margin = new(10, 6, 10, 10) };
		altPanel.Children.Add(surukle);
		altPanel.Children.Add(ic);
		altPanel.Children.Add(tumu);
		var lutlar = new DockPanel { Background = System.Windows.Media.Brushes.Transparent, AllowDrop = true };
		DockPanel.SetDock(lutGuc, Dock.Top);
		DockPanel.SetDock(altPanel, Dock.Bottom);
		lutlar.Children.Add(lutGuc);
		lutlar.Children.Add(altPanel);
		lutlar.Children.Add(_liste);
		var lutKutu = Ui.Kutu(Baslik("lut_baslik"), lutlar);
		lutKutu.Width = 330;

		AllowDrop = true;
		// Only file drops are accepted; anything else shows the no-drop cursor.
		DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
		Drop += (_, e) =>
		{
			// Dropped paths go to Ekle, which also expands folders.
			if (e.Data.GetData(DataFormats.FileDrop) is string[] dosyalar) Ekle(dosyalar);
			e.Handled = true;
		};

		var govde = Ui.Sutunlar((ayarlar, "*"), (lutKutu, "auto"));
		govde.Margin = new(10, 0, 10, 0);
		lutKutu.Margin = new(8, 0, 0, 0);
		var kok = new DockPanel();
		var dipBar = new Border { Padding = new(12, 4, 12, 6), MinHeight = 28,
			Child = Ui.Kimlik(_durum, "renk-durum") };
		DockPanel.SetDock(kafa, Dock.Top);
		DockPanel.SetDock(dipBar, Dock.Bottom);
		kok.Children.Add(kafa);
		kok.Children.Add(dipBar);
		kok.Children.Add(govde);
		Content = kok;

		// The status text clears itself when the timer fires; Yaz restarts the timer for each new
		// message.
		_durumZaman.Tick += (_, _) => { _durumZaman.Stop(); _durum.Text = ""; };
		// Escape closes the window unless a text box has focus, so typing in a value box is not
		// cut short.
		KeyDown += (_, e) => { if (e.Key == Key.Escape && Keyboard.FocusedElement is not TextBox) Close(); };
		// Clicking empty space removes focus from a value box, which fires its LostKeyboardFocus
		// handler and applies the typed value.
		MouseDown += (_, _) => { if (Keyboard.FocusedElement is TextBox) Keyboard.ClearFocus(); };
		// These subscriptions are removed in Closed so that the engine and the static library and
		// language events stop calling a closed window.
		m.Degisti += YenileIste;
		m.MotorBasladi += OnizlemeKur;
		LutKitapligi.Degisti += ListeIste;
		Dil.Degisti += ListeIste;
		Closed += (_, _) => { m.Degisti -= YenileIste; m.MotorBasladi -= OnizlemeKur;
			// Bumping the version ends any running thumbnail loop at its next check.
			LutKitapligi.Degisti -= ListeIste; Dil.Degisti -= ListeIste; _kucukSurum++; };

		// Runs the first preview setup, refresh and list build for the starting guest.
		KonukSec(konuk);
	}

	private static TextBlock Baslik(string anahtar)
	{
		var y = Ui.Yazi(anahtar, "Text1", 13);
		y.FontWeight = FontWeights.SemiBold;
		return y;
	}

	private static Border Kutu(string anahtar, UIElement ic) => Ui.Kutu(Baslik(anahtar), ic);

	private readonly DispatcherTimer _durumZaman = new() { Interval = TimeSpan.FromSeconds(6) };

	/// <summary>
	/// Empty messages are ignored so that a null or blank result does not wipe the current status.
	/// Each message stays six seconds from its last write.
	/// </summary>
	private void Yaz(string s)
	{
		if (string.IsNullOrEmpty(s)) return;
		_durum.Text = s;
		_durum.ToolTip = s;
		_durumZaman.Stop();
		_durumZaman.Start();
	}

	/// <summary>
	/// Order matters: the preview and controls follow the new _no first, then the LUT list and
	/// thumbnails are rebuilt with that guest's settings.
	/// </summary>
	private void KonukSec(int n)
	{
		_no = n;
		OnizlemeKur();
		Yenile();
		ListeKur();
	}

	/// <summary>Önizlemeyi bu konuğun giriş kaynağına bağlar.</summary>
	private void OnizlemeKur()
	{
		// Posted to the dispatcher because engine start events may arrive while the window is
		// still being built. If the engine is not ready, the preview is cleared.
		Dispatcher.BeginInvoke(() =>
		{
			if (IsLoaded || IsInitialized)
				_goruntu.Child = _m.MotorHazir ? new GpuOnizlemeHost(_m.OnizlemeAdi(MotorSunucusu.Kaynak(_no))) : null;
		});
	}

	/// <summary>
	/// Works on a copy so the stored settings change only through RenkAta. Any edit turns color on
	/// unless ac is false, which the toggle and the wheel reset buttons use.
	/// </summary>
	private void Ver(Action<RenkAyari> degistir, bool ac = true)
	{
		if (_dolduruyor) return;
		var ayar = R.Kopya();
		degistir(ayar);
		if (ac) ayar.Acik = true;
		_m.RenkAta(_no, ayar);
	}

	/// <summary>
	/// Adapter that turns a RenkAyari field setter into a value callback routed through Ver.
	/// </summary>
	private FrameworkElement Kaydirici(string anahtar, string id, double enAz, double enCok, double notr,
		Func<double> al, Action<RenkAyari, double> ver, string bicim = "0.00")
		=> Kaydirici(anahtar, id, enAz, enCok, notr, al, v => Ver(r => ver(r, v)), bicim);

	/// <summary>
	/// Değer kutulu, sıfırlamalı kaydırıcı satırı.
	/// Kaydırıcıda çift tık ayarı öntanımlı değerine döndürür.
	/// Kutuya yazılan değer Enter'la ya da alandan çıkınca alınır ve ölçeğe sığar.
	/// </summary>
	private Grid Kaydirici(string anahtar, string id, double enAz, double enCok, double notr,
		Func<double> al, Action<double> ver, string bicim = "0.00")
	{
		// Steps are 1/200 and 1/20 of the range. For example, -1..1 gives 0.01 and 0.1, and -2..2
		// gives 0.02 and 0.2.
		var s = Ui.Kimlik(new Slider
		{
			Minimum = enAz, Maximum = enCok, IsMoveToPointEnabled = true,
			SmallChange = (enCok - enAz) / 200, LargeChange = (enCok - enAz) / 20,
			VerticalAlignment = VerticalAlignment.Center
		}, "renk-" + id);
		var k = Ui.Kimlik(new TextBox { Width = 54, Height = 24, TextAlignment = TextAlignment.Right,
			VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) }, $"renk-{id}-deger");
		// True while the refresh code sets the slider itself, so that ValueChanged does not send
		// the value back to the engine.
		var ic = false;
		s.ValueChanged += (_, e) =>
		{
			if (ic || _dolduruyor) return;
			// Rounded to three decimals before it is shown or stored; the text box is left alone
			// while the user is typing in it.
			var v = Math.Round(e.NewValue, 3);
			if (!k.IsKeyboardFocused) k.Text = v.ToString(bicim, CultureInfo.CurrentCulture);
			ver(v);
		};
		s.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
		{
			if (e.ClickCount != 2) return;
			// Handled stops the slider from jumping to the click point. The reset is posted at
			// Input priority so it runs after the slider has finished with the click.
			e.Handled = true;
			Dispatcher.BeginInvoke(() => ver(notr), System.Windows.Threading.DispatcherPriority.Input);
		}), true);
		void Uygula()
		{
			// Accepts a comma or a dot as the decimal mark, then clamps to the range. For example,
			// typing "2,5" for contrast becomes 2.5 and is clamped to 1. Values within 0.0005 of
			// the stored one, and unparsable text, only restore the box.
			if (double.TryParse(k.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
				&& Math.Abs(Math.Clamp(v, enAz, enCok) - al()) > 0.0005)
				ver(Math.Clamp(v, enAz, enCok));
			else k.Text = al().ToString(bicim, CultureInfo.CurrentCulture);
		}
		k.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Uygula(); Keyboard.ClearFocus(); } };
		k.LostKeyboardFocus += (_, _) => Uygula();
		_doldur.Add(() =>
		{
			var v = al();
			// Skips moving the slider while the user is dragging it, so a refresh cannot snap it
			// back under the mouse. The 0.0005 tolerance avoids rewriting values that are already
			// equal.
			if (!s.IsMouseCaptureWithin && Math.Abs(s.Value - v) > 0.0005)
			{
				ic = true;
				s.Value = v;
				ic = false;
			}
			if (!k.IsKeyboardFocused) k.Text = v.ToString(bicim, CultureInfo.CurrentCulture);
		});
		var y = Ui.Yazi(anahtar, "Text2", 12);
		var geri = Ui.SimgeDugme(Simge.Geri, $"renk-{id}-sifirla", "sifirla", () => ver(notr));
		geri.Width = 26;
		geri.Height = 24;
		geri.FontSize = 11;
		var satir = Ui.Sutunlar((y, "108"), (s, "*"), (k, "auto"), (geri, "auto"));
		satir.MinHeight = 28;
		satir.Margin = new(0, 0, 0, 2);
		return satir;
	}

	/// <summary>
	/// Renk tekerleği: yanında parlaklık çubuğu, altında üç kanalın değer kutuları.
	/// </summary>
	private FrameworkElement Tekerlek(string anahtar, string id, Func<RenkAyari, double[]> dizi, double notr)
	{
		// The brightness bar covers neutral ±1, the same range as each channel, so it can stand
		// for their common level.
		var teker = Ui.Kimlik(new RenkTekerlegi(), "renk-" + id + "-teker");
		var parlak = Ui.Kimlik(new DikeyCubuk { Width = 20, Min = notr - 1, Max = notr + 1,
			Margin = new Thickness(8, 1, 0, 1) }, "renk-" + id + "-parlak");
		var kutular = new TextBox[3];

		void TekerVer()
		{
			// The wheel point gives one offset per channel. Each channel becomes brightness plus
			// its offset, clamped to neutral ±1 and rounded to 4 decimals.
			var k = RenkTekerlegi.Kayma(teker.Nokta, 1);
			Ver(r =>
			{
				var d = dizi(r);
				for (var i = 0; i < 3; i++)
					d[i] = Math.Round(Math.Clamp(parlak.Deger + k[i], notr - 1, notr + 1), 4);
			});
		}
		void Doldur()
		{
			var d = dizi(R);
			// Does not move the wheel or bar while the user is dragging it. The bar shows the
			// channel average; for example, gain [1.2, 1.0, 0.8] sets it to 1.0.
			if (!teker.IsMouseCaptured)
				teker.Nokta = RenkTekerlegi.Noktaya(d[0] - notr, d[1] - notr, d[2] - notr, 1);
			if (!parlak.IsMouseCaptured && !teker.IsMouseCaptured) parlak.Deger = (d[0] + d[1] + d[2]) / 3;
			for (var i = 0; i < 3; i++)
				if (!kutular[i].IsKeyboardFocused)
					kutular[i].Text = d[i].ToString("0.00", CultureInfo.CurrentCulture);
		}
		teker.Degisti += _ => TekerVer();
		parlak.Degisti += _ => TekerVer();
		_doldur.Add(Doldur);

		var kutuSatiri = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 6, 0, 0) };
		for (var i = 0; i < 3; i++)
		{
			// Copies the loop index so each box's handlers keep their own channel.
			var kanal = i;
			var t = kutular[i] = Ui.Kimlik(new TextBox { Width = 50, Height = 24, TextAlignment = TextAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(2, 0, 2, 0),
				Margin = new Thickness(i == 0 ? 0 : 6, 0, 0, 0) }, $"renk-{id}-{"rgb"[i]}");
			void Uygula()
			{
				var d = dizi(R);
				// Same parsing rules as the slider boxes, but clamped to the wheel's neutral ±1
				// range and compared against the stored channel value.
				if (double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
					&& Math.Abs(Math.Clamp(v, notr - 1, notr + 1) - d[kanal]) > 0.0005)
					Ver(r => dizi(r)[kanal] = Math.Clamp(v, notr - 1, notr + 1));
				else t.Text = d[kanal].ToString("0.00", CultureInfo.CurrentCulture);
			}
			t.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Uygula(); Keyboard.ClearFocus(); } };
			t.LostKeyboardFocus += (_, _) => Uygula();
			kutuSatiri.Children.Add(t);
		}

		var geri = Ui.SimgeDugme(Simge.Geri, $"renk-{id}-sifirla", "sifirla", () =>
			Ver(r => { var d = dizi(r); for (var i = 0; i < 3; i++) d[i] = notr; }, ac: false));
		geri.Width = 26;
		geri.Height = 24;
		geri.FontSize = 11;
		var tekerlekSatiri = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
		tekerlekSatiri.Children.Add(teker);
		tekerlekSatiri.Children.Add(parlak);
		var altSatir = new DockPanel { Margin = new(6, 0, 6, 4), LastChildFill = true };
		DockPanel.SetDock(geri, Dock.Right);
		altSatir.Children.Add(geri);
		var etiket = Baslik(anahtar);
		etiket.TextAlignment = TextAlignment.Center;
		altSatir.Children.Add(etiket);
		var parca = new StackPanel { Margin = new(4, 0, 4, 0) };
		parca.Children.Add(altSatir);
		parca.Children.Add(tekerlekSatiri);
		parca.Children.Add(kutuSatiri);
		return parca;
	}

	// ------------------------------------------------------------------ LUT

	private readonly ListBox _liste;
	/// <summary>
	/// True while Yenile or ListeKur write into controls; handlers and Ver return early while it is
	/// set.
	/// </summary>
	private bool _dolduruyor;

	/// <summary>
	/// Thumbnail run version; each new run and the window's closing increment it, so older loops
	/// stop.
	/// </summary>
	private int _kucukSurum;

	/// <summary>
	/// 1 while a refresh is queued; bursts of change events then cause only one Yenile.
	/// </summary>
	private int _yenileBekliyor;

	private void YenileIste()
	{
		// Interlocked.Exchange lets only the first caller queue work. The flag is cleared before
		// Yenile runs, so changes made during the refresh queue another one.
		if (Interlocked.Exchange(ref _yenileBekliyor, 1) == 1) return;
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
			new Action(() => { Volatile.Write(ref _yenileBekliyor, 0); Yenile(); }));
	}

	private void ListeIste() => Dispatcher.BeginInvoke(ListeKur);

	private void Yenile()
	{
		_dolduruyor = true;
		// Konuk düğmeleri: ad bilinirse «1 · Konuk Adı» olarak yazılır.
		for (var i = 0; i < _konukDugme.Count; i++)
		{
			var k = _m.Konuklar[i];
			// Shows "number · name" when the guest has a display name, otherwise the localized
			// guest-number text. Content is reassigned only when it differs.
			var ad = k.GorunenAd.Length > 0 ? $"{k.No} · {k.GorunenAd}" : Dil.T("konuk_no", k.No);
			if (_konukDugme[i].Content as string != ad) _konukDugme[i].Content = ad;
			Ui.Renk(_konukDugme[i], k.No == _no ? "turuncu" : "");
		}
		_acik.IsChecked = R.Acik;
		foreach (var f in _doldur) f();
		// Leaves the LUT selection alone while the mouse is pressed in the list, so a click in
		// progress is not overridden.
		if (!_liste.IsMouseCaptureWithin) SeciliGoster();
		_dolduruyor = false;
	}

	private void SeciliGoster()
	{
		// If no item matches the current LUT id, se is null and the selection is cleared.
		var se = _liste.Items.Cast<ListBoxItem>().FirstOrDefault(i => (string?)i.Tag == R.Lut);
		if (!ReferenceEquals(_liste.SelectedItem, se)) _liste.SelectedItem = se;
	}

	private void ListeKur()
	{
		_dolduruyor = true;
		// Rebuilt from scratch; the empty-id "none" item always comes first.
		_liste.Items.Clear();
		var resimler = new List<(string kimlik, Image resim)>();
		void Koy(string kimlik, string ad, bool hazir)
		{
			var resim = new Image { Width = 132, Height = 74, Stretch = System.Windows.Media.Stretch.Fill };
			RenderOptions.SetBitmapScalingMode(resim, BitmapScalingMode.Linear);
			var etiket = Ui.Metin(ad, "Text1", 11.5);
			etiket.TextAlignment = TextAlignment.Center;
			etiket.Width = 132;
			etiket.Margin = new(0, 4, 0, 0);
			var icerik = new StackPanel();
			icerik.Children.Add(new Border { Background = Ui.Siyah, Child = resim });
			icerik.Children.Add(etiket);
			var li = Ui.Kimlik(new ListBoxItem { Content = icerik, Tag = kimlik,
				Padding = new Thickness(5), Margin = new(2), ToolTip = ad }, "lut-" + (kimlik.Length == 0 ? "yok" : kimlik));
			AutomationProperties.SetName(li, ad);
			// The "none" item gets no context menu. Built-in LUTs (hazir) get only the all-guests
			// and export entries; see Menu.
			if (kimlik.Length > 0) li.ContextMenu = Menu(kimlik, ad, hazir);
			_liste.Items.Add(li);
			resimler.Add((kimlik, resim));
		}
		Koy("", Dil.T("lut_yok_sec"), true);
		foreach (var o in LutKitapligi.Liste()) Koy(o.Kimlik, o.Ad, o.Hazir);
		SeciliGoster();
		_dolduruyor = false;
		// Thumbnails are started without awaiting them, so the list appears at once and the images
		// fill in later.
		_ = KucukleriYapAsync(resimler);
	}

	private async Task KucukleriYapAsync(List<(string kimlik, Image resim)> resimler)
	{
		// Captures the version, guest and a copy of the settings, so every thumbnail in one run
		// uses the same state even if the user switches guests.
		var surum = ++_kucukSurum;
		var konuk = _no;
		var ayar = R.Kopya();
		// Uses a sample frame for this guest when one is available, otherwise the library's
		// built-in image.
		var ornek = await _m.Web.OrnekAlAsync(konuk) ?? LutKitapligi.OrnekGorsel();
		foreach (var (kimlik, resim) in resimler)
		{
			if (surum != _kucukSurum) return;
			// Each preview is computed on the thread pool. Its result is dropped if it is null or
			// if a newer run has started meanwhile.
			var piksel = await Task.Run(() => LutKitapligi.Onizle(ornek, ayar, kimlik));
			if (piksel == null || surum != _kucukSurum) continue;
			// The pixels are 96×54 RGB24, so each row takes 96 × 3 = 288 bytes. Freezing lets the
			// bitmap be used freely once it is assigned.
			var kaynak = BitmapSource.Create(96, 54, 96, 96, PixelFormats.Rgb24, null, piksel, 288);
			kaynak.Freeze();
			resim.Source = kaynak;
		}
	}

	private ContextMenu Menu(string kimlik, string ad, bool hazir)
	{
		var m = new ContextMenu();
		void Ekle(string anahtar, string id, System.Action f)
		{
			var b = Ui.Kimlik(new MenuItem { Header = Dil.T(anahtar) }, id);
			// Any exception from an action is shown in the status bar instead of escaping the menu
			// click.
			b.Click += (_, _) => { try { f(); } catch (Exception ex) { Yaz(ex.Message); } };
			m.Items.Add(b);
		}
		if (_m.KonukSayisi > 1)
			Ekle("lut_tumune", "lut-menu-tumune", () => Yaz(_m.LutTumune(kimlik, R.Lut == kimlik ? R.LutGuc : 1) ?? Dil.T("lut_tumune_tamam")));
		Ekle("lut_disa", "lut-menu-disa", () =>
		{
			var d = new Microsoft.Win32.SaveFileDialog { Filter = "LUT (*.cube)|*.cube", FileName = LutKitapligi.AdTemizle(ad) + ".cube" };
			if (d.ShowDialog(this) == true) LutKitapligi.DisaAktar(kimlik, d.FileName);
		});
		// Built-in LUTs stop here and cannot be renamed or deleted.
		if (hazir) return m;
		Ekle("lut_ad_degis", "lut-menu-ad", () =>
		{
			var y = MetinSor.Goster(this, Dil.T("lut_ad_degis").TrimEnd('…'), Dil.T("lut_ad"), ad);
			if (y == null) return;
			var temiz = LutKitapligi.AdTemizle(y.Metin);
			// A blank or unchanged name does nothing. A null result from LutAdDegis is reported as
			// invalid.
			if (temiz.Length > 0 && temiz != ad && _m.LutAdDegis(kimlik, temiz) == null)
				Yaz(Dil.T("hata_gecersiz"));
		});
		Ekle("lut_sil", "lut-menu-sil", () =>
		{
			if (KoyuMesaj.Goster(this, Dil.T("lut_sil_onay", ad), "jalteRia", MessageBoxButton.YesNo,
				MessageBoxImage.Warning) == MessageBoxResult.Yes) _m.LutSil(kimlik);
		});
		return m;
	}

	private void IceAktar()
	{
		// The first filter entry lists .cube, .3dl and .png files; the second allows any file.
		var d = new Microsoft.Win32.OpenFileDialog { Filter = Dil.T("lut_dosyalari") + "|*.cube;*.3dl;*.png|*.*|*.*", Multiselect = true };
		if (d.ShowDialog(this) == true) Ekle(d.FileNames);
	}

	/// <summary>
	/// İçe alır — KLASÖR verilirse içindeki tüm .cube/.3dl dosyaları dolaşılır.
	/// </summary>
	private void Ekle(string[] dosyalar)
	{
		Ui.Baslat(async () =>
		{
			var hatalar = new List<string>();
			var son = "";
			var n = 0;
			await Task.Run(() =>
			{
				// Folders are searched recursively for .cube or .3dl files, with the extension
				// compared in lower case. Paths that are not folders are passed on as given,
				// whatever their extension.
				var adaylar = from x in dosyalar
					from y in Directory.Exists(x)
						? Directory.GetFiles(x, "*", SearchOption.AllDirectories).Where(y =>
							Path.GetExtension(y).ToLowerInvariant() is ".cube" or ".3dl")
						: [x]
					select y;
				foreach (var y in adaylar)
				{
					// A failed file is logged and noted, and the import goes on with the rest. son
					// holds the id of the last successful import.
					try { son = LutKitapligi.IceAktar(y); n++; }
					catch (Exception ex)
					{
						Gunluk.Yaz($"LUT içe aktarılamadı ({y}): {ex.Message}");
						hatalar.Add(Dil.T("lut_eklenemedi", Path.GetFileName(y)));
					}
				}
			});
			// After the background work ends, the engine is told about the new LUTs, and the
			// status shows the count plus at most three error messages.
			_m.Bildir();
			Yaz(string.Join("  ·  ", (n > 0 ? new[] { Dil.T("lut_eklendi", n) } : []).Concat(hatalar.Take(3))));
			// A single item that imports exactly one LUT is applied to this guest at full strength
			// right away.
			if (n == 1 && dosyalar.Length == 1) Ver(r => { r.Lut = son; r.LutGuc = 1; });
		});
	}

	private void GorunumKaydet()
	{
		var y = MetinSor.Goster(this, Dil.T("lut_kaydet").TrimEnd('…'), Dil.T("lut_ad"), "",
			Dil.T("lut_kaydet_not"), _m.KonukSayisi > 1 ? Dil.T("lut_hemen_tumune") : null);
		if (y == null) return;
		var ad = LutKitapligi.AdTemizle(y.Metin);
		// An empty name after cleaning is rejected with a message.
		if (ad.Length == 0) { Yaz(Dil.T("lut_ad_gerek")); return; }
		// Saving over an existing name needs confirmation. Declining, or closing the prompt,
		// cancels the save.
		if (LutKitapligi.Var(ad) && KoyuMesaj.Goster(this, Dil.T("lut_ustune", ad), "jalteRia",
			MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
		try
		{
			// y.Secenek is the prompt's extra option, offered only with more than one guest; when
			// set, the saved look is applied to all guests as well.
			_m.LutKaydet(_no, ad, y.Secenek);
			Yaz(Dil.T("lut_kaydedildi", ad) + (y.Secenek ? " " + Dil.T("lut_tumune_tamam") : ""));
		}
		catch (Exception ex) { Yaz(ex.Message); }
	}
}
