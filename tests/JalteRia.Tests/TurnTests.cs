using System.Net;
using JalteRia.Core;
using JalteRia.Core.Turn;

namespace JalteRia.Tests;

/// <summary>Aktarma (TURN) sunucusunun dayandığı kurallar: /api/turn ayarı ve uzun vadeli kimliğin
/// kullanıcı adı. Sunucunun kendisi burada açılamaz: TurnSunucusu.Baslat UDP soketine Windows'a özgü
/// SIO_UDP_CONNRESET verir (PlatformNotSupportedException) ve açılınca genel STUN sunucularına sorar.</summary>
public class TurnTests
{
    [Fact]
    public async Task TurnAyariGecersizPortVeAdresiReddederGecerliyiSaklar()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);

        foreach (var govde in new object[] { new { port = 80 }, new { port = 65536 }, new { disAdres = "turn.example.org/x" } })
        {
            var (kod, g) = await p.PostAsync("turn", govde);
            Assert.Equal((HttpStatusCode.Conflict, Dil.T("hata_gecersiz")), (kod, (string)g!["hata"]!));
        }
        Assert.Equal((3478, ""), (m.Ayarlar.TurnPort, m.Ayarlar.TurnDisAdres));

        // 443 is the one port below 1024 allowed; the address is kept trimmed. Switched off, nothing starts.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("turn", new { port = 443, disAdres = " turn.example.org " })).Kod);
        Assert.Equal((443, "turn.example.org", "turn.example.org", null), (m.Ayarlar.TurnPort, m.Ayarlar.TurnDisAdres, m.TurnDisAdres, m.Turn));
    }

    [Fact]
    public void KullaniciAdiOdaVeTarafTasirSuresiGeceniTanimaz()
    {
        var bitis = DateTimeOffset.UtcNow.AddHours(1);
        var studyo = TurnSunucusu.KullaniciAdi(bitis, "oda1", true);
        Assert.Equal($"{bitis.ToUnixTimeSeconds()}:oda1:s", studyo);
        Assert.Equal(("oda1", true), TurnSunucusu.KullaniciCoz(studyo));
        Assert.Equal(("oda1", false), TurnSunucusu.KullaniciCoz(TurnSunucusu.KullaniciAdi(bitis, "oda1", false)));

        Assert.Null(TurnSunucusu.KullaniciCoz(TurnSunucusu.KullaniciAdi(DateTimeOffset.UtcNow.AddMinutes(-1), "oda1", false)));
        Assert.Null(TurnSunucusu.KullaniciCoz($"{bitis.ToUnixTimeSeconds()}:oda:1:k"));
        Assert.Null(TurnSunucusu.KullaniciCoz($"{bitis.ToUnixTimeSeconds()}:oda1:x"));
        Assert.Null(TurnSunucusu.KullaniciCoz("yarın:oda1:k"));
    }
}
