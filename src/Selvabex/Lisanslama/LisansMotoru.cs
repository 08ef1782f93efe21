/*
 * Decides whether the program runs licensed, in trial, or blocked, by checking ECDSA-signed server
 * tokens against a machine identity hashed from hardware traces. Yukle is the central step: it
 * verifies the stored token's signature, product, machine and expiry against Simdi, and otherwise
 * falls back to DenemeyiDegerlendir, which reads signed trial records from a hidden file and the
 * registry. Before any server answer, time is the highest HMAC-protected clock record, kept in two
 * files and the registry and advanced by a five-minute timer; after one, it is the server time
 * plus elapsed ticks. The async methods post to the server, accept only answers carrying the
 * request's random nonce, persist them, then call Yukle again.
 */
namespace Selvabex.Lisanslama;

using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Win32;

/// <summary>
/// Lisans ve deneme durumunu yönetir; sunucuyla etkinleştirme, doğrulama ve bırakma yapar.
/// </summary>
public sealed class LisansMotoru
{
    /// <summary>
    /// Trial length in days; DenemeyiDegerlendir never reports more remaining days than this.
    /// </summary>
    public const int DenemeGun = 30;
    /// <summary>Bir gün (saniye). Saat bu kadar geriye alındıysa saat geride sayılır.</summary>
    const long Gun = 86400;
    readonly LisansAyari _a;
    readonly DonanimIzleri _iz;
    /// <summary>
    /// Separate hashes of the UUID, board and disk traces, sent as ilkIzi; each is null when its
    /// trace was not read.
    /// </summary>
    readonly string? _izUuid, _izKart, _izDisk;
    /// <summary>
    /// Signed trial record text handed out by YetkiBelirteciAsync, filled by DenemeOku from disk or
    /// registry, or by DenemeyiEsitleAsync from the server.
    /// </summary>
    string? _denemeImzasi;
    /// <summary>
    /// Set when the server answers "sanal", so a missing trial record is reported as SanalMakine
    /// instead of InternetGerekli.
    /// </summary>
    bool _sanalRed;
    readonly System.Threading.Timer _zamanlayici;
    /// <summary>
    /// HMAC key for clock records, derived from Onek and MakineKimligi, so a record copied from
    /// another machine fails verification in SaatOku.
    /// </summary>
    readonly byte[] _saatAnahtari;
    /// <summary>
    /// Highest clock value accepted so far, in Unix seconds; only SunucuSaati can move it
    /// backwards.
    /// </summary>
    long _gorulen;
    /// <summary>
    /// Becomes true once a valid clock record was read or the server supplied a time; until then
    /// SaatYaz writes nothing.
    /// </summary>
    bool _saatKaydiVar;
    /// <summary>
    /// Server time in Unix seconds taken at tick _sunucuTik; 0 means no server time has been
    /// accepted in this process.
    /// </summary>
    long _sunucuAni;
    long _sunucuTik;
    /// <summary>
    /// Tick count at the last SaatTik, used to measure elapsed time regardless of wall-clock
    /// changes.
    /// </summary>
    long _sonTik;

    public LisansBelirteci? Gecerli { get; private set; }
    public LisansDurumu Durum { get; private set; } = LisansDurumu.DenemeBitti;
    public DenemeEngeli Engel { get; private set; } = DenemeEngeli.InternetGerekli;
    public int DenemeKalanGun { get; private set; }
    public string BilgisayarAdi => Environment.MachineName;
    /// <summary>Bu makinenin kimliği. Belirteçte ve deneme kaydında geçer.</summary>
    public string MakineKimligi { get; }

    /// <summary>
    /// Eski kimlik — yalnız Windows izinden. Tazeliksiz eski belirteçler bu kimlikle de kabul edilir.
    /// </summary>
    public string EskiKimlik { get; }
    /// <summary>
    /// Guards the clock fields and Yukle; Simdi is re-entered under the same lock, which Monitor
    /// allows.
    /// </summary>
    readonly object _kilit = new();

