/*
 * Keeps a library of colour lookup tables: built-in presets, whose ids start with '@' and are
 * rendered from colour settings, and user .cube files in a data folder. Imports clean the file
 * name and pick a free name. A 3D .cube is stored as is, while other input is resampled into a
 * 33-point cube. Folder changes take one lock and then raise Degisti. Ac caches parsed tables, and
 * MotorDosyasi bakes whole settings into hash-named cube files in a separate cache that
 * OnbellekTemizle prunes. The remaining methods draw a sample image, preview settings on it, and
 * estimate white balance and levels from pixels.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalteRia.Core.Renk;

public static class LutKitapligi
{
    private static string Klasor => Path.Combine(Ayarlar.VeriKoku, "lut");
    private static string Onbellek => Path.Combine(Ayarlar.VeriKoku, "lut-onbellek");

    /// <summary>
    /// Guards _acik and every change to the library folder, so a free-name check and the write that
    /// follows cannot interleave with another change.
    /// </summary>
    private static readonly object _kilit = new();
    /// <summary>
    /// Parsed tables by id. File entries keep the file's last write time in UTC to detect edits,
    /// while preset entries use the default time and are never refreshed.
    /// </summary>
    private static readonly Dictionary<string, (DateTime zaman, Lut3B lut)> _acik = new();

    /// <summary>
    /// AdTemizle turns '@' into a space, so no user file name can ever collide with one of these
    /// keys.
    /// </summary>
    private static readonly Dictionary<string, RenkAyari> Hazirlar = new()
    {
        ["@dogal-sicak"] = new RenkAyari { Isi = 0.22, Doygunluk = 0.06, Kontrast = 0.06 },
        ["@dogal-soguk"] = new RenkAyari { Isi = -0.22, Kontrast = 0.06 },
        ["@canli"]       = new RenkAyari { Doygunluk = 0.28, Kontrast = 0.14 },
        ["@yumusak"]     = new RenkAyari { Kontrast = -0.22, Lift = [0.030, 0.030, 0.035], Doygunluk = -0.06 },
        ["@sinema"]      = new RenkAyari { Kontrast = 0.18, Lift = [-0.020, 0.010, 0.040],
            Gain = [1.06, 1, 0.92], Doygunluk = -0.05 },
        ["@ten"]         = new RenkAyari { Isi = 0.10, RenkTonu = 0.08, Gamma = [0.040, 0.020, 0],
            Doygunluk = -0.04 },
        ["@parlak"]      = new RenkAyari { Gamma = [0.12, 0.12, 0.12], Gain = [1.03, 1.03, 1.03] },
        ["@siyah-beyaz"] = new RenkAyari { Doygunluk = -1, Kontrast = 0.16 },
    };

    /// <summary>
    /// OrnekGen and OrnekYuk are the sample image size, so a preview buffer is 96 × 54 × 3 = 15552
    /// bytes; BosAd also reuses OrnekYuk as a length limit.
    /// </summary>
    public const int OrnekGen = 96;

    public const int OrnekYuk = 54;

    public static event Action Degisti;

    public static List<Oge> Liste()
    {
        // Presets come first, and their display names come from Dil.T("lut_" + key without '@').
        var sonuc = Hazirlar.Keys.Select(k => new Oge(k, Dil.T("lut_" + k.Substring(1)), true)).ToList();
        try
        {
            // User files are sorted case-insensitively and put in front of the presets; any folder
            // error leaves only the presets.
            if (Directory.Exists(Klasor))
                sonuc.InsertRange(0, new DirectoryInfo(Klasor).GetFiles("*.cube")
                    .Select(f => Path.GetFileNameWithoutExtension(f.Name))
                    .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Select(a => new Oge(a, a, false)));
        }
        catch { }
        return sonuc;
    }

    public static bool Var(string kimlik)
        => kimlik.StartsWith('@') ? Hazirlar.ContainsKey(kimlik) : GecerliAd(kimlik) && File.Exists(Yol(kimlik));

    /// <summary>
    /// An empty id gives "", a known preset gives its translated name, and any other id, including
    /// an unknown '@' id, is returned unchanged.
    /// </summary>
    public static string Ad(string kimlik)
        => kimlik.Length == 0 ? "" : (kimlik.StartsWith('@') && Hazirlar.ContainsKey(kimlik)
            ? Dil.T("lut_" + kimlik.Substring(1)) : kimlik);

    private static string Yol(string ad) => Path.Combine(Klasor, ad + ".cube");

    /// <summary>
    /// Accepts only names of 1 to 60 characters that AdTemizle leaves unchanged, so ids with
    /// separators or '@' never reach a file path.
    /// </summary>
    private static bool GecerliAd(string ad)
        => ad.Length is > 0 and <= 60 && ad == AdTemizle(ad);

    /// <summary>
    /// Example: "a/b  c." becomes "a b  c.", then "a b c."; trimming the dots gives "a b c". A name
    /// such as "con" or "COM1.x" returns "", while "console" passes.
    /// </summary>
    public static string AdTemizle(string ad)
    {
        ad = Regex.Replace(ad, @"[\x00-\x1f""<>|:*?\\/]", " ").Replace('@', ' ');
        ad = Regex.Replace(ad, @"\s+", " ").Trim().TrimEnd('.');
        // Cutting at 60 can expose trailing spaces or dots again, so they are trimmed once more.
        if (ad.Length > 60) ad = ad[..60].TrimEnd(' ', '.');
        return Regex.IsMatch(ad, @"^(CON|PRN|AUX|NUL|COM\d|LPT\d)(\.|$)", RegexOptions.IgnoreCase) ? "" : ad;
    }

    /// <summary>
    /// Returns ad if free, otherwise "ad (2)", "ad (3)" and so on. The base is cut to 54
    /// characters, so suffixes up to " (999)" stay within 60. Callers hold _kilit.
    /// </summary>
    private static string BosAd(string ad)
    {
        if (!File.Exists(Yol(ad))) return ad;
        for (var n = 2; ; n++)
        {
            var aday = $"{(ad.Length > OrnekYuk ? ad[..OrnekYuk] : ad)} ({n})";
            if (!File.Exists(Yol(aday))) return aday;
        }
    }

    public static string IceAktar(string dosya)
    {
        // The source is parsed before the lock is taken and before any file is created.
        var lut = Lut3B.Oku(dosya);
        var ad = AdTemizle(Path.GetFileNameWithoutExtension(dosya));
        if (ad.Length == 0) ad = "LUT";
        lock (_kilit)
        {
            Directory.CreateDirectory(Klasor);
            ad = BosAd(ad);
            // Only a 3D table read from a .cube file is copied byte for byte. A 1D table or
            // another format is sampled through Ornekle into a new 33-point cube.
            if (Path.GetExtension(dosya).Equals(".cube", StringComparison.OrdinalIgnoreCase) && !lut.TekBoyutlu)
                File.Copy(dosya, Yol(ad));
            else
                File.WriteAllText(Yol(ad), Lut3B.CubeYaz(ad, (ref double r, ref double g, ref double b) =>
                {
                    lut.Ornekle(r, g, b, out var yr, out var yg, out var yb);
                    r = yr; g = yg; b = yb;
                }, 33));
        }
        Degisti?.Invoke();
        return ad;
    }

    /// <summary>
    /// Writes the bytes to a unique temporary folder under the cleaned name, so IceAktar derives
    /// both the library name and the format from that path. The folder is removed even if the
    /// import throws.
    /// </summary>
    public static string IceAktarVeri(string dosyaAdi, byte[] veri)
    {
        var uzanti = Path.GetExtension(dosyaAdi).ToLowerInvariant();
        if (uzanti is not (".cube" or ".3dl" or ".png")) throw new InvalidDataException("uzanti");
        var ad = AdTemizle(Path.GetFileNameWithoutExtension(dosyaAdi));
        var gecici = Path.Combine(Path.GetTempPath(), "selvabex-lut-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(gecici);
        try
        {
            var yol = Path.Combine(gecici, (ad.Length > 0 ? ad : "LUT") + uzanti);
            File.WriteAllBytes(yol, veri);
            return IceAktar(yol);
        }
        finally { try { Directory.Delete(gecici, true); } catch { } }
    }

    public static string IceAktarMetin(string ad, string cube)
    {
        // The text is stored unchanged when it holds a 3D table; a 1D table is resampled just as
        // in IceAktar.
        var lut = Lut3B.Cube(cube.Split('\n'));
        ad = AdTemizle(ad);
        if (ad.Length == 0) ad = "LUT";
        lock (_kilit)
        {
            Directory.CreateDirectory(Klasor);
            ad = BosAd(ad);
            File.WriteAllText(Yol(ad), lut.TekBoyutlu ? Lut3B.CubeYaz(ad, (ref double r, ref double g, ref double b) =>
            {
                lut.Ornekle(r, g, b, out var yr, out var yg, out var yb);
                r = yr; g = yg; b = yb;
            }, 33) : cube);
        }
        Degisti?.Invoke();
        return ad;
    }

    /// <summary>
    /// Unlike the imports, this overwrites any file with the same name. Any LUT the settings
    /// reference is baked into the result together with the other adjustments.
    /// </summary>
    public static string Kaydet(string ad, RenkAyari a)
    {
        ad = AdTemizle(ad);
        if (ad.Length == 0) throw new InvalidDataException("ad");
        var k = a.Kopya().Duzelt();
        k.Acik = true;
        var lut = k.LutVar ? Ac(k.Lut) : null;
        var metin = Lut3B.CubeYaz(ad, (ref double r, ref double g, ref double b) => k.Uygula(ref r, ref g, ref b, lut), 33);
        lock (_kilit)
        {
            Directory.CreateDirectory(Klasor);
            // Writing to ".yeni" and then moving over the target means the final path only ever
            // receives a complete file. Dropping the cache entry makes Ac parse it again.
            var gecici = Yol(ad) + ".yeni";
            File.WriteAllText(gecici, metin);
            File.Move(gecici, Yol(ad), true);
            _acik.Remove(ad);
        }
        Degisti?.Invoke();
        return ad;
    }

    public static void DisaAktar(string kimlik, string hedef)
    {
        if (!kimlik.StartsWith('@'))
        {
            File.Copy(Yol(kimlik), hedef, true);
            return;
        }
        // A preset is exported by sampling its cached table into a 33-point cube titled with its
        // translated name.
        var lut = Ac(kimlik);
        File.WriteAllText(hedef, Lut3B.CubeYaz(Ad(kimlik), (ref double r, ref double g, ref double b) =>
        {
            lut.Ornekle(r, g, b, out var yr, out var yg, out var yb);
            r = yr; g = yg; b = yb;
        }, 33));
    }

    public static bool Sil(string kimlik)
    {
        // Presets, invalid names and missing files give false without touching disk.
        if (kimlik.StartsWith('@') || !GecerliAd(kimlik) || !File.Exists(Yol(kimlik))) return false;
        lock (_kilit) { File.Delete(Yol(kimlik)); _acik.Remove(kimlik); }
        Degisti?.Invoke();
        return true;
    }

    public static string Yeniden(string kimlik, string yeniAd)
    {
        yeniAd = AdTemizle(yeniAd);
        // Returns null when the target already exists, which includes renaming a file to its own
        // name.
        if (kimlik.StartsWith('@') || !GecerliAd(kimlik) || yeniAd.Length == 0 || File.Exists(Yol(yeniAd))
            || !File.Exists(Yol(kimlik))) return null;
        lock (_kilit) { File.Move(Yol(kimlik), Yol(yeniAd)); _acik.Remove(kimlik); }
        Degisti?.Invoke();
        return yeniAd;
    }

    public static Lut3B Ac(string kimlik)
    {
        if (kimlik.Length == 0) return null;
        // The lock spans the parse too, so two callers never parse the same id at once. Any
        // exception is logged and yields null.
        lock (_kilit)
        try
        {
            if (kimlik.StartsWith('@'))
            {
                if (!Hazirlar.TryGetValue(kimlik, out var h)) return null;
                if (_acik.TryGetValue(kimlik, out var b)) return b.lut;
                // A preset is rendered to cube text and parsed back, so it goes through the same
                // parser as user files.
                var lut = Lut3B.Cube(Lut3B.CubeYaz(kimlik, (ref double r, ref double g, ref double b2) => h.Uygula(ref r, ref g, ref b2, null), 33).Split('\n'));
                _acik[kimlik] = (default, lut);
                return lut;
            }
            if (!GecerliAd(kimlik)) return null;
            var dosya = new FileInfo(Yol(kimlik));
            if (!dosya.Exists) return null;
            // A cached entry is reused only while the file's last write time is unchanged; an
            // edited file is read again.
            if (_acik.TryGetValue(kimlik, out var onceki) && onceki.zaman == dosya.LastWriteTimeUtc) return onceki.lut;
            var lut2 = Lut3B.Oku(dosya.FullName);
            _acik[kimlik] = (dosya.LastWriteTimeUtc, lut2);
            return lut2;
        }
        catch (Exception e) { Gunluk.Yaz($"LUT okunamadı ({kimlik}): {e.Message}"); return null; }
    }

    /// <summary>
    /// Returns "" when the settings are off or when nothing applies: no table could be loaded and
    /// neither TemelVar nor TekerVar holds.
    /// </summary>
    public static string MotorDosyasi(RenkAyari a)
    {
        if (!a.Etkin) return "";
        var lut = a.LutVar ? Ac(a.Lut) : null;
        if (lut == null && !a.TemelVar && !a.TekerVar) return "";
        // For a user LUT the key includes the file's write ticks, so editing the file produces a
        // new cache name. The name is the first 20 hex characters of the key's SHA1.
        var anahtar = JsonSerializer.Serialize(a) + "|"
            + (lut == null || a.Lut.StartsWith('@') ? "" : File.GetLastWriteTimeUtc(Yol(a.Lut)).Ticks.ToString(CultureInfo.InvariantCulture));
        var dosya = Path.Combine(Onbellek, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(anahtar)))[..20] + ".cube");
        if (File.Exists(dosya))
        {
            try { File.SetLastAccessTimeUtc(dosya, DateTime.UtcNow); } catch { }
            return dosya;
        }
        Directory.CreateDirectory(Onbellek);
        // The thread id keeps concurrent bakes of the same key from sharing a temp file. If the
        // move fails, the error is rethrown only when no other writer has produced the file.
        var gecici = dosya + "." + Environment.CurrentManagedThreadId + ".yeni";
        File.WriteAllText(gecici, Lut3B.CubeYaz("jalteRia", (ref double r, ref double g, ref double b) => a.Uygula(ref r, ref g, ref b, lut), 33));
        try { File.Move(gecici, dosya, true); }
        catch { try { File.Delete(gecici); } catch { } if (!File.Exists(dosya)) throw; }
        return dosya;
    }

    /// <summary>
    /// Deletes cache files last written more than two days ago and ignores all errors; MotorDosyasi
    /// recreates a removed file on its next call.
    /// </summary>
    public static void OnbellekTemizle()
    {
        try
        {
            if (!Directory.Exists(Onbellek)) return;
            foreach (var f in new DirectoryInfo(Onbellek).EnumerateFiles())
                if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-2))
                    try { f.Delete(); } catch { }
        }
        catch { }
    }

    public static byte[] Onizle(byte[] rgb, RenkAyari ayar, string kimlik)
    {
        // Returns null for a buffer of the wrong size, or when an id is given but its table cannot
        // be loaded.
        if (rgb.Length != OrnekGen * OrnekYuk * 3) return null;
        Lut3B lut = null;
        if (kimlik.Length > 0)
        {
            try
            {
                // User files are read straight from disk here, bypassing the _acik cache.
                lut = kimlik.StartsWith('@') ? Ac(kimlik)
                    : GecerliAd(kimlik) && File.Exists(Yol(kimlik)) ? Lut3B.Oku(Yol(kimlik)) : null;
            }
            catch { }
            if (lut == null) return null;
        }
        // These fields are overridden, so every preview shows the table at LutGuc 1 combined with
        // the other settings.
        var a = ayar.Kopya().Duzelt();
        a.Ton = a.Doygunluk = 0;
        a.Lift = new double[3];
        a.Gamma = new double[3];
        a.Gain = [1, 1, 1];
        a.LutGuc = 1;
        var cikis = new byte[rgb.Length];
        for (var i = 0; i + 2 < rgb.Length; i += 3)
        {
            double r = rgb[i] / 255.0, g = rgb[i + 1] / 255.0, b = rgb[i + 2] / 255.0;
            a.Uygula(ref r, ref g, ref b, lut);
            // Adding 0.5 rounds to the nearest value, so 0.5 × 255 = 127.5 becomes 128.
            cikis[i] = (byte)(r * 255 + 0.5);
            cikis[i + 1] = (byte)(g * 255 + 0.5);
            cikis[i + 2] = (byte)(b * 255 + 0.5);
        }
        return cikis;
    }

    public static byte[] OrnekGorsel()
    {
        var rgb = new byte[OrnekGen * OrnekYuk * 3];
        double[][] ten =
        [
            [0.96, 0.80, 0.69], [0.88, 0.67, 0.52],
            [0.71, 0.48, 0.34], [0.45, 0.29, 0.20],
        ];
        for (int y = 0, i = 0; y < OrnekYuk; y++)
            for (var x = 0; x < OrnekGen; x++, i += 3)
            {
                double fx = x / (double)(OrnekGen - 1), fy = y / (double)(OrnekYuk - 1);
                double r, g, b;
                // The bottom 20% is a 12-step grey ramp. Floor(fx × 11.99)/11 runs from 0 to
                // 11/11, so fx = 1 gives white.
                if (fy > 0.80)
                    r = g = b = Math.Floor(fx * 11.99) / 11.0;
                else if (fy > 0.55)
                    (r, g, b) = (ten[Math.Min(3, (int)(fx * 4))][0], ten[Math.Min(3, (int)(fx * 4))][1], ten[Math.Min(3, (int)(fx * 4))][2]);
                else
                {
                    // The top band is a hue sweep whose brightness rises from 0.25 at the top to
                    // about 0.80 at fy = 0.55.
                    var teker = fx * 6; var parlaklik = 0.25 + fy;
                    // A channel is full where u ≥ 4 or u = 0 and drops to 0.35 between u = 1 and u
                    // = 3. At x = 0, red is full and green and blue are 0.35.
                    double Kanal(double faz) { var u = (faz + teker) % 6; return parlaklik * (1 - 0.65 * Math.Clamp(Math.Min(u, 4 - u), 0, 1)); }
                    r = Kanal(5); g = Kanal(3); b = Kanal(1);
                }
                rgb[i] = (byte)(Math.Clamp(r, 0, 1) * 255);
                rgb[i + 1] = (byte)(Math.Clamp(g, 0, 1) * 255);
                rgb[i + 2] = (byte)(Math.Clamp(b, 0, 1) * 255);
            }
        return rgb;
    }

    public static RenkAyari Otomatik(RenkAyari mevcut, byte[] rgb)
    {
        // The returned copy starts with neutral balance and levels, and this copy alone is
        // returned when fewer than 50 pixels are given.
        var a = mevcut.Kopya();
        a.Isi = a.RenkTonu = a.Pozlama = a.Kontrast = a.Siyah = 0;
        a.Beyaz = 1;
        double hr = 0, hg = 0, hb = 0;
        var notrSayisi = 0;
        var lums = new List<double>(rgb.Length / 3);
        for (var i = 0; i + 2 < rgb.Length; i += 3)
        {
            double r = rgb[i] / 255.0, g = rgb[i + 1] / 255.0, b = rgb[i + 2] / 255.0;
            lums.Add(0.2126 * r + 0.7152 * g + 0.0722 * b);
            var azami = Math.Max(r, Math.Max(g, b));
            var asgari = Math.Min(r, Math.Min(g, b));
            // Neutral candidates need a maximum between 0.08 and 0.97 and (max − min)/max ≤ 0.55.
            // Every channel is then above zero, so the ratios below cannot divide by zero.
            if (azami < 0.08 || azami > 0.97 || (azami - asgari) / azami > 0.55) continue;
            hr += r; hg += g; hb += b; notrSayisi++;
        }
        if (lums.Count < 50) return a;
        // Balance is estimated only when more than 5% of the pixels are neutral.
        if (notrSayisi > lums.Count / 20)
        {
            hr /= notrSayisi; hg /= notrSayisi; hb /= notrSayisi;
            var yesilKirmizi = hg / hr; var yesilMavi = hg / hb;
            // Example: an average of (0.5, 0.45, 0.40) gives G/R = 0.9 and G/B = 1.125. Isi
            // becomes (−0.225/0.5) × 0.85 ≈ −0.38, and RenkTonu becomes (0.0125/0.24) × 0.85 ≈
            // 0.04.
            var sicaklik = Math.Clamp((yesilKirmizi - yesilMavi) / 0.50, -1.0, 1.0);
            var tonMagenta = Math.Clamp(((yesilKirmizi + yesilMavi) / 2 - 1) / 0.24, -1.0, 1.0);
            a.Isi = Math.Round(sicaklik * 0.85, 2);
            a.RenkTonu = Math.Round(tonMagenta * 0.85, 2);
        }
        lums.Sort();
        double l1 = lums[(int)(lums.Count * 0.01)], l99 = lums[Math.Min(lums.Count - 1, (int)(lums.Count * 0.99))];
        var median = lums[lums.Count / 2];
        // Levels are set only when the 1st to 99th percentile spread exceeds 0.15. Beyaz − Siyah
        // is then at least 0.6.
        if (l99 - l1 > 0.15)
        {
            a.Siyah = Math.Round(Math.Clamp(l1 - 0.02, 0, 0.15), 3);
            a.Beyaz = Math.Round(Math.Clamp(l99 + 0.02, 0.75, 1.0), 3);
            var orta = (median - a.Siyah) / (a.Beyaz - a.Siyah);
            var hedef = Math.Clamp(orta, 0.38, 0.52);
            // Example: l1 = 0.05, l99 = 0.9 and a median of 0.25 give Siyah 0.03 and Beyaz 0.92.
            // Then orta ≈ 0.247 and hedef = 0.38, so Pozlama = log2(1.537) × 1.2 ≈ 0.74.
            if (orta > 0.02)
                a.Pozlama = Math.Round(Math.Clamp(Math.Log2(hedef / orta) * 2 * 0.6, -1, 1), 2);
        }
        return a;
    }

    /// <summary>
    /// Hazir is true for presets and false for user files.
    /// </summary>
    public sealed record Oge(string Kimlik, string Ad, bool Hazir);
}
