/*
 * Runs an in-process STUN/TURN server on one UDP socket and one TCP listener sharing a port, and
 * relays media only between allocations in the same room on opposite sides. Every datagram or TCP
 * frame goes to Isle. Isle answers Binding itself and sends authenticated Allocate, Refresh,
 * CreatePermission and ChannelBind to Istek. Send indications and ChannelData go through Tasi to
 * the peer allocation's owner via Gonder. All client and allocation maps share one lock. Baslat
 * must run first. BakimAsync then expires allocations, prunes idle UDP peers and asks public STUN
 * servers for the external address, and UdpDongu intercepts those replies.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace JalteRia.Core.Turn;

/// <summary>
/// Uygulamanın içinde çalışan yerleşik TURN sunucusu (RFC 5766 / 8656, sadeleştirilmiş).
/// <see cref="Baslat"/> ile açılır. STUN Binding isteklerini yanıtlar. Bunun dışında tek işi
/// vardır: aynı odadaki tahsisler arasında sesi taşımak. Relay adresleri sanaldır
/// (<see cref="SanalAdres"/>), bu yüzden hiçbir paket dışarıdaki gerçek bir adrese aktarılmaz.
///
/// Tahsis istekleri uzun vadeli kimlik bilgileriyle (MESSAGE-INTEGRITY) doğrulanır.
/// UDP tek soketten yürür. TCP istemcileri paralel çalışan <see cref="TcpKabulAsync"/>
/// üzerinden kabul edilir.
/// </summary>
public sealed class TurnSunucusu : IDisposable
{
    /// <summary>Relay adreslerinin sanal IP'si. İzin ve kanal yalnız bu adres için verilir.</summary>
    public static readonly IPAddress SanalAdres = IPAddress.Parse("192.0.2.1"); // RFC 5737 TEST-NET-1

    /// <summary>Dış adresi öğrenmek için sırayla sorulan genel STUN sunucuları.</summary>
    private static readonly (string ad, int port)[] StunSunuculari =
    [
        ("stun.l.google.com", 19302),
        ("stun.cloudflare.com", 3478),
    ];
    /// <summary>
    /// Sent as REALM in every 401/438 challenge and mixed into the MD5 long-term key, so the client
    /// and Istek must use the same value.
    /// </summary>
    private const string Alan = "selvabex";
    /// <summary>
    /// Server-wide cap. Together with EnCokOda per room, Allocate answers 486 as soon as either
    /// limit is reached.
    /// </summary>
    private const int EnCokTahsis = 256;
    private const int EnCokOda = 40;
    /// <summary>
    /// Concurrent TCP connections allowed. Sockets accepted beyond this are closed without any
    /// reply.
    /// </summary>
    private const int EnCokTcp = 160;
    /// <summary>
    /// STUN magic cookie. Every parsed message must carry it, its high 16 bits are XORed into
    /// mapped ports, and its four bytes are XORed into IPv4 addresses.
    /// </summary>
    private const uint Cerez = 0x2112A442;

    /// <summary>
    /// Set only after both sockets are bound in Baslat, so it stays 0 if binding fails.
    /// </summary>
    public int Port { get; private set; }

    /// <summary>STUN ile öğrenilen dış (NAT) adres.</summary>
    public IPEndPoint? DisAdres { get; private set; }

    /// <summary>Dış adres ya da tahsisler değiştiğinde tetiklenir.</summary>
    public event Action? Degisti;

    /// <summary>
    /// Total payload bytes relayed by Tasi. It is read and added atomically because the UDP thread
    /// and the TCP tasks update it concurrently.
    /// </summary>
    public long Bayt => Interlocked.Read(ref _bayt);

    /// <summary>Stüdyo olmayan tarafta tahsisi bulunan odalar.</summary>
    public HashSet<string> Odalar { get { lock (_kilit) return _tahsis.Values.Where(t => !t.Studyo).Select(t => t.Oda).ToHashSet(); } }

    /// <summary>
    /// One remote peer: either a UDP source endpoint or one TCP connection. Tcp and Kuyruk are set
    /// only for TCP clients, and Gonder uses Kuyruk to choose between the queue and a UDP send. A
    /// client holds at most one allocation.
    /// </summary>
    private sealed class Istemci
    {
        public required IPEndPoint Uc;
        public Socket? Tcp;
        public Channel<byte[]>? Kuyruk;
        public Tahsis? Tahsis;
        /// <summary>
        /// Millisecond tick of the last packet. BakimAsync drops UDP clients without an allocation
        /// after 30 s of silence.
        /// </summary>
        public long Son = Environment.TickCount64;
    }

    /// <summary>
    /// One relay allocation, keyed in _tahsis by its random virtual Port. Bitis and Izin are
    /// Environment.TickCount64 deadlines in ms for the lifetime and the permission. Kanal maps
    /// channel number to peer port and Ters maps the reverse; ChannelBind keeps them in step.
    /// </summary>
    private sealed class Tahsis
    {
        public required Istemci Sahip;
        public required string Kullanici;
        public required string Oda;
        public required bool Studyo;
        /// <summary>
        /// Transaction ID of the Allocate that created it. A repeated Allocate with the same ID
        /// gets the success response again instead of 437.
        /// </summary>
        public required byte[] Islem;
        public required int Port;
        public long Bitis, Izin;
        public readonly Dictionary<ushort, int> Kanal = [];
        public readonly Dictionary<int, ushort> Ters = [];
    }

    /// <param name="parola">Kullanıcı adından gizli anahtarı verir. Bilinmiyorsa null döner.</param>
    public TurnSunucusu(Func<string, string?> parola) => _parola = parola;

    /// <summary>
    /// Called for each authenticated request after the username is read; a null result ends the
    /// request with 401.
    /// </summary>
    private readonly Func<string, string?> _parola;
    /// <summary>
    /// Per-instance key for nonce MACs, so a nonce issued by another instance or an earlier run
    /// fails NonceGecerli.
    /// </summary>
    private readonly byte[] _nonceAnahtar = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Guards both client collections, _tahsis and the per-allocation fields (Tahsis, Kanal, Ters,
    /// Izin, Bitis) read and written by the packet handlers.
    /// </summary>
    private readonly object _kilit = new();
    private readonly Dictionary<IPEndPoint, Istemci> _udpIstemci = [];
    private readonly HashSet<Istemci> _tcpIstemci = [];
    private readonly Dictionary<int, Tahsis> _tahsis = [];
    private readonly CancellationTokenSource _iptal = new();
    private Socket? _udp;
    private TcpListener? _tcp;
    private long _bayt;
    /// <summary>
    /// Round-robin index into StunSunuculari, advanced only from BakimAsync.
    /// </summary>
    private int _stunSira;

    // ------------------------------------------------------------------
    // yaşam döngüsü
    // ------------------------------------------------------------------

    /// <param name="adres">null = tüm arabirimler; 127.0.0.1 = yalnız yerel makine.</param>
    public void Baslat(int port, IPAddress? adres = null)
    {
        adres ??= IPAddress.Any;
        // Windows: ICMP "port ulaşılamaz" yanıtı sonraki ReceiveFrom'u bozmasın (SIO_UDP_CONNRESET kapalı)
        var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
        { ReceiveBufferSize = 4 << 20, SendBufferSize = 4 << 20 };
        udp.IOControl(unchecked((int)0x9800000C), new byte[1], null);
        var tcp = new TcpListener(adres, port);
        // UDP and TCP bind the same port number. If either fails, both are released and the
        // exception propagates with Port unchanged.
        try { udp.Bind(new IPEndPoint(adres, port)); tcp.Start(32); }
        catch { udp.Dispose(); try { tcp.Stop(); } catch { } throw; }   // yarım açılmış soket bırakılmaz
        _udp = udp; _tcp = tcp;
        Port = port;
        // The UDP receive loop blocks on its own thread. TCP accept and maintenance run as tasks,
        // and all three stop through _iptal.
        new Thread(UdpDongu) { IsBackground = true, Name = "TURN UDP", Priority = ThreadPriority.AboveNormal }.Start();
        _ = Task.Run(TcpKabulAsync);
        _ = Task.Run(BakimAsync);
    }

    /// <summary>
    /// Cancels first, then closes the sockets so a blocked ReceiveFrom or accept exits through its
    /// disposal or cancellation handler. Finally it drops all state under the lock. Degisti is not
    /// raised.
    /// </summary>
    public void Dispose()
    {
        _iptal.Cancel();
        try { _udp?.Dispose(); } catch { }
        try { _tcp?.Stop(); } catch { }
        lock (_kilit)
        {
            // Disposing each TCP socket makes its pending read throw, which ends that client's
            // loop.
            foreach (var i in _tcpIstemci) try { i.Tcp?.Dispose(); } catch { }
            _tcpIstemci.Clear(); _udpIstemci.Clear(); _tahsis.Clear();
        }
    }

    // Odanın tüm TURN tahsisleri sökülür. Sahibi TCP ile bağlıysa yazma kuyruğu kapanır,
    // böylece bağlantısı da sona erer.
    public void OdaKapat(string oda)
    {
        // ToList snapshots the matches because TahsisSil removes from _tahsis during the loop.
        // Degisti fires after the lock is released, even if nothing matched.
        lock (_kilit) foreach (var t in _tahsis.Values.Where(x => x.Oda == oda).ToList()) TahsisSil(t);
        Degisti?.Invoke();
    }

    // ------------------------------------------------------------------
    // kimlik doğrulama: kullanıcı adı = bitiş:oda:taraf, parola = base64(HMAC-SHA1(gizli, kullanıcı adı))
    // ------------------------------------------------------------------

    public static string KullaniciAdi(DateTimeOffset bitis, string oda, bool studyo) => $"{bitis.ToUnixTimeSeconds()}:{oda}:{(studyo ? 's' : 'k')}";

    /// <summary>
    /// The 20-byte SHA-1 MAC always encodes to a 28-character base64 string, for example for a
    /// username "T:lobby:s".
    /// </summary>
    public static string Parola(byte[] gizli, string kullanici) => Convert.ToBase64String(HMACSHA1.HashData(gizli, Encoding.UTF8.GetBytes(kullanici)));

    /// <returns>(oda, stüdyo tarafı) süresi bitmemişse</returns>
    public static (string oda, bool studyo)? KullaniciCoz(string k)
    {
        // Exactly three colon-separated parts are required, so a room name containing ':' is
        // rejected.
        var p = k.Split(':');
        // Expiry is compared in whole UTC seconds, so a username expiring in the current second is
        // still accepted. For example "T:r:s" with T in the future gives ("r", true), a past T
        // gives null, and a side letter other than k or s gives null.
        return p.Length == 3 && (p[2] == "k" || p[2] == "s") && long.TryParse(p[0], out var b) && b >= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? (p[1], p[2] == "s") : null;
    }

    // ------------------------------------------------------------------
    // ağ iletişimi
    // ------------------------------------------------------------------

    private void UdpDongu()
    {
        // 64 KiB holds any UDP datagram. The buffer is reused on every pass, so nothing called
        // from Isle may keep a span into it after returning.
        var tampon = new byte[65536];
        // ReceiveFrom overwrites this with the sender's endpoint on every call.
        EndPoint uc = new IPEndPoint(IPAddress.Any, 0);
        while (!_iptal.IsCancellationRequested)
        {
            int n;
            try { n = _udp!.ReceiveFrom(tampon, ref uc); }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                // geçici soket hataları yok sayılır
                if (_iptal.IsCancellationRequested) break;
                Thread.Sleep(1); continue;
            }
            try
            {
                // Replies to our own external-address queries are consumed before any client
                // lookup, so STUN servers never become tracked peers.
                if (n >= 20 && StunYaniti(tampon.AsSpan(0, n))) continue;
                var u = (IPEndPoint)uc;
                Istemci i;
                // When 4000 UDP peers are tracked, datagrams from unknown peers are dropped until
                // BakimAsync prunes idle ones.
                lock (_kilit) if (!_udpIstemci.TryGetValue(u, out i!)) { if (_udpIstemci.Count > 4000) continue; _udpIstemci[u] = i = new Istemci { Uc = u }; }
                // Handling runs on the receive thread itself, so slow processing delays all UDP
                // traffic.
                Isle(i, tampon.AsSpan(0, n));
            }
            catch (Exception e) { Gunluk.Yaz("TURN: " + e.Message); }
        }
    }

    /// <summary>
    /// Transient accept errors back off for 50 ms and retry. Cancellation or a disposed listener
    /// ends the loop.
    /// </summary>
    private async Task TcpKabulAsync()
    {
        while (!_iptal.IsCancellationRequested)
        {
            Socket s;
            try { s = await _tcp!.AcceptSocketAsync(_iptal.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch { try { await Task.Delay(50, _iptal.Token); } catch { return; } continue; }
            // A connection over the limit is closed at once and never registered.
            lock (_kilit) if (_tcpIstemci.Count >= EnCokTcp) { s.Dispose(); continue; }
            _ = Task.Run(() => TcpIstemciAsync(s));
        }
    }

    /// <summary>
    /// Registers the client and starts a writer task that drains Kuyruk into the stream. It then
    /// reads framed STUN or ChannelData messages until an error, a timeout or an invalid frame. The
    /// finally block removes the client and its allocation.
    /// </summary>
    private async Task TcpIstemciAsync(Socket s)
    {
        s.NoDelay = true;
        // 600 frames are queued at most. When the queue is full, new frames are dropped instead of
        // awaited, so a slow reader loses media rather than stalling the relay.
        var i = new Istemci { Uc = (IPEndPoint)s.RemoteEndPoint!, Tcp = s,
            // ayrı yazma kuyruğu: yanıtlar okumayı tıkamadan sıraya alınır
            Kuyruk = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(600) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true }) };
        lock (_kilit) _tcpIstemci.Add(i);
        // The stream owns the socket, so leaving the method also closes s.
        using var akis = new NetworkStream(s, ownsSocket: true);
        _ = Task.Run(async () =>
        {
            // This loop ends when the queue is completed in the finally block below or in TahsisSil, or on
            // shutdown. The socket is then disposed.
            try { await foreach (var v in i.Kuyruk.Reader.ReadAllAsync(_iptal.Token)) await akis.WriteAsync(v, _iptal.Token); } catch { }
            try { s.Dispose(); } catch { }
        });
        // 4 header bytes plus the largest 16-bit length.
        var b = new byte[4 + 65536];
        try
        {
            for (;;)
            {
                // tahsisi olmayan boşta istemciler 15 sn, tahsisliler 2 dk sessizlikten sonra kesilir
                // The idle timeout covers the 4-byte header and the body read after it, so a client
                // that goes silent after a header does not hold its slot.
                using var sure = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token);
                sure.CancelAfter(i.Tahsis is null ? 15000 : 120000);
                // The first 4 bytes are the STUN type and length, or the ChannelData channel
                // number and length.
                await akis.ReadExactlyAsync(b.AsMemory(0, 4), sure.Token);
                var boy = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(2));
                // Top two bits 00 mean STUN and 01 mean ChannelData. Any other pattern closes the
                // connection.
                var stun = (b[0] & 0xC0) == 0;
                int tam;
                // A STUN length excludes the 20-byte header. ChannelData over TCP is padded to 4
                // bytes: boy 5 reads tam = 4 + 8 = 12 bytes, but only 4 + 5 = 9 go to Isle.
                if (stun) tam = 20 + boy;
                else { if ((b[0] & 0xC0) != 0x40) return; tam = 4 + (((boy + 3) & ~3)); }
                // A STUN body longer than 65520 bytes makes tam exceed 65540 and ends the
                // connection. ChannelData always fits.
                if (tam > b.Length) return;
                await akis.ReadExactlyAsync(b.AsMemory(4, tam - 4), sure.Token);
                Isle(i, b.AsSpan(0, stun ? tam : 4 + boy));
            }
        }
        catch { }
        finally
        {
            // Completing the queue lets the writer task finish. Removing the allocation under the
            // lock frees its port for other clients.
            i.Kuyruk.Writer.TryComplete();
            lock (_kilit) { _tcpIstemci.Remove(i); if (i.Tahsis is { } t) TahsisSil(t); }
            // Both this block and the writer task may dispose the socket, so errors from a second
            // disposal are swallowed.
            try { s.Dispose(); } catch { }
        }
    }

    // ------------------------------------------------------------------
    // paket işleme
    // ------------------------------------------------------------------

    private void Gonder(Istemci i, ReadOnlySpan<byte> v)
    {
        // TCP clients need ChannelData padded to 4 bytes, matching how TcpIstemciAsync reads it. The
        // fresh array is zeroed, so the pad bytes are zero. If the bounded queue is full, the
        // frame is dropped.
        if (i.Kuyruk is not null) { var p = new byte[(v[0] & 0xC0) == 0x40 ? (v.Length + 3) & ~3 : v.Length]; v.CopyTo(p); i.Kuyruk.Writer.TryWrite(p); }
        else { try { _udp!.SendTo(v, SocketFlags.None, i.Uc); } catch { } }
    }

    /// <summary>
    /// Runs every 5 s until cancelled. Each pass expires allocations, prunes idle UDP peers and
    /// raises Degisti if any allocation was removed.
    /// </summary>
    private async Task BakimAsync()
    {
        var tur = 0;
        while (!_iptal.IsCancellationRequested)
        {
            if (tur++ % 4 == 0) DisAdresSor();   // ilk turda ve sonra her 20 saniyede bir
            try { await Task.Delay(5000, _iptal.Token); } catch { break; }
            var degisti = false;
            lock (_kilit)
            {
                var simdi = Environment.TickCount64;
                // Bitis is compared against the same tick clock it was set from. Removal goes
                // through TahsisSil, so expired TCP allocations also drop their connections.
                foreach (var t in _tahsis.Values.Where(t => t.Bitis < simdi).ToList()) { TahsisSil(t); degisti = true; }
                // Only UDP clients with no allocation are pruned. A client keeps its entry while
                // its allocation lives and becomes prunable once the allocation is removed.
                foreach (var i in _udpIstemci.Values.Where(i => i.Tahsis is null && simdi - i.Son > 30000).ToList()) _udpIstemci.Remove(i.Uc);
            }
            // Raised outside the lock.
            if (degisti) Degisti?.Invoke();
        }
    }

    /// <summary>
    /// Callers hold _kilit. The allocation's port becomes free for reuse by the next Allocate.
    /// </summary>
    private void TahsisSil(Tahsis t)
    {
        _tahsis.Remove(t.Port);
        // The client's field is cleared only if it still points to this allocation.
        if (ReferenceEquals(t.Sahip.Tahsis, t)) t.Sahip.Tahsis = null;
        // Completing the queue ends the writer task in TcpIstemciAsync, which disposes the socket. So
        // removing a TCP client's allocation also drops its connection.
        t.Sahip.Kuyruk?.Writer.TryComplete();
    }

    /// <summary>
    /// Sends a Binding request with the fixed _stunIslem ID from the TURN UDP socket itself, so the
    /// mapped address is that of the relay port. StunYaniti recognises the reply. Errors are
    /// ignored, and the next round tries the next server.
    /// </summary>
    private void DisAdresSor()
    {
        var (ad, port) = StunSunuculari[_stunSira++ % StunSunuculari.Length];
        _ = Task.Run(async () =>
        {
            try
            {
                // Only IPv4 is requested because AdresCoz decodes IPv4 only.
                var ip = (await Dns.GetHostAddressesAsync(ad, AddressFamily.InterNetwork, _iptal.Token))
                    .FirstOrDefault();
                if (ip is null) return;
                var m = new byte[20];
                // Type 0x0001 is a Binding request. The length stays 0 because there are no
                // attributes.
                BinaryPrimitives.WriteUInt16BigEndian(m, 0x0001);
                BinaryPrimitives.WriteUInt32BigEndian(m.AsSpan(4), Cerez);
                _stunIslem.CopyTo(m, 8);
                _udp!.SendTo(m, new IPEndPoint(ip, port));
            }
            catch { }
        });
    }

    /// <summary>
    /// Fixed for the instance, so a reply to any earlier query still matches.
    /// </summary>
    private readonly byte[] _stunIslem = RandomNumberGenerator.GetBytes(12);

    /// <summary>Kendi dış adres sorgumuzun yanıtıysa true; dış adres <c>XOR-MAPPED-ADDRESS</c>'ten alınır.</summary>
    private bool StunYaniti(ReadOnlySpan<byte> m)
    {
        // 0x0101 is Binding success, and it must echo our transaction ID. The method returns true
        // even when the address attribute is missing, so the reply is never handled as client
        // traffic.
        if (BinaryPrimitives.ReadUInt16BigEndian(m) != 0x0101 || !m.Slice(8, 12).SequenceEqual(_stunIslem)) return false;
        var msj = new Mesaj(m);
        // Degisti fires only when the decoded address differs from the current one.
        if (msj.Gecerli && msj.Bul(0x0020, out var d) && AdresCoz(d, m.Slice(4, 16)) is { } ep && !ep.Equals(DisAdres))
        { DisAdres = ep; Degisti?.Invoke(); }
        return true;
    }

    /// <summary>
    /// Decodes an XOR-MAPPED or XOR-PEER address value: a[0] is reserved and a[1] is the family.
    /// Only the first 4 bytes of cerezIslem (the cookie) are used for IPv4.
    /// </summary>
    private static IPEndPoint? AdresCoz(ReadOnlySpan<byte> a, ReadOnlySpan<byte> cerezIslem)
    {
        if (a.Length != 8 || a[1] != 0x01) return null;   // yalnız IPv4
        // For example, a wire port of 0x3326 XOR 0x2112 decodes to 0x1234 (4660).
        var port = (ushort)(BinaryPrimitives.ReadUInt16BigEndian(a[2..]) ^ (Cerez >> 16));
        Span<byte> ip = stackalloc byte[4];
        for (var k = 0; k < 4; k++) ip[k] = (byte)(a[4 + k] ^ cerezIslem[k]);
        return new IPEndPoint(new IPAddress(ip), port);
    }

    private void Isle(Istemci i, ReadOnlySpan<byte> v)
    {
        // Any packet, valid or not, refreshes the idle timer.
        i.Son = Environment.TickCount64;
        // ChannelData is checked before STUN parsing because its first byte lies in 0x40–0x7F,
        // which STUN never uses.
        if (v.Length >= 4 && (v[0] & 0xC0) == 0x40) { KanalVerisi(i, v); return; }
        var m = new Mesaj(v);
        if (!m.Gecerli) return;
        switch (m.Tur)
        {
            // Binding needs no authentication and reflects the source endpoint the server saw.
            case 0x0001: Gonder(i, new Yazici(0x0101, m.Islem).Adres(0x0020, i.Uc).Bitir()); break;   // Binding
            case 0x0003: case 0x0004: case 0x0008: case 0x0009: Istek(i, m); break;   // Allocate, Refresh, CreatePermission, ChannelBind
            // Indications get no response.
            case 0x0016: SendBildirimi(i, m); break;   // Send indication
        }
    }

    /// <summary>
    /// The nonce is the lowercase hex Unix time followed by the first 24 hex characters of an
    /// HMAC-SHA256 over the time's 8 bytes in machine byte order. For example, z = 255 gives "ff"
    /// followed by 24 characters.
    /// </summary>
    private string Nonce(long? zaman = null)
    {
        var z = zaman ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return z.ToString("x") + Convert.ToHexString(HMACSHA256.HashData(_nonceAnahtar, BitConverter.GetBytes(z))).Substring(0, 24).ToLowerInvariant();
    }

    private bool NonceGecerli(string n)
    {
        // The last 24 characters are the MAC and the rest is the timestamp. At least 2 hex digits
        // of time are required.
        if (n.Length < 26 || !long.TryParse(n[..^24], System.Globalization.NumberStyles.HexNumber, null, out var z)) return false;
        var e = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - z;
        // A nonce is accepted for under one hour after issue. It is rebuilt from its own timestamp
        // and compared in constant time, so no state is kept per nonce.
        return e >= 0 && e < 3600 && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(n), Encoding.ASCII.GetBytes(Nonce(z)));
    }

    /// <summary>
    /// Checks run in this order: the required attributes exist, the username is known and parses,
    /// the HMAC matches, and the nonce is fresh. The first three failures answer 401 and the last
    /// answers 438, each with a new nonce. Per-method work then runs under the lock, and its error
    /// responses are signed with the key.
    /// </summary>
    private void Istek(Istemci i, Mesaj m)
    {
        // Allocate 0x0003 gives error 0x0113 and success 0x0103.
        var hata = (ushort)(m.Tur | 0x0110);
        var tamam = (ushort)(m.Tur | 0x0100);
        // The transaction ID is copied because the message span points into a reused receive
        // buffer and the ID may be stored in Tahsis.Islem.
        var islem = m.Islem.ToArray();
        // 0x0008 is MESSAGE-INTEGRITY, 0x0006 USERNAME, 0x0015 NONCE and 0x0014 REALM. The REALM
        // value must be present but is not compared.
        if (!m.Bul(0x0008, out var hmac, out var hmacYer)
            || hmac.Length != 20 || !m.Bul(0x0006, out var k) || !m.Bul(0x0015, out var n) || !m.Bul(0x0014, out _))
        { Kimliksiz(i, hata, islem, 401, "Unauthorized"); return; }
        var kullanici = Encoding.UTF8.GetString(k);
        var gizli = _parola(kullanici);
        if (gizli is null || KullaniciCoz(kullanici) is not { } kim) { Kimliksiz(i, hata, islem, 401, "Unauthorized"); return; }
        // Long-term key MD5(username:realm:secret), with the secret as the callback's string.
        var anahtar = MD5.HashData(Encoding.UTF8.GetBytes($"{kullanici}:{Alan}:{gizli}"));
        // Only the bytes before MESSAGE-INTEGRITY are signed, with the length patched as if the
        // message ended right after that 24-byte attribute. For example, hmacYer 36 gives length
        // 36 - 20 + 24 = 40, and attributes after it are ignored.
        var imzalanan = m.V[..hmacYer].ToArray();
        BinaryPrimitives.WriteUInt16BigEndian(imzalanan.AsSpan(2), (ushort)(hmacYer - 20 + 24));
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA1.HashData(anahtar, imzalanan), hmac)) { Kimliksiz(i, hata, islem, 401, "Unauthorized"); return; }
        // The nonce is checked after the HMAC, so only a key holder learns that a nonce is stale.
        if (!NonceGecerli(Encoding.ASCII.GetString(n))) { Kimliksiz(i, hata, islem, 438, "Stale Nonce"); return; }
        var degisti = false;
        lock (_kilit)
        {
            var t = i.Tahsis;
            var simdi = Environment.TickCount64;
            // Every method except Allocate needs an existing allocation created by the same
            // username.
            if (m.Tur != 0x0003 && (t is null || t.Kullanici != kullanici))
            { Hata(437, "Allocation Mismatch"); return; }
            // Local helper that sends an error response signed with the long-term key.
            void Hata(int kod, string neden) { Gonder(i, new Yazici(hata, islem).Hata(kod, neden).Bitir(anahtar)); }
            switch (m.Tur)
            {
                case 0x0003:   // Allocate
                    if (t is not null)   // aynı işlem kimliği = yeniden gönderilmiş istek
                    { if (t.Islem.AsSpan().SequenceEqual(islem)) { TahsisYaniti(i, t, tamam, islem, anahtar); return; } Hata(437, "Allocation Mismatch"); return; }
                    // 0x0019 is REQUESTED-TRANSPORT. Its first byte is the protocol number.
                    if (!m.Bul(0x0019, out var tas) || tas.Length != 4) { Hata(400, "Bad Request"); return; }
                    if (tas[0] != 17) { Hata(442, "Unsupported Transport Protocol"); return; }   // yalnız UDP
                    // 0x0017 is REQUESTED-ADDRESS-FAMILY. If it is absent, IPv4 is assumed.
                    if (m.Bul(0x0017, out var aile) && aile.Length == 4 && aile[0] != 0x01) { Hata(440, "Address Family not Supported"); return; }   // yalnız IPv4
                    if (_tahsis.Count >= EnCokTahsis || _tahsis.Values.Count(x => x.Oda == kim.oda) >= EnCokOda)
                    { Hata(486, "Allocation Quota Reached"); return; }
                    // Draws a random port in 49152–65535 that is not already in _tahsis. No socket
                    // is bound to it; it only names the allocation.
                    int p; do p = RandomNumberGenerator.GetInt32(49152, 65536); while (_tahsis.ContainsKey(p));
                    // The lifetime defaults to 600 s and is clamped by Sure.
                    t = new Tahsis { Sahip = i, Kullanici = kullanici, Oda = kim.oda, Studyo = kim.studyo, Islem = islem, Port = p, Bitis = simdi + Sure(m, 600) * 1000L };
                    _tahsis[p] = t; i.Tahsis = t;
                    TahsisYaniti(i, t, tamam, islem, anahtar); degisti = true;
                    break;
                case 0x0004:   // Refresh
                    var s = Sure(m, 600);
                    // Lifetime 0 removes the allocation at once and frees its port. The response
                    // then echoes LIFETIME 0.
                    if (s == 0) { _tahsis.Remove(t!.Port); i.Tahsis = null; degisti = true; }
                    else t!.Bitis = simdi + s * 1000L;
                    Gonder(i, new Yazici(tamam, islem).Sayi(0x000D, (uint)s).Bitir(anahtar));
                    break;
                case 0x0008:   // CreatePermission
                    // 0x0012 is XOR-PEER-ADDRESS. Only the virtual address is accepted, and one
                    // permission covers every port on it for 300 s.
                    if (!m.Bul(0x0012, out var pa) || AdresCoz(pa, m.V.Slice(4, 16)) is not { } pe) { Hata(400, "Bad Request"); return; }
                    if (!pe.Address.Equals(SanalAdres)) { Hata(403, "Forbidden"); return; }
                    t!.Izin = simdi + 300000L; Gonder(i, new Yazici(tamam, islem).Bitir(anahtar));
                    break;
                case 0x0009:   // ChannelBind
                    if (!m.Bul(0x000C, out var ca) || ca.Length != 4 || !m.Bul(0x0012, out var cp) || AdresCoz(cp, m.V.Slice(4, 16)) is not { } ce)
                    { Hata(400, "Bad Request"); return; }
                    // Channel numbers must lie in 0x4000–0x4FFF.
                    var numara = BinaryPrimitives.ReadUInt16BigEndian(ca);
                    if (numara is < 0x4000 or > 0x4FFF) { Hata(400, "Bad Request"); return; }
                    if (!ce.Address.Equals(SanalAdres)) { Hata(403, "Forbidden"); return; }
                    // Binding the same number to the same port again only refreshes it. Reusing a
                    // number for another port, or a port for another number, answers 400.
                    if ((t!.Kanal.TryGetValue(numara, out var a) && a != ce.Port) || (t.Ters.TryGetValue(ce.Port, out var b) && b != numara))
                    { Hata(400, "Bad Request"); return; }
                    if (t.Kanal.Count > 64) { Hata(486, "Quota"); return; }
                    t.Kanal[numara] = ce.Port; t.Ters[ce.Port] = numara;
                    t.Izin = simdi + 300000L;   // kanal bağlama izni de yeniler
                    Gonder(i, new Yazici(tamam, islem).Bitir(anahtar));
                    break;
            }
        }
        if (degisti) Degisti?.Invoke();
    }

    /// <returns>60–3600 arasına kırpılmış süre (saniye); 0 = sil; öznitelik yoksa varsayılan</returns>
    private static int Sure(Mesaj m, int varsayilan)
    {
        // Examples: 30 becomes 60, 7200 becomes 3600, 0 stays 0 (delete), and a missing or
        // malformed attribute gives the default.
        if (!m.Bul(0x000D, out var d) || d.Length != 4) return varsayilan;
        var v = BinaryPrimitives.ReadUInt32BigEndian(d);
        return v == 0 ? 0 : (int)Math.Clamp(v, 60, 3600);
    }

    /// <summary>
    /// Success carries the virtual relayed address (0x0016), the client's source address (0x0020)
    /// and the remaining lifetime in seconds, at least 1. A retransmitted Allocate therefore sees
    /// the time left, not the original value.
    /// </summary>
    private void TahsisYaniti(Istemci i, Tahsis t, ushort tamam, byte[] islem, byte[] anahtar) =>
        Gonder(i, new Yazici(tamam, islem).Adres(0x0016, new IPEndPoint(SanalAdres, t.Port))
            .Adres(0x0020, i.Uc).Sayi(0x000D, (uint)Math.Max(1, (t.Bitis - Environment.TickCount64) / 1000)).Bitir(anahtar));

    /// <summary>
    /// Unsigned challenge carrying REALM and a fresh nonce, so the client can derive the key and
    /// retry.
    /// </summary>
    private void Kimliksiz(Istemci i, ushort hata, ReadOnlySpan<byte> islem, int kod, string neden) =>
        Gonder(i, new Yazici(hata, islem).Hata(kod, neden).Ekle(0x0014, Encoding.ASCII.GetBytes(Alan))
            .Ekle(0x0015, Encoding.ASCII.GetBytes(Nonce())).Bitir());

    /// <summary>Send indication: kimlik doğrulamasız; yalnız sanal adresteki bir tahsise iletilir.</summary>
    private void SendBildirimi(Istemci i, Mesaj m)
    {
        // 0x0012 is the peer address and 0x0013 the DATA payload. No integrity check applies;
        // delivery depends on the permission and room checks in Tasi.
        if (!(m.Bul(0x0012, out var pa) && m.Bul(0x0013, out var veri)
            && AdresCoz(pa, m.V.Slice(4, 16)) is { } ep && ep.Address.Equals(SanalAdres))) return;
        Tasi(i, ep.Port, veri);
    }

    /// <summary>ChannelData çerçevesi: kanal numarasının bağlı olduğu porta iletilir.</summary>
    private void KanalVerisi(Istemci i, ReadOnlySpan<byte> v)
    {
        // Over UDP the datagram may carry padding, so a length shorter than the datagram is
        // accepted and a longer one is dropped.
        var boy = BinaryPrimitives.ReadUInt16BigEndian(v[2..]);
        if (4 + boy > v.Length) return;
        int hedefPort;
        // The channel is looked up in the sender's own allocation. The lock is released before
        // Tasi takes it again.
        lock (_kilit) { if (i.Tahsis is not { } t || !t.Kanal.TryGetValue(BinaryPrimitives.ReadUInt16BigEndian(v), out hedefPort)) return; }
        Tasi(i, hedefPort, v.Slice(4, boy));
    }

    /// <summary>Veriyi hedef tahsise iletir: kanal bağlıysa ChannelData, değilse Data indication ile. Aktarılan bayt sayılır.</summary>
    private void Tasi(Istemci i, int hedefPort, ReadOnlySpan<byte> veri)
    {
        // Delivery needs a live source allocation with an unexpired permission, and a target
        // allocation in the same room, on the other side, with its own permission.
        Istemci ist; ushort kanal; int gonderen;
        lock (_kilit)
        {
            var simdi = Environment.TickCount64;
            if (i.Tahsis is not { } kaynak || kaynak.Izin < simdi || !_tahsis.TryGetValue(hedefPort, out var hedef)) return;
            // yalnız aynı odada, karşı taraftaki ve izni süren tahsise
            if (hedef.Oda != kaynak.Oda || hedef.Studyo == kaynak.Studyo || hedef.Izin < simdi) return;
            ist = hedef.Sahip; gonderen = kaynak.Port;
            // kanal stays 0 when the target has no channel bound to the sender's port; valid
            // channels start at 0x4000, so 0 never collides.
            hedef.Ters.TryGetValue(kaynak.Port, out kanal);
        }
        // Bytes are counted before sending, even if the frame is later dropped.
        Interlocked.Add(ref _bayt, veri.Length);
        // With a channel, a ChannelData frame is built. Without one, payloads up to 1500 bytes go
        // as a Data indication (0x0017) with a random transaction ID, the sender's virtual port
        // and DATA, staying inside Yazici's 1800-byte buffer. Larger payloads are dropped.
        if (kanal != 0)
        {
            // Payloads up to 2000 bytes are built on the stack and larger ones on the heap.
            Span<byte> v = veri.Length <= 2000 ? stackalloc byte[4 + veri.Length] : new byte[4 + veri.Length];
            BinaryPrimitives.WriteUInt16BigEndian(v, kanal);
            BinaryPrimitives.WriteUInt16BigEndian(v[2..], (ushort)veri.Length);
            veri.CopyTo(v[4..]);
            // Gonder copies the bytes into a new array for TCP or sends them immediately over UDP,
            // so the stack buffer does not need to outlive the call.
            Gonder(ist, v);
        }
        else if (veri.Length <= 1500)
            Gonder(ist, new Yazici(0x0017, RandomNumberGenerator.GetBytes(12))
                .Adres(0x0012, new IPEndPoint(SanalAdres, gonderen)).Ekle(0x0013, veri).Bitir());
    }

    // ------------------------------------------------------------------
    // STUN ayrıştırıcı ve yazıcı
    // ------------------------------------------------------------------

    private readonly ref struct Mesaj
    {
        /// <summary>
        /// A view over the caller's buffer. As a ref struct it cannot be stored beyond the handler
        /// call.
        /// </summary>
        public readonly ReadOnlySpan<byte> V;
        public ushort Tur => BinaryPrimitives.ReadUInt16BigEndian(V);
        public ReadOnlySpan<byte> Islem => V.Slice(8, 12);
        public readonly bool Gecerli;

        public Mesaj(ReadOnlySpan<byte> v)
        {
            V = v;
            // Valid means top bits 00, the magic cookie, a declared length matching the span
            // exactly and a multiple of 4. Trailing bytes make a message invalid.
            Gecerli = v.Length >= 20 && (v[0] & 0xC0) == 0
                && BinaryPrimitives.ReadUInt32BigEndian(v[4..]) == Cerez
                && 20 + BinaryPrimitives.ReadUInt16BigEndian(v[2..]) == v.Length && v.Length % 4 == 0;
        }

        public bool Bul(ushort tur, out ReadOnlySpan<byte> deger) => Bul(tur, out deger, out _);

        /// <summary>
        /// Walks the TLV attributes and returns the first whose type matches. yer is the offset of
        /// that attribute's header, which Istek uses to cut the signed part.
        /// </summary>
        public bool Bul(ushort tur, out ReadOnlySpan<byte> deger, out int yer)
        {
            for (var k = 20; k + 4 <= V.Length;)
            {
                var t = BinaryPrimitives.ReadUInt16BigEndian(V[k..]);
                var b = BinaryPrimitives.ReadUInt16BigEndian(V[(k + 2)..]);
                // A truncated attribute stops the search.
                if (k + 4 + b > V.Length) break;
                if (t == tur) { deger = V.Slice(k + 4, b); yer = k; return true; }
                // Values are padded to 4 bytes: a length of 5 advances by 4 + 8 = 12.
                k += 4 + ((b + 3) & ~3);
            }
            deger = default; yer = -1; return false;
        }
    }

    /// <summary>
    /// Builds one STUN message in a fixed 1800-byte buffer. The constructor writes the type, cookie
    /// and ID, each call appends an attribute, and Bitir writes the final length.
    /// </summary>
    private sealed class Yazici
    {
        private readonly byte[] _b = new byte[1800];
        /// <summary>
        /// Current message length including the 20-byte header.
        /// </summary>
        private int _n = 20;

        public Yazici(ushort tur, ReadOnlySpan<byte> islem)
        {
            BinaryPrimitives.WriteUInt16BigEndian(_b, tur);
            BinaryPrimitives.WriteUInt32BigEndian(_b.AsSpan(4), Cerez);
            islem.CopyTo(_b.AsSpan(8));
        }

        public Yazici Ekle(ushort tur, ReadOnlySpan<byte> d)
        {
            BinaryPrimitives.WriteUInt16BigEndian(_b.AsSpan(_n), tur);
            BinaryPrimitives.WriteUInt16BigEndian(_b.AsSpan(_n + 2), (ushort)d.Length);
            d.CopyTo(_b.AsSpan(_n + 4));
            // The buffer starts zeroed and is only appended to, so padding bytes are zero.
            _n += 4 + ((d.Length + 3) & ~3);
            return this;
        }

        public Yazici Adres(ushort tur, IPEndPoint uc)
        {
            Span<byte> a = stackalloc byte[8];
            a[0] = 0; a[1] = 0x01;
            BinaryPrimitives.WriteUInt16BigEndian(a[2..], (ushort)(uc.Port ^ (Cerez >> 16)));
            // IPv4-mapped IPv6 addresses become plain 4-byte IPv4 addresses.
            var ip = uc.Address.MapToIPv4().GetAddressBytes();
            // Bytes 4–7 of the buffer hold the cookie written by the constructor.
            for (var k = 0; k < 4; k++) a[4 + k] = (byte)(ip[k] ^ _b[4 + k]);
            return Ekle(tur, a);
        }

        public Yazici Sayi(ushort tur, uint v)
        {
            Span<byte> a = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(a, v);
            return Ekle(tur, a);
        }

        public Yazici Hata(int kod, string neden)
        {
            var n = Encoding.UTF8.GetBytes(neden);
            // ERROR-CODE stores the class in byte 2 and the number in byte 3: 438 becomes 4 and
            // 38.
            Span<byte> d = new byte[4 + n.Length]; d[2] = (byte)(kod / 100); d[3] = (byte)(kod % 100); n.CopyTo(d[4..]);
            return Ekle(0x0009, d);
        }

        /// <param name="anahtar">Verilirse mesajın sonuna MESSAGE-INTEGRITY (HMAC-SHA1) eklenir.</param>
        public ReadOnlySpan<byte> Bitir(byte[]? anahtar = null)
        {
            if (anahtar is not null)
            {
                // The signing side uses the same rule: the length counts the integrity attribute
                // that is about to be appended. The write below then rewrites the length to the final
                // size.
                BinaryPrimitives.WriteUInt16BigEndian(_b.AsSpan(2), (ushort)(_n - 20 + 24));
                // The HMAC covers the header and all attributes so far. It is appended as
                // attribute 0x0008, 24 bytes with its header.
                Ekle(0x0008, HMACSHA1.HashData(anahtar, _b.AsSpan(0, _n)));
            }
            // Final length excluding the header, now including the integrity attribute if one was
            // added.
            BinaryPrimitives.WriteUInt16BigEndian(_b.AsSpan(2), (ushort)(_n - 20));
            return _b.AsSpan(0, _n);
        }
    }
}
