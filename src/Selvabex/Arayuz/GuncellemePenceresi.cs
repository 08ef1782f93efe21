/*
 * Shows a modal dialog built in code that runs a caller-supplied download with progress, then an
 * optional preparation step, and reports success through DialogResult. Goster builds the window,
 * whose Loaded event starts IndirAsync. Progress callbacks are posted to the UI thread with
 * BeginInvoke. A shared CancellationTokenSource is cancelled by the cancel button or by closing
 * the window mid-download. After a failure the message is shown and a retry button runs IndirAsync
 * again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Selvabex.Arayuz
{
    /// <summary>
    /// İndirme ve kurulum ilerlemesi penceresi. indir(ilerleme) asıl iştir;
    /// hazirla ise indirme bittikten sonra, pencere kurulum için onayla
    /// kapanmadan önce çalışır. Hata olursa yeniden deneme sunulur.
    /// </summary>
    public sealed class GuncellemePenceresi
    {
        private readonly Window _w;
        private readonly TextBlock _baslik, _aciklama, _yuzde;
        private readonly ProgressBar _cubuk;
        private readonly Button _vazgec, _yeniden;
        private readonly CancellationTokenSource _iptal = new();
        private readonly Func<Action<int>, CancellationToken, Task> _indir;
        private readonly Func<Task> _hazirla;
        private readonly string _surum;
        /// <summary>
        /// _iniyor is true while IndirAsync runs; _bitti becomes true once the download has
        /// succeeded, so that closing during preparation no longer cancels.
        /// </summary>
        private bool _bitti, _iniyor;

        private GuncellemePenceresi(Window sahip, string surum,
            Func<Action<int>, CancellationToken, Task> indir, Func<Task> hazirla)
        {
            _surum = surum; _indir = indir; _hazirla = hazirla;
            // Product name and accent color come from UrunKimligi.Aktif, which must be set before
            // Goster is called.
            var k = UrunKimligi.Aktif;

            var icerik = new StackPanel { Margin = new Thickness(26, 22, 26, 20), Width = 500 };

            // Üstte marka — tüm pencereler aynı dili taşır, hangi ürün olduğu belirsiz kalmaz
            var ustBar = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            // The logo may be null; the header then holds only the text column.
            var logo = Cizim.Logo();
            if (logo != null)
            {
                var img = new Image { Source = logo, Width = 44, Height = 44, Margin = new Thickness(0, 0, 14, 0) };
                DockPanel.SetDock(img, Dock.Left); ustBar.Children.Add(img);
            }
            var marka = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            marka.Children.Add(Cizim.Y(k.TamAd, 13, "#8E969E"));
            _baslik = Cizim.Kimlik(Cizim.Y("", 18, "#E6EAEE", FontWeights.SemiBold), "gn-baslik");
            marka.Children.Add(_baslik);
            ustBar.Children.Add(marka);
            icerik.Children.Add(ustBar);

            var yuzBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            _yuzde = Cizim.Kimlik(Cizim.Y("%0", 14, k.Renk, FontWeights.SemiBold), "gn-yuzde");
            DockPanel.SetDock(_yuzde, Dock.Right);
            yuzBar.Children.Add(_yuzde);
            yuzBar.Children.Add(new TextBlock()); // hizalama yedeği
            icerik.Children.Add(yuzBar);

            _cubuk = Cizim.Kimlik(new ProgressBar
            {
                Height = 8, Maximum = 100,
                Foreground = Cizim.F(k.Renk), Background = Cizim.F("#24282D"),
                BorderThickness = new Thickness(0),
            }, "gn-cubuk");
            icerik.Children.Add(_cubuk);

            _aciklama = Cizim.Kimlik(Cizim.Y("", 13, "#B9C0C7"), "gn-aciklama");
            _aciklama.Margin = new Thickness(0, 12, 0, 0);
            _aciklama.MinHeight = 38; // iki satırlık mesaj kartı büyütmesin
            icerik.Children.Add(_aciklama);

            var dugmeler = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            _yeniden = new Button { Content = OrtakMetin.T("gn_yeniden"), Height = 32,
                MinWidth = 110, Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 8, 0),
                Visibility = Visibility.Collapsed };
            Cizim.Kimlik(_yeniden, "gn-yeniden");
            _vazgec = new Button { Content = OrtakMetin.T("gn_vazgec"), Height = 32,
                MinWidth = 110, Padding = new Thickness(14, 0, 14, 0) };
            Cizim.Kimlik(_vazgec, "gn-vazgec");
            dugmeler.Children.Add(_yeniden); dugmeler.Children.Add(_vazgec);
            icerik.Children.Add(dugmeler);

            _w = GuncellemeHakki.PencereYap(OrtakMetin.T("gn_baslik"), icerik, sahip);
            Cizim.Kimlik(_w, "guncelleme-penceresi");

            // Cancels any running download and closes with false at once, without waiting for
            // IndirAsync to stop.
            _vazgec.Click += (_, _) => { _iptal.Cancel(); Kapat(false); };
            // Hata sonrası indirme yeniden denenir.
            _yeniden.Click += async (_, _) => await IndirAsync();
            _w.Closing += (_, e) =>
            {
                // Closing from the title bar cancels only while the download itself runs; once
                // _bitti is set, closing no longer touches the token.
                if (!_bitti && _iniyor) _iptal.Cancel();
            };
            _w.Loaded += async (_, _) => await IndirAsync();
        }

        private void Kapat(bool sonuc)
        {
            // Setting DialogResult closes a window shown with ShowDialog; it throws
            // InvalidOperationException for a window not opened as a dialog, and Close is then the
            // fallback.
            try { _w.DialogResult = sonuc; }
            catch (InvalidOperationException) { try { _w.Close(); } catch { } }
        }

        private async Task IndirAsync()
        {
            // Every control is reset, so a retry after an error starts again from zero with the
            // cancel button enabled.
            _iniyor = true;
            _yeniden.Visibility = Visibility.Collapsed;
            _vazgec.Content = OrtakMetin.T("gn_vazgec");
            _vazgec.IsEnabled = true;
            _baslik.Text = OrtakMetin.T("gn_iniyor", _surum);
            _aciklama.Text = OrtakMetin.T("gn_bekle");
            _aciklama.Foreground = Cizim.F("#B9C0C7");
            _cubuk.Value = 0; _yuzde.Text = "%0";
            try
            {
                // The callback may run off the UI thread, so updates are posted through
                // BeginInvoke; values are shown as given and should be 0 to 100 to match Maximum.
                await _indir(yuzde =>
                    _w.Dispatcher.BeginInvoke(() => { _cubuk.Value = yuzde; _yuzde.Text = "%" + yuzde; }),
                    _iptal.Token);
                // A download that returns normally after cancellation closes nothing here, because
                // whoever cancelled has already closed the window.
                if (_iptal.IsCancellationRequested) return;
                _bitti = true;
                _cubuk.Value = 100; _yuzde.Text = "%100";
                _baslik.Text = OrtakMetin.T("gn_kuruluyor");
                _aciklama.Text = OrtakMetin.T("gn_kapanacak");
                _vazgec.IsEnabled = false; // açıldıktan sonra geri dönüş yok
                // Hazırlık burada, pencere onayla kapanmadan önce biter
                if (_hazirla != null) await _hazirla();
                // The 900 ms pause keeps the finished state visible before the window closes with
                // true.
                await Task.Delay(900);
                Kapat(true);
            }
            catch (OperationCanceledException)
            {
                // The window may already be closing from the cancel button or the Closing handler,
                // so Kapat runs only while it is visible.
                if (_w.IsVisible) Kapat(false);
            }
            catch (Exception ex)
            {
                // An exception from hazirla also ends up here after _bitti was set; resetting it
                // lets a close during the retry cancel again.
                _bitti = false;
                if (!_w.IsVisible) return;
                _aciklama.Text = OrtakMetin.T("gn_hata", ex.Message);
                _aciklama.Foreground = Cizim.F("#E05050");
                _yeniden.Visibility = Visibility.Visible;
                _vazgec.Content = OrtakMetin.T("gn_kapat");
                _vazgec.IsEnabled = true;
            }
            finally { _iniyor = false; }
        }

        /// <summary>
        /// Önce indir(ilerleme), ardından hazirla() çalışır. true dönerse
        /// indirme ve hazırlık tamamlanmıştır; çağıran kurulumu başlatabilir.
        /// </summary>
        public static bool Goster(Window sahip, string surum, Func<Action<int>, CancellationToken, Task> indir,
            Func<Task> hazirla = null)
        {
            // Blocks until the window closes; only Kapat(true) after download and preparation
            // gives true, while a closed window with a null result gives false.
            return new GuncellemePenceresi(sahip, surum, indir, hazirla)._w.ShowDialog() == true;
        }
    }
}
