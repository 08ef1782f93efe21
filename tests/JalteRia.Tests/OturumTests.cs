using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteRia.Core;

namespace JalteRia.Tests;

/// <summary>Panel girişi ve oturumları (/api/oturum): parola, adres kilidi, beni hatırla,
/// Origin denetimi. Yetki gerektiren yol olarak /api/gorusmeler kullanılır.</summary>
public class OturumTests
{
    private static async Task<HttpStatusCode> Giris(HttpClient h, string parola, bool hatirla = false)
    {
        using var r = await h.PostAsJsonAsync("oturum", new { parola, hatirla });
        return r.StatusCode;
    }

    [Fact]
    public async Task HatirlananOturumYenidenAcilistaKalirKisaOturumKalmaz()
    {
        CookieContainer hatirlanan = new(), kisa = new();
        var m = await PanelOturumu.MotorAsync();
        try
        {
            using var h = PanelOturumu.Istemci(m, hatirlanan);
            using var k = PanelOturumu.Istemci(m, kisa);
            using var yetkisiz = await h.GetAsync("gorusmeler");
            Assert.Equal(HttpStatusCode.Unauthorized, yetkisiz.StatusCode);
            Assert.Equal("yetki", (string?)JsonNode.Parse(await yetkisiz.Content.ReadAsStringAsync())!["hata"]);
            Assert.Equal(HttpStatusCode.Forbidden, await Giris(h, "yanlış"));

            // The page's own origin passes the check.
            h.DefaultRequestHeaders.Add("Origin", $"https://127.0.0.1:{m.Web.PanelPort}");
            Assert.Equal(HttpStatusCode.OK, await Giris(h, PanelOturumu.Parola, hatirla: true));
            Assert.Equal(HttpStatusCode.OK, await Giris(k, PanelOturumu.Parola));
            Assert.Equal(HttpStatusCode.OK, (await h.GetAsync("gorusmeler")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await k.GetAsync("gorusmeler")).StatusCode);
            Assert.Single(m.Ayarlar.WebOturumlar);
        }
        finally { await m.DisposeAsync(); }

        // The program opens again with what it saved (Ayarlar.Yukle would add DPAPI keys, absent here).
        var kayit = JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Path.Combine(Ayarlar.VeriKoku, "ayarlar.json")))!;
        await using var m2 = await MotorOrtami.BaslatAsync(1, a =>
        {
            a.WebAcik = true;
            a.WebParolaOzet = kayit.WebParolaOzet;
            a.WebOturumlar = kayit.WebOturumlar;
        });
        using var h2 = PanelOturumu.Istemci(m2, hatirlanan);
        using var k2 = PanelOturumu.Istemci(m2, kisa);
        Assert.Equal(HttpStatusCode.OK, (await h2.GetAsync("oturum")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await k2.GetAsync("oturum")).StatusCode);

        // Logging out forgets the device.
        Assert.Equal(HttpStatusCode.OK, (await h2.DeleteAsync("oturum")).StatusCode);
        Assert.Empty(m2.Ayarlar.WebOturumlar);
        Assert.Equal(HttpStatusCode.Unauthorized, (await h2.GetAsync("gorusmeler")).StatusCode);
    }

    [Fact]
    public async Task YabanciKaynakReddedilirSekizHatadaAdresKilitlenir()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var h = PanelOturumu.Istemci(m);

        using var istek = new HttpRequestMessage(HttpMethod.Post, "oturum") { Content = JsonContent.Create(new { parola = PanelOturumu.Parola }) };
        istek.Headers.Add("Origin", "https://kotu.example");
        using var r = await h.SendAsync(istek);
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        Assert.Equal("origin", (string?)JsonNode.Parse(await r.Content.ReadAsStringAsync())!["hata"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.GetAsync("oturum")).StatusCode);

        for (var i = 0; i < 8; i++)
            Assert.Equal(HttpStatusCode.Forbidden, await Giris(h, "yanlış-" + i));
        // The ninth try is refused even with the right password.
        Assert.Equal(HttpStatusCode.TooManyRequests, await Giris(h, PanelOturumu.Parola));
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.GetAsync("gorusmeler")).StatusCode);
    }

    [Fact]
    public async Task EsZamanliHatalarDaSekizdeKilitlenir()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var h = PanelOturumu.Istemci(m);
        // Sixteen connections are opened first, so the sixteen wrong tries below arrive together.
        await Task.WhenAll(Enumerable.Range(0, 16).Select(_ => h.GetAsync("oturum")));
        var kodlar = await Task.WhenAll(Enumerable.Range(0, 16).Select(i => Giris(h, "yanlış-" + i)));
        Assert.Equal(8, kodlar.Count(k => k == HttpStatusCode.Forbidden));
        Assert.Equal(HttpStatusCode.TooManyRequests, await Giris(h, PanelOturumu.Parola));
    }
}
