/*
 * Tests the panel's live video: VideoAkisi subscribers read units from the engine. STREAM
 * consumers on channel 2 are counted from the engine's INFO reply to see when one is added, shared
 * and removed. The second test checks that the HTTPS panel serves the certificate saved in the
 * data folder and keeps it across a panel restart.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Panelin canlı görüntüsü (VideoAkisi, motor yerine stubs/motor) ve panel sertifikası.</summary>
public class VideoTests
{
    /// <summary>Kanal 2'deki STREAM tüketicilerinin satırları (INFO'dan).</summary>
    private static async Task<string[]> Akislar(CallMotoru m)
        => (await m.Amcp!.GonderAsync("INFO 2")).Split("<port_").Where(p => p.Contains("<type>stream</type>")).ToArray();

    [Fact]
    public async Task IzgaraAbonesiBaslikleBaslarTuketiciPaylasilirVeSonAbonelerKalkar()
    {
        await using var m = await MotorOrtami.BaslatAsync(1, a => a.VideoBicimi = "720p5000");
        var kuruldu = 0;
        // Kuruldu is counted so the test can show that two subscribers cause only one setup.
        using var akis = new VideoAkisi(m, 2, null, 2000) { Kuruldu = () => { kuruldu++; return Task.CompletedTask; } };
        using var zaman = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        // Abone returns a reader of (Baslik, bytes) units and, through out, the action that
        // unsubscribes.
        var ilk = akis.Abone(out var ayril1);
        var (baslik, veri) = await ilk.ReadAsync(zaman.Token);
        Assert.True(baslik);
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67 }, veri[..5]);   // Annex-B, SPS first
        var tek = Assert.Single(await Akislar(m));

        // The second subscriber joins the running consumer and also starts at a key unit.
        var ikinci = akis.Abone(out var ayril2);
        Assert.True((await ikinci.ReadAsync(zaman.Token)).Baslik);
        Assert.Equal(tek, Assert.Single(await Akislar(m)));
        Assert.Equal(1, kuruldu);

        ayril1();
        await Task.Delay(500);
        // With one subscriber left the consumer stays, checked after a half-second pause. Only the
        // last leave removes it, polled for up to 20 s.
        Assert.Single(await Akislar(m));
        ayril2();
        await Bekle(async () => (await Akislar(m)).Length == 0, "STREAM kalkmadı", 20);
    }

    [Fact]
    public async Task PanelSaklananSertifikaylaHttpsSunarVeYenidenAcilistaAyniSertifikayiKullanir()
    {
        await using var m = await MotorOrtami.BaslatAsync(1, a => a.WebAcik = true);
        var dosya = Path.Combine(Ayarlar.VeriKoku, "panel-sertifika.pfx");

        async Task<string> SunulanAsync()
        {
            string? parmakIzi = null;
            var hatalar = SslPolicyErrors.None;
            // The callback accepts any certificate, so the request completes, and it records the
            // thumbprint and the policy errors it saw.
            using var h = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, s, _, e) => { parmakIzi = s!.Thumbprint; hatalar = e; return true; }
            });
            using var _ = await h.GetAsync($"https://127.0.0.1:{m.Web.PanelPort}/");
            // Self-signed, so the chain is untrusted, but it names 127.0.0.1.
            Assert.Equal(SslPolicyErrors.RemoteCertificateChainErrors, hatalar);
            return parmakIzi!;
        }

        var once = await SunulanAsync();
        Assert.Equal(once, X509CertificateLoader.LoadPkcs12FromFile(dosya, null).Thumbprint);
        // Restarting the panel must report no error and serve the same thumbprint as the saved
        // file.
        await m.Web.PanelBaslatAsync();
        Assert.Equal("", m.Web.PanelHata);
        Assert.Equal(once, await SunulanAsync());
    }
}
