/*
 * Starts the WPF application and decides whether it may run at all. Velopack's startup hook runs
 * in the constructor. OnStartup then loads settings and language, shows the splash screen and
 * takes a named mutex so that only one instance per data root runs. It installs global error
 * logging, may ask for language and license in modal dialogs, and finally creates and shows
 * MainWindow. Windows that raise Loaded get the app icon and a dark title bar through a class-wide
 * handler that calls KoyuBaslik, and the mutex held in _tek is released in OnExit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JalteRia.Core;
using JalteRia.Views;

namespace JalteRia
{
    public partial class App : Application
    {
        /// <summary>
        /// Held for the app's lifetime; it is set back to null when another instance already owns
        /// the mutex, so OnExit has nothing to release.
        /// </summary>
        private System.Threading.Mutex? _tek;
        /// <summary>Uygulama --yeniden-baslat argümanıyla başlatıldıysa true.</summary>
        public static bool YenidenBaslatildi { get; } =
            Environment.GetCommandLineArgs().Contains("--yeniden-baslat");

        /// <summary>
        /// Loaded once, on first use; if the pack URI cannot be loaded the value is null, and
        /// KoyuBaslik then leaves window icons unchanged.
        /// </summary>
        private static readonly Lazy<System.Windows.Media.ImageSource?> Ikon = new(() =>
        {
            try { return System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/Assets/Icons/jalteria.ico")); }
            catch { return null; }
        });

        public static string Surum => Guncelleme.DerlemeSurumu;

        public App()
        {
            // Runs before OnStartup, so Velopack's install and update hooks are handled before any
            // window or mutex is created.
            Velopack.VelopackApp.Build().Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Aktif veri kökü başına tek örnek: küçük harfe çevrilmiş yolun
            // hash'i mutex adını verir.
            string karma = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Ayarlar.VeriKoku.ToLowerInvariant()))).Substring(0, 16);
            // The Local\ prefix scopes the mutex to the current session; the 16 hex characters are
            // the first 8 bytes of the SHA-256, and because the path is lowercased first, roots
            // that differ only in letter case share one mutex.
            string ad = @"Local\JalteRia.TekOrnek." + karma;
            var ayar = Ayarlar.Yukle();
            Core.Dil.Uygula(ayar.Dil);
            Selvabex.Arayuz.UrunKimligi.Aktif = new Selvabex.Arayuz.UrunKimligi(
                "call", "Call", "#16C46A", "pack://application:,,,/Assets/Icons/jalteria.ico",
                Surum, () => Core.Dil.Aktif);

            // Açılış ekranı kayıtlı pencere konumunda açılır
            var acilisYeri = ayar.PencereGen >= 600
                ? new System.Windows.Rect(ayar.PencereSol, ayar.PencereUst, ayar.PencereGen, ayar.PencereYuk)
                : (System.Windows.Rect?)null;
            // A saved width below 600 gives null, so AcilisEkrani.Ac gets no position; the splash
            // opens before the mutex wait, which can last up to 45 seconds.
            Selvabex.Arayuz.AcilisEkrani.Ac(acilisYeri);

            _tek = new System.Threading.Mutex(false, ad);
            bool elAlindi;
            // With --yeniden-baslat the wait is 45 seconds instead of 8, leaving more time for a
            // previous instance to exit and release the mutex.
            try { elAlindi = _tek.WaitOne(TimeSpan.FromSeconds(YenidenBaslatildi ? 45 : 8)); }
            catch (System.Threading.AbandonedMutexException) { elAlindi = true; } // çökmüş önceki örneğin mutex'i sahiplenilir
            if (!elAlindi)
            {
                // Cleared so that OnExit does not call ReleaseMutex on a mutex this thread never
                // owned.
                _tek = null;
                KoyuMesaj.Goster(Dil.T("zaten_acik"), "jalteRia", MessageBoxButton.OK, MessageBoxImage.Information);
                Selvabex.Arayuz.AcilisEkrani.Bitir();
                Shutdown();
                return;
            }

            // UI-thread exceptions are logged and shown, then marked handled so the app keeps
            // running.
            DispatcherUnhandledException += (_, a) =>
            {
                Gunluk.Yaz("HATA " + a.Exception);
                KoyuMesaj.Goster(a.Exception.Message, "jalteRia", MessageBoxButton.OK, MessageBoxImage.Error);
                a.Handled = true;
            };
            // Faults from unobserved tasks are only logged; SetObserved keeps them from being
            // escalated.
            TaskScheduler.UnobservedTaskException += (_, a) => { Gunluk.Yaz("GÖREV " + a.Exception); a.SetObserved(); };

            // Her pencere koyu başlık çubuğuyla açılsın.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, _) => KoyuBaslik(s as Window)));

            base.OnStartup(e);

            // İlk açılışta dil sorulur; yeniden başlatmada ve JALTERIA_SORMA=1 iken sorulmaz.
            if (string.IsNullOrEmpty(ayar.Dil) && !YenidenBaslatildi &&
                Environment.GetEnvironmentVariable("JALTERIA_SORMA") != "1")
            {
                // WPF makes the first window created Application.MainWindow, so under
                // OnMainWindowClose closing this dialog would end the app; explicit mode prevents
                // that until the default is restored.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                new IlkAcilisWindow(ayar).ShowDialog();
                ShutdownMode = ShutdownMode.OnMainWindowClose;
            }

            Selvabex.Arayuz.AcilisEkrani.Adim(8, "lisans_denetimi");
            Lisans.Yukle();
            // The license check runs on a pool thread and is waited on for at most 4 s on first
            // use or 12 s otherwise; after a timeout, startup goes on with whatever Durum holds
            // while the task keeps running.
            System.Threading.Tasks.Task.Run(() => Lisans.AcilisAsync(zorunluKontrol: true)).Wait(TimeSpan.FromSeconds(
                JalteRia.Core.Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.IlkKullanim ? 4 : 12));

            // DenemeBitti always forces the license dialog; Deneme shows it only on a normal start
            // with JALTERIA_SORMA not set to 1.
            if (JalteRia.Core.Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.DenemeBitti ||
                (JalteRia.Core.Lisans.Durum == Selvabex.Lisanslama.LisansDurumu.Deneme && !YenidenBaslatildi &&
                 Environment.GetEnvironmentVariable("JALTERIA_SORMA") != "1"))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                bool tamam = new LisansWindow(zorunlu: true).ShowDialog() == true;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // The app quits when the dialog is not confirmed, and also when it is confirmed
                // but KonukSayisi is still below 1.
                if (!tamam || JalteRia.Core.Lisans.KonukSayisi < 1)
                {
                    Selvabex.Arayuz.AcilisEkrani.Bitir();
                    Shutdown();
                    return;
                }
            }

            Selvabex.Arayuz.AcilisEkrani.Adim(16, "ayarlar");
            var w = new MainWindow(ayar, Lisans.KonukSayisi);
            // Set explicitly, otherwise a dialog shown above could remain Application.MainWindow
            // and OnMainWindowClose would follow it.
            MainWindow = w;
            Selvabex.Arayuz.AcilisEkrani.AnaPencere(w);
            w.Show();
        }

        /// <summary>Pencereye simge + koyu başlık çubuğu verir; desteklenmiyorsa sessiz geçer.</summary>
        public static void KoyuBaslik(Window? w)
        {
            if (w == null) return;
            if (w.Icon == null && Ikon.Value != null) w.Icon = Ikon.Value;
            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            // A window without a native handle yet gets only the icon.
            if (h == IntPtr.Zero) return;
            int koyu = 1;
            int baslikRengi = 0x000B0B0B; // COLORREF 0x00BBGGRR → #0B0B0B

            // DWMWA_USE_IMMERSIVE_DARK_MODE: eski yapıtaşı (1809+) = 19, Win11 = 20
            if (DwmSetWindowAttribute(h, 20, ref koyu, sizeof(int)) != 0)
                DwmSetWindowAttribute(h, 19, ref koyu, sizeof(int));
            // The return value is ignored, so systems without attribute 35 keep their default
            // caption color.
            DwmSetWindowAttribute(h, 35, ref baslikRengi, sizeof(int)); // DWMWA_CAPTION_COLOR
        }

        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        protected override void OnExit(ExitEventArgs e)
        {
            // ReleaseMutex throws when the calling thread does not own the mutex; the empty catch
            // lets exit continue.
            try { _tek?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }
    }
}
