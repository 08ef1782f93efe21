using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>web/studyo.html, Debian'ın başsız chromium'unda programın kendi Studyo sunucusuna karşı.</summary>
public class StudyoSayfasiTests
{
    // A guest's offer (audio, video, data channel) whose only candidate is a closed UDP port on
    // 127.0.0.1, so the page's ICE starts checking without leaving this machine.
    private static readonly string Teklif = $"""
        v=0
        o=- 1 2 IN IP4 127.0.0.1
        s=-
        t=0 0
        a=group:BUNDLE 0 1 2
        a=fingerprint:sha-256 {string.Join(':', Enumerable.Repeat("AB", 32))}
        a=ice-ufrag:konk
        a=ice-pwd:konukkonukkonukkonukkonuk
        a=setup:actpass
        m=audio 9 UDP/TLS/RTP/SAVPF 111
        c=IN IP4 0.0.0.0
        a=mid:0
        a=sendrecv
        a=rtcp-mux
        a=rtpmap:111 opus/48000/2
        a=candidate:1 1 udp 2130706431 127.0.0.1 {MotorOrtami.BosPort()} typ host
        m=video 9 UDP/TLS/RTP/SAVPF 96
        c=IN IP4 0.0.0.0
        a=mid:1
        a=sendrecv
        a=rtcp-mux
        a=rtpmap:96 VP8/90000
        m=application 9 UDP/DTLS/SCTP webrtc-datachannel
        c=IN IP4 0.0.0.0
        a=mid:2
        a=sctp-port:5000

        """.ReplaceLineEndings("\r\n");

    [Fact]
    public async Task SayfaMerhabaDerVeKonugunTeklifiniCevaplar()
    {
        await using var m = await MotorOrtami.BaslatAsync();
        var k = m.K(1);
        k.Baglanti = "bekliyor";   // SayfaBaglandi empties it when the page says merhaba
        await using var tarayici = await Krom.AcAsync(m.Web.StudyoAdresi(1));

        await Bekle(() => k.Baglanti == "", "merhaba");
        // What SinyalServisi relays from the guest; the page answers and its ICE starts.
        m.Web.StudyoyaGonder(1, new { tur = "sinyal", islem = "teklif", veri = new { sdp = Teklif, ad = "Konuk" } });
        await Bekle(() => k.Baglanti is "connecting" or "failed", "durum");
    }
}
