using System.Net;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Yayını bitirmek (POST /api/yayini-bitir): konuklar yayından iner, konuşma kesilir,
/// eski odalar kapatma kuyruğuna girer ve sinyal sunucusunda kapanır.</summary>
public class YayinBitirTests
{
    /// <summary>Her yuvaya, sinyal sunucusunda boş gizlerle kurulmuş bir odanın linki (DPAPI yok: gizler boş).</summary>
    private static Action<Ayarlar> Linkler(IReadOnlyList<string> odalar) => a =>
    {
        for (var i = 0; i < odalar.Count; i++)
            a.Linkler[i] = new LinkKaydi { Oda = odalar[i], KonukGizli = "", StudyoGizli = "", Olusturma = DateTime.UtcNow, Bitis = DateTime.UtcNow.AddHours(1) };
    };

    private static async Task<(HttpStatusCode, string?)> BitirAsync(CallMotoru m)
    {
        using var p = await PanelOturumu.AcAsync(m);
        foreach (var k in m.Konuklar) { m.YayindaAta(k.No, true); m.Ses.Konus(k.No, true); }
        var (kod, g) = await p.PostAsync("yayini-bitir", new { yeniLinkler = true });
        Assert.All(m.Konuklar, k => Assert.False(k.Yayinda || m.Ses.KonusuyorMu(k.No)));
        Assert.All(m.Ayarlar.Linkler, l => Assert.Null(l));
        return (kod, (string?)g?["hata"]);
    }

    [Fact]
    public async Task YayinBitinceKonuklarInerEskiOdalarKapanir()
    {
        using var sinyal = SunucuTests.Taslak.Sinyal();
        var odalar = new List<string>();
        for (var i = 0; i < 2; i++)
            odalar.Add((await sinyal.OdaAsync()).Oda);
        await using var m = await PanelOturumu.MotorAsync(2, Linkler(odalar));

        // Without a licence no new room opens; that first refusal is the answer.
        var (kod, hata) = await BitirAsync(m);
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("link_yetki_yok")), (kod, hata));
        await Bekle(() => m.Sinyal.BekleyenKapatma == 0, "kapatma", 10);
        foreach (var oda in odalar)
            Assert.True((bool?)(await sinyal.ApiAsync(new { islem = "konuk-al", oda, konuk = "", son = 0 }))["kapali"]);
    }

    [Fact]
    public async Task SunucuYokkenEskiOdalarKuyrukta()
    {
        // JALTERIA_SINYAL_URL is a closed local port here (MotorOrtami).
        await using var m = await PanelOturumu.MotorAsync(2, Linkler(["oda-a", "oda-b"]));

        await BitirAsync(m);
        Assert.Equal(new[] { "oda-a", "oda-b" }, m.Ayarlar.Kapanacaklar.Select(o => o.Oda).Order());
        Assert.Equal(2, m.Sinyal.BekleyenKapatma);
    }
}
