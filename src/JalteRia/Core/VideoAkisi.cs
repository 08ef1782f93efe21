using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace JalteRia.Core;

/// <summary>
/// Panelin canlı görüntüsü: motorun bir kanalını H.264'e kodlatır, gelen akışı birimlere bölüp
/// abonelere dağıtır. İlk abone akışı açar, son abone ayrılınca motordaki tüketici kaldırılır.
/// </summary>
/// <remarks>
/// Unit format (what /api/video sends after its flag byte): one H.264 access unit (one picture) in
/// Annex-B form, every NAL unit behind a 00 00 00 01 start code, for a WebCodecs VideoDecoder
/// configured without a description (Annex-B input). A unit flagged Baslik starts with SPS and
/// PPS followed by the IDR slices: decode it as an EncodedVideoChunk of type "key" (configure or
/// reconfigure the decoder from it; the codec string is "avc1." + hex of the three SPS bytes after
/// the NAL header byte 0x67, e.g. avc1.64002a); every other unit is type "delta". There are no
/// B-frames, so units come in display order; no timestamps are sent, the receiver counts them.
/// A subscriber's first unit is always a Baslik unit.
/// </remarks>
public sealed class VideoAkisi : IDisposable
{
    /// <summary>Motordaki tüketici sırası; CallMotoru'nun kullandıklarıyla çakışmaz.</summary>
    private const int Tuketici = 790;

    private sealed class Abonelik
    {
        public readonly Channel<(bool Baslik, byte[] Veri)> Kanal =
            Channel.CreateBounded<(bool, byte[])>(new BoundedChannelOptions(200)
            {
                // A reader that lags loses its oldest units; the panel then skips to the next key unit.
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
        public bool Basladi;
    }

    private readonly CallMotoru _m;
    private readonly int _kanal;
    private readonly string? _cozunurluk;
    private readonly int _kbps;
    private readonly object _kilit = new();
    private readonly List<Abonelik> _aboneler = new();
    // Start and stop run one at a time, in the order they were asked for.
    private readonly SemaphoreSlim _sira = new(1, 1);
    private TcpListener? _dinleyici;
    private CancellationTokenSource? _iptal;
    private bool _kapandi;

    /// <summary>Tüketici eklendikten sonra çalışır (ör. ızgaranın katmanlarını kurar).</summary>
    public Func<Task>? Kuruldu { get; init; }

    public VideoAkisi(CallMotoru m, int kanal, string? cozunurluk, int kbps)
    {
        _m = m;
        _kanal = kanal;
        _cozunurluk = cozunurluk;
        _kbps = kbps;
    }

    /// <summary>Yeni bir okuyucu ekler; ayril çağrılınca okuyucu kapanır.</summary>
    public ChannelReader<(bool Baslik, byte[] Veri)> Abone(out Action ayril)
    {
        var a = new Abonelik();
        bool ilk;
        lock (_kilit)
        {
            if (_kapandi) { a.Kanal.Writer.TryComplete(); ayril = () => { }; return a.Kanal.Reader; }
            _aboneler.Add(a);
            ilk = _aboneler.Count == 1;
        }
        if (ilk) _ = Task.Run(() => EsitleAsync(false));
        ayril = () =>
        {
            bool son;
            lock (_kilit) son = _aboneler.Remove(a) && _aboneler.Count == 0;
            a.Kanal.Writer.TryComplete();
            if (son) _ = Task.Run(() => EsitleAsync(false));
        };
        return a.Kanal.Reader;
    }

    /// <summary>Motor yeniden kurulunca izleyen varsa tüketici yeniden eklenir.</summary>
    public void MotorYenilendi() => _ = Task.Run(() => EsitleAsync(true));

    /// <summary>
    /// Brings the engine in line with the subscriber count: with subscribers the listener runs and
    /// the consumer is added (again when yenile is set, as a restarted engine lost it), without
    /// them both go away.
    /// </summary>
    private async Task EsitleAsync(bool yenile)
    {
        await _sira.WaitAsync();
        try
        {
            bool gerek;
            lock (_kilit) gerek = _aboneler.Count > 0 && !_kapandi;
            if (gerek && (_dinleyici == null || yenile))
                await AcAsync();
            else if (!gerek && _dinleyici != null)
            {
                Durdur();
                await _m.KomutAsync($"REMOVE {_kanal}-{Tuketici}");
            }
        }
        catch (Exception ex) { Gunluk.Yaz($"Canlı görüntü (kanal {_kanal}): {ex.Message}"); }
        finally { _sira.Release(); }
    }

    private async Task AcAsync()
    {
        if (_dinleyici == null)
        {
            var d = new TcpListener(IPAddress.Loopback, 0);
            d.Start();
            _dinleyici = d;
            _iptal = new CancellationTokenSource();
            var ct = _iptal.Token;
            _ = Task.Run(() => DinleAsync(d, ct));
        }
        // Before the engine is up the consumer cannot be added; MotorYenilendi adds it later.
        if (!_m.MotorHazir) return;
        int port = ((IPEndPoint)_dinleyici.LocalEndpoint).Port;
        var cevap = await _m.KomutAsync($"ADD {_kanal}-{Tuketici} STREAM "
            + $"{Engine.Amcp.Tirnak($"tcp://127.0.0.1:{port}")} {Argumanlar()}");
        if (!Engine.Amcp.Basarili(cevap))
        {
            Gunluk.Yaz($"Canlı görüntü (kanal {_kanal}) eklenemedi: {cevap.Split('\n')[0].Trim()}");
            return;
        }
        if (Kuruldu != null) await Kuruldu();
    }

    /// <summary>
    /// Encoder arguments in the engine's ffmpeg form: H.264 without B-frames, a key unit every
    /// second, raw Annex-B output; interlaced channels are deinterlaced, other sizes scaled.
    /// </summary>
    private string Argumanlar()
    {
        var suzgec = new List<string>();
        if (!Kodlayici.KanalIlerlemeli) suzgec.Add("yadif");
        if (_cozunurluk != null && _cozunurluk != Kodlayici.KanalCozunurluk)
            suzgec.Add("scale=" + _cozunurluk.Replace('x', ':'));
        suzgec.Add("format=yuv420p");
        int g = Math.Max(1, Kodlayici.KanalFps);
        return $"-an -codec:v libx264 -preset:v superfast -tune:v zerolatency -b:v {_kbps}k "
            + $"-maxrate:v {_kbps}k -bufsize:v {_kbps}k -g:v {g} -bf:v 0 -filter:v {string.Join(",", suzgec)} "
            + "-flush_packets 1 -format h264";
    }

    private void Durdur()
    {
        try { _iptal?.Cancel(); } catch { }
        try { _dinleyici?.Stop(); } catch { }
        _dinleyici = null;
        _iptal = null;
    }

    /// <summary>Motorun bağlantılarını sırayla kabul eder; her bağlantı yeni bir akıştır.</summary>
    private async Task DinleAsync(TcpListener d, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = await d.AcceptTcpClientAsync(ct);
                await OkuAsync(tcp.GetStream(), ct);
            }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex) { Gunluk.Yaz($"Canlı görüntü (kanal {_kanal}): {ex.Message}"); }
        }
    }

