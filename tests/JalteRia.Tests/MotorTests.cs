using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using JalteRia.Core;

namespace JalteRia.Tests;

public class MotorTests
{
    /// <summary>Veri klasörünü yapılandırmasında taşıyan motor süreci (stubs/motor).</summary>
    private static int? MotorSureci()
    {
        foreach (var d in Directory.GetDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(d), out var no))
                try
                {
                    var satir = File.ReadAllText(Path.Combine(d, "cmdline"));
                    if (satir.Contains(MotorSunucusu.ExeAdi) && satir.Contains(Ayarlar.VeriKoku))
                        return no;
                }
                catch (IOException) { }
        return null;
    }

    private static Task<string> Info(CallMotoru m, int kanal) => m.Amcp!.GonderAsync($"INFO {kanal}");

    [Fact]
    public async Task CallMotoruMotoruAcarVeKurulumKabulEdilir()
    {
        await using var m = await MotorOrtami.BaslatAsync(2, a => a.VideoBicimi = "720p5000");

        Assert.True(m.MotorHazir && m.Motor.Calisiyor && m.Amcp!.Bagli);
        Assert.NotNull(MotorSureci());
        Assert.Equal(("1280x720", 50), (Kodlayici.KanalCozunurluk, Kodlayici.KanalFps));
        var kaynak = await Info(m, MotorSunucusu.Kaynak(2));
        Assert.Contains("[HTML]", kaynak);
        Assert.Contains("<port_771>", kaynak);   // guest audio to the switchboard
        var giris = await Info(m, 1);
        Assert.Contains("<video-mode>720p5000</video-mode>", giris);   // the engine read its configuration
        Assert.Contains("<port_771>", giris);
        Assert.Contains($"route://{MotorSunucusu.Kaynak(2)}", await Info(m, MotorSunucusu.Cikis(2)));

        Assert.Null(await m.AgCikisAsync(2, false, true, null));
        Assert.Equal("acik", m.K(2).NdiDurum);
        Assert.Contains("<port_920>", await Info(m, MotorSunucusu.Cikis(2)));
    }

    [Fact]
    public async Task MotorCokunceBekciYenidenBaslatir()
    {
        await using var m = await MotorOrtami.BaslatAsync();
        var yeniden = new TaskCompletionSource();
        m.MotorBasladi += () => yeniden.TrySetResult();
        var eski = MotorSureci()!.Value;

        Process.GetProcessById(eski).Kill();

        await yeniden.Task.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(m.Motor.Calisiyor);
        Assert.NotEqual(eski, MotorSureci());
        Assert.Contains("<port_771>", await Info(m, 1));
    }

    [Fact]
    public void MotorYoksaOkunurHataVerir()
    {
        var bos = Directory.CreateTempSubdirectory().FullName;
        var eski = Environment.GetEnvironmentVariable("SELVABEX_ENGINE_DIR");
        Environment.SetEnvironmentVariable("SELVABEX_ENGINE_DIR", bos);
        try
        {
            using var motor = new MotorSunucusu(bos);
            var hata = Assert.Throws<FileNotFoundException>(motor.Baslat);
            Assert.Contains(Path.Combine(bos, MotorSunucusu.ExeAdi), hata.Message);
            Assert.False(motor.Calisiyor);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELVABEX_ENGINE_DIR", eski);
            Directory.Delete(bos, true);
        }
    }

    [Fact]
    public void KonukKanallariAyriVeSinirIcinde()
    {
        for (var sayi = 1; sayi <= Ayarlar.EnCokKonuk; sayi++)
        {
            var toplam = new MotorSunucusu("") { KonukSayisi = sayi }.ToplamKanal;
            var kanallar = Enumerable.Range(1, sayi)
                .SelectMany(n => new[] { MotorSunucusu.Kaynak(n), MotorSunucusu.Cikis(n) }).ToList();
            Assert.Equal(kanallar.Count, kanallar.Distinct().Count());
            Assert.All(kanallar, k => Assert.InRange(k, 3, toplam));
        }
    }

    [Theory]
    [InlineData("1080i5000", 1920, 1080, 25.0, true)]
    [InlineData("720p5994", 1280, 720, 59.94, false)]
    public void BicimCozulur(string bicim, int gen, int yuk, double hiz, bool gecmeli)
    {
        var motor = new MotorSunucusu("") { VideoBicimi = bicim };
        Assert.Contains(bicim, MotorSunucusu.Bicimler);
        Assert.Equal((gen, yuk), motor.Cozunurluk);
        Assert.Equal(hiz, motor.KareHizi, 3);
        Assert.Equal(gecmeli, motor.Gecmeli);
    }

    [Fact]
    public void DinlenenPortBosSayilmaz()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { Assert.False(MotorSunucusu.PortBos(((IPEndPoint)l.LocalEndpoint).Port)); }
        finally { l.Stop(); }
    }
}
