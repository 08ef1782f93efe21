using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

public class SesTests
{
    /// <summary>SesSantrali biçiminde bir blok: her kanalda sabit bir değer.</summary>
    private static byte[] Blok(int kare, params double[] kanallar)
    {
        var s = new short[kare * kanallar.Length];
        for (int i = 0; i < s.Length; i++) s[i] = (short)(kanallar[i % kanallar.Length] * 32768);
        return MemoryMarshal.AsBytes(s.AsSpan()).ToArray();
    }

    private static short[] Ornek(byte[] p) => MemoryMarshal.Cast<byte, short>(p.AsSpan()).ToArray();
    private static double Tepe(byte[] p) => Ornek(p).Select(x => Math.Abs(x / 32768.0)).DefaultIfEmpty().Max();
    private static double Ortalama(byte[] p) => Ornek(p).Select(x => x / 32768.0).DefaultIfEmpty().Average();

    /// <summary>Bir bloğu gerçek zamanda (20 ms'de bir, 40 ms önde) yazar.</summary>
    private static async Task BesleAsync(Action<byte[]> yaz, byte[] blok, CancellationToken ct)
    {
        var saat = Stopwatch.StartNew();
        long n = 0;
        while (!ct.IsCancellationRequested)
        {
            while (n < saat.ElapsedMilliseconds / 20 + 2) { yaz(blok); n++; }
            await Task.Delay(5);
        }
    }

    /// <summary>Motorun yerine santralin giriş portuna bağlanıp sabit sesi gerçek zamanda yollar.</summary>
    private static async Task PortaBesleAsync(int port, byte[] blok, CancellationToken ct)
    {
        using var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, port, ct);
        var s = c.GetStream();
        await BesleAsync(b => s.Write(b), blok, ct);
    }

    [Fact]
    public async Task MotorSesiTepelereDinleyiciyeVeKonusanDonuseUlasir()
    {
        await using var m = await MotorOrtami.BaslatAsync(2);
        var (konusmaci, dinleyici, akis) = m.Ses.WebBagla();

        // The stand-in's tone reaches the meters and a panel listening to the programme.
        m.Ses.ProgramDinle(dinleyici, true);
        await akis.IlkAsync(p => Tepe(p) > 0.05, "program");
        // Each guest's tone comes through its own engine stream, which may start after the programme's.
        await Bekle(() => m.Ses.ProgramTepe[0] > 0.05 && m.Ses.KonukTepe[0, 0] > 0.05 && m.Ses.KonukTepe[1, 1] > 0.05, "tepeler");

        // With no programme pair in guest 1's return, what it holds is the talking panel.
        m.DonusAyarla(1, cift: 0, digerKonuklar: false);
        m.Ses.Konus(konusmaci, 1, true);
        using var dur = new CancellationTokenSource();
        var besle = BesleAsync(b => SesSantrali.WebMikrofon(konusmaci, b), Blok(960, 0.5, 0.5), dur.Token);
        await m.Ses.DonusAkisi(1).IlkAsync(p => Math.Abs(Ortalama(p) - 0.5) < 0.01, "konuşan");
        dur.Cancel();
        await besle;
        m.Ses.WebAyir(konusmaci, dinleyici);
    }

    [Fact]
    public async Task KonusmaDurumuKonusuIzler()
    {
        await using var m = MotorOrtami.Olustur(2);
        int bildirim = 0;
        m.Degisti += () => bildirim++;

        m.Ses.Konus(2, true);
        Assert.True(m.Ses.KonusuyorMu(2) && m.Ses.YerelKonusuyor(2));
        Assert.False(m.Ses.KonusuyorMu(1));
        var (k, d, _) = m.Ses.WebBagla();
        m.Ses.Konus(k, 1, true);
        Assert.True(m.Ses.KonusuyorMu(1));
        Assert.False(m.Ses.YerelKonusuyor(1));
        m.Ses.Konus(2, false);
        Assert.False(m.Ses.KonusuyorMu(2));
        // A panel that disconnects stops talking.
        m.Ses.WebAyir(k, d);
        Assert.False(m.Ses.KonusuyorMu(1));
        Assert.Equal(4, bildirim);
    }

    [Fact]
    public async Task DonusCiftiVeDigerKonuklarDonusuSecer()
    {
        await using var m = MotorOrtami.Olustur(2);
        m.Ses.Baslat();
        using var dur = new CancellationTokenSource();
        // Programme pair 1 at 0.1, pair 2 at 0.2; guest 1 at 0.3 (never in its own return), guest 2 at 0.4.
        var program = new double[SesSantrali.ProgramKanal];
        program[0] = program[1] = 0.1;
        program[2] = program[3] = 0.2;
        var besleyenler = new[]
        {
            PortaBesleAsync(m.Ses.ProgramPort, Blok(960, program), dur.Token),
            PortaBesleAsync(m.Ses.KonukPort(1), Blok(960, 0.3, 0.3), dur.Token),
            PortaBesleAsync(m.Ses.KonukPort(2), Blok(960, 0.4, 0.4), dur.Token),
        };
        Task Donus(double beklenen) =>
            m.Ses.DonusAkisi(1).IlkAsync(p => Math.Abs(Ortalama(p) - beklenen) < 0.005, "dönüş " + beklenen);

        m.DonusAyarla(1, cift: 2, duzeyDb: 0, digerKonuklar: false);
        await Donus(0.2);
        m.DonusAyarla(1, digerKonuklar: true);
        await Donus(0.6);
        m.DonusAyarla(1, cift: 1);
        await Donus(0.5);
        // While the operator talks to the guest the return is ducked by KismaDb (-18 by default).
        m.Ses.Konus(1, true);
        await Donus(0.5 * CallMotoru.Genlik(-18));

        dur.Cancel();
        await Task.WhenAll(besleyenler).ContinueWith(_ => { });
    }
}
