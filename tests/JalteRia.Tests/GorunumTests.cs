/*
 * Checks guest appearance settings end to end and as plain rules. Panel posts for on-air state,
 * label, fit, framing and limits must reach both the guest's Studyo socket and the fill of the
 * engine's layer. A second test calls the CallMotoru setters directly on an engine that is only
 * created, to check their clamping and rounding.
 */
using System.Net;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Yayında, etiket ve uyum (POST /api/konuk/n/ayar), kadraj ve sınır: konuğun Studyo
/// sayfasına giden iletiler ve motorun karıştırıcı komutları.</summary>
public class GorunumTests
{
    /// <summary>
    /// Reads the fill of layer 10 on guest 1's source channel, or null while that layer is absent.
    /// </summary>
    private static async Task<string?> Dolgu(CallMotoru m) =>
        (string?)(await m.InfoAsync(MotorSunucusu.Kaynak(1))).Descendants("layer_10").SingleOrDefault()?.Element("fill");

    [Fact]
    public async Task AyarKadrajVeSinirSayfayaVeMotoraUlasir()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);
        await using var s = await StudyoSoketi.AcAsync(m, 1);

        // The label's outer spaces are trimmed and the tab becomes one space.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/ayar", new { yayinda = true, etiket = " Ayşe\tYılmaz ", uyum = "doldur" })).Kod);
        Assert.Equal(("Ayşe Yılmaz", "doldur", true), (m.K(1).Ayar.Etiket, m.K(1).Ayar.Uyum, m.K(1).Yayinda));
        // The wait skips kopma messages with an empty name until the new label arrives.
        Assert.Equal("Ayşe Yılmaz", (string?)(await s.BekleAsync(i => (string?)i["t"] == "kopma" && (string?)i["isim"] != ""))["isim"]);
        await s.BekleAsync(i => (string?)i["t"] == "uyum" && (string?)i["deger"] == "doldur");
        Assert.True((bool)(await s.KontrolAsync("durum"))["yayinda"]!);

        // Framing: the source layer is scaled by the zoom and moved by the offsets.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/kadraj", new { yakinlik = 2, x = 0.5, y = -0.5 })).Kod);
        // Zoom 2 with offsets 0.5 and -0.5 gives position -0.75 -0.25 at scale 2 2; Bekle polls
        // for up to 10 seconds.
        await Bekle(async () => await Dolgu(m) == "-0.75 -0.25 2 2 3 linear", "kadraj", 10);
        // While the guest's card shows, the layer is full frame and uncorrected.
        await s.GonderAsync(new { t = "kart", ac = true });
        // Position 0 0, scale 1 1.
        await Bekle(async () => await Dolgu(m) == "0 0 1 1 0 linear", "kart", 10);

        // A rate of 50 is raised to 100, the page is also sent zayifKbps 250, and the height 720
        // is stored as given.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/sinir", new { enYuk = 720, enKbps = 50 })).Kod);
        var sinir = await s.KontrolAsync("sinir");
        Assert.Equal((720, 100, 250), ((int)sinir["enYuk"]!, (int)sinir["enKbps"]!, (int)sinir["zayifKbps"]!));
        Assert.Equal((720, 100), (m.K(1).Ayar.EnYuk, m.K(1).Ayar.EnKbps));
    }

    [Fact]
    public async Task KadrajSinirEtiketVeUyumKurallari()
    {
        await using var m = MotorOrtami.Olustur();
        var a = m.K(1).Ayar;

        // Zoom is held at 4 and offsets at ±1, so 9, 3 and -3 become 4, 1 and -1.
        m.KadrajAta(1, 9, 3, -3);
        Assert.Equal((4.0, 1.0, -1.0), (a.Yakinlik, a.KaymaX, a.KaymaY));
        m.KadrajAta(1, kayX: 0.123456);
        // Offsets keep four decimals: 0.123456 becomes 0.1235.
        Assert.Equal(0.1235, a.KaymaX);
        // Back to no zoom, the offsets go too.
        m.KadrajAta(1, 0.5);
        Assert.Equal((1.0, 0.0, 0.0), (a.Yakinlik, a.KaymaX, a.KaymaY));
        // A NaN zoom gives 1.0.
        m.KadrajAta(1, double.NaN);
        Assert.Equal(1.0, a.Yakinlik);

        // Height 500 is refused and the error text is returned; a successful call returns null.
        Assert.Equal(Dil.T("hata_gecersiz"), m.KonukSinir(1, 500, 800));
        Assert.Equal((0, 0), (a.EnYuk, a.EnKbps));   // a refused height keeps both
        // Height -1 is accepted as it is, and a rate of 30000 is cut to 20000; a negative rate
        // becomes 0.
        Assert.Null(m.KonukSinir(1, -1, 30000));
        Assert.Equal((-1, 20000), (a.EnYuk, a.EnKbps));
        Assert.Null(m.KonukSinir(1, EnKbps: -5));
        Assert.Equal(0, a.EnKbps);

        // Labels are cut to 40 characters, and an unknown fit becomes "sigdir".
        m.EtiketAta(1, new string('x', 50));
        Assert.Equal(40, a.Etiket.Length);
        m.UyumAta(1, "uzat");
        Assert.Equal("sigdir", a.Uyum);
    }
}
