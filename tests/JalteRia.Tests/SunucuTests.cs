using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JalteRia.Core;
using Selvabex.Lisanslama;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Dış sunucular yerine stubs/ altındaki stand-in'ler: sinyal, lisans ve konuşma servisi,
/// her iş programın kendi yolundan.</summary>
public sealed class SunucuTests
{
    private static readonly int LisansPortu = MotorOrtami.BosPort();

    // Lisans builds its engine once per process with the address it reads then, so the address is
    // fixed before any test runs; the licence tests start the licence stand-in on that port.
    [ModuleInitializer]
    internal static void LisansAdresi() =>
        Environment.SetEnvironmentVariable("JALTERIA_LISANS_URL", $"http://127.0.0.1:{LisansPortu}/api.php");

    /// <summary>python3 stubs/&lt;ad&gt;/&lt;ad&gt;.py, its port read from its first line; stopped on Dispose.</summary>
    public sealed class Taslak : IDisposable
    {
        private readonly Process _p;
        private readonly Dictionary<string, long> _son = new();
        private Action? _geri;
        public int Port { get; }
        public ConcurrentQueue<string> Satirlar { get; } = new();

        public Taslak(string ad, int port = 0)
        {
            _p = Process.Start(new ProcessStartInfo("python3", $"{Path.Combine(MotorOrtami.Kok, "stubs", ad, ad + ".py")} --port {port}")
                { RedirectStandardOutput = true })!;
            var ilk = new TaskCompletionSource<string>();
            _p.OutputDataReceived += (_, e) => { if (e.Data != null && !ilk.TrySetResult(e.Data)) Satirlar.Enqueue(e.Data); };
            _p.BeginOutputReadLine();
            Port = int.Parse(ilk.Task.Wait(TimeSpan.FromSeconds(10)) ? ilk.Task.Result.Split(' ')[1] : "-1");
        }

        /// <summary>stubs/sinyal; JALTERIA_SINYAL_URL points at it until Dispose.</summary>
        public static Taslak Sinyal()
        {
            var t = new Taslak("sinyal");
            var eski = Environment.GetEnvironmentVariable("JALTERIA_SINYAL_URL");
            Environment.SetEnvironmentVariable("JALTERIA_SINYAL_URL", $"http://127.0.0.1:{t.Port}/");
            t._geri = () => Environment.SetEnvironmentVariable("JALTERIA_SINYAL_URL", eski);
            return t;
        }

        public async Task<JsonNode> ApiAsync(object govde)
        {
            using var http = new HttpClient();
            using var r = await http.PostAsJsonAsync($"http://127.0.0.1:{Port}/api.php", govde);
            return JsonNode.Parse(await r.Content.ReadAsStringAsync())!;
        }

        /// <summary>A room made on the stand-in, as the program keeps its link. DPAPI is absent here:
        /// Ayarlar.Sifrele keeps only an empty secret and Coz reads any other back as empty, so the
        /// room has empty secrets.</summary>
        public async Task<LinkKaydi> OdaAsync()
        {
            var oda = await ApiAsync(new { islem = "oda-kur", konuk = "", studyo = "" });
            return new LinkKaydi { Oda = (string)oda["oda"]!, Olusturma = DateTime.UtcNow,
                Bitis = DateTimeOffset.FromUnixTimeSeconds((long)oda["bitis"]!).UtcDateTime };
        }

        /// <summary>The first new message of type tur the studio sent to the room's guest (at most
        /// 20 s); what was read once is not read again.</summary>
        public async Task<JsonNode> KonugaGelenAsync(string oda, string tur, Func<JsonNode, bool>? kosul = null)
        {
            JsonNode? ileti = null;
            await Bekle(async () =>
            {
                var c = await ApiAsync(new { islem = "konuk-al", oda, konuk = "", son = _son.GetValueOrDefault(oda) });
                _son[oda] = (long)c["son"]!;
                ileti = c["mesajlar"]!.AsArray().FirstOrDefault(x => (string?)x!["tur"] == tur && (kosul?.Invoke(x) ?? true));
                return ileti != null;
            }, tur, 20);
            return ileti!;
        }

        public void Dispose() { _p.Kill(); _p.WaitForExit(); _p.Dispose(); _geri?.Invoke(); }
    }

    [Fact]
    public async Task LisansAcilisiDenemeBittiIleBiter()
    {
        using var lisans = new Taslak("lisans", LisansPortu);

        await Lisans.AcilisAsync();

        Assert.Equal(LisansDurumu.DenemeBitti, Lisans.Durum);
        await Bekle(() => lisans.Satirlar.Contains($"deneme call {Lisans.MakineKimligi[..16]} -> red"), "deneme");
    }

    [Fact]
    public async Task LinkAcmakLisanstaKalir()
    {
        using var lisans = new Taslak("lisans", LisansPortu);
        await Lisans.AcilisAsync();   // refused: no trial, so no token
        await using var m = await MotorOrtami.BaslatAsync();

        Assert.Equal(Dil.T("link_yetki_yok"), await m.Sinyal.YeniLinkAsync(1));
        Assert.Null(m.Ayarlar.Linkler[0]);
    }