    public LisansMotoru(LisansAyari a)
    {
        _a = a;
        _iz = a.TestIzleri ?? DonanimIzleri.Oku();
        EskiKimlik = Ozet(a.Onek + "|" + _iz.Windows);
        _izUuid = _iz.Uuid is null ? null : Ozet(a.Onek + "|uuid|" + _iz.Uuid);
        _izKart = _iz.Kart is null ? null : Ozet(a.Onek + "|kart|" + _iz.Kart);
        _izDisk = _iz.Disk is null ? null : Ozet(a.Onek + "|disk|" + _iz.Disk);
        // Fallback chain: UUID with board, else board, else disk, else EskiKimlik. Every source is
        // salted with Onek and its own label, so equal raw values from different sources hash
        // differently.
        MakineKimligi = _iz.Uuid is not null ? Ozet(a.Onek + "|pc|" + _iz.Uuid + "|" + _iz.Kart)
            : _iz.Kart is not null ? Ozet(a.Onek + "|pc|" + _iz.Kart)
            : _iz.Disk is not null ? Ozet(a.Onek + "|pc|disk|" + _iz.Disk)
            : EskiKimlik;
        _saatAnahtari = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("selvabex-saat-2|" + a.Onek + "|" + MakineKimligi));
        // Loads _gorulen before _sonTik is taken; the timer first fires after five minutes and
        // swallows errors so the timer thread never throws.
        SaatOku();
        _sonTik = Tik();
        _zamanlayici = new Timer(_ => { try { SaatTik(); } catch { } }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    static string Ozet(string s) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    long Yerel() => _a.TestSaati?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    long Tik() => _a.TestTik?.Invoke() ?? Environment.TickCount64;

    /// <summary>Sunucu bir kez konuştuysa o, değilse en yüksek saat kaydı. Göründükçe ileri gider.</summary>
    public long Simdi()
    {
        // Example with a server anchor: server said 1,000,000 and 90,500 ms ticked since, giving
        // 1,000,090; local clock edits then have no effect.
        lock (_kilit) { return _sunucuAni > 0 ? _sunucuAni + (Tik() - _sunucuTik) / 1000 : Math.Max(Yerel(), _gorulen); }
    }
    /// <summary>
    /// Only meaningful before server contact: true when the local clock is more than one day behind
    /// the highest accepted value.
    /// </summary>
    public bool SaatGeride { get { lock (_kilit) { return _sunucuAni == 0 && _gorulen - Yerel() > Gun; } } }

    void SunucuSaati(long v)
    {
        lock (_kilit)
        {
            // Adopts the server time even when it is lower than _gorulen, and marks the record so
            // SaatYaz persists it.
            _sunucuAni = v;
            _sunucuTik = Tik();
            _gorulen = v;
            _saatKaydiVar = true;
            _sonTik = Tik();
            SaatYaz();
        }
    }

    /// <summary>5 dakikada bir çalışır.</summary>
    public void SaatTik()
    {
        lock (_kilit)
        {
            // Whole seconds since the previous tick, clamped at zero.
            long gecen = Math.Max(0, (Tik() - _sonTik) / 1000);
            _sonTik = Tik();
            if (_sunucuAni > 0) { _gorulen = Simdi(); }
            else
            {
                long y = Yerel(), surele = _gorulen + gecen;
                // Local time is accepted only if it moves forward and stays within a day of seen
                // plus elapsed; otherwise only elapsed ticks count. Example: seen 1000, 300 s
                // elapsed, local 200000 exceeds 1300+86400, so seen becomes 1300.
                _gorulen = y > _gorulen && y <= surele + Gun ? y : surele;
            }
            SaatYaz();
        }
    }

    string SaatDosyasi => Path.Combine(_a.VeriKoku, ".saat");
    string SaatDosyasi2 => Path.Combine(YerelDizin, ".saat");

    /// <summary>
    /// Second copy goes under LocalApplicationData when a registry path is configured, else into a
    /// "yerel" folder under the data root.
    /// </summary>
    string YerelDizin => _a.KayitYolu is not null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _a.YerelKlasor)
        : Path.Combine(_a.VeriKoku, "yerel");

