using System.Net;
using System.Net.Http;
using JalteRia.Core;
using JalteRia.Core.Renk;

namespace JalteRia.Tests;

/// <summary>Web paneli (web/panel.html, panel.js, ses.js, ikon.png) ve API belgesi (web/belge-*.html).</summary>
public class PanelTests
{
    [Fact]
    public async Task PanelDosyalariTurleriyleSunulur()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var h = PanelOturumu.Istemci(m);
        foreach (var (yol, tur) in new[] { ("/", "text/html"), ("/panel.js", "text/javascript"), ("/ses.js", "text/javascript"),
                     ("/ikon.png", "image/png"), ("/favicon.ico", "image/png") })
        {
            using var r = await h.GetAsync(yol);
            Assert.True(r.StatusCode == HttpStatusCode.OK, yol);
            Assert.Equal(tur, r.Content.Headers.ContentType?.MediaType);
        }
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await h.GetByteArrayAsync("/ikon.png"))[..4]);
        Assert.Equal(HttpStatusCode.NotFound, (await h.GetAsync("/yok.js")).StatusCode);
    }

    [Fact]
    public async Task PanelParolaylaGirerDurumuGosterirVeDugmeYolunaUlasir()
    {
        await using var m = await PanelOturumu.MotorAsync();
        await using var k = await Krom.AcAsync($"https://127.0.0.1:{m.Web.PanelPort}/");

        // Without a session the page shows the login, in the texts of /api/dil.
        await k.BekleAsync("!$('#giris').hidden");
        var dil = (await k.DegerAsync("document.documentElement.lang"))!;
        Assert.Equal(Dil.Sozluk(dil)["p_giris"], await k.DegerAsync("$('#girisDugme').textContent"));

        await k.DegerAsync("$('#parola').value = '" + PanelOturumu.Parola + "'; $('#girisForm').requestSubmit(); ''");
        // The state arrives over /api/ws: the guest's card and the program's version.
        var ad = await k.BekleAsync("!$('#ana').hidden && $('.kart [data-f=ad]').textContent");
        Assert.Equal("1 · " + string.Format(Dil.Sozluk(dil)["konuk_no"], 1), ad);
        Assert.EndsWith(" · " + Guncelleme.DerlemeSurumu, await k.DegerAsync("$('#lisansYazi').textContent"));

        // Controls reach their routes (POST /api/konuk/1/ayar) and the new state comes back.
        await k.DegerAsync("$('.kart [data-a=yayinda]').click(); ''");
        await k.BekleAsync("$('.kart [data-f=durum]').classList.contains('yayinda')");
        Assert.True(m.K(1).Yayinda);
        await k.DegerAsync("(e => { e.value = 'Ayşe'; e.dispatchEvent(new Event('change', { bubbles: true })); })($('.kart [data-f=etiket]')); ''");
        await k.BekleAsync("$('.kart [data-f=ad]').textContent.includes('Ayşe')");
        Assert.Equal("Ayşe", m.K(1).Ayar.Etiket);

        // A .cube file chosen in the LUT input is added under its name (POST /api/lut with veri).
        var kup = Path.Combine(Path.GetTempPath(), "Panel LUT.cube");
        File.WriteAllText(kup, RenkLutTests.Kup);
        try
        {
            var girdi = (await k.GonderAsync("Runtime.evaluate", new { expression = "$('#lutDosya')" })).GetProperty("result").GetProperty("objectId").GetString();
            await k.GonderAsync("DOM.setFileInputFiles", new { files = new[] { kup }, objectId = girdi });
            await Bekleme.Bekle(() => LutKitapligi.Var("Panel LUT"), "LUT from the panel's file input", 20);
        }
        finally { File.Delete(kup); LutKitapligi.Sil("Panel LUT"); }

        // Logging out (DELETE /api/oturum) returns to the login.
        await k.DegerAsync("$('#cikisYap').click(); ''");
        await k.BekleAsync("!$('#giris').hidden && $('#ana').hidden");
    }

    [Fact]
    public async Task ApiBelgesiHerDildePortVeSurumleSunulur()
    {
        await using var m = await MotorOrtami.BaslatAsync();
        using var h = new HttpClient();
        var adres = $"http://127.0.0.1:{m.Web.StudyoPort}/api";
        foreach (var d in Dil.Diller.Append("xx"))
        {
            using var r = await h.GetAsync(adres + "?d=" + d);
            var html = await r.Content.ReadAsStringAsync();
            Assert.Equal("text/html", r.Content.Headers.ContentType?.MediaType);
            // An unknown language gives the active one.
            Assert.Contains($"<html lang=\"{(d == "xx" ? Dil.Aktif : d)}\">", html);
            Assert.Contains(adres, html);
            Assert.Contains(Guncelleme.DerlemeSurumu, html);
            Assert.DoesNotContain("{{", html);
        }
    }
}
