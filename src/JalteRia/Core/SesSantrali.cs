using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace JalteRia.Core;

/// <summary>
/// Stüdyonun ses santrali: motorun program ve konuk seslerini alır; her konuğa dönüş karışımını,
/// web paneline ve kulaklığa dinleme karışımını, konuşanların mikrofonlarını dağıtır.
/// </summary>
/// <remarks>
/// THE audio frame format (every audio frame between the program and a browser):
/// 48 kHz, 2 channels interleaved (L, R), signed 16-bit little-endian PCM, no header of its own.
/// - Server → panel over /api/ws: one binary message per mix block, 20 ms = 960 frames = 3840 bytes.
/// - Panel → server over /api/ws: the talking panel's microphone, binary messages of any whole
///   number of frames (at most 32 KB per message, the socket's buffer); a partial frame is dropped.
/// - Studio page return audio: [1,0,0,0] + one block in this format (WebSunucusu.Studyo.cs adds
///   the four-byte header).
/// web/ses.js follows this format. The engine links are raw s16le 48 kHz too: the programme with
/// ProgramKanal channels interleaved (pairs 1..8, as DonusCifti picks them), a guest as stereo.
/// </remarks>
public sealed class SesSantrali : IDisposable
{
    public const int Hiz = 48000;
    public const int Kanal = 2;
    /// <summary>Bir karışım bloğu: 20 ms.</summary>
    public const int BlokKare = Hiz / 50;
    /// <summary>Motorun program kanalındaki ses kanalı sayısı (8 çift).</summary>
    public const int ProgramKanal = 16;
    private const int CiftSayisi = ProgramKanal / 2;

    private readonly CallMotoru _m;
    private readonly int _konukSayisi;
    private readonly CancellationTokenSource _iptal = new();
    private readonly object _kilit = new();

    // Rings fed by the engine links and the operator's microphone.
    private readonly SesHalkasi[] _program = new SesHalkasi[CiftSayisi];
    private readonly SesHalkasi[] _konuk;
    private readonly SesHalkasi _mik = new();

    private readonly Donus[] _donus;
    private readonly bool[] _yerelKonus;
    private Konusmaci[] _konusmacilar = [];
    private Dinleyici[] _dinleyiciler = [];
    private readonly List<TcpListener> _portlar = new();
    private Thread? _dongu;

    public Dinleyici YerelDinleme { get; }
    public int ProgramPort { get; private set; }
    private readonly int[] _konukPort;
    public int KonukPort(int n) => _konukPort[n - 1];

    /// <summary>Tepe seviyeleri, doğrusal 0..1: program 1. çifti, konuklar [konuk-1, kanal], mikrofon.</summary>
    public double[] ProgramTepe { get; } = new double[2];
    public double[,] KonukTepe { get; }
    public double MikTepe { get; private set; }

    public SesSantrali(CallMotoru m)
    {
        _m = m;
        _konukSayisi = m.KonukSayisi;
        for (int i = 0; i < CiftSayisi; i++) _program[i] = new SesHalkasi();
        _konuk = Enumerable.Range(0, _konukSayisi).Select(_ => new SesHalkasi()).ToArray();
        _donus = Enumerable.Range(0, _konukSayisi).Select(_ => new Donus(this)).ToArray();
        _yerelKonus = new bool[_konukSayisi];
        _konukPort = new int[_konukSayisi];
        KonukTepe = new double[_konukSayisi, 2];
        YerelDinleme = new Dinleyici(this, null);
    }

    // ---------- karışım yolları ----------

    /// <summary>Bir halkadan bir karışıma giden yol: okuyucu ve kazanç rampası.</summary>
    internal sealed class Yol(SesHalkasi halka, int hedefMs = 40, int enCokMs = 160)
    {
        private SesHalkasi.Okuyucu? _o;
        private readonly Rampa _r = new();

        public void Ekle(Span<float> karisim, float hedef)
        {
            var (bas, son) = _r.Ilerle(hedef);
            // A closed path reads nothing; when it opens again a fresh reader starts at the target
            // lag instead of where it stopped.
            if (bas == 0 && son == 0) { _o = null; return; }
            (_o ??= new SesHalkasi.Okuyucu(halka, hedefMs, enCokMs)).Ekle(karisim, bas, son);
        }
    }

