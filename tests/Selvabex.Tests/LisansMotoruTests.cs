/*
 * Exercises LisansMotoru with its outside inputs injected: an ECDSA P-256 key pair whose public
 * half the engine is given, a temporary data folder and fixed hardware identifiers. The wall clock
 * and tick counter are read from the _saat and _tik fields. An HttpListener on a loopback port
 * answers with whatever _cevap returns. Tests write signed tokens or swap _cevap, move the clocks,
 * then call Yukle, AcilisAsync, DenemeyiEsitleAsync or EtkinlestirAsync and check Durum and Engel.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvabex.Lisanslama;

namespace Selvabex.Tests;

/// <summary>
/// The licence engine through its own test hooks: a key pair made here, a temporary data folder,
/// no registry, and a licence server answered by the test on 127.0.0.1.
/// </summary>
public sealed class LisansMotoruTests : IDisposable
{
    /// <summary>
    /// Gun is a day in seconds. _saat is in Unix seconds and _tik in milliseconds, so 25 days on
    /// the tick counter is 25 * Gun * 1000.
    /// </summary>
    const long Gun = 86400;
    readonly ECDsa _anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string _kok = Directory.CreateTempSubdirectory("lisans-test").FullName;
    readonly HttpListener _sunucu = new();
    readonly string _adres;
    long _saat = 1_800_000_000, _tik = 1_000_000;
    /// <summary>What the test server answers: islem, t (freshness) → JSON.</summary>
    Func<string, string, object> _cevap = (_, _) => new { durum = "hata" };

    public LisansMotoruTests()
    {
        // Binding to port 0 and then stopping yields a free loopback port for the HttpListener
        // prefix.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _adres = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        _sunucu.Prefixes.Add(_adres);
        _sunucu.Start();
        // Each request body's islem and t go to the current _cevap, and the object it returns is
        // sent back as JSON. The loop ends when Dispose closes the listener and GetContextAsync
        // throws.
        _ = Task.Run(async () =>
        {
            while (_sunucu.IsListening)
            {
                HttpListenerContext c;
                try { c = await _sunucu.GetContextAsync(); } catch { return; }
                var istek = JsonNode.Parse(c.Request.InputStream)!;
                var govde = JsonSerializer.SerializeToUtf8Bytes(_cevap((string)istek["islem"]!, (string)istek["t"]!));
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(govde);
                c.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _sunucu.Close();
        Directory.Delete(_kok, true);
    }

    /// <summary>
    /// Every call builds a new engine over the same folder, so a second engine sees the first one's
    /// files. Another uuid gives another MakineKimligi, and another product name gives another
    /// product.
    /// </summary>
    LisansMotoru Motor(string urun = "call", string uuid = "4c4c4544-0042-3510-8051-b4c04f4e3332") => new(new LisansAyari
    {
        Urun = urun, Onek = "selvabex-" + urun, VeriKoku = _kok, YerelKlasor = "selvabex-test", Surum = "1.0.0",
        Adres = _adres, AcikAnahtar = _anahtar.ExportSubjectPublicKeyInfoPem(), Gunluk = _ => { },
        TestIzleri = new DonanimIzleri(uuid, "kart-77AB19", null, "win-1", false),
        TestSaati = () => _saat, TestTik = () => _tik,
    });

    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// A token is base64url of the JSON, a dot, and base64url of the DER ECDSA SHA-256 signature
    /// over those same bytes.
    /// </summary>
    string Imzala(object o)
    {
        var v = JsonSerializer.SerializeToUtf8Bytes(o);
        return B64u(v) + "." + B64u(_anahtar.SignData(v, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    /// <summary>
    /// The token is valid from the current _saat for 365 days. tazelik is the freshness value that
    /// the engine checks against the one it sent.
    /// </summary>
    string Belirtec(string makine, string urun, string? tazelik) =>
        Imzala(new LisansBelirteci("Ayşe", makine, urun, null, 1, 1, _saat, _saat + 365 * Gun, 0, tazelik!));

    void KayitYaz(string belirtec) => File.WriteAllText(Path.Combine(_kok, "lisans.json"),
        JsonSerializer.Serialize(new { Anahtar = "ANAHTAR-1", Belirtec = belirtec, SonDogrulama = DateTime.UtcNow }));

    [Fact]
    public void BuMakineVeUrunIcinImzaliBelirtecLisanslidir()
    {
        var m = Motor();
        KayitYaz(Belirtec(m.MakineKimligi, "call", "t1"));
        m.Yukle();
        Assert.Equal(LisansDurumu.Lisansli, m.Durum);

        // Another machine's token, or this machine's token for another product, is not taken.
        KayitYaz(Belirtec(Motor(uuid: "9f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0").MakineKimligi, "call", "t1"));
        m.Yukle();
        Assert.NotEqual(LisansDurumu.Lisansli, m.Durum);
        KayitYaz(Belirtec(Motor("cue").MakineKimligi, "cue", "t1"));
        m.Yukle();
        Assert.NotEqual(LisansDurumu.Lisansli, m.Durum);
    }

    /// <summary>
    /// The trial answer signs the machine id, the first-use time ilk, the product, the current time
    /// and the echoed freshness t.
    /// </summary>
    void DenemeSunucusu(LisansMotoru m, long ilk) => _cevap = (islem, t) => islem == "deneme"
        ? new { durum = "tamam", imza = Imzala(new { m = m.MakineKimligi, i = ilk, u = "call", v = _saat, s = t }) }
        : new { durum = "hata" };

    [Fact]
    public async Task ImzaliDenemeGunleriniSayarVeBiter()
    {
        var m = Motor();
        await m.AcilisAsync();
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.InternetGerekli), (m.Durum, m.Engel));

        DenemeSunucusu(m, _saat - 10 * Gun);
        await m.DenemeyiEsitleAsync();
        // A trial begun 10 days ago reports 20 days left. Adding 25 more days on the tick counter
        // makes 35 days, past the 30 that these figures imply.
        Assert.Equal((LisansDurumu.Deneme, 20), (m.Durum, m.DenemeKalanGun));

        // After server contact time runs on the tick counter: 25 more days end the trial.
        _tik += 25 * Gun * 1000;
        m.Yukle();
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.SureDoldu), (m.Durum, m.Engel));
    }

    [Fact]
    public async Task GeriAlinanSaatSaatYanlisVerir()
    {
        var m = Motor();
        DenemeSunucusu(m, _saat - 2 * Gun);
        await m.DenemeyiEsitleAsync();
        Assert.Equal(LisansDurumu.Deneme, m.Durum);

        // A new start with the clock two days behind the signed time record, before any server
        // contact.
        _cevap = (_, _) => new { durum = "hata" };
        _saat -= 2 * Gun;
        // The second engine reads the record the first one saved, whose signed time is now two
        // days ahead of the clock.
        var ikinci = Motor();
        ikinci.Yukle();
        Assert.Equal((LisansDurumu.DenemeBitti, DenemeEngeli.SaatYanlis), (ikinci.Durum, ikinci.Engel));
    }

    [Fact]
    public async Task EtkinlestirmeAnahtariSaklarRetDurumuKorur()
    {
        var m = Motor();
        m.Yukle();
        _cevap = (_, _) => new { durum = "gecersiz", mesaj = "Anahtar geçersiz" };
        var ret = await m.EtkinlestirAsync("YANLIS-1");
        Assert.Equal(("gecersiz", "Anahtar geçersiz"), (ret.Durum, ret.Mesaj));
        // A refusal passes the server's durum and mesaj through and stores no key.
        Assert.Equal(LisansDurumu.DenemeBitti, m.Durum);
        Assert.Null(m.KayitliAnahtar);

        _cevap = (islem, t) => islem == "etkinlestir"
            ? new { durum = "tamam", belirtec = Belirtec(m.MakineKimligi, "call", t) }
            : new { durum = "hata" };
        // The answered freshness is the t the engine sent, and the key is stored trimmed.
        var sonuc = await m.EtkinlestirAsync(" ANAHTAR-2 ");
        Assert.Equal("tamam", sonuc.Durum);
        Assert.Equal(LisansDurumu.Lisansli, m.Durum);
        Assert.Equal("ANAHTAR-2", m.KayitliAnahtar);

        // An answer whose freshness is not the one sent is a replay and is not stored.
        _cevap = (_, _) => new { durum = "tamam", belirtec = Belirtec(m.MakineKimligi, "call", "eski") };
        // The replayed answer leaves the earlier key in place.
        Assert.Equal("hata", (await m.EtkinlestirAsync("ANAHTAR-3")).Durum);
        Assert.Equal("ANAHTAR-2", m.KayitliAnahtar);
    }
}
