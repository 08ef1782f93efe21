/*
 * Drives program input selection and guest outputs through the panel's HTTP API against a started
 * engine, then checks the result in the engine's INFO XML and in CallMotoru state. MotorAsync
 * starts the engine with three stub capture devices read from an environment variable. Each test
 * then opens a panel session and posts JSON bodies, expecting 200, or 409 with a translated "hata"
 * text. Kaynak builds the source name the engine announces for its own outputs, so one guest's
 * output can be picked as the program input, and Tuketici reads which consumer sits on a channel
 * port.
 */
using System.Net;
using System.Xml.Linq;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Program girişi (POST /api/giris) ve konuk çıkışları (POST /api/konuk/n/cikis), motor
/// yerine stubs/motor: DeckLink aygıtları SELVABEX_STUB_DECKLINK ile verilir.</summary>
public class GirisCikisTests
{
    // Device 1 plays both ways, 2 only outputs, 3 only records.
    private const string Aygitlar = "DeckLink Duo (1)|DeckLink Duo 2|INOUT;DeckLink Duo (2)|DeckLink Duo 2|OUT;Mini Recorder|DeckLink Mini Recorder|IN";

    /// <summary>Motorun kendi NDI/OMT çıkışlarını kaynak olarak duyurduğu ad ("MAKİNE (ad)").</summary>
    private static string Kaynak(string ad) => $"{Environment.MachineName.Split('.')[0].ToUpperInvariant()} ({ad})";

    /// <summary>
    /// The variable lists devices as label|model|direction separated by ';', numbered 1, 2 and 3 in
    /// that order. It is cleared in finally even when start fails, so later engines in the same
    /// process do not inherit the stub devices.
    /// </summary>
    private static async Task<CallMotoru> MotorAsync(int konuk = 1)
    {
        Environment.SetEnvironmentVariable("SELVABEX_STUB_DECKLINK", Aygitlar);
        try { return await PanelOturumu.MotorAsync(konuk); }
        finally { Environment.SetEnvironmentVariable("SELVABEX_STUB_DECKLINK", null); }
    }

    /// <summary>Kanalın o porttaki tüketicisi: "tür ad", yoksa null.</summary>
    private static string? Tuketici(XElement info, int port) =>
        info.Descendants($"port_{port}").SingleOrDefault() is { } t ? $"{t.Element("type")!.Value} {t.Element("name")!.Value}" : null;

    [Fact]
    public async Task GirisSecilenKaynagi1_10daOynatirDurumCevabiIzler()
    {
        await using var m = await MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);
        // The stand-in's NDI and OMT sources are the engine's own outputs.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/cikis", new { ndi = true, ndiAd = "Kamera", omt = true, omtAd = "Kamera" })).Kod);
        var aygit = (await p.GetAsync("aygitlar")).Govde!;
        Assert.Equal(new[] { "1: DeckLink Duo (1)", "2: DeckLink Duo (2)", "3: Mini Recorder" }, aygit["decklink"]!.AsArray().Select(d => (string)d!["etiket"]!));

        foreach (var (tur, kaynak, no, bicim, oynayan) in new[]
                 {
                     ("ndi", Kaynak("Kamera"), 0, "", "ndi://" + Kaynak("Kamera").Replace(" (", "/").TrimEnd(')')),
                     ("omt", Kaynak("Kamera"), 0, "", "OMT " + Kaynak("Kamera")),
                     ("decklink", "", 1, "1080i5000", "DECKLINK 1 FORMAT 1080i5000"),
                 })
        {
            var (kod, _) = await p.PostAsync("giris", new { tur, kaynak, decklink = no, bicim });
            Assert.Equal(HttpStatusCode.OK, kod);
            // Layer 10 of channel 1 carries the program input. Each choice replaces the producer
            // there, and the saved type and a GirisDurum of "acik" must follow.
            Assert.Equal(oynayan, (string?)(await m.InfoAsync(1)).Descendants("layer_10").Single().Element("producer"));
            Assert.Equal((tur, "acik"), (m.Ayarlar.Giris.Tur, m.GirisDurum));
        }

