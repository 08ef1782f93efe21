/*
 * Checks for, downloads and applies program updates through Velopack's UpdateManager, which is
 * created on first use for Adres. DenetleAsync stores the UpdateInfo it finds in _bilgi.
 * IndirAsync, UygulaVeBaslat and CikistaUygula rely on that stored value and throw until a check
 * has been made. Release notes are cut to the active language by SurumNotlari.Sec.
 */
using System;
using System.IO;
using System.Threading;
using JalteRia.UI;
using Velopack;

namespace JalteRia.Core
{
    public static class Guncelleme
    {
        public const string VarsayilanAdres = "https://updates.example/call-update";
        /// <summary>
        /// If the environment variable is set but empty, the default address is used.
        /// </summary>
        public static string Adres => Environment.GetEnvironmentVariable("JALTERIA_UPDATE_URL") is { Length: > 0 } u ? u : VarsayilanAdres;
        private static UpdateManager _um;
        private static UpdateInfo _bilgi;

        /// <summary>
        /// Adres is read only once, when the manager is first built, so later changes to the
        /// variable have no effect.
        /// </summary>
        private static UpdateManager Yonetici => _um ??= new UpdateManager(Adres);

        /// <summary>
        /// Any exception from the manager counts as not installed.
        /// </summary>
        public static bool Kurulu { get { try { return Yonetici.IsInstalled; } catch { return false; } } }
        public static string SimdikiSurum { get { try { return Yonetici.CurrentVersion?.ToString() ?? DerlemeSurumu; } catch { return DerlemeSurumu; } } }
        /// <summary>Programın derleme sürümü; Core, WPF'in App türüne dokunmadan okur.</summary>
        public static string DerlemeSurumu
        {
            get { var v = typeof(Guncelleme).Assembly.GetName().Version; return v == null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}"; }
        }

        /// <summary>Yeni sürüm varsa (sürüm no, yoksa null)</summary>
        public static async System.Threading.Tasks.Task<string> DenetleAsync()
        {
            // When the program is not installed, it returns null without asking the server.
            if (!Kurulu) return null;
            // A check that finds no update can leave this null, so the apply and download methods
            // will throw afterwards.
            _bilgi = await Yonetici.CheckForUpdatesAsync();
            return _bilgi?.TargetFullRelease?.Version?.ToString();
        }

        public static string Notlar => SurumNotlari.Sec(_bilgi?.TargetFullRelease?.NotesMarkdown, Dil.Aktif);
        /// <summary>
        /// If the resource is missing, this gives an empty string.
        /// </summary>
        public static string KuruluNotlar { get { using var s = typeof(Guncelleme).Assembly.GetManifestResourceStream("release-notes.md"); return s == null ? "" : SurumNotlari.Sec(new StreamReader(s).ReadToEnd(), Dil.Aktif); } }

        public static void UygulaVeBaslat()
        {
            if (_bilgi == null) throw new InvalidOperationException("Önce güncelleme denetlenmeli.");
            Yonetici.ApplyUpdatesAndRestart(_bilgi.TargetFullRelease);
        }

        public static async System.Threading.Tasks.Task IndirAsync(Action<int> ilerleme, CancellationToken iptal = default)
        {
            if (_bilgi == null) throw new InvalidOperationException("Önce güncelleme denetlenmeli.");
            await Yonetici.DownloadUpdatesAsync(_bilgi, ilerleme, iptal);
        }

        public static void CikistaUygula(params string[] yenidenBaslatArgumanlari)
        {
            if (_bilgi == null) throw new InvalidOperationException("Önce güncelleme denetlenmeli.");
            Yonetici.WaitExitThenApplyUpdates(_bilgi.TargetFullRelease, silent: false, restart: true, restartArgs: yenidenBaslatArgumanlari);
        }
    }
}
