/*
 * Drives a guest slot's chat, device commands and waiting room through the panel HTTP API and a
 * socket that plays the studio page. The last test also uses the signalling server process from
 * SunucuTests.Taslak. Each test builds an engine and keeps slot 1's live record from m.K(1) to
 * read its fields directly. Bekle polls until that record reflects handling that happens
 * asynchronously. The middle test uses neither socket and calls the engine's MesajGonder and
 * KonukKomut itself.
 */
using System.Net;
using System.Text.Json.Nodes;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Konukla yazışma, konuğun aygıtlarına komut ve bekleme odası: Studyo soketi, panel
/// API'si ve (bekleme için) sinyal sunucusu yerine stubs/sinyal.</summary>
public class SohbetTests
{
    [Fact]
    public async Task KonukMesajiSohbeteDuserPanelMesajiVeKomutSayfayaGider()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);
        await using var s = await StudyoSoketi.AcAsync(m, 1);
        var k = m.K(1);

        // What the guest types arrives over the page's control channel; a second line within
        // 150 ms is dropped.
        await s.GonderAsync(new { t = "konuk", veri = new { t = "sohbet", metin = " Ses\tgeliyor mu? " } });
        // The first text has outer spaces and an inner tab, and it reaches the chat as "Ses
        // geliyor mu?": the tab becomes a space and the ends are trimmed.
        await s.GonderAsync(new { t = "konuk", veri = new { t = "sohbet", metin = "tekrar" } });
        await Bekle(() => k.Okunmamis == 1, "sohbet", 10);

        // The studio's answer goes to the page and counts as read.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/mesaj", new { metin = "Evet, net." })).Kod);
        Assert.Equal("Evet, net.", (string?)(await s.KontrolAsync("mesaj"))["metin"]);
        Assert.Equal(0, k.Okunmamis);
        // The test locks k.Sohbet itself while enumerating it. The pairs are (Studyo flag, text),
        // so the guest's line is false and the panel's answer is true; the dropped "tekrar" is
        // absent.
        lock (k.Sohbet) Assert.Equal([(false, "Ses geliyor mu?"), (true, "Evet, net.")], k.Sohbet.Select(x => (x.Studyo, x.Metin)));

        // Device commands wait for a connected guest whose page listed its devices.
        var red = await p.PostAsync("konuk/1/komut", new { ad = "fener", deger = true });
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("yonetilemez")), (red.Kod, (string)red.Govde!["hata"]!));
        await s.GonderAsync(new { t = "durum", d = "connected" });
        await s.GonderAsync(new { t = "konuk", veri = new { t = "aygitlar", kamVar = true, fener = true } });
        // Bagli and Yonetilebilir are set by two separate messages, so both are polled.
        await Bekle(() => k.Bagli && k.Yonetilebilir, "aygıtlar", 10);
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/komut", new { ad = "fener", deger = true })).Kod);
        // The accepted command reaches the page as a "komut" control message, with its name and
        // value unchanged.
        var komut = await s.KontrolAsync("komut");
        Assert.Equal(("fener", true), ((string)komut["ad"]!, (bool)komut["deger"]!));
    }

    [Fact]
    public async Task MesajVeKomutKurallari()
    {
        await using var m = MotorOrtami.Olustur();
        var k = m.K(1);
        k.Baglanti = "connected";
        k.Yonetilebilir = true;

        // Empty, blank and over-300-character messages are not sent; control characters become spaces.
        foreach (var metin in new[] { "", " \t ", new string('a', 301), "bir\u0001iki" })
            m.MesajGonder(1, metin);
        Assert.Equal("bir iki", Assert.Single(k.Sohbet).Metin);

        // KonukKomut returns null on success and an error text otherwise. An unknown name,
        // "gurultu" for sesKipi and a 401-digit zoom value are refused, while "muzik" is accepted.
        Assert.Equal(Dil.T("hata_gecersiz"), m.KonukKomut(1, "sil", null));
        Assert.Equal(Dil.T("hata_gecersiz"), m.KonukKomut(1, "sesKipi", JsonValue.Create("gurultu")));
        Assert.Equal(Dil.T("hata_gecersiz"), m.KonukKomut(1, "zoom", JsonValue.Create(new string('9', 401))));
        Assert.Null(m.KonukKomut(1, "sesKipi", JsonValue.Create("muzik")));
        k.Baglanti = "disconnected";
        Assert.Equal(Dil.T("yonetilemez"), m.KonukKomut(1, "yenile", null));
    }

    [Fact]
    public async Task BeklemeOdasiKabulVeRettiKonugaBildirir()
    {
        using var sinyal = SunucuTests.Taslak.Sinyal();
        var link = await sinyal.OdaAsync();
        var ad = link.Oda;
        await using var m = await PanelOturumu.MotorAsync(1, a =>
        {
            a.BeklemeOdasi = true;
            a.Linkler[0] = link;
        });
        using var p = await PanelOturumu.AcAsync(m);
        await using var s = await StudyoSoketi.AcAsync(m, 1);

        Task<JsonNode> KonugaGelen(string tur) => sinyal.KonugaGelenAsync(ad, tur);
        Task Teklif(string oturum) => sinyal.ApiAsync(new { islem = "konuk-gonder", oda = ad, konuk = "", tur = "teklif",
            veri = new { sdp = "v=0 " + oturum, ad = "Konuk", oturum } });

        // Reading this first also advances the position Taslak remembers for the room, so later
        // reads see only newer messages.
        await KonugaGelen("yeniden");   // the studio's first poll
        await Teklif("o1");
        // With the waiting room on, the offer is held: the guest is told "bekle" for session o1
        // and the slot is marked Bekliyor.
        Assert.Equal("o1", (string?)(await KonugaGelen("bekle"))["veri"]!["oturum"]);
        Assert.True(m.K(1).Bekliyor);

        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/bekleme", new { al = true })).Kod);
        Assert.Equal("o1", (string?)(await KonugaGelen("kabul"))["veri"]!["oturum"]);
        // After acceptance the guest gets "kabul", and the held offer is released to the studio
        // socket with its SDP intact.
        Assert.Equal("v=0 o1", (string?)(await s.BekleAsync(i => (string?)i["islem"] == "teklif"))["veri"]!["sdp"]);

        // Another session of the guest waits again and is turned away.
        await Teklif("o2");
        await KonugaGelen("bekle");
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/bekleme", new { al = false })).Kod);
        Assert.Equal("o2", (string?)(await KonugaGelen("reddedildi"))["veri"]!["oturum"]);
        // Rejection clears Bekliyor, so a later decision finds no one waiting and gets 409 with
        // the "bekleme_yok" text.
        Assert.False(m.K(1).Bekliyor);
        var yok = await p.PostAsync("konuk/1/bekleme", new { al = true });
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("bekleme_yok")), (yok.Kod, (string)yok.Govde!["hata"]!));

        // The accepted session comes back without waiting.
        await Teklif("o1");
        // Session o1 was accepted earlier, so its new offer goes straight to the studio and the
        // slot does not wait.
        Assert.Equal("v=0 o1", (string?)(await s.BekleAsync(i => (string?)i["islem"] == "teklif"))["veri"]!["sdp"]);
        Assert.False(m.K(1).Bekliyor);
    }
}