    /// <summary>Bir konuğa giden dönüş: program çiftleri, diğer konuklar, operatörün mikrofonu.</summary>
    private sealed class Donus(SesSantrali s)
    {
        public readonly Channel<byte[]> Akis = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(10) { FullMode = BoundedChannelFullMode.DropOldest });
        public readonly Yol[] Program = s._program.Select(h => new Yol(h)).ToArray();
        public readonly Yol[] Konuk = s._konuk.Select(h => new Yol(h)).ToArray();
        public readonly Yol Mik = new(s._mik);
    }

    /// <summary>Konuşan bir web paneli: kendi mikrofon halkası ve konuştuğu konuklar.</summary>
    public sealed class Konusmaci
    {
        internal readonly SesHalkasi Halka = new();
        internal readonly ConcurrentDictionary<int, byte> Secili = new();
        internal readonly Yol[] Donus;
        // Browser audio comes over the network in bursts, so its readers keep a longer lag.
        internal Konusmaci(int konukSayisi)
            => Donus = Enumerable.Range(0, konukSayisi).Select(_ => new Yol(Halka, 80, 400)).ToArray();
    }

    /// <summary>Dinleyen: yerel kulaklık veya bir web paneli; program 1. çiftini ve seçili konukları duyar.</summary>
    public sealed class Dinleyici
    {
        private volatile bool _program;
        internal readonly ConcurrentDictionary<int, byte> Secili = new();
        internal readonly Channel<byte[]>? Akis;
        internal readonly Yol ProgramYol;
        internal readonly Yol[] KonukYol;

        internal Dinleyici(SesSantrali s, Channel<byte[]>? akis)
        {
            Akis = akis;
            ProgramYol = new Yol(s._program[0]);
            KonukYol = s._konuk.Select(h => new Yol(h)).ToArray();
        }

        public bool Program { get => _program; internal set => _program = value; }
        public ICollection<int> Konuklar => Secili.Keys;
    }

    // ---------- konuşma ----------

    public bool YerelKonusuyor(int n) => _m.KonukVar(n) && _yerelKonus[n - 1];

    /// <summary>Operatör veya herhangi bir web paneli bu konuğa konuşuyor mu.</summary>
    public bool KonusuyorMu(int n) => YerelKonusuyor(n) || _konusmacilar.Any(k => k.Secili.ContainsKey(n));

    /// <summary>Operatörün mikrofonunu konuğa açar/kapatır.</summary>
    public void Konus(int konuk, bool ac)
    {
        if (!_m.KonukVar(konuk)) return;
        bool once = KonusuyorMu(konuk);
        _yerelKonus[konuk - 1] = ac;
        KonusDegisti(konuk, once);
    }

    /// <summary>Bir web panelinin mikrofonunu konuğa açar/kapatır.</summary>
    public void Konus(Konusmaci konusmaci, int konuk, bool ac)
    {
        if (!_m.KonukVar(konuk)) return;
        bool once = KonusuyorMu(konuk);
        if (ac) konusmaci.Secili[konuk] = 0;
        else konusmaci.Secili.TryRemove(konuk, out _);
        KonusDegisti(konuk, once);
    }

    private void KonusDegisti(int konuk, bool once)
    {
        // The guest page hears about talk only when the guest's combined state flips.
        if (KonusuyorMu(konuk) != once) _m.KonugaDurumGonder(konuk);
        _m.Bildir();
    }

    /// <summary>Web panelinden gelen mikrofon sesi (bkz. ses biçimi üstte).</summary>
    public static void WebMikrofon(Konusmaci konusmaci, ReadOnlySpan<byte> veri)
    {
        var ornek = MemoryMarshal.Cast<byte, short>(veri[..(veri.Length / 4 * 4)]);
        if (ornek.Length == 0) return;
        var f = new float[ornek.Length];
        for (int i = 0; i < f.Length; i++) f[i] = ornek[i] / 32768f;
        konusmaci.Halka.Yaz(f);
    }

    // ---------- dinleme ----------

    public bool YerelDinliyor(int n) => YerelDinleme.Secili.ContainsKey(n);

    public void YerelDinle(int n, bool ac)
    {
        if (!_m.KonukVar(n)) return;
        Dinle(YerelDinleme, n, ac);
        _m.Bildir();
    }

    public void YerelProgramDinle(bool ac)
    {
        YerelDinleme.Program = ac;
        _m.Bildir();
    }

    public void Dinle(Dinleyici dinleyici, int n, bool ac)
    {
        if (ac) dinleyici.Secili[n] = 0;
        else dinleyici.Secili.TryRemove(n, out _);
    }

    public void ProgramDinle(Dinleyici dinleyici, bool ac) => dinleyici.Program = ac;

    /// <summary>Bir web paneli bağlanınca: konuşmacısı, dinleyicisi ve ona giden ses blokları.</summary>
    public (Konusmaci, Dinleyici, ChannelReader<byte[]>) WebBagla()
    {
        var kanal = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        var k = new Konusmaci(_konukSayisi);
        var d = new Dinleyici(this, kanal);
        lock (_kilit)
        {
            _konusmacilar = [.. _konusmacilar, k];
            _dinleyiciler = [.. _dinleyiciler, d];
        }
        return (k, d, kanal.Reader);
    }

    public void WebAyir(Konusmaci konusmaci, Dinleyici dinleyici)
    {
        var konuklar = konusmaci.Secili.Keys.ToList();
        var once = konuklar.ToDictionary(n => n, KonusuyorMu);
        lock (_kilit)
        {
            _konusmacilar = _konusmacilar.Where(x => x != konusmaci).ToArray();
            _dinleyiciler = _dinleyiciler.Where(x => x != dinleyici).ToArray();
        }
        dinleyici.Akis?.Writer.TryComplete();
        foreach (var n in konuklar) KonusDegisti(n, once[n]);
    }

    /// <summary>Konuğun dönüş sesi blokları (Studyo soketi okur).</summary>
    public ChannelReader<byte[]> DonusAkisi(int n) => _donus[n - 1].Akis.Reader;

    // ---------- başlatma ve motor bağlantıları ----------

    public void Baslat()
    {
        if (_dongu != null) return;
        ProgramPort = GirisAc(ProgramKanal, _program, (l, r) =>
        {
            Yukselt(ref ProgramTepe[0], l);
            Yukselt(ref ProgramTepe[1], r);
        });
        for (int i = 0; i < _konukSayisi; i++)
        {
            int s = i;
            _konukPort[s] = GirisAc(Kanal, [_konuk[s]], (l, r) =>
            {
                Yukselt(ref KonukTepe[s, 0], l);
                Yukselt(ref KonukTepe[s, 1], r);
            });
        }
        _dongu = new Thread(Dongu) { IsBackground = true, Name = "SesSantrali", Priority = ThreadPriority.AboveNormal };
        _dongu.Start();
        _ = Task.Run(() =>
        {
            BildirimKur();
            AygitlariKur();
        });
    }

    private static void Yukselt(ref double tepe, double v)
    {
        if (v > tepe) tepe = v;
    }

    /// <summary>Motorun bağlanacağı TCP portunu açar; her yeni bağlantı (motor yeniden başlayınca) eskisinin yerini alır.</summary>
    private int GirisAc(int kanal, SesHalkasi[] halkalar, Action<double, double> tepe)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _portlar.Add(l);
        _ = Task.Run(async () =>
        {
            Socket? onceki = null;
            while (!_iptal.IsCancellationRequested)
            {
                Socket s;
                try { s = await l.AcceptSocketAsync(_iptal.Token); }
                catch { break; }
                try { onceki?.Dispose(); } catch { }
                onceki = s;
                _ = Task.Run(() => OkuAsync(s, kanal, halkalar, tepe));
            }
            onceki?.Dispose();
        });
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    private async Task OkuAsync(Socket s, int kanal, SesHalkasi[] halkalar, Action<double, double> tepe)
    {
        int kareBayt = kanal * 2;
        var tampon = new byte[kareBayt * BlokKare];
        var cift = new float[BlokKare * 2];
        int dolu = 0;
        try
        {
            while (true)
            {
                int n = await s.ReceiveAsync(tampon.AsMemory(dolu), SocketFlags.None, _iptal.Token);
                if (n == 0) break;
                dolu += n;
                int kare = dolu / kareBayt;
                var ornek = MemoryMarshal.Cast<byte, short>(tampon.AsSpan(0, kare * kareBayt));
                for (int c = 0; c < halkalar.Length; c++)
                {
                    float tl = 0, tr = 0;
                    for (int i = 0; i < kare; i++)
                    {
                        float l = ornek[i * kanal + c * 2] / 32768f, r = ornek[i * kanal + c * 2 + 1] / 32768f;
                        cift[i * 2] = l;
                        cift[i * 2 + 1] = r;
                        tl = Math.Max(tl, Math.Abs(l));
                        tr = Math.Max(tr, Math.Abs(r));
                    }
                    halkalar[c].Yaz(cift.AsSpan(0, kare * 2));
                    // The meters show the first pair.
                    if (c == 0) tepe(tl, tr);
                }
                // A partial frame waits for the rest of its bytes.
                int kalan = dolu - kare * kareBayt;
                Buffer.BlockCopy(tampon, kare * kareBayt, tampon, 0, kalan);
                dolu = kalan;
            }
        }
        catch { }
        finally { s.Dispose(); }
    }

    // ---------- karışım döngüsü ----------

    private void Dongu()
    {
        var saat = Stopwatch.StartNew();
        long uretilen = 0;
        var karisim = new float[BlokKare * 2];
        while (!_iptal.IsCancellationRequested)
        {
            long gereken = saat.ElapsedMilliseconds * Hiz / 1000 / BlokKare;
            // After a long stall the loop skips ahead instead of catching up with a burst.
            if (gereken - uretilen > 10) uretilen = gereken - 1;
            while (uretilen < gereken)
            {
                try { Blok(karisim); }
                catch (Exception ex) { Gunluk.Yaz("Ses karışımı: " + ex.Message); }
                uretilen++;
            }
            Thread.Sleep(5);
        }
    }

    private void Blok(float[] karisim)
    {
        // Peaks fall about 22 dB per second.
        for (int i = 0; i < 2; i++) ProgramTepe[i] *= 0.95;
        for (int i = 0; i < _konukSayisi; i++) { KonukTepe[i, 0] *= 0.95; KonukTepe[i, 1] *= 0.95; }
        MikTepe *= 0.95;

        var konusmacilar = _konusmacilar;
        float kisma = (float)CallMotoru.Genlik(_m.Ayarlar.KismaDb);
        for (int n = 1; n <= _konukSayisi; n++)
        {
            var d = _donus[n - 1];
            var a = _m.K(n).Ayar;
            Array.Clear(karisim);
            // While anyone talks to the guest, the programme and the other guests are ducked.
            float kis = KonusuyorMu(n) ? kisma : 1;
            float program = (float)CallMotoru.Genlik(a.DonusDb) * kis;
            for (int c = 0; c < CiftSayisi; c++)
                d.Program[c].Ekle(karisim, a.DonusCifti == c + 1 ? program : 0);
            for (int k = 1; k <= _konukSayisi; k++)
                if (k != n) d.Konuk[k - 1].Ekle(karisim, a.DigerKonuklar ? kis : 0);
            d.Mik.Ekle(karisim, _yerelKonus[n - 1] ? 1 : 0);
            foreach (var t in konusmacilar)
                t.Donus[n - 1].Ekle(karisim, t.Secili.ContainsKey(n) ? 1 : 0);
            d.Akis.Writer.TryWrite(Pcm(karisim));
        }

        foreach (var d in _dinleyiciler)
        {
            Dinlet(d, karisim);
            d.Akis!.Writer.TryWrite(Pcm(karisim));
        }

        var kulaklik = _kulTampon;
        if (kulaklik != null)
        {
            Dinlet(YerelDinleme, karisim);
            float g = (float)CallMotoru.Genlik(_m.Ayarlar.KulaklikDb);
            for (int i = 0; i < karisim.Length; i++) karisim[i] = Math.Clamp(karisim[i] * g, -1f, 1f);
            // The device clock drifts from this loop's clock; a grown buffer is dropped to keep
            // the headphones close to live.
            if (kulaklik.BufferedDuration.TotalMilliseconds > 150) kulaklik.ClearBuffer();
            kulaklik.AddSamples(MemoryMarshal.AsBytes(karisim.AsSpan()));
        }
    }

    private void Dinlet(Dinleyici d, float[] karisim)
    {
        Array.Clear(karisim);
        d.ProgramYol.Ekle(karisim, d.Program ? 1 : 0);
        for (int k = 1; k <= _konukSayisi; k++)
            d.KonukYol[k - 1].Ekle(karisim, d.Secili.ContainsKey(k) ? 1 : 0);
    }

    /// <summary>Karışımı ses biçimine (s16le stereo) çevirir.</summary>
    private static byte[] Pcm(ReadOnlySpan<float> karisim)
    {
        var v = new byte[karisim.Length * 2];
        var s = MemoryMarshal.Cast<byte, short>(v.AsSpan());
        for (int i = 0; i < karisim.Length; i++)
            s[i] = (short)(Math.Clamp(karisim[i], -1f, 1f) * 32767);
        return v;
    }

    // ---------- Windows ses aygıtları (NAudio, WASAPI) ----------

    private readonly object _aygitKilit = new();
    private MMDeviceEnumerator? _sayici;
    private MMDeviceNotificationClient? _bildirim;
    private int _degisimBekliyor;
    private WasapiRecorder? _mikAygit;
    private MMDevice? _mikCihaz;
    private string? _mikKimlik;
    private WasapiPlayer? _kulAygit;
    private MMDevice? _kulCihaz;
    private string? _kulKimlik;
    private BufferedWaveProvider? _kulTampon;

    public string MikrofonHata { get; private set; } = "";
    /// <summary>Seçili mikrofon takılı değil; takılınca açılır.</summary>
    public bool MikrofonBekliyor { get; private set; }
    public event Action? AygitlarDegisti;

    public static IEnumerable<(string Kimlik, string Ad)> AygitListesi(bool mikrofon)
    {
        var liste = new List<(string, string)>();
        try
        {
            using var e = new MMDeviceEnumerator();
            foreach (var a in e.EnumerateAudioEndPoints(mikrofon ? DataFlow.Capture : DataFlow.Render, DeviceState.Active))
                using (a) liste.Add((a.ID, a.FriendlyName));
        }
        catch (Exception ex) { Gunluk.Yaz("Ses aygıtları okunamadı: " + ex.Message); }
        return liste;
    }

    private void BildirimKur()
    {
        try
        {
            _sayici = new MMDeviceEnumerator();
            _bildirim = _sayici.CreateNotificationClient(false);
            _bildirim.DeviceAdded += (_, _) => AygitDegisti();
            _bildirim.DeviceRemoved += (_, _) => AygitDegisti();
            _bildirim.DeviceStateChanged += (_, _) => AygitDegisti();
            _bildirim.DefaultDeviceChanged += (_, _) => AygitDegisti();
        }
        catch (Exception ex) { Gunluk.Yaz("Ses aygıtı bildirimi kurulamadı: " + ex.Message); }
    }

    /// <summary>Aygıt değişiklikleri 300 ms içinde birleşir; liste tazelenir ve aygıtlar yeniden kurulur.</summary>
    private void AygitDegisti()
    {
        // Runs on the Windows audio thread: nothing here may block or touch the audio stack.
        if (Interlocked.Exchange(ref _degisimBekliyor, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            Volatile.Write(ref _degisimBekliyor, 0);
            AygitlarDegisti?.Invoke();
            AygitlariKur();
        });
    }

    /// <summary>
    /// Mikrofonu ve kulaklığı Ayarlar'a göre açar; zaten açık olan aynı aygıta dokunulmaz.
    /// Kimlik "" varsayılan aygıt, "yok" kapalı demektir.
    /// </summary>
    public void AygitlariKur()
    {
        lock (_aygitKilit)
        {
            if (_iptal.IsCancellationRequested) return;
            MikrofonKur();
            KulaklikKur();
        }
    }

    private static MMDevice? Bul(MMDeviceEnumerator e, string kimlik, DataFlow akis)
    {
        if (kimlik == "")
            return e.HasDefaultAudioEndpoint(akis, Role.Console) ? e.GetDefaultAudioEndpoint(akis, Role.Console) : null;
        try
        {
            var a = e.GetDevice(kimlik);
            if (a.State == DeviceState.Active) return a;
            a.Dispose();
        }
        catch { }
        return null;
    }

    private void MikrofonKur()
    {
        string secim = _m.Ayarlar.MikrofonKimlik;
        try
        {
            if (secim == "yok")
            {
                MikrofonKapat();
                MikrofonHata = "";
                MikrofonBekliyor = false;
                return;
            }
            using var e = new MMDeviceEnumerator();
            var aygit = Bul(e, secim, DataFlow.Capture);
            if (aygit == null)
            {
                MikrofonKapat();
                MikrofonHata = secim == "" ? Dil.T("mik_aygit_yok") : "";
                MikrofonBekliyor = secim != "";
                return;
            }
            if (_mikAygit != null && aygit.ID == _mikKimlik) { aygit.Dispose(); return; }
            MikrofonKapat();
            // In shared mode the Windows audio engine converts to this format (AUTOCONVERTPCM).
            var c = new WasapiRecorderBuilder().WithDevice(aygit).WithSharedMode()
                .WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(Hiz, Kanal)).WithBufferLength(20).Build();
            c.DataAvailable += (b, _, _, _) => MikrofonGeldi(b);
            c.RecordingStopped += (_, a) =>
            {
                if (a.Exception == null) return;
                // An unplugged microphone stops here; the device notification opens it again.
                MikrofonHata = Dil.T("mik_hata", a.Exception.Message);
                _mikKimlik = null;
            };
            c.StartRecording();
            (_mikAygit, _mikCihaz, _mikKimlik) = (c, aygit, aygit.ID);
            MikrofonHata = "";
            MikrofonBekliyor = false;
        }
        catch (Exception ex)
        {
            MikrofonKapat();
            MikrofonBekliyor = false;
            MikrofonHata = Dil.T("mik_hata", ex.Message);
            Gunluk.Yaz("Mikrofon açılamadı: " + ex.Message);
        }
    }

    private void MikrofonGeldi(ReadOnlySpan<byte> b)
    {
        var f = MemoryMarshal.Cast<byte, float>(b[..(b.Length / 8 * 8)]);
        float g = (float)CallMotoru.Genlik(_m.Ayarlar.MikrofonDb), tepe = 0;
        var stereo = new float[f.Length];
        // The microphone is mono: both channels carry the mean of the device's two.
        for (int i = 0; i < f.Length; i += 2)
        {
            float v = Math.Clamp((f[i] + f[i + 1]) * 0.5f * g, -1f, 1f);
            stereo[i] = stereo[i + 1] = v;
            tepe = Math.Max(tepe, Math.Abs(v));
        }
        _mik.Yaz(stereo);
        if (tepe > MikTepe) MikTepe = tepe;
    }

    private void MikrofonKapat()
    {
        var c = _mikAygit;
        (_mikAygit, _mikKimlik) = (null, null);
        if (c != null)
        {
            try { c.StopRecording(); c.Dispose(); } catch { }
        }
        _mikCihaz?.Dispose();
        _mikCihaz = null;
    }

    private void KulaklikKur()
    {
        string secim = _m.Ayarlar.KulaklikKimlik;
        try
        {
            if (secim == "yok") { KulaklikKapat(); return; }
            using var e = new MMDeviceEnumerator();
            var aygit = Bul(e, secim, DataFlow.Render);
            if (aygit == null) { KulaklikKapat(); return; }
            if (_kulAygit != null && aygit.ID == _kulKimlik) { aygit.Dispose(); return; }
            KulaklikKapat();
            var tampon = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(Hiz, Kanal), TimeSpan.FromMilliseconds(400))
            {
                DiscardOnBufferOverflow = true,
            };
            var o = new WasapiPlayerBuilder().WithDevice(aygit).WithSharedMode().WithLatency(60).Build();
            o.Init(tampon);
            o.Play();
            (_kulAygit, _kulCihaz, _kulKimlik, _kulTampon) = (o, aygit, aygit.ID, tampon);
        }
        catch (Exception ex)
        {
            KulaklikKapat();
            Gunluk.Yaz("Kulaklık açılamadı: " + ex.Message);
        }
    }

    private void KulaklikKapat()
    {
        var o = _kulAygit;
        (_kulAygit, _kulKimlik, _kulTampon) = (null, null, null);
        if (o != null)
        {
            try { o.Stop(); o.Dispose(); } catch { }
        }
        _kulCihaz?.Dispose();
        _kulCihaz = null;
    }

    public void Dispose()
    {
        _iptal.Cancel();
        foreach (var l in _portlar)
        {
            try { l.Stop(); } catch { }
        }
        _dongu?.Join(1000);
        lock (_aygitKilit)
        {
            try { _bildirim?.Dispose(); _sayici?.Dispose(); } catch { }
            MikrofonKapat();
            KulaklikKapat();
        }
        foreach (var d in _donus) d.Akis.Writer.TryComplete();
        foreach (var d in _dinleyiciler) d.Akis?.Writer.TryComplete();
    }
}
