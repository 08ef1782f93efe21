/*
 * Connects guest slots to a signalling server through one JSON endpoint, api.php under Sunucu. It
 * opens and closes rooms, polls signals and passes them to the studio page. Baslat starts two
 * background loops. DonguAsync polls every slot with a live link in one studyo-al request and
 * hands each room's messages to OdaIsleAsync. KapatmaKuyruguAsync retries queued oda-kapat calls
 * every five seconds. Per-slot state sits in arrays indexed by guest number minus one, next to
 * _m.Ayarlar.Linkler; _linkKilit serializes link changes, _kuyrukKilit serializes queue passes,
 * and Dispose stops both loops through _iptal.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteRia.Core;

/// <summary>
/// Studyo + Konuk'un tek bağlantı noktası — sunucudaki api.php. studyo-al isteği tüm etkin
/// odaların durumunu ve Konuk'tan gelen sinyalleri aynı cevapta döndürür.
/// </summary>
public sealed class SinyalServisi : IDisposable
{
    // Varsayılan çağrı sunucusu.
    private const string VarsayilanSunucu = "https://selvabex.media/call/";
    /// <summary>
    /// A non-empty environment variable wins and an empty one falls back to the default; the value
    /// is joined directly with "api.php" and "?d=", so it needs its trailing slash.
    /// </summary>
    public static string Sunucu => Environment.GetEnvironmentVariable("JALTERIA_SINYAL_URL") is { Length: > 0 } u ? u : VarsayilanSunucu;
    /// <summary>
    /// Shared by every request except the port test; a reply slower than 12 seconds throws, and
    /// callers handle that like a network failure.
    /// </summary>
    private static readonly HttpClient Http;
    /// <summary>
    /// Used only by PortDeneAsync, with a longer 20-second timeout than Http.
    /// </summary>
    private static readonly HttpClient Http4;
    /// <summary>
    /// Cancelled by Dispose; both background loops check it and use its token in their delays.
    /// </summary>
    private readonly CancellationTokenSource _iptal = new();
    // Sunucuya giden normal talepler — 12 sn zaman aşımı.
    static SinyalServisi()
    {
        // Pooled connections are replaced after five minutes, so a long-running process reconnects
        // periodically.
        Http = new HttpClient(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            AutomaticDecompression = System.Net.DecompressionMethods.All
        })
        { Timeout = TimeSpan.FromSeconds(12) };
        // Port denemesi: IPv4 + TCP_NODELAY ile bağlanır.
        var ap = new SocketsHttpHandler
        {
            ConnectCallback = async (ctx, ct) =>
            {
                var s = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) { NoDelay = true };
                // The stream owns the socket, so disposing the stream closes it; on a failed
                // connect the socket is disposed here before the exception is rethrown.
                try { await s.ConnectAsync(ctx.DnsEndPoint, ct); return new System.Net.Sockets.NetworkStream(s, true); }
                catch { s.Dispose(); throw; }
            }
        };
        Http4 = new HttpClient(ap) { Timeout = TimeSpan.FromSeconds(20) };
    }
    
    /// <summary>
    /// Held by YeniLinkAsync and LinkOldurAsync, so opening and killing links never interleave on
    /// Linkler, _son or the ICE cache, even when YayiniBitirAsync starts many kills at once.
    /// </summary>
    private readonly SemaphoreSlim _linkKilit = new(1, 1);
    private readonly CallMotoru _m;
    /// <summary>
    /// Sent as "son" in each studyo-al request; -1 means the slot has not been heard since start,
    /// which OdaIsleAsync treats as an opening.
    /// </summary>
    private readonly long[] _son;              // her oda için son okunan sıra
    private readonly JsonNode[] _ice;          // belleğe alınmış ICE sunucuları
    /// <summary>
    /// default(DateTime) is always in the past, so a cleared entry counts as expired.
    /// </summary>
    private readonly DateTime[] _iceBitis;     // ICE listesinin yenilenme zamanı
    /// <summary>
    /// Starts true and changes only through CevrimiciAta.
    /// </summary>
    public bool Cevrimici { get; private set; } = true;
    private readonly SemaphoreSlim _kuyrukKilit = new(1, 1); // aynı anda tek kuyruk işleme

    public SinyalServisi(CallMotoru m)
    {
        _m = m;
        // Guest numbers are 1-based, so every array is read at konuk - 1.
        _son = Enumerable.Repeat(-1L, m.KonukSayisi).ToArray();   // -1: ilk dinleme
        _ice = new JsonNode[m.KonukSayisi];
        _iceBitis = new DateTime[m.KonukSayisi];
    }

    public void Baslat()
    {
        // Kullanılmayan yuvalarda kalmış linkler kapatma kuyruğuna alınır; ardından studyo-al döngüsü başlar.
        for (int n = _m.KonukSayisi; n < Ayarlar.EnCokKonuk; n++) KapanacakEkle(n);
        _ = Task.Run(DonguAsync);
        _ = Task.Run(KapatmaKuyruguAsync);
    }

    /// <summary>O yuvanın son linki (süresi aktifse).</summary>
    public LinkKaydi? Link(int konuk)
    {
        var l = _m.Ayarlar.Linkler[konuk - 1];
        // An expired link stays stored but is reported as null; DonguAsync then sees the stored
        // entry and kills it.
        return l is { Bitis: var bt } && bt > DateTime.UtcNow ? l : null;
    }
    public string? LinkAdresi(int konuk)
    {
        var l = Link(konuk);
        // The language goes in the query and the room plus decrypted guest secret go in the
        // fragment, e.g. room "abc" with secret "xyz" gives "...?d=<lang>#abc.xyz".
        return l == null ? null : $"{Sunucu}?d={Dil.Aktif}#{l.Oda}.{Ayarlar.Coz(l.KonukGizli)}";
    }

    /// <summary>Seçilen konuk yuvası için yeni link açar (önceki link kapatma kuyruğuna alınır). Hata metni veya null.</summary>
    public async Task<string?> YeniLinkAsync(int konuk)
    {
        await _linkKilit.WaitAsync();
        try
        {
            var belirtec = await Lisans.YetkiBelirteciAsync();
            // Without an authorization token no request is made and a localized message is
            // returned.
            if (belirtec == null) return Dil.T("link_yetki_yok");
            JsonNode? v;
            HttpStatusCode kod;
            // Network errors and timeouts throw here; HTTP error statuses do not throw but come
            // back in kod.
            try { (kod, v) = await GonderAsync(new { islem = "oda-ac", belirtec, makine = Lisans.MakineKimligi, konuk, saat = _m.Ayarlar.LinkSuresiSaat }); }
            catch (Exception ex) { Gunluk.Yaz("Oda açılamadı: " + ex.Message); return Dil.T("link_sunucu_yok"); }
            if (kod != HttpStatusCode.OK || v?["oda"] == null)
            {
                // The server's "hata" text is preferred; a 500 with an unparsable body gives
                // "500", which ends up in link_hata.
                var hata = v?["hata"]?.ToString() ?? ((int)kod).ToString();
                Gunluk.Yaz("Oda açılamadı: " + hata);
                return hata == "konuk-siniri" ? Dil.T("link_sinir")
                    : hata == "lisans" ? Dil.T("link_yetki_yok")
                    : hata == "deneme-bitti" ? Dil.T("link_deneme_bitti")
                    : Dil.T("link_hata", hata);
            }
            // Must run before the new record is stored at Linkler[konuk - 1], because
            // KapanacakEkle reads the old link from that slot to queue its room.
            KapanacakEkle(konuk - 1);   // önceki linkin odası kapatma kuyruğuna alınır
            // 0 rather than -1, so the first poll of the fresh room processes its messages instead
            // of treating them as a reconnect backlog.
            _son[konuk - 1] = 0;        // yeni oda: sıra 0'dan başlar
            _ice[konuk - 1] = null;     // yeni odanın ICE listesi yeniden istenir
            _iceBitis[konuk - 1] = default;
            _m.Ayarlar.Linkler[konuk - 1] = new LinkKaydi
            {
                Oda = v["oda"]!.ToString(),
                KonukGizli = Ayarlar.Sifrele(v["konuk"]!.ToString()),
                StudyoGizli = Ayarlar.Sifrele(v["studyo"]!.ToString()),
                Olusturma = DateTime.UtcNow,
                Bitis = DateTimeOffset.FromUnixTimeSeconds((long)v["bitis"]!).UtcDateTime
            };
            _m.Ayarlar.Kaydet();
            YuvayiBosalt(konuk);
            _m.TurnAdresBildir();
            Gunluk.Yaz($"Konuk {konuk}: yeni link");
            return null;
        }
        finally { _linkKilit.Release(); _m.Bildir(); }
    }

    /// <summary>Yuvanın linkini kapatır: oda kapatma kuyruğuna alınır, yuva boşaltılır.</summary>
    public async Task LinkOldurAsync(int konuk)
    {
        await _linkKilit.WaitAsync();
        try
        {
            if (_m.Ayarlar.Linkler[konuk - 1] == null) return;   // link zaten yok
            // Önce Konuk'a 'bitti' denir.
            _m.Web.StudyoyaGonder(konuk, new { tur = "kontrol", veri = new { tur = "bitti" } });
            // Gives the "bitti" control time to reach the server before the link and room are
            // dropped.
            await Task.Delay(250);                                // son sinyaller sunucuya varsın
            var l = _m.Ayarlar.Linkler[konuk - 1];
            if (l != null) _m.Turn?.OdaKapat(l.Oda);              // TURN köprüsü kapatılır
            KapanacakEkle(konuk - 1);
            _m.Ayarlar.Kaydet();
            YuvayiBosalt(konuk);
            Gunluk.Yaz($"Konuk {konuk}: link öldürüldü");
        }
        finally { _linkKilit.Release(); _m.Bildir(); }
        // Runs after the lock is released, so closing rooms over the network does not hold up
        // other link changes.
        await KuyruguIsleAsync();
    }

    /// <summary>Bütün konukları yayından çıkarır, linklerini öldürür; isterse her yuvaya yeni link açar.</summary>
    public async Task<string?> YayiniBitirAsync(bool yeniLinkler)
    {
        foreach (var k in _m.Konuklar) { _m.Ses.Konus(k.No, false); k.Yayinda = false; }
        // The kills are started together but run one at a time on _linkKilit.
        await Task.WhenAll(_m.Konuklar.Select(k => LinkOldurAsync(k.No)));
        string? hata = null;
        // ??= skips its right side once hata is set, so after the first failure later slots get no
        // new link, and the first error is returned.
        if (yeniLinkler) foreach (var k in _m.Konuklar) hata ??= await YeniLinkAsync(k.No);
        return hata;
    }

    /// <summary>
    /// Clears the guest's call, name, connection, metrics, chat and waiting state, and mutes it,
    /// leaving the slot ready for a new link.
    /// </summary>
    private void YuvayiBosalt(int konuk)
    {
        _m.Web.StudyoyaGonder(konuk, new { tur = "sifirla" });   // bekleyen son görsel ekrandan kaldırılsın
        var k = _m.K(konuk);
        _m.Gorusmeler.Bitir(konuk);
        k.Ad = ""; k.Baglanti = ""; k.Olcum = new(); k.Yayinda = false; k.SonSinyal = default; k.Kip = "video";
        k.Aygit = null;
        k.Yonetilebilir = false; k.Cihaz = "";
        k.Okunmamis = 0;
        k.Bekliyor = false; k.BekleyenTeklif = null;
        // The chat list is cleared under a lock on the list itself.
        lock (k.Sohbet) k.Sohbet.Clear();
        _m.Ses.Konus(konuk, false);
    }

    /// <summary>
    /// Takes a zero-based index, unlike the public methods. The slot is emptied in every case, but
    /// only a link that has not yet expired is queued for oda-kapat.
    /// </summary>
    private void KapanacakEkle(int yuva)
    {
        var l = _m.Ayarlar.Linkler[yuva];
        if (l == null) return;
        _m.Ayarlar.Linkler[yuva] = null;                       // yuva boşaltılır
        lock (_m.Ayarlar.Kapanacaklar)
            if (l.Bitis > DateTime.UtcNow)
                _m.Ayarlar.Kapanacaklar.Add(new KapanacakOda { Oda = l.Oda, StudyoGizli = l.StudyoGizli });
    }

    private async Task KapatmaKuyruguAsync()
    {
        while (!_iptal.IsCancellationRequested)
        {
            await KuyruguIsleAsync();
            // Cancellation during the delay ends the loop.
            try { await Task.Delay(5000, _iptal.Token); } catch { break; }
        }
    }

    /// <summary>Bekleyen kapatmaları sırayla yollar; yanıt geldiyse (200 veya çoktan yok) siler.</summary>
    private async Task KuyruguIsleAsync()
    {
        // Keeps the five-second loop and LinkOldurAsync from sending the same closes at the same
        // time.
        await _kuyrukKilit.WaitAsync();
        try
        {
            KapanacakOda[] liste;
            // Works on a copy, so the network calls run outside the list lock while new entries
            // can still be added.
            lock (_m.Ayarlar.Kapanacaklar) liste = _m.Ayarlar.Kapanacaklar.ToArray();
            foreach (var o in liste)
            {
                try
                {
                    var (kod, _) = await GonderAsync(new
                    {
                        islem = "oda-kapat",
                        oda = o.Oda,
                        studyo = Ayarlar.Coz(o.StudyoGizli)
                    });
                    // 410 means the room is already gone, so it counts as done; any other status
                    // keeps the entry for the next pass.
                    if (kod == HttpStatusCode.OK || kod == HttpStatusCode.Gone)
                    {
                        // Removes by room name, so duplicate entries for the same room go
                        // together.
                        lock (_m.Ayarlar.Kapanacaklar) _m.Ayarlar.Kapanacaklar.RemoveAll(x => x.Oda == o.Oda);
                        _m.Ayarlar.Kaydet();
                    }
                }
                catch { return; } // ağ yok — sonraki turda yenile
            }
        }
        finally { _kuyrukKilit.Release(); }
    }

    public int BekleyenKapatma
    {
        get { lock (_m.Ayarlar.Kapanacaklar) return _m.Ayarlar.Kapanacaklar.Count; }
    }

    /// <summary>
    /// POSTs the body as JSON; a body that is not JSON gives a null node but still returns the
    /// status, while network errors propagate to the caller.
    /// </summary>
    private static async Task<(HttpStatusCode kod, JsonNode? yanit)> GonderAsync(object govde)
    {
        using var yanit = await Http.PostAsJsonAsync(Sunucu + "api.php", govde);
        string metin = await yanit.Content.ReadAsStringAsync();
        JsonNode? v = null;
        try { v = JsonNode.Parse(metin); } catch { }
        return (yanit.StatusCode, v);
    }

    /// <summary>Tüm etkin yuvaların odaları tek studyo-al isteğiyle yoklanır; sinyaller ve oda
    /// durumu aynı cevapta gelir.</summary>
    private async Task DonguAsync()
    {
        while (!_iptal.IsCancellationRequested)
        {
            // Poll interval: 700 ms normally, 1500 ms when every polled guest is connected, 1000
            // ms when nothing is polled, 2000 ms after an error.
            int bekle = 700;
            try
            {
                var yoklananlar = new List<(int no, LinkKaydi l)>();
                foreach (var k in _m.Konuklar)
                {
                    // Link returns null for an expired link while Linkler still holds it; that
                    // case is killed below instead of polled.
                    var l = Link(k.No);
                    if (l != null) yoklananlar.Add((k.No, l));
                    else if (_m.Ayarlar.Linkler[k.No - 1] != null) await LinkOldurAsync(k.No);
                }
                if (yoklananlar.Count > 0)
                {
                    var (kod, v) = await GonderAsync(new
                    {
                        islem = "studyo-al",
                        odalar = yoklananlar.Select(o => new { oda = o.l.Oda, studyo = Ayarlar.Coz(o.l.StudyoGizli), son = _son[o.no - 1] }).ToArray()
                    });
                    // Any non-200 reply marks the service offline.
                    CevrimiciAta(kod == HttpStatusCode.OK);
                    if (v?["odalar"] is JsonArray odalar)
                        foreach (var o in odalar)
                        {
                            var odaAd = o?["oda"]?.ToString() ?? "";
                            var eslesen = yoklananlar.FirstOrDefault(x => x.l.Oda == odaAd);
                            // A tuple with no is 0 means no match, since guest numbers start at 1;
                            // the second check skips rooms whose slot got a new link while the
                            // request was in flight.
                            if (eslesen.no == 0 || Link(eslesen.no)?.Oda != odaAd) continue;   // döngü sırasında silinmiş/değişmiş
                            // The server has already closed this room, so the slot is cleared
                            // directly without queuing an oda-kapat.
                            if (o!["kapali"] != null)
                            {
                                // Oda sunucuda kapanmış: yuva boşaltılır, yeni linkle yeniden açılabilir.
                                _m.Ayarlar.Linkler[eslesen.no - 1] = null;
                                _m.Ayarlar.Kaydet();
                                YuvayiBosalt(eslesen.no);
                                _m.Bildir();
                                continue;
                            }
                            await OdaIsleAsync(eslesen.no, o);
                        }
                    if (yoklananlar.All(o => _m.K(o.no).Bagli)) bekle = 1500;
                }
                else bekle = 1000;
            }
            catch (Exception ex) when (ex is not ObjectDisposedException) { CevrimiciAta(false); bekle = 2000; }
            try { await Task.Delay(bekle, _iptal.Token); } catch { return; }
        }
    }

    private void CevrimiciAta(bool c)
    {
        // Only a real change is logged and notified, so repeated failures log once.
        if (c == Cevrimici) return;
        Cevrimici = c;
        Gunluk.Yaz(c ? "Sinyal sunucusuna bağlandı" : "Sinyal sunucusuna ulaşılamıyor");
        _m.Bildir();
    }

    private async Task OdaIsleAsync(int konuk, JsonNode o)
    {
        // The server's "son" becomes the new cursor; a missing value resets it to 0.
        long sonG = (long?)o["son"] ?? 0;
        // E.g. after start _son is -1; a reply with son 17 moves the cursor to 17, drops the
        // backlog and sends "yeniden" to the guest.
        bool acilis = _son[konuk - 1] < 0;
        _son[konuk - 1] = sonG;
        if (acilis)
        {
            // İlk dinlemede birikmiş mesajlar işlenmez; Konuk'a yeniden bağlanması bildirilir.
            await StudyodanGonderAsync(konuk, "yeniden", new { });
            return;
        }
        if (o!["mesajlar"] is not JsonArray mesajlar) return;
        foreach (var m in mesajlar)
        {
            string tur = m?["tur"]?.ToString() ?? "";
            var veri = m?["veri"];
            _m.K(konuk).SonSinyal = DateTime.UtcNow;
            if (tur == "teklif")
            {
                string ad = veri?["ad"]?.ToString() ?? "";
                // The name is cut to at most 40 characters.
                _m.K(konuk).Ad = ad.Length > 40 ? ad[..40] : ad;
                // Bekleme kuralı: kabul edilmiş oturum kimliğiyle gelen teklif doğrudan geçer,
                // değilse bekleme odasına alınır.
                var kk = _m.K(konuk);
                string oturum = veri?["oturum"]?.ToString() ?? "";
                // With the waiting room on, an offer passes only if its oturum equals the one
                // accepted earlier; a guest accepted with "s1" keeps passing while it sends "s1".
                if (_m.Ayarlar.BeklemeOdasi && kk.KabulOturum != oturum)
                {
                    // The start time and log line are set only on the first offer; later offers
                    // just replace the stored one.
                    bool yeniMi = !kk.Bekliyor;
                    // The stored offer is a copy taken out of the response tree.
                    kk.Bekliyor = true; kk.BekleyenTeklif = veri?.DeepClone();
                    if (yeniMi) { kk.BeklemeBas = DateTime.UtcNow; Gunluk.Yaz($"KONUK {konuk} bekleme odasında: {kk.Ad}"); }
                    await StudyodanGonderAsync(konuk, "bekle", new { oturum });
                    _m.Bildir();
                    continue;   // Studyo'ya henüz iletilmez
                }
                kk.Bekliyor = false;
                // After this block an accepted offer falls through to the forward at the end of
                // the loop, so it reaches the studio after the view settings and ICE list.
                _m.GorunumAyarlariGonder(konuk);   // önce görünüm ayarları gönderilir
                await IceGonderAsync(konuk);       // ICE listesi tekliften önce gitsin
                _m.Bildir();
            }
            // Events are logged only and never forwarded.
            if (tur == "olay")
            {
                Gunluk.Yaz($"KONUK {konuk} {veri?.ToJsonString()}");
                continue;
            }
            if (tur == "kapat")
            {
                // A close ends the call and clears any waiting offer, then is forwarded like other
                // signals.
                _m.Gorusmeler.Bitir(konuk);
                _m.K(konuk).Bekliyor = false; _m.K(konuk).BekleyenTeklif = null;
            }
            _m.Web.StudyoyaGonder(konuk, new { tur = "sinyal", islem = tur, veri });
        }
    }

    /// <summary>Bekleme odasındaki teklifi kabul eder veya reddeder; kabulde oturum kimliği hatırlanır
    /// ve teklif Studyo'ya iletilir.</summary>
    public async Task<string?> BekleyeniKararAsync(int konuk, bool al)
    {
        var k = _m.K(konuk);
        // Returns bekleme_yok when nothing is waiting.
        if (!k.Bekliyor || k.BekleyenTeklif is not { } teklif) return Dil.T("bekleme_yok");
        string oturum = teklif["oturum"]?.ToString() ?? "";
        // Cleared before any await, so a second call for the same slot finds nothing to decide.
        k.Bekliyor = false; k.BekleyenTeklif = null;
        if (al)
        {
            // Remembering the session lets later offers with the same oturum skip the waiting room
            // in OdaIsleAsync.
            k.KabulOturum = oturum;
            Gunluk.Yaz($"KONUK {konuk} bekleme odasından alındı: {k.Ad}");
            await StudyodanGonderAsync(konuk, "kabul", new { oturum });
            _m.GorunumAyarlariGonder(konuk);   // önce görünüm ayarları gönderilir
            await IceGonderAsync(konuk);
            // Same order as a directly accepted offer: view settings, ICE list, then the offer.
            _m.Web.StudyoyaGonder(konuk, new { tur = "sinyal", islem = "teklif", veri = teklif });
        }
        else
        {
            Gunluk.Yaz($"KONUK {konuk} bekleme odasından reddedildi: {k.Ad}");
            await StudyodanGonderAsync(konuk, "reddedildi", new { oturum });
        }
        _m.Bildir();
        return null;
    }

    public async Task StudyodanGonderAsync(int konuk, string tur, object veri)
    {
        var l = Link(konuk);
        if (l == null) return;
        var govde = new { islem = "studyo-gonder", oda = l.Oda, studyo = Ayarlar.Coz(l.StudyoGizli), tur, veri };
        // Up to three attempts, stopping on 200 or 410; another status retries at once, an
        // exception waits 400 ms, and after three failures it gives up silently.
        for (int tekrar = 0; tekrar < 3; tekrar++)
        {
            try
            {
                var (kod, _) = await GonderAsync(govde);
                if (kod == HttpStatusCode.OK || kod == HttpStatusCode.Gone) break;
            }
            catch { await Task.Delay(400); }
        }
    }

    /// <summary>ICE listesini Studyo'ya yollar. Liste yoksa veya süresi dolduysa sunucudan yeniden
    /// istenir; cihazın TURN girdisi varsa listeye eklenir.</summary>
    public async Task IceGonderAsync(int konuk)
    {
        int i = konuk - 1;
        // Refetched when nothing is cached or the refresh time has passed.
        if (_ice[i] == null || DateTime.UtcNow > _iceBitis[i])
        {
            var l = Link(konuk);
            if (l != null)
                try
                {
                    var (kod, v) = await GonderAsync(new { islem = "studyo-ice", oda = l.Oda, studyo = Ayarlar.Coz(l.StudyoGizli) });
                    if (kod == HttpStatusCode.OK && v?["iceServers"] is { } d)
                    {
                        _ice[i] = d.DeepClone();
                        // When "role" is true the list is refreshed after half of "sure" (7200 s
                        // with the 14400 default, 1800 s for sure 3600); otherwise after 600 s.
                        _iceBitis[i] = DateTime.UtcNow.AddSeconds((bool?)v["role"] == true
                            ? ((double?)v["sure"] ?? 14400) / 2 : 600);  // role: sürenin yarısında yenilenir, değilse 600 sn
                    }
                }
                catch (Exception ex) { Gunluk.Yaz("ICE listesi alınamadı: " + ex.Message); }
        }
        // A copy, so adding the TURN entry never changes the cache; if a refetch fails, the old
        // cached list is still sent.
        var liste = (_ice[i]?.DeepClone() as JsonArray) ?? new JsonArray();
        var turn = _m.TurnGirdisi(konuk, true);
        if (turn != null) liste.Add(turn);
        // An empty list is not sent.
        if (liste.Count > 0) _m.Web.StudyoyaGonder(konuk, new { tur = "ice", ice = liste });
    }

    /// <summary>Cihazın TURN girdisini odaya iletir.</summary>
    internal async Task<bool> TurnGonderAsync(int konuk, JsonObject? girdi)
    {
        var l = Link(konuk);
        if (l == null) return false;
        try
        {
            var (kod, _) = await GonderAsync(new
            {
                islem = "studyo-turn",
                oda = l.Oda, studyo = Ayarlar.Coz(l.StudyoGizli),
                gonder = girdi == null ? null : new[] { girdi }
            });
            // 400 also counts as delivered, along with 200 and 410.
            return kod is HttpStatusCode.OK or HttpStatusCode.BadRequest or HttpStatusCode.Gone;
        }
        catch { return false; }
    }

    /// <summary>Sunucudan verilen port için TCP/UDP erişim denemesi ister.</summary>
    internal async Task<(CallMotoru.TurnDenemesi? deneme, string? hata)> PortDeneAsync(int port)
    {
        var belirtec = await Lisans.YetkiBelirteciAsync();
        if (belirtec == null) return (null, Dil.T("link_yetki_yok"));
        try
        {
            using var yanit = await Http4.PostAsJsonAsync(Sunucu + "api.php", new { islem = "port-dene", belirtec, makine = Lisans.MakineKimligi, port });
            // The status is checked before the JSON parse, so a 429 reply whose body is not valid
            // JSON still reports turn_cok_deneme.
            if (yanit.StatusCode == HttpStatusCode.TooManyRequests) return (null, Dil.T("turn_cok_deneme"));
            // A body that is not JSON throws here and is reported as link_sunucu_yok below.
            var v = JsonNode.Parse(await yanit.Content.ReadAsStringAsync());
            // A reply without "ip" gives turn_sunucu_eski.
            if (v?["ip"] == null) return (null, Dil.T("turn_sunucu_eski"));
            // tcp and udp are true only when the reply says exactly true; the timestamp is local
            // time, unlike the UTC times elsewhere.
            return (new CallMotoru.TurnDenemesi(v["ip"]!.ToString(), (bool?)v["tcp"] == true, (bool?)v["udp"] == true, DateTime.Now), null);
        }
        catch (Exception ex) { Gunluk.Yaz("Port denemesi: " + ex.Message); return (null, Dil.T("link_sunucu_yok")); }
    }

    /// <summary>Studyo sayfası (yeniden) açıldı: ICE listesi gönderilir ve Konuk'a yeniden
    /// bağlanması bildirilir.</summary>
    public void SayfaBaglandi(int konuk)
    {
        _m.K(konuk).Baglanti = "";
        // Sends the ICE list before telling the guest to reconnect, so the page has it before new
        // signalling arrives.
        _ = Task.Run(async () => { await IceGonderAsync(konuk); await StudyodanGonderAsync(konuk, "yeniden", new { }); });
    }

    /// <summary>
    /// Cancels only the token; each loop exits at its next delay or loop check.
    /// </summary>
    public void Dispose() => _iptal.Cancel();
}
