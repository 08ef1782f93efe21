/*
 * Exposes one lazily built license engine through static members, set up with this application's
 * defaults. Most members pass straight through to the engine. Gecerli turns the engine's record
 * into a Bilgi with local times, and KonukSayisi derives the allowed guest count from the current
 * state. A non-empty JALTERIA_LISANS_URL environment variable replaces the built-in license
 * address.
 */
using Selvabex.Lisanslama;

namespace JalteRia.Core;

/// <summary>
/// Ortak lisans motorunu uygulamanın varsayılanlarıyla (ürün, kayıt yolu, adres, açık anahtar,
/// günlük ve hata metinleri) tek bir örneğe bağlayan ince katman.
/// </summary>
public static class Lisans
{
    private const string VarsayilanAdres = "https://lisans.example/lisans/api.php";
    private const string AcikAnahtar =
        "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEdj4WOBfb+BRIU4lffRBJMpch8Vwb\r\n6rTB6bxa6yP3YD5AAdWToAxiN5YGy5YTj7LVGdHqeSY12mGIP+FyhW75QA==\r\n-----END PUBLIC KEY-----";
    public const string Urun = "call";
    public const int DenemeGun = 30;
    public const int DenemeKonuk = 4;

    /// <summary>
    /// A variable that is set but empty counts as unset, so the built-in address is used.
    /// </summary>
    private static string Adres => Environment.GetEnvironmentVariable("JALTERIA_LISANS_URL") is { Length: > 0 } u ? u : VarsayilanAdres;
    private static string AcikAnahtarPem => AcikAnahtar;
    /// <summary>
    /// These two are fixed at null and false, so the engine gets no test traces and the registry
    /// path below is always set.
    /// </summary>
    private static DonanimIzleri? TestIzleri => null;
    private static bool TestKopyasi => false;

    /// <summary>
    /// The engine is built once, on first access through M, so Ayarlar.VeriKoku and the version are
    /// read at that moment and not at type load.
    /// </summary>
    private static readonly Lazy<LisansMotoru> _motor = new(() => new LisansMotoru(new LisansAyari
    {
        Urun = Urun,
        Onek = "JalteRia",
        VeriKoku = Ayarlar.VeriKoku,
        KayitYolu = TestKopyasi ? null : "Software\\JalteRia",
        YerelKlasor = "JalteRia",
        Surum = Guncelleme.DerlemeSurumu,
        Adres = Adres,
        AcikAnahtar = AcikAnahtarPem,
        Gunluk = Gunluk.Yaz,
        BosYanit = () => Dil.T("bos_yanit"),
        ImzaHatasi = () => Dil.T("imza_hata"),
        EkDenetim = b => b.n >= 1 && b.n <= 4,
        TestIzleri = TestIzleri
    }));

    /// <summary>
    /// Every member below goes through here, so the first use of any of them builds the engine.
    /// </summary>
    private static LisansMotoru M => _motor.Value;

    public static LisansDurumu Durum => M.Durum;
    public static DenemeEngeli Engel => M.Engel;

    public static Bilgi? Gecerli
    {
        get
        {
            // Reads M.Gecerli once into a local, so the null check and the conversion see the same
            // record.
            var b = M.Gecerli;
            if (b is null) return null;
            // Both timestamps are converted from Unix seconds. A license end of zero or below
            // becomes null, meaning no end date.
            return new Bilgi(b.a, b.o, b.k, b.n, Tarih(b.b), Bitis(b.lb));
        }
    }

    public static int DenemeKalanGun => M.DenemeKalanGun;
    public static string BilgisayarAdi => M.BilgisayarAdi;
    public static string MakineKimligi => M.MakineKimligi;
    public static string KayitliAnahtar => M.KayitliAnahtar;

    /// <summary>
    /// Licensed gives the current record's guest count, or 0 when there is no record. Trial gives
    /// the fixed DenemeKonuk. Every other state gives 0.
    /// </summary>
    public static int KonukSayisi => Durum switch
    {
        LisansDurumu.Lisansli => Gecerli?.Konuk ?? 0,
        LisansDurumu.Deneme => DenemeKonuk,
        _ => 0
    };

    public static Task<string> YetkiBelirteciAsync() => M.YetkiBelirteciAsync();

    public static DateTime? GuncellemeBitis => M.GuncellemeBitis;
    public static bool GuncellemeHakkiVar => M.GuncellemeHakkiVar;

    public static void Yukle() => M.Yukle();
    public static Task AcilisAsync(bool zorunluKontrol = false) => M.AcilisAsync(zorunluKontrol);
    public static Task<LisansSonucu> EtkinlestirAsync(string anahtar) => M.EtkinlestirAsync(anahtar);
    public static Task<string> YenileAsync(bool zorla = false) => M.YenileAsync(zorla);
    public static Task DenemeyiEsitleAsync() => M.DenemeyiEsitleAsync();
    public static Task<LisansSonucu> BirakAsync() => M.BirakAsync();

    /// <summary>
    /// Converts Unix seconds to the machine's local clock time.
    /// </summary>
    private static DateTime Tarih(long t) => DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime;

    private static DateTime? Bitis(long t) => t <= 0 ? null : Tarih(t);

    public sealed record Bilgi(string Anahtar, string Sahip, int Koltuk, int Konuk,
        DateTime BelirtecBitis, DateTime? LisansBitis);
}
