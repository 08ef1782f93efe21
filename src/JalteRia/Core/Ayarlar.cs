/*
 * Holds the program's configuration as one mutable object that round-trips to ayarlar.json under
 * VeriKoku, along with the DPAPI, random-token and PBKDF2 helpers its secret fields use. Yukle
 * deserializes the file and sets a corrupt one aside. It then normalizes the result: Konuklar and
 * Linkler are sized to EnCokKonuk, short keys are regenerated and each KonukAyari is fixed up.
 * Kaydet serializes the whole object with the same options and swaps the file in through a
 * temporary copy. Secrets sit encrypted in serialized strings and are reached through JsonIgnore
 * wrappers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalteRia.Core.Renk;

namespace JalteRia.Core;

public sealed class Ayarlar
{
    /// <summary>
    /// Yukle pads Konuklar to at least this many entries and forces Linkler to exactly this length.
    /// </summary>
    public const int EnCokKonuk = 4;

    // JALTERIA_DATA ortam değişkeni verilirse veri klasörü orası olur.
    public static string VeriKoku { get; } =
        Environment.GetEnvironmentVariable("JALTERIA_DATA") is { Length: > 0 } d
            ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JalteRia");

    private static readonly JsonSerializerOptions Secenek = new()
    {
        WriteIndented = true,
        // Türkçe karakterleri \u00fc diye yazıp insanın ayarlar.json'u elle düzenlemesini
        // güçleştirmesin.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>DPAPI tuzu — şifreli alanlar yalnız aynı kullanıcıda çözülür.</summary>
    private static readonly byte[] Tuz = Encoding.UTF8.GetBytes("JalteRia/v1");
    /// <summary>
    /// Only Kaydet takes this lock, so concurrent Kaydet calls on one instance write the file one
    /// after another.
    /// </summary>
    private readonly object _kilit = new();

    public double MikrofonDb { get; set; }
    public double KulaklikDb { get; set; }
    public string Dil { get; set; } = "";
    public bool TurnAcik { get; set; }
    public string VideoBicimi { get; set; } = "1080p5000";
    public string DonanimCozucu { get; set; } = "auto";
    public bool BeklemeOdasi { get; set; }
    public GirisAyari Giris { get; set; } = new();
    public List<KonukAyari> Konuklar { get; set; } = new();
    /// <summary>
    /// Starts as EnCokKonuk null slots, so readers must expect null entries.
    /// </summary>
    public LinkKaydi[] Linkler { get; set; } = new LinkKaydi[EnCokKonuk];
    public List<KapanacakOda> Kapanacaklar { get; set; } = new();
    public int LinkSuresiSaat { get; set; } = 24;
    public double PencereSol { get; set; }
    public double PencereUst { get; set; }
    public double PencereGen { get; set; }
    public double PencereYuk { get; set; }
    public bool PencereBuyuk { get; set; }
    public string MikrofonKimlik { get; set; } = "";
    public string BildirilenSurum { get; set; } = "";
    public string KulaklikKimlik { get; set; } = "";
    public double KismaDb { get; set; } = -18;

    // Uzaktan kumanda.
    public bool WebAcik { get; set; } = true;
    public int WebPort { get; set; } = 8389;
    /// <summary>"v1.&lt;tuz&gt;.&lt;türev&gt;" — parolanın kendisi asla yazılmaz.</summary>
    public string WebParolaOzet { get; set; } = "";
    public string ApiAnahtariGizli { get; set; } = "";

    public List<KayitliOturum> WebOturumlar { get; set; } = new();

    /// <summary>TURN sunucusunun dinlediği port.</summary>
    public int TurnPort { get; set; } = 3478;
    /// <summary>Telefonun sunucuya erişmek için kullandığı adres.</summary>
    public string TurnDisAdres { get; set; } = "";
    /// <summary>TURN oturum parolası — şifreli saklanır.</summary>
    public string TurnGizli { get; set; } = "";
    public int ZayifAgKbps { get; set; } = 250;

    /// <summary>Çağrı düşünce gösterilen durum: "foto" veya "logo".</summary>
    public string KopmaGoruntu { get; set; } = "foto";
    /// <summary>Çağrı düşünce görünen görsel — tam dosya yolu.</summary>
    public string KopmaGorsel { get; set; } = "";
    /// <summary>Çağrı düşünce isim kutusu görünsün mü.</summary>
    public bool KopmaAd { get; set; } = true;

    // ── Görüşme kaydı
    /// <summary>Görüşme diske yazılsın mı.</summary>
    public bool GorusmeKaydi { get; set; } = true;
    public int GorusmeGun { get; set; } = 90;
    /// <summary>Motor çıkışının dublaja düştüğü zemin.</summary>
    public double DublajKismaDb { get; set; } = -20;

    // ── Altyazı/dublaj
    public int AltyaziBoyut { get; set; } = 46;
    /// <summary>Altyazı kutusunun alttan kaç yüzde yukarıda başlayacağı.</summary>
    public int AltyaziAltYuzde { get; set; } = 8;

    // ── Telefonla konuşma
    public int KonusmaSesPortuTaban { get; set; } = 8796;
    public int KonusmaServisPortu { get; set; } = 8790;

    public bool GuncellemeDenetle { get; set; } = true;

    /// <summary>
    /// Each get decrypts ApiAnahtariGizli and each set re-encrypts into it, so only the encrypted
    /// form is ever serialized.
    /// </summary>
    [JsonIgnore]
    public string ApiAnahtari { get => Coz(ApiAnahtariGizli); set => ApiAnahtariGizli = Sifrele(value); }
    [JsonIgnore]
    public string TurnAnahtari { get => Coz(TurnGizli); set => TurnGizli = Sifrele(value); }

    /// <summary>
    /// Empty maps to empty without calling DPAPI. Otherwise the UTF-8 bytes are protected for the
    /// current Windows user, with Tuz as extra entropy, and returned as Base64.
    /// </summary>
    public static string Sifrele(string s) => s.Length == 0
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Tuz,
            DataProtectionScope.CurrentUser));

    public static string Coz(string s)
    {
        try
        {
            // Any failure, such as malformed Base64 or data protected by another user, returns an
            // empty string that looks the same as an unset value.
            return s.Length == 0 ? ""
                : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s), Tuz,
                    DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }

    /// <summary>
    /// 32 bytes give 44 Base64 characters ending in one '='. That padding is trimmed to leave 43,
    /// and the result is made URL-safe by swapping '+' and '/' for '-' and '_'.
    /// </summary>
    public static string Rastgele(int bayt) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bayt))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ── Web parolası ──────────────

    public void WebParolaAta(string parola)
    {
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, 210000, HashAlgorithmName.SHA256, 32);
        // The salt is fresh on every call, so the same password yields a different string each
        // time. Standard Base64 never contains '.', so the string always splits back into exactly
        // three parts.
        WebParolaOzet = "v1." + Convert.ToBase64String(tuz) + "." + Convert.ToBase64String(ozet);
    }

    public bool WebParolaDogru(string parola)
    {
        var p = WebParolaOzet.Split('.');
        // An empty WebParolaOzet splits into one part, so while no password is set every attempt
        // fails.
        if (p.Length != 3 || p[0] != "v1") { return false; }
        try
        {
            // Salt handling, iteration count, hash and output length must match WebParolaAta, or
            // no password can verify.
            var ozet = Rfc2898DeriveBytes.Pbkdf2(parola, Convert.FromBase64String(p[1]), 210000,
                HashAlgorithmName.SHA256, 32);
            // FixedTimeEquals returns false when the lengths differ, and invalid Base64 in either
            // part ends in the catch.
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(p[2]), ozet);
        }
        catch { return false; }
    }

    /// <summary>Her değişiklik atomik — kapanırken çökünce ayar yarım kalmasın. Okuma ile
    /// yazma ayrı thread'lerden gelir; biri yazarken diğeri okursa dosya ortaya yarım düşer.</summary>
    public void Kaydet()
    {
        lock (_kilit)
        {
            try
            {
                Directory.CreateDirectory(VeriKoku);
                // Writing the whole JSON to .yeni first and then moving it over ayarlar.json
                // replaces the target in one step. Failures are only logged, so callers are not
                // told that a save failed.
                var gecici = Dosya + ".yeni";
                File.WriteAllText(gecici, JsonSerializer.Serialize(this, Secenek));
                File.Move(gecici, Dosya, overwrite: true);
            }
            catch (Exception e) { Gunluk.Yaz("Ayarlar yazılamadı: " + e.Message); }
        }
    }

    private static string Dosya => Path.Combine(VeriKoku, "ayarlar.json");

    public static Ayarlar Yukle()
    {
        var a = new Ayarlar();
        try
        {
            if (File.Exists(Dosya))
            {
                // A file holding the JSON literal null deserializes to null and falls back to
                // defaults.
                a = JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Dosya), Secenek) ?? new Ayarlar();
            }
        }
        catch (Exception e)
        {
            // Bozuk dosyayı kenara al — sessizce ezip yenisini yazmak eski ayarı yok ediyordu.
            Gunluk.Yaz("Ayarlar okunamadı: " + e.Message);
            try
            {
                // A failed read or parse leaves a as the default instance. The bad file is copied
                // beside itself with a local-time timestamp suffix, and a failing copy is ignored.
                File.Copy(Dosya, Dosya + ".bozuk-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                    overwrite: true);
            }
            catch { }
        }

        // This loop only adds entries, so entries beyond EnCokKonuk are kept.
        while (a.Konuklar.Count < EnCokKonuk) { a.Konuklar.Add(new KonukAyari()); }
        // Resize pads with nulls or truncates: 2 entries gain two null slots, 6 keep only the
        // first 4, and null becomes 4 nulls.
        if (a.Linkler is not { Length: EnCokKonuk }) { var e = a.Linkler ?? Array.Empty<LinkKaydi>(); Array.Resize(ref e, EnCokKonuk); a.Linkler = e; }
        // A key that decrypts to fewer than 20 characters, including a failed decrypt, is replaced
        // by a 43-character Rastgele(32) value encrypted through the setter. It reaches disk only
        // on the next Kaydet.
        if (a.ApiAnahtari.Length < 20) { a.ApiAnahtari = Rastgele(32); }
        if (a.TurnAnahtari.Length < 20) { a.TurnAnahtari = Rastgele(32); }
        foreach (var k in a.Konuklar)
        {
            k.Renk ??= new();
            k.Renk.Duzelt();
            CallMotoru.AltyaziDuzelt(k);
        }
        return a;
    }
}
