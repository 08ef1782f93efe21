/*
 * Shows a startup splash with a progress bar on its own STA thread and dispatcher while the
 * calling thread keeps loading. Callers report stage percentages through Adim or Bildir, which
 * only update the shared target and status text. A 16 ms render timer on the splash thread eases
 * the drawn value toward that target. AnaPencere cloaks the main window through DWM until loading
 * ends, and modal dialogs on the calling thread hide the splash and uncloak the main window
 * meanwhile. HazirAsync warms common controls, waits for the main dispatcher to settle and calls
 * Bitir, which a 120 s timer also triggers and which runs only once.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Selvabex;
using System.Windows.Threading;
using Selvabex.Lisanslama;

namespace Selvabex.Arayuz;

/// <summary>
/// Acilista ayri bir is parcaciginda gosterilen, ilerleme cubuklu acilis ekrani.
/// </summary>
public static class AcilisEkrani
{
    /// <summary>
    /// Splash thread dispatcher; Ac refuses to start another thread once this is set.
    /// </summary>
    private static Dispatcher? _d;
    private static Window? _w;
    private static Rectangle? _dolu;
    private static TextBlock? _durum;
    private static TextBlock? _yuzde;
    private static DispatcherTimer? _zaman;
    /// <summary>
    /// _hedef is the highest reported stage percentage; _gosterilen is the eased value the bar
    /// actually draws.
    /// </summary>
    private static double _hedef;
    private static double _gosterilen;
    private static Window? _ana;
    private static bool _bitti;
    /// <summary>
    /// True only while a DWM cloak call on the main window has succeeded and not yet been undone.
    /// </summary>
    private static bool _ortulu;
    private static DispatcherTimer? _emniyet;
    /// <summary>
    /// The fill width is CubukGen * percent / 100, so 50% gives 312.
    /// </summary>
    private const double CubukGen = 624;
    private const int DWMWA_CLOAK = 13;

    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint h, int oz, ref int deger, int boy);

    /// <summary>
    /// Acilis ekraninin kurulmus ve henuz bitirilmemis olup olmadigi.
    /// </summary>
    public static bool Acik => _d is not null && !_bitti;

    /// <summary>
    /// Gecidi ayri bir is parcaciginda kurup gosterir.
    /// </summary>
    public static void Ac(Rect? yer = null)
    {
        // A repeated call is ignored once the splash thread has published its dispatcher.
        if (_d is not null) return;

        _metin = OrtakMetin.T("aciliyor");
        // A small starting target makes the bar move before the first real stage report.
        _hedef = 4;
        // Ana is parcacigi, ekran kurulana kadar en fazla 3 sn bekler.
        using var hazir = new ManualResetEventSlim();
        var is_ = new Thread(() =>
        {
            // Setup failures are swallowed, and the finally block still releases the waiting
            // caller so it is not held for the full timeout.
            try
            {
                _d = Dispatcher.CurrentDispatcher;
                _w = Kur(yer);
                // This constructor overload starts the timer immediately on the splash dispatcher.
                _zaman = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => Ilerlet(), _d);
                _w.Show();
            }
            catch { }
            finally { hazir.Set(); }
            // Pumps splash messages until Bitir queues a shutdown on this dispatcher.
            try { System.Windows.Threading.Dispatcher.Run(); } catch { }
        })
        { IsBackground = true, Name = "selvabex açılış" };
        // WPF windows need an STA thread.
        is_.SetApartmentState(ApartmentState.STA);
        is_.Start();
        // Returns after 3000 ms even if the window is not ready yet.
        hazir.Wait(3000);
        // These handlers fire for modal loops on the thread that called Ac and are removed in
        // Bitir.
        ComponentDispatcher.EnterThreadModal += KipselBasladi;
        ComponentDispatcher.LeaveThreadModal += KipselBitti;
    }

    private static Window Kur(Rect? yer)
    {
        var u = UrunKimligi.Aktif;
        var logo = Cizim.Logo();

        var kok = new Canvas { Width = 720, Height = 380, Background = Cizim.F("#0E1012"), ClipToBounds = true };
        // Places an element at canvas coordinates x, y and adds it to the root canvas.
        void K(FrameworkElement f, double x, double y)
        { Canvas.SetLeft(f, x); Canvas.SetTop(f, y); kok.Children.Add(f); }

        if (logo is not null)
        {
            // Logonun buyuk ve soluk bir kopyasi filigran olarak sag tarafta tasarak durur.
            K(new Image { Source = logo, Width = 560, Height = 560, Opacity = 0.07 }, 330, -90);
            K(new Image { Source = logo, Width = 104, Height = 104 }, 40, 84);
        }
        var ad = new TextBlock { FontSize = 40 };
        ad.Inlines.Add(new Run("selvabex ") { Foreground = Cizim.F("#E6EAEE"), FontWeight = FontWeights.Light });
        ad.Inlines.Add(new Run(u.Ad) { Foreground = Cizim.F(u.Renk), FontWeight = FontWeights.SemiBold });
        K(ad, 164, 84);
        K(Cizim.Y(OrtakMetin.T("ozet_" + u.Kod), 15, "#8E969E"), 167, 139);
        K(Cizim.Kimlik(Cizim.Y(OrtakMetin.T("surum", u.Surum), 14, "#D0D6DC"), "acilis-surum"), 167, 166);

        _durum = Cizim.Kimlik(Cizim.Y(_metin, 13.5, "#B9C0C7"), "acilis-durum");
        _durum.Width = 540; _durum.TextWrapping = TextWrapping.NoWrap;
        _durum.TextTrimming = TextTrimming.CharacterEllipsis;
        K(_durum, 48, 298);
        _yuzde = Cizim.Kimlik(Cizim.Y("", 13.5, u.Renk, FontWeights.SemiBold), "acilis-yuzde");
        _yuzde.Width = 80; _yuzde.TextAlignment = TextAlignment.Right;
        K(_yuzde, 592, 298);
        K(new Rectangle { Width = CubukGen, Height = 5, Fill = Cizim.F("#24282D") }, 48, 324);
        _dolu = new Rectangle { Width = 0, Height = 5, Fill = Cizim.F(u.Renk) };
        K(_dolu, 48, 324);
        K(Cizim.Y("© " + DateTime.Now.Year + " selvabex media", 11.5, "#7A828A"), 48, 346);

        var w = new Window
        {
            Title = u.TamAd, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, ShowInTaskbar = true,
            Background = Cizim.F("#0E1012"), FontFamily = new FontFamily("Segoe UI"),
            UseLayoutRounding = true, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = logo, Cursor = Cursors.AppStarting,
            Content = new Border { BorderBrush = Cizim.F("#2A2E33"), BorderThickness = new Thickness(1), Child = kok }
        };
        TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);
        Cizim.Kimlik(w, "acilis");
        // The splash centers over the given rectangle only if that rectangle's center lies on the
        // virtual screen. The 722x382 size is the canvas plus its 1-pixel border on each side.
        // Example: r = (100, 100, 1000, 800) gives Left 239 and Top 309.
        if (yer is { Width: > 0, Height: > 0 } r && new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight).Contains(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)))
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = r.X + (r.Width - 722) / 2;
            w.Top = r.Y + (r.Height - 382) / 2;
        }

        return w;
    }

    /// <summary>
    /// Runs every 16 ms. At 100 it closes 35% of the remaining gap each tick. Below the target it
    /// closes 12% of the gap plus 0.02, so target 40 and shown 30 give 31.22. Once the target is
    /// reached it creeps 0.012 per tick up to ust, about 0.75 points per second.
    /// </summary>
    private static void Ilerlet()
    {
        // Henuz gelmemis bir ilerlemede sonraki asamanin en fazla 6 puanini arada cozer.
        var ust = Math.Min(99, _hedef + 6);
        if (_hedef >= 100) _gosterilen += (100 - _gosterilen) * 0.35;
        else if (_gosterilen < _hedef) _gosterilen += (_hedef - _gosterilen) * 0.12 + 0.02;
        else if (_gosterilen < ust) _gosterilen += 0.012;
        var y = Math.Min(100, _gosterilen);
        _dolu!.Width = CubukGen * y / 100;
        _yuzde!.Text = "%" + (int)Math.Round(y);
        // _metin is written from other threads, and the text is only reassigned when it differs to
        // avoid needless layout.
        if (_durum!.Text != _metin) _durum.Text = _metin;
    }

    private static string _metin = "";

    /// <summary>
    /// Disardan global bir asama puani.
    /// </summary>
    public static void Bildir(int yuzde, string metin)
    {
        // The target only rises, while a lower percentage still replaces the status text.
        if (yuzde > _hedef) _hedef = yuzde;
        _metin = metin;
    }

    /// <summary>
    /// Anahtardan cevrilen metinle bir asama puani bildirir.
    /// </summary>
    public static void Adim(int yuzde, string anahtar) => Bildir(yuzde, OrtakMetin.T(anahtar));

    /// <summary>
    /// Queues the action onto the splash thread without waiting. It does nothing before Ac or after
    /// shutdown starts, and it swallows errors from the action.
    /// </summary>
    private static void Ekranda(Action<Window> is_)
    {
        var d = _d;
        if (d is null || d.HasShutdownStarted) return;
        d.BeginInvoke(() => { if (_w is not null) try { is_(_w); } catch { } });
    }

    public static void Cekil() => Ekranda(w => w.Hide());
    public static void Gelsin() { if (!_bitti) Ekranda(w => w.Show()); }

    /// <summary>
    /// While a modal dialog runs, the splash hides and the main window is uncloaked so it is
    /// visible.
    /// </summary>
    private static void KipselBasladi(object? s, EventArgs e) { Cekil(); OrtuyuKaldir(); }
    /// <summary>
    /// Entering a modal loop clears _ortulu, so after a main window is registered the splash
    /// normally stays hidden. It comes back only when no main window exists yet.
    /// </summary>
    private static void KipselBitti(object? s, EventArgs e) { if (!_bitti && (_ana is null || _ortulu)) Gelsin(); }

    /// <summary>
    /// Ana pencereyi acilis bitene kadar ortulu tutar ve emniyet zamanlayicisini baslatir.
    /// </summary>
    public static void AnaPencere(Window ana)
    {
        // The window is stored even if the splash is closed, so Bitir can still activate it.
        _ana = ana;
        if (_d is null || _bitti) return;
        // Cloaking needs a window handle, so it waits for SourceInitialized when no handle exists
        // yet.
        if (new WindowInteropHelper(ana).Handle != nint.Zero) _ortulu = Ortu(ana, true);
        else ana.SourceInitialized += (_, _) => { if (!_bitti) _ortulu = Ortu(ana, true); };
        // Acilis 120 sn icinde bitmezse ekran yine de kapatilir.
        _emniyet = new DispatcherTimer(TimeSpan.FromSeconds(120), DispatcherPriority.Normal, (_, _) => Bitir(), ana.Dispatcher);
        _emniyet.Start();
    }

    private static bool Ortu(Window w, bool ac)
    {
        var h = new WindowInteropHelper(w).Handle;
        var d = ac ? 1 : 0;
        // Returns true only when cloaking succeeds and false whenever uncloaking, so the result
        // can be assigned straight to _ortulu.
        return h != nint.Zero && DwmSetWindowAttribute(h, DWMWA_CLOAK, ref d, 4) == 0 && ac;
    }

    private static void OrtuyuKaldir()
    {
        if (_ana is null || !_ortulu) return;
        Ortu(_ana, false);
        _ortulu = false;
    }

    /// <summary>
    /// Arayuzu isitir, ana pencerenin dispatcher'i sakinlesene kadar bekler ve acilis ekranini kapatir.
    /// </summary>
    public static async Task HazirAsync()
    {
        // Bitir guards against repeated calls, so this early path is harmless.
        if (_d is null || _bitti) { Bitir(); return; }
        Adim(98, "arayuz");
        var p = _ana;
        if (p is not null)
        {
            try { await IsitAsync(); } catch { }
            // Dispatcher ust uste uc kez 60 ms altinda yanit verene kadar (en fazla 10 sn) bekle.
            var sw = Stopwatch.StartNew();
            var iyi = 0;
            // Counts consecutive ContextIdle round trips under 60 ms, and any slower one resets
            // the count. Example: 30, 80, 20, 25, 10 ms gives 1, 0, 1, 2, 3 and exits.
            while (iyi < 3 && sw.Elapsed.TotalSeconds < 10)
            {
                var ba = Stopwatch.StartNew();
                await p.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                iyi = ba.ElapsedMilliseconds < 60 ? iyi + 1 : 0;
                await Task.Delay(40);
            }
        }
        Adim(100, "hazir");
        // About 16 timer ticks let the eased bar visibly reach 100 before closing.
        await Task.Delay(260);
        Bitir();
    }

    /// <summary>
    /// Sik kullanilan denetimleri ekran disindaki ortulu bir pencerede bir kez yukleyerek
    /// sablonlarinin onceden hazirlanmasini saglar.
    /// </summary>
    private static async Task IsitAsync()
    {
        var kok = new StackPanel();
        var kombo = new ComboBox { ItemsSource = new[] { "1", "2" }, SelectedIndex = 0 };
        var sekme = new TabControl();
        sekme.Items.Add(new TabItem { Header = "a", Content = new ScrollViewer { Content = new TextBox { Text = "a" } } });
        var liste = new ListView { ItemsSource = new[] { "1" }, View = new GridView { Columns = { new GridViewColumn { Header = "a", Width = 50 } } } };
        foreach (var b in new UIElement[]
        {
            kombo, sekme, liste,
            new CheckBox { Content = "a" }, new RadioButton { Content = "a" }, new PasswordBox(),
            new Slider(), new Button { Content = "a" }, new System.Windows.Controls.Primitives.ToggleButton { Content = "a" },
            new ListBox { ItemsSource = new[] { "1" } }, new ProgressBar { Value = 30 }
        }) kok.Children.Add(b);

        // The window sits far off-screen and is cloaked as soon as it has a handle, so it never
        // appears. An owner is set only when the main window is visible.
        var p = new Window { Width = 500, Height = 500, ShowInTaskbar = false, ShowActivated = false,
            WindowStyle = WindowStyle.None, Left = -20000, Top = -20000, WindowStartupLocation = WindowStartupLocation.Manual, Content = kok };
        if (_ana is { IsVisible: true }) p.Owner = _ana;
        p.SourceInitialized += (_, _) => Ortu(p, true);
        p.Show();
        // ContextIdle runs below render priority, so the controls are laid out and rendered before
        // the window closes.
        await p.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        p.Close();
    }

    public static void Bitir()
    {
        // Bitir may be reached from HazirAsync, the safety timer or outside callers, and only the
        // first call has any effect.
        if (_bitti) return;
        _bitti = true;
        _emniyet?.Stop();
        ComponentDispatcher.EnterThreadModal -= KipselBasladi;
        ComponentDispatcher.LeaveThreadModal -= KipselBitti;
        OrtuyuKaldir();
        var ana = _ana;
        if (ana is not null && ana.IsVisible) try { ana.Activate(); } catch { }
        var d = _d;
        // The splash closes on its own thread. Then the main window is activated again at
        // ApplicationIdle so it regains focus after the splash is gone. Finally the splash
        // dispatcher shuts down, which ends Dispatcher.Run and the thread.
        if (d is not null && !d.HasShutdownStarted) d.BeginInvoke(() =>
        {
            try { _zaman?.Stop(); _w?.Close(); } catch { }
            _w = null;
            ana?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
            {
                try
                {
                    if (!ana.IsVisible) return;
                    ana.Activate(); ana.Focus(); Keyboard.Focus(ana);
                }
                catch { }
            });
            d.BeginInvokeShutdown(DispatcherPriority.Background);
        });
    }
}
