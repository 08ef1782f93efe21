/*
 * Tracks each guest's call from connection to end, summing time and quality figures, and appends
 * each finished call as one JSON line to a per-month file; static methods read, prune, delete and
 * export those files as CSV. Each Tik call opens a record for a newly connected guest, adds the
 * elapsed time to its counters, and closes it after 120 s without a connection. Olcum folds
 * measurement dictionaries into the open record's sums, and Bitir turns the sums into totals and
 * averages. The per-guest state in _acik is only touched under _kilit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalteRia.Core
{
    /// <summary>Bir misafirle yapılan bir görüşme - aylık jsonl dosyalarına kaydedilir</summary>
    public sealed class Gorusme
    {
        public string Ad { get; set; } = "";
        public int No { get; set; }
        public string Cihaz { get; set; } = "";
        public DateTime Baslangic { get; set; }
        public DateTime Bitis { get; set; }
        /// <summary>
        /// Whole seconds, filled by Bitir by truncating the millisecond sums; YayinSn and FotoSn
        /// follow the same rule.
        /// </summary>
        public int BagliSn { get; set; }
        public int YayinSn { get; set; }
        public int FotoSn { get; set; }
        public int Kopma { get; set; }
        public int EnIyiYuk { get; set; }
        /// <summary>
        /// Zero means no valid sample yet, so the first sample sets it and later ones only lower
        /// it.
        /// </summary>
        public int EnKotuYuk { get; set; }
        public double OrtFps { get; set; }
        public int OrtKbps { get; set; }
        public int OrtRtt { get; set; }
        public int Kayip { get; set; }
        public bool Aktarma { get; set; }
    }

    public sealed class GorusmeKaydi
    {
        static readonly JsonSerializerOptions Json = new()
        { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// A leading =, +, -, @, tab or CR gets an apostrophe so spreadsheets show the cell as
        /// text. Fields containing ;, quotes or line breaks are quoted with inner quotes doubled,
        /// e.g. a"b becomes "a""b".
        /// </summary>
        internal static string CsvAlani(string s)
        {
            if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;
            return s.IndexOfAny([';', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        private readonly CallMotoru _m;
        /// <summary>
        /// Slot i belongs to Konuklar[i] and is null while that guest has no open call.
        /// </summary>
        private readonly Acik[] _acik;
        private const int GeriDonusSn = 120;
        private static string Klasor => System.IO.Path.Combine(Ayarlar.VeriKoku, "gorusmeler");

        /// <summary>Açık bir görüşmenin sayaç ve toplamları.</summary>
        private sealed class Acik
        {
            public required Gorusme G;
            /// <summary>
            /// Tick-count milliseconds: SonTik is the previous Tik, KopukBas is when the current
            /// disconnection began.
            /// </summary>
            public long SonTik, KopukBas;
            public double BagliMs, YayinMs, FotoMs, FpsTop, KbpsTop, RttTop;
            public int Ornek;
            public bool Bagli;
        }

        private readonly object _kilit = new();

        public GorusmeKaydi(CallMotoru m) { _m = m; _acik = new Acik[m.KonukSayisi]; }

        public void Tik()
        {
            long su = Environment.TickCount64;
            lock (_kilit) for (int i = 0; i < _acik.Length; i++)
            {
                var k = _m.Konuklar[i];
                var a = _acik[i];
                // A record opens only when the guest is connected and recording is enabled in
                // settings; the first Tik adds no time.
                if (a == null) { if (k.Bagli && _m.Ayarlar.GorusmeKaydi) _acik[i] = new Acik { G = new() { No = k.No, Ad = k.GorunenAd, Cihaz = k.Cihaz, Baslangic = DateTime.UtcNow }, SonTik = su, Bagli = true }; continue; }
                // Capped at 5 s so a long pause between Tik calls cannot inflate the totals.
                double gecen = Math.Min(5000, su - a.SonTik);
                a.SonTik = su;
                if (k.GorunenAd.Length > 0) a.G.Ad = k.GorunenAd;
                if (k.Cihaz.Length > 0) a.G.Cihaz = k.Cihaz;
                if (k.Bagli)
                {
                    a.BagliMs += gecen;
                    if (k.Yayinda) a.YayinMs += gecen;
                    if (k.Kip == "foto") a.FotoMs += gecen;
                    a.Bagli = true;
                }
                else
                {
                    // A connected-to-disconnected transition is counted once as a drop and starts
                    // the grace timer.
                    if (a.Bagli) { a.Bagli = false; a.KopukBas = su; a.G.Kopma++; }
                    // After 120 s without return the call ends at the moment of disconnection, not
                    // now.
                    if (su - a.KopukBas > GeriDonusSn * 1000) Bitir(i, a.KopukBas);
                }
            }
        }

        public void Olcum(int konuk, Dictionary<string, object> o)
        {
            double S(string ad) => o.TryGetValue(ad, out var v) && double.TryParse(v?.ToString(),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            lock (_kilit)
            {
                // konuk is 1-based, so guest 1 uses slot 0; a guest without an open call is
                // ignored.
                var a = _acik[konuk - 1];
                if (a == null) return;
                int yuk = (int)S("yuk");
                // Each sample adds at most 100000 to the loss count.
                a.G.Kayip += (int)Math.Min(100000, S("kayip"));
                if (o.TryGetValue("role", out var rol) && rol?.ToString() == "true") a.G.Aktarma = true;
                // Loss and relay are still recorded above, but samples with no positive yuk or fps
                // are left out of the averages and the best/worst values.
                if (yuk <= 0 || S("fps") <= 0) return;
                a.G.EnIyiYuk = Math.Max(a.G.EnIyiYuk, yuk);
                a.G.EnKotuYuk = a.G.EnKotuYuk == 0 ? yuk : Math.Min(a.G.EnKotuYuk, yuk);
                a.FpsTop += S("fps"); a.KbpsTop += S("kbps"); a.RttTop += S("rtt"); a.Ornek++;
            }
        }

        /// <summary>
        /// For a guest still connected the end is now; otherwise it is the start of the last
        /// disconnection.
        /// </summary>
        public void Bitir(int konuk) { lock (_kilit) if (_acik[konuk - 1] is { } a) Bitir(konuk - 1, a.Bagli ? Environment.TickCount64 : a.KopukBas); }
        public void HepsiniBitir() { for (int i = 1; i <= _acik.Length; i++) Bitir(i); }

        /// <summary>
        /// Callers must already hold _kilit. The slot is cleared first, so the guest's next
        /// connection opens a new record.
        /// </summary>
        private void Bitir(int i, long son)
        {
            var a = _acik[i];
            _acik[i] = null;
            var g = a.G;
            // Converts the tick-count end into wall time: an end 120000 ms before now gives UtcNow
            // minus 120 s.
            g.Bitis = DateTime.UtcNow.AddMilliseconds(son - Environment.TickCount64);
            // The final disconnection was never followed by a return, so it is removed from the
            // drop count.
            if (!a.Bagli && g.Kopma > 0) g.Kopma--;   // geri dönülmedi - kopma değil ayrılma
            g.BagliSn = (int)(a.BagliMs / 1000); g.YayinSn = (int)(a.YayinMs / 1000); g.FotoSn = (int)(a.FotoMs / 1000);
            // Example: FpsTop 150 over 6 samples gives OrtFps 25.0.
            if (a.Ornek > 0) { g.OrtFps = Math.Round(a.FpsTop / a.Ornek, 1); g.OrtKbps = (int)(a.KbpsTop / a.Ornek); g.OrtRtt = (int)(a.RttTop / a.Ornek); }
            // Calls shorter than 3 connected seconds are dropped without being written.
            if (g.BagliSn < 3) return;             // bağlantı kurma denemesi - kayda değmez
            try
            {
                Directory.CreateDirectory(Klasor);
                // The file name is the start's local year and month, so a call is always stored in
                // the month it began.
                File.AppendAllText(Path.Combine(Klasor, g.Baslangic.ToLocalTime().ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) + ".jsonl"),
                    JsonSerializer.Serialize(g, Json) + "\n");
            }
            catch (Exception e) { Gunluk.Yaz("Görüşme kaydı yazılamadı: " + e.Message); }
        }

        /// <summary>
        /// Reads every monthly file, keeps calls that started within the last gun days, and returns
        /// them newest first.
        /// </summary>
        public static List<Gorusme> Liste(int gun = 3650)
        {
            var l = new List<Gorusme>();
            if (!Directory.Exists(Klasor)) return l;
            var sinir = DateTime.UtcNow.AddDays(-gun);
            foreach (var f in Directory.GetFiles(Klasor, "*.jsonl"))
                try
                {
                    foreach (var s in File.ReadLines(f))
                    {
                        // Skips blank or near-empty lines such as a trailing newline.
                        if (s.Length <= 2) continue;
                        try { var g = JsonSerializer.Deserialize<Gorusme>(s); if (g is not null && g.Baslangic >= sinir) l.Add(g); }
                        catch (JsonException) { }      // tek bozuk satır - aylık dosyanın kalanı okunur
                    }
                }
                catch (IOException) { }
            return l.OrderByDescending(g => g.Baslangic).ToList();
        }

        public static void EskileriSil(int gun)
        {
            if (!Directory.Exists(Klasor)) return;
            // At least one day is always kept, even for zero or negative gun.
            var sinir = DateTime.UtcNow.AddDays(-Math.Max(1, gun));
            foreach (var f in Directory.GetFiles(Klasor, "*.jsonl"))
                try
                {
                    var satirlar = File.ReadAllLines(f);
                    // Lines that fail to parse count as old and are dropped from the rewrite.
                    var kalan = satirlar.Where(s => { try { var g = JsonSerializer.Deserialize<Gorusme>(s); return g is not null && g.Baslangic >= sinir; } catch { return false; } }).ToArray();
                    // The survivors go to a .yeni file that then replaces the original, so a
                    // failed write leaves the old file intact.
                    if (kalan.Length == 0) File.Delete(f);                                  // ay tamamen eski - dosyayı at
                    else if (kalan.Length < satirlar.Length) { File.WriteAllLines(f + ".yeni", kalan); File.Move(f + ".yeni", f, true); }
                }
                catch (Exception e) { Gunluk.Yaz("Görüşme geçmişi: " + e.Message); }            // bir ayın silinememesi diğerlerini durdurmasın
        }

        public static void HepsiniSil()
        {
            if (Directory.Exists(Klasor)) foreach (var f in Directory.GetFiles(Klasor, "*.jsonl")) { try { File.Delete(f); } catch { } }
        }

        /// <summary>
        /// Below an hour it gives m:ss, e.g. 125 becomes 2:05; otherwise h:mm:ss, e.g. 3725 becomes
        /// 1:02:05.
        /// </summary>
        public static string Sure(int sn) => sn < 3600 ? $"{sn / 60}:{sn % 60:00}" : $"{sn / 3600}:{sn / 60 % 60:00}:{sn % 60:00}";

        public static byte[] Csv(IEnumerable<Gorusme> l)
        {
            // Starts with a byte order mark so spreadsheet programs read the UTF-8 bytes
            // correctly; columns are separated by semicolons.
            var sb = new System.Text.StringBuilder("\uFEFF");
            sb.AppendLine(string.Join(";", new[] { "gk_baslangic", "gk_bitis", "gk_konuk", "gk_ad", "gk_cihaz", "gk_sure",
                "gk_yayin", "gk_kopma", "gk_foto", "gk_en_iyi", "gk_en_kotu", "gk_fps", "gk_kbps", "gk_rtt", "gk_kayip", "gk_yol"
            }.Select(k => CsvAlani(Dil.T(k)))));
            // Times are shown in local time and the fps value uses the current culture's decimal
            // separator.
            foreach (var g in l) sb.AppendLine(string.Join(";", g.Baslangic.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), g.Bitis.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                g.No, CsvAlani(g.Ad), CsvAlani(g.Cihaz), Sure(g.BagliSn), Sure(g.YayinSn), g.Kopma, Sure(g.FotoSn),
                g.EnIyiYuk, g.EnKotuYuk, g.OrtFps.ToString(System.Globalization.CultureInfo.CurrentCulture), g.OrtKbps, g.OrtRtt, g.Kayip, CsvAlani(Dil.T(g.Aktarma ? "yol_aktarma" : "yol_dogrudan"))));
            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