    [Fact]
    public async Task KonugunTeklifiStudyoyaCevabiOdayaGider()
    {
        using var sinyal = Taslak.Sinyal();
        var link = await sinyal.OdaAsync();
        await using var m = await MotorOrtami.BaslatAsync(ayarla: a => a.Linkler[0] = link);
        await using var s = await StudyoSoketi.AcAsync(m, 1);
        // The studio's first poll asks the guest to reconnect; what the guest sends next is handled.
        await sinyal.KonugaGelenAsync(link.Oda, "yeniden");

        await sinyal.ApiAsync(new { islem = "konuk-gonder", oda = link.Oda, konuk = "", tur = "teklif", veri = new { sdp = "v=0 konuk", ad = "Konuk", oturum = "o1" } });
        Assert.Equal("v=0 konuk", (string?)(await s.BekleAsync(i => (string?)i["islem"] == "teklif"))["veri"]!["sdp"]);
        Assert.Equal("Konuk", m.K(1).Ad);

        await s.GonderAsync(new { t = "sinyal", tur = "cevap", veri = new { sdp = "v=0 studyo" } });
        await sinyal.KonugaGelenAsync(link.Oda, "cevap", x => (string?)x["veri"]!["sdp"] == "v=0 studyo");
    }

    /// <summary>The program starts stubs/konusma through SELVABEX_KONUSMA_EXE; the engine stand-in
    /// streams its test tone to the session's audio port. The service is stopped by its pid.</summary>
    private static async Task KonusmaIleAsync(Func<CallMotoru, Task> is_)
    {
        var eski = Environment.GetEnvironmentVariable("SELVABEX_KONUSMA_EXE");
        Environment.SetEnvironmentVariable("SELVABEX_KONUSMA_EXE", Path.Combine(MotorOrtami.Kok, "stubs", "konusma", "konusma.py"));
        int servis = MotorOrtami.BosPort();
        try
        {
            await using var m = await MotorOrtami.BaslatAsync(ayarla: a =>
            {
                a.KonusmaServisPortu = servis;
                a.KonusmaSesPortuTaban = MotorOrtami.BosPort();
            });
            m.K(1).Baglanti = "connected";
            await is_(m);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELVABEX_KONUSMA_EXE", eski);
            using var http = new HttpClient();
            try { Process.GetProcessById((int)(await http.GetFromJsonAsync<JsonObject>($"http://127.0.0.1:{servis}/saglik"))!["pid"]!).Kill(); }
            catch (HttpRequestException) { }
        }
    }

    private static readonly Regex Olcum = new(@"^\d+:\d\d anında ses: \d+,\d sn, ortalama -\d+ dBFS, yaklaşık \d+ Hz$");

    [Fact]
    public async Task AltyaziSatirlariSablonaGider() => await KonusmaIleAsync(async m =>
    {
        Assert.Null(await m.AltyaziAyarlaAsync(1, acik: true));
        Assert.True(m.AltyaziDurumu(1).Calisiyor);

        // Lines the engine's template got (CG ADD, then UPDATE), read back from the engine's log.
        var gunluk = Path.Combine(m.Motor.VeriKlasoru, "motor", "log");
        var cg = new Regex($@"^\[.*\] CG {MotorSunucusu.Cikis(1)}-30 (ADD|UPDATE) .*selvabex64\\"":\\""([A-Za-z0-9+/=]+).* -> 202 CG OK$", RegexOptions.Multiline);
        List<(string, string)> Basilan() => Directory.GetFiles(gunluk, "selvabex-engine_*.log")
            .SelectMany(f => cg.Matches(File.ReadAllText(f)))
            .Select(x => (x.Groups[1].Value, (string)JsonNode.Parse(Convert.FromBase64String(x.Groups[2].Value))!["metin"]!)).ToList();
        await Bekle(() => Basilan().Any(b => b.Item1 == "UPDATE"), "CG UPDATE");

        var basilan = Basilan();
        Assert.Equal("ADD", basilan[0].Item1);
        Assert.All(basilan, b => Assert.Matches(Olcum, b.Item2));
        Assert.Matches(Olcum, m.AltyaziDurumu(1).Metin);

        // Off and on again: the guest's audio port is free for a new session, whose lines reach the template again.
        Assert.Null(await m.AltyaziAyarlaAsync(1, acik: false));
        int once = Basilan().Count;
        Assert.Null(await m.AltyaziAyarlaAsync(1, acik: true));
        await Bekle(() => Basilan().Skip(once).Any(b => b.Item1 == "UPDATE"), "CG UPDATE of the second session");
    });

    [Fact]
    public async Task DublajSatiriSeslendirirVeMotordaCalar() => await KonusmaIleAsync(async m =>
    {
        Assert.Null(await m.AltyaziAyarlaAsync(1, dublaj: true));

        await Bekle(() => m.AltyaziDurumu(1).DublajCaliyor, "dublaj");
        var info = await m.Amcp!.GonderAsync($"INFO {MotorSunucusu.Cikis(1)}");
        var wav = Regex.Match(info, @"<layer_20><producer>([^<]+\.wav)</producer>").Groups[1].Value;
        Assert.Equal("RIFF", Encoding.ASCII.GetString(File.ReadAllBytes(wav), 0, 4));
    });
}