    /// <summary>Saat değeri, makineye bağlı HMAC ile.</summary>
    string SaatMetni(long t)
    {
        string w = t.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Record format: decimal seconds, a dot, then lowercase hex HMAC of that decimal text.
        return w + "." + Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(_saatAnahtari, Encoding.UTF8.GetBytes(w))).ToLowerInvariant();
    }

    void SaatOku()
    {
        // Three copies are read; a copy whose HMAC does not match is skipped and the highest valid
        // value wins.
        foreach (string? d in new[] { DosyaOku(SaatDosyasi), DosyaOku(SaatDosyasi2), Reestr("Saat") })
        {
            if (d is null) { continue; }
            int i = d.IndexOf('.');
            if (i > 0 && long.TryParse(d[..i], out long t) && SaatMetni(t) == d) { _saatKaydiVar = true; _gorulen = Math.Max(_gorulen, t); }
        }
        // At startup the local clock can raise the seen value without the one-day bound used by
        // SaatTik.
        _gorulen = Math.Max(_gorulen, Yerel());
        // Rewriting all three copies restores any that were deleted.
        if (_saatKaydiVar) { SaatYaz(); }
    }

    void SaatYaz()
    {
        if (!_saatKaydiVar) { return; }
        string w = SaatMetni(_gorulen);
        GizliYaz(SaatDosyasi, w);
        GizliYaz(SaatDosyasi2, w);
        Defter("Saat", w);
    }

    static string? DosyaOku(string yol) { try { return File.Exists(yol) ? File.ReadAllText(yol).Trim() : null; } catch { return null; } }
    static void GizliYaz(string yol, string metin)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            // Attributes are reset first so overwriting a hidden file is not refused; any I/O
            // failure is ignored.
            if (File.Exists(yol)) { File.SetAttributes(yol, FileAttributes.Normal); }
            File.WriteAllText(yol, metin);
            File.SetAttributes(yol, FileAttributes.Hidden);
        }
        catch { }
    }
    string? Reestr(string ad)
    {
        // Registry copies exist only when KayitYolu is configured.
        if (_a.KayitYolu is null) { return null; }
        try { using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_a.KayitYolu); return k?.GetValue(ad) as string; }
        catch { return null; }
    }
    void Defter(string ad, string deger)
    {
        if (_a.KayitYolu is null) { return; }
        try { using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_a.KayitYolu); k?.SetValue(ad, deger); } catch { }
    }

    static byte[] B64u(string s)
    { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4)); }

    T? ImzaliCoz<T>(string? metin) where T : class
    {
        try
        {
            // Expects exactly "payload.signature"; any other shape yields null.
            var p = (metin ?? "").Split('.'); if (p.Length != 2) { return default; }
            byte[] v = B64u(p[0]), s = B64u(p[1]);
            using var ecdsa = ECDsa.Create(); ecdsa.ImportFromPem(_a.AcikAnahtar);
            // The DER-encoded signature covers the SHA-256 of the raw payload bytes; JSON is
            // parsed only after it verifies, and any exception yields null.
            return !ecdsa.VerifyData(v, s, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence) ? default : JsonSerializer.Deserialize<T>(v);
        }
        catch { return default; }
    }

    string LisansDosyasi => Path.Combine(_a.VeriKoku, "lisans.json");

    Kayit? KayitOku()
    { try { return File.Exists(LisansDosyasi) ? JsonSerializer.Deserialize<Kayit>(File.ReadAllText(LisansDosyasi)) : null; } catch { return null; } }

    void KayitYaz(Kayit? k)
    {
        try
        {
            // A null record deletes the license file.
            if (k is null) { if (File.Exists(LisansDosyasi)) { File.Delete(LisansDosyasi); } return; }
            Directory.CreateDirectory(_a.VeriKoku);
            File.WriteAllText(LisansDosyasi, JsonSerializer.Serialize(k));
        }
        catch (Exception e) { _a.Gunluk("Lisans kaydı yazılamadı: " + e.Message); }
    }

    public DateTime? GuncellemeBitis
    {
        // g holds Unix seconds; zero or less means no end date.
        get { var b = Gecerli; return b is null || b.g <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(b.g).LocalDateTime; }
    }
    /// <summary>Yedek olarak verilmiş belirteçle açılan lisans.</summary>
    public bool YedekLisans { get { return Durum == LisansDurumu.Lisansli && Gecerli is { } b && b.y == 1; } }

    /// <summary>
    /// Licensed users keep update rights with no end date or an end still later than Simdi.
    /// </summary>
    public bool GuncellemeHakkiVar => Durum == LisansDurumu.Deneme || (Durum == LisansDurumu.Lisansli && (Gecerli is null || Gecerli.g <= 0 || Gecerli.g > Simdi()));

    public string? KayitliAnahtar => KayitOku()?.Anahtar;

    /// <summary>
    /// Sunucu erişimi için imzalı lisans belirteci ya da deneme imzası.
    /// </summary>
    public async Task<string?> YetkiBelirteciAsync()
    {
        if (Durum == LisansDurumu.Lisansli) { return KayitOku()?.Belirtec; }
        if (Durum != LisansDurumu.Deneme) { return null; }
        // Syncing may fill the signature and calls Yukle, so the status is checked again before
        // returning.
        if (_denemeImzasi is null) { await DenemeyiEsitleAsync(); }
        return Durum == LisansDurumu.Deneme ? _denemeImzasi : null;
    }

    /// <summary>Bu makinenin güncel kimliğiyle verilmemiş belirteç.</summary>
    bool EskiBelirtec => Gecerli is not null && Gecerli.m != MakineKimligi;

    public void Yukle()
    {
        lock (_kilit)
        {
            Gecerli = null;
            Engel = DenemeEngeli.Yok;
            if (KayitOku() is { } k)
            {
                var b = ImzaliCoz<LisansBelirteci>(k.Belirtec);
                // The older EskiKimlik is accepted only for tokens without a nonce s; EkDenetim
                // adds caller-specific checks.
                if (b is not null && b.u == _a.Urun && (b.m == MakineKimligi || (b.m == EskiKimlik && b.s is null)) && _a.EkDenetim(b))
                {
                    // The token's signed time advances the clock even when the token has expired.
                    ImzaliAn(b.v);
                    if (b.b > Simdi())
                    {
                        Gecerli = b;
                        Durum = LisansDurumu.Lisansli;
                        return;
                    }
                }
            }
            // Also sets Durum, Engel and DenemeKalanGun when the token was rejected or expired.
            DenemeyiDegerlendir();
        }
    }

    /// <summary>İmzalı değerdeki saat görülen saatten ileriyse onu benimser.</summary>
    void ImzaliAn(long v) { if (_sunucuAni == 0 && v > _gorulen) { _gorulen = v; SaatYaz(); } }

    string DenemeDosyasi => Path.Combine(_a.VeriKoku, ".deneme");

    DenemeKaydi? DenemeOku()
    {
        DenemeKaydi? en = null;
        // Among valid copies the earliest first-use time i wins; the first valid text becomes the
        // trial signature.
        foreach (string? m in new[] { DosyaOku(DenemeDosyasi), Reestr("Deneme") })
        {
            var k = ImzaliCoz<DenemeKaydi>(m);
            if (k is null || k.m != MakineKimligi || k.u != _a.Urun) { continue; }
            if (en is null || k.i < en.i) { en = k; }
            _denemeImzasi ??= m;
        }
        return en;
    }

    void DenemeyiDegerlendir()
    {
        Durum = LisansDurumu.DenemeBitti;
        DenemeKalanGun = 0;
        DenemeKaydi? k = DenemeOku();
        long? yerelIlk = YerelIlk();
        if (k is null)
        {
            // Without a signed record, a local first-use marker 30 or more days old already ends
            // the trial.
            Engel = yerelIlk is not null && Simdi() - yerelIlk >= 30 * Gun ? DenemeEngeli.SureDoldu : _sanalRed ? DenemeEngeli.SanalMakine : DenemeEngeli.InternetGerekli;
            return;
        }
        ImzaliAn(k.v);
        // En eski ilk kayıt geçerli (sunucu ya da yerel).
        long ilk = yerelIlk is not null && yerelIlk < k.i ? yerelIlk.Value : k.i;
        // Example: first use 10 days and 5 hours ago gives 30 - 10 = 20; a future start counts as
        // zero elapsed, giving 30.
        int kalan = (int)Math.Min(DenemeGun, DenemeGun - Math.Max(0, Simdi() - ilk) / Gun);
        if (kalan <= 0) { Engel = DenemeEngeli.SureDoldu; return; }
        // Without a server answer this process and without a valid clock record there is no
        // trusted time, so the trial needs the Internet.
        if (_sunucuAni == 0 && !_saatKaydiVar) { Engel = DenemeEngeli.InternetGerekli; return; }
        if (SaatGeride) { Engel = DenemeEngeli.SaatYanlis; return; }
        DenemeKalanGun = kalan;
        Durum = LisansDurumu.Deneme;
    }

    /// <summary>DateTime ikili değerini Unix saniyesine çevirir.</summary>
    static long? Coz(string s)
    {
        // Reads DateTime.ToBinary text as UTC; unparsable or inconsistent input gives null.
        try { return long.TryParse(s, out long v) ? new DateTimeOffset(DateTime.FromBinary(v), TimeSpan.Zero).ToUnixTimeSeconds() : null; }
        catch { return null; }
    }

    long? YerelIlk()
    {
        // Üç yerden en gerideki — silinen veya elle ileri alınan taraf önemli değil.
        long? en = null;
        foreach (string? m in new[] { DosyaOku(Path.Combine(_a.VeriKoku, ".ilk")), DosyaOku(Path.Combine(YerelDizin, ".ilk")), Reestr("Ilk") })
        {
            // Keeps the earliest readable marker of the three.
            if (Coz(m ?? "") is { } v && (en is null || v < en)) { en = v; }
        }
        return en;
    }

    void YerelIlkYaz(long t)
    {
        // Written as ToBinary of the UTC DateTime, the format Coz reads back.
        string w = DateTimeOffset.FromUnixTimeSeconds(t).UtcDateTime.ToBinary().ToString();
        GizliYaz(Path.Combine(_a.VeriKoku, ".ilk"), w);
        GizliYaz(Path.Combine(YerelDizin, ".ilk"), w);
        Defter("Ilk", w);
    }

    /// <summary>
    /// 16 random bytes as 32 hex characters; answers are accepted only if their signed s echoes it.
    /// </summary>
    static string Tazelik() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    async Task<Yanit> GonderAsync(string islem, string? anahtar, string tazelik, long ilk = 0, CancellationToken iptal = default)
    {
        using var r = await Http.PostAsJsonAsync(_a.Adres, new
        {
            islem,
            urun = _a.Urun,
            anahtar,
            makine = MakineKimligi,
            bilgisayar = BilgisayarAdi,
            surum = _a.Surum,
            t = tazelik,
            ilk,
            ilkIzi = new { uuid = _izUuid, kart = _izKart, disk = _izDisk, win = EskiKimlik },
            sanal = _iz.Sanal ? 1 : 0,
            yedek = _a.YedekIstegi() ? 1 : 0,
        }, iptal).ConfigureAwait(false);
        // An empty body becomes a "hata" answer carrying BosYanit's message.
        return await r.Content.ReadFromJsonAsync<Yanit>(iptal).ConfigureAwait(false) ?? new Yanit("hata", _a.BosYanit(), null, null, null, null);
    }

    /// <summary>
    /// Missing fields become "hata", an empty message and an empty list; machine last-seen seconds
    /// are shown in local time.
    /// </summary>
    static LisansSonucu SonucYap(Yanit y) => new(y.durum ?? "hata", y.mesaj ?? "",
        (y.makineler ?? new()).Select(m => (m.ad ?? "", DateTimeOffset.FromUnixTimeSeconds(m.son).LocalDateTime)).ToList(), y.tasima);

    /// <summary>Yeni belirteç imza, tazelik, makine ve ürün denetiminden geçmeden alınmaz.</summary>
    bool BelirteciAl(Yanit y, string tazelik)
    {
        if (y.belirtec is null || ImzaliCoz<LisansBelirteci>(y.belirtec) is not { } b || b.s != tazelik || b.m != MakineKimligi || b.u != _a.Urun) { return false; }
        // The accepted token's signed time becomes the server anchor.
        SunucuSaati(b.v);
        return true;
    }

    public async Task<LisansSonucu> EtkinlestirAsync(string anahtar)
    {
        anahtar = anahtar.Trim();
        string t = Tazelik();
        Yanit y;
        // Network failures are returned as a "hata" result instead of thrown.
        try { y = await GonderAsync("etkinlestir", anahtar, t).ConfigureAwait(false); } catch (Exception e) { return new("hata", e.Message, new(), null); }
        if (y.durum == "tamam")
        {
            if (!BelirteciAl(y, t)) { return new("hata", _a.ImzaHatasi(), new(), null); }
            KayitYaz(new Kayit(anahtar, y.belirtec!, DateTime.UtcNow));
            Yukle();
            _a.Gunluk("Lisans etkinleştirildi");
        }
        return SonucYap(y);
    }

    public async Task<string?> YenileAsync(bool zorla = false)
    {
        var k = KayitOku();
        // Without zorla, skips when the last check was under 20 hours away in either direction, so
        // a future timestamp also counts as recent.
        if (k is null || string.IsNullOrWhiteSpace(k.Anahtar) || (!zorla && Math.Abs((DateTime.UtcNow - k.SonDogrulama).TotalHours) < 20)) { return null; }
        string t = Tazelik();
        Yanit y;
        try { y = await GonderAsync("dogrula", k.Anahtar, t).ConfigureAwait(false); } catch (Exception e) { _a.Gunluk("Lisans doğrulanamadı (çevrim dışı?): " + e.Message); return null; }
        if (y.durum == "tamam")
        {
            if (!BelirteciAl(y, t)) { _a.Gunluk("Lisans doğrulanamadı: imza"); return null; }
            KayitYaz(k with { Belirtec = y.belirtec!, SonDogrulama = DateTime.UtcNow });
            Yukle();
            return null;
        }
        // Sunucu cevapladı ve anahtar geçersiz — bırakır. Ağ hatası ya da cevapsız sunucu burayı geçmez.
        if (y.durum == "kaldirildi" || y.durum == "gecersiz" || y.durum == "suresi-doldu")
        {
            // The message is returned only when a token was held; the key stays so later starts
            // retry verification.
            bool hakliydi = k.Belirtec.Length > 0;
            _a.Gunluk($"Lisans geçersiz: {y.durum}");
            KayitYaz(k with { Belirtec = "", SonDogrulama = DateTime.UtcNow });
            Yukle();
            return hakliydi ? y.mesaj ?? y.durum : null;
        }
        // Other answers keep the stored token untouched.
        return null;
    }

    /// <summary>
    /// One shared client for all requests, with a 15-second limit per request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public async Task DenemeyiEsitleAsync()
    {
        if (Durum == LisansDurumu.Lisansli) { return; }
        try
        {
            string t = Tazelik();
            // Waits 4 seconds when a trial is already running, 10 otherwise.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Durum == LisansDurumu.Deneme ? 4 : 10));
            var y = await GonderAsync("deneme", null, t, YerelIlk() ?? 0, cts.Token).ConfigureAwait(false);
            if (y.durum == "sanal") { _sanalRed = true; Yukle(); return; }
            // Any rejected answer just re-evaluates local state.
            if (y.durum != "tamam" || ImzaliCoz<DenemeKaydi>(y.imza) is not { } k || k.m != MakineKimligi || k.u != _a.Urun || k.s != t) { Yukle(); return; }
            SunucuSaati(k.v);
            _denemeImzasi = y.imza;
            GizliYaz(DenemeDosyasi, y.imza!);
            Defter("Deneme", y.imza!);
            // The server's first-use time is also written as the local marker, so deleting trial
            // files cannot reset it.
            YerelIlkYaz(k.i);
            Yukle();
        }
        catch (Exception e) { _a.Gunluk("Deneme süresi sunucuyla eşitlenemedi: " + e.Message); }
    }

    public async Task AcilisAsync(bool herAcilista = false)
    {
        Yukle();
        // Lisanslı değilse ya da belirteç eski kimlikteyse hemen yenilenir; aksi hâlde en çok 20 saatte bir.
        if (!string.IsNullOrWhiteSpace(KayitliAnahtar))
        {
            // Forced verification when not licensed, when the token uses the older identity, or
            // when requested.
            if (Durum != LisansDurumu.Lisansli || EskiBelirtec || herAcilista) { await YenileAsync(zorla: true).ConfigureAwait(false); }
            else { await YenileAsync().ConfigureAwait(false); }
        }
        // Also runs after a failed verification left the program unlicensed.
        if (Durum != LisansDurumu.Lisansli) { await DenemeyiEsitleAsync().ConfigureAwait(false); }
    }

    public async Task<LisansSonucu> BirakAsync()
    {
        var k = KayitOku();
        // Without a local record there is nothing to release, so success is reported.
        if (k is null) { return new("birakildi", "", new(), null); }
        try
        {
            var y = await GonderAsync("birak", k.Anahtar, Tazelik()).ConfigureAwait(false);
            // The local record is removed only when the server confirms the release.
            if (y.durum == "birakildi") { KayitYaz(null); Yukle(); }
            return SonucYap(y);
        }
        catch (Exception e) { return new("hata", e.Message, new(), null); }
    }

    // --- Dosyalar ---
    sealed record Kayit(string Anahtar, string Belirtec, DateTime SonDogrulama);
    /// <summary>
    /// i is first-use seconds and v the signed server time; m, u and s are compared with machine,
    /// product and nonce.
    /// </summary>
    sealed record DenemeKaydi(string m, long i, string u, long v, string? s);

    /// <summary>Sunucu cevabı.</summary>
    sealed record Yanit(string? durum, string? mesaj, string? belirtec, string? tasima, List<YanitMakine>? makineler, string? imza);
    /// <summary>
    /// son is Unix seconds, converted by SonucYap.
    /// </summary>
    sealed record YanitMakine(string? ad, long son);
}