        // A source the engine cannot open: the layer is cleared and the state says so.
        var red = await p.PostAsync("giris", new { tur = "ndi", kaynak = Kaynak("Yok") });
        // The refusal's text is hata_giris, and GirisDurum becomes "hata".
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("hata_giris")), (red.Kod, (string)red.Govde!["hata"]!));
        Assert.Empty((await m.InfoAsync(1)).Descendants("layer_10"));
        Assert.Equal("hata", m.GirisDurum);
        // Choosing "yok" afterwards answers 200 and empties GirisDurum.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("giris", new { tur = "yok" })).Kod);
        Assert.Equal("", m.GirisDurum);
    }

    [Fact]
    public async Task GirisGecersizSecimiReddederAyariKorur()
    {
        await using var m = await MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);

        // Four refusals, each checked for code and text: an unknown type, a format that is not
        // accepted, a device that only outputs, and a number past the three devices.
        // hata_decklink_yok carries the device number.
        foreach (var (govde, hata) in new (object, string)[]
                 {
                     (new { tur = "sdi" }, Dil.T("hata_gecersiz")),
                     (new { tur = "decklink", decklink = 1, bicim = "4320p5000" }, Dil.T("hata_gecersiz")),
                     (new { tur = "decklink", decklink = 2 }, Dil.T("hata_decklink_yok", 2)),   // output only
                     (new { tur = "decklink", decklink = 7 }, Dil.T("hata_decklink_yok", 7)),
                 })
        {
            var (kod, g) = await p.PostAsync("giris", govde);
            Assert.Equal((HttpStatusCode.Conflict, hata), (kod, (string)g!["hata"]!));
        }
        // After all four refusals the stored input is still type "yok" with device 0, so a refused
        // request writes nothing.
        Assert.Equal(("yok", 0), (m.Ayarlar.Giris.Tur, m.Ayarlar.Giris.DeckLinkNo));
    }

    [Fact]
    public async Task KonukCikislariMotordaAcilirDusenDenetimleGeriGelir()
    {
        await using var m = await MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);
        // kn is guest 1's output channel, and Uyari is collected to see the watchdog's warning
        // later.
        var kn = MotorSunucusu.Cikis(1);
        var uyarilar = new List<string>();
        m.Uyari += uyarilar.Add;

        // The name loses what the engine's quoting cannot carry.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/cikis", new { decklink = 1, ndi = true, ndiAd = "Masa \"A\" (2)", omt = true, ses = false })).Kod);
        var info = await m.InfoAsync(kn);
        // Ports 900, 920 and 930 hold the device, NDI and OMT consumers in turn. Quotes and
        // parentheses are dropped from "Masa \"A\" (2)", giving Masa A 2, and OMT without a name
        // takes VarsayilanCikisAdi(1).
        Assert.Equal(new[] { "decklink 1", "ndi Masa A 2", "omt " + CallMotoru.VarsayilanCikisAdi(1) },
            new[] { 900, 920, 930 }.Select(no => Tuketici(info, no)));
        var katman = info.Descendants("layer_10").Single();
        // Layer 10 of the output channel routes guest 1's source channel. With ses false, the
        // first value of the volume, the level, is 0.
        Assert.Equal($"route://{MotorSunucusu.Kaynak(1)}", (string?)katman.Element("producer"));
        Assert.Equal("0 2 linear", (string?)katman.Element("volume"));
        Assert.Equal(("acik", "acik", "acik"), (m.K(1).DeckLinkDurum, m.K(1).NdiDurum, m.K(1).OmtDurum));

        // Output audio: the level in dB becomes the layer's linear volume.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/cikis", new { ses = true, db = -6 })).Kod);
        // 10 to the power -6/20 is 0.501187.
        Assert.Equal("0.501187 2 linear", (string?)(await m.InfoAsync(kn)).Descendants("layer_10").Single().Element("volume"));

        // A consumer the engine dropped is found by the watchdog's INFO check and added again.
        await m.Amcp!.GonderAsync($"REMOVE {kn}-920");
        // The consumer is removed straight through AMCP, bypassing CallMotoru. The wait allows up
        // to 12 seconds for it to reappear, and a cikis_dustu warning for guest 1 must have been
        // raised.
        await Bekle(async () => Tuketici(await m.InfoAsync(kn), 920) != null, "NDI yeniden", 12);
        Assert.Contains(Dil.T("cikis_dustu", 1), uyarilar);
        info = await m.InfoAsync(kn);
        // All three consumers are present afterwards, not only the re-added one.
        Assert.All(new[] { 900, 920, 930 }, no => Assert.NotNull(Tuketici(info, no)));

        // Device 0 and false flags switch each output off: the consumers go, and the three state
        // texts return to empty.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/cikis", new { decklink = 0, ndi = false, omt = false })).Kod);
        info = await m.InfoAsync(kn);
        Assert.All(new[] { 900, 920, 930 }, no => Assert.Null(Tuketici(info, no)));
        Assert.Equal(("", "", ""), (m.K(1).DeckLinkDurum, m.K(1).NdiDurum, m.K(1).OmtDurum));
    }

    [Fact]
    public async Task CikisAygitVeAdCakismasiniReddederSesHepUygulanir()
    {
        // Two guests, so that the second can collide with the first's device and name.
        await using var m = await MotorAsync(2);
        using var p = await PanelOturumu.AcAsync(m);
        // Guest 1 takes device 1 and NDI, which the following requests for guest 2 run into.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/cikis", new { decklink = 1, ndi = true })).Kod);

        // hata_decklink_cikista gets the device number and the guest holding it (1, 1). Device 3
        // records only, and the NDI name "JALTERIA 1" is refused as already in use.
        foreach (var (govde, hata) in new (object, string)[]
                 {
                     (new { decklink = 1 }, Dil.T("hata_decklink_cikista", 1, 1)),
                     (new { decklink = 3 }, Dil.T("hata_decklink_yok", 3)),   // input only
                     (new { ndiAd = "JALTERIA 1" }, Dil.T("hata_ad_kullaniliyor", "JALTERIA 1")),
                 })
        {
            var (kod, g) = await p.PostAsync("konuk/2/cikis", govde);
            Assert.Equal((HttpStatusCode.Conflict, hata), (kod, (string)g!["hata"]!));
        }
        // Outputs stop at the first refusal, the sound setting is applied anyway.
        var red = await p.PostAsync("konuk/2/cikis", new { decklink = 1, ndi = true, ses = false, db = 40 });
        // The refusal at device 1 came before any output was set, so the device stays 0 and NDI
        // stays off, while db 40 is stored as 12.0.
        Assert.Equal(HttpStatusCode.Conflict, red.Kod);
        var a = m.K(2).Ayar;
        Assert.Equal((0, false, false, 12.0), (a.DeckLinkNo, a.Ndi, a.CikisSesi, a.CikisDb));
        var info = await m.InfoAsync(MotorSunucusu.Cikis(2));
        Assert.Null(Tuketici(info, 900));
        // Guest 2's channel has no device consumer, and the muted level 0 has already reached
        // layer 10.
        Assert.Equal("0 2 linear", (string?)info.Descendants("layer_10").Single().Element("volume"));
    }
}