    private static readonly byte[] BaslangicKodu = { 0, 0, 1 };

    /// <summary>Annex-B baytlarını NAL birimlerine, onları da resim birimlerine böler.</summary>
    private async Task OkuAsync(Stream akis, CancellationToken ct)
    {
        var b = new Birimleyici(Dagit);
        var tampon = new byte[1 << 20];
        int dolu = 0, ara = 0, nal = -1;
        while (true)
        {
            if (dolu == tampon.Length)
            {
                // A single NAL unit larger than 16 MB is no picture the panel could use.
                if (tampon.Length >= 16 << 20) { dolu = ara = 0; nal = -1; }
                else Array.Resize(ref tampon, tampon.Length * 2);
            }
            int n = await akis.ReadAsync(tampon.AsMemory(dolu), ct);
            if (n == 0) return;
            dolu += n;
            while (true)
            {
                int i = tampon.AsSpan(ara, dolu - ara).IndexOf(BaslangicKodu);
                if (i < 0) break;
                i += ara;
                // The previous NAL unit ends at this start code; zero bytes before it belong to
                // the start code (4-byte form) or are trailing padding.
                if (nal >= 0)
                {
                    int son = i;
                    while (son > nal && tampon[son - 1] == 0) son--;
                    b.Nal(tampon.AsSpan(nal, son - nal));
                }
                nal = ara = i + 3;
            }
            // Keep the unfinished NAL unit (or the last two bytes, which may begin a start code).
            int kes = nal >= 0 ? nal : Math.Max(0, dolu - 2);
            Buffer.BlockCopy(tampon, kes, tampon, 0, dolu - kes);
            dolu -= kes;
            ara = Math.Max(0, dolu - 2);
            if (nal >= 0) nal = 0;
        }
    }

    /// <summary>
    /// Collects NAL units into access units: a new unit begins at an AUD, SPS, PPS, SEI or other
    /// non-picture NAL, or at a slice whose first_mb_in_slice is 0, once the current unit holds a
    /// slice. An IDR unit without its own SPS/PPS gets the last ones seen in front.
    /// </summary>
    private sealed class Birimleyici(Action<bool, byte[]> cikis)
    {
        private readonly MemoryStream _birim = new();
        private byte[]? _sps, _pps;
        private bool _resim, _idr, _parametre;

        public void Nal(ReadOnlySpan<byte> nal)
        {
            if (nal.Length == 0) return;
            int tur = nal[0] & 0x1F;
            bool resim = tur is >= 1 and <= 5;
            if (_resim && (tur is 6 or 7 or 8 or 9 or >= 14 and <= 18
                           || resim && nal.Length > 1 && (nal[1] & 0x80) != 0))
                Bitir();
            if (tur == 7) { _sps = nal.ToArray(); _parametre = true; }
            if (tur == 8) _pps = nal.ToArray();
            if (tur == 5) _idr = true;
            _resim |= resim;
            Ekle(nal);
        }

        private void Ekle(ReadOnlySpan<byte> nal)
        {
            _birim.Write([0, 0, 0, 1]);
            _birim.Write(nal);
        }

        private void Bitir()
        {
            bool baslik = _idr && _sps != null && _pps != null;
            if (baslik && !_parametre)
            {
                var govde = _birim.ToArray();
                _birim.SetLength(0);
                Ekle(_sps!);
                Ekle(_pps!);
                _birim.Write(govde);
            }
            var veri = _birim.ToArray();
            _birim.SetLength(0);
            _resim = _idr = _parametre = false;
            cikis(baslik, veri);
        }
    }

    private void Dagit(bool baslik, byte[] veri)
    {
        lock (_kilit)
            foreach (var a in _aboneler)
            {
                // Each subscriber starts at a key unit, so its decoder can begin with its first unit.
                if (!a.Basladi && !baslik) continue;
                a.Basladi = true;
                a.Kanal.Writer.TryWrite((baslik, veri));
            }
    }

    public void Dispose()
    {
        bool acik;
        lock (_kilit)
        {
            _kapandi = true;
            foreach (var a in _aboneler) a.Kanal.Writer.TryComplete();
            _aboneler.Clear();
            acik = _dinleyici != null;
        }
        Durdur();
        if (acik) _ = _m.KomutAsync($"REMOVE {_kanal}-{Tuketici}");
    }
}
