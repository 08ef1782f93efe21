/*
 * Serves the per-guest Studyo pages on the loopback server and carries the traffic between the
 * engine and each page's WebSocket. Each page needs a valid guest number and the per-run key
 * _studyoAnahtari in its query. Text messages from a page pass through StudyoMesajiAsync to change
 * guest state. Outgoing traffic from three producers shares one bounded channel per page, drained
 * by StudyoGonderenAsync: JSON messages from StudyoyaGonder, audio packets from StudyoSesAsync and
 * return-video JPEG frames from DonusKareAsync. Binary frames carry a 4-byte header whose first
 * byte is 1 for audio and 2 for JPEG. OrnekAlAsync asks a page for a sample frame, and the page's
 * "ornek" reply completes it through _ornekBekleyen.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using Selvabex.Konusma;
using JalteRia.Core.Engine;
using JalteRia.Core.Renk;
using System.Text.Json.Nodes;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using System.Threading.Channels;
using System.Text;
using System.Net.WebSockets;

namespace JalteRia.Core;

public sealed partial class WebSunucusu
{
    // ---------- Studyo sayfaları (http://127.0.0.1:<port>/studyo?k=N) ----------

    private readonly ConcurrentDictionary<int, StudyoBaglantisi> _studyoSayfa = new();
    /// <summary>
    /// The key is created again for each server instance, so Studyo addresses from an earlier run
    /// stop working.
    /// </summary>
    private readonly string _studyoAnahtari = Ayarlar.Rastgele(24);
    /// <summary>
    /// Holds, for each guest, the last time a measurement was logged, indexed by guest number minus
    /// 1.
    /// </summary>
    private readonly long[] _sonOlcumGunluk = new long[Ayarlar.EnCokKonuk];

    private sealed class StudyoBaglantisi
    {
        public required WebSocket Soket;
        /// <summary>
        /// The number of return-video frames that are queued but not yet sent. DonusKareAsync stops
        /// queuing once it reaches 2.
        /// </summary>
        public int BekleyenKare;
        /// <summary>
        /// The channel holds at most 400 items. In Wait mode, TryWrite returns false when the
        /// channel is full, so every producer drops a message rather than block.
        /// </summary>
        public readonly Channel<(WebSocketMessageType, byte[])> Kuyruk = Channel.CreateBounded<(WebSocketMessageType, byte[])>(
            new BoundedChannelOptions(400) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    }

    /// <summary>Kopma görselinin Studyo sunucusundaki adresi; s değeri dosya değişince değişir.</summary>
    public string KopmaGorselAdresi
    {
        get
        {
            string yol = _m.Ayarlar.KopmaGorsel;
            long s = System.IO.File.Exists(yol) ? System.IO.File.GetLastWriteTimeUtc(yol).Ticks : 0;
            // The s value combines the file's write time with the hash of its path. Replacing the
            // file or choosing a different path changes the URL, so browsers load the new image.
            return $"/studyo/gorsel?k=1&a={_studyoAnahtari}&s={s}-{yol.GetHashCode():x}";
        }
    }
    /// <summary>Konuğun Studyo sayfa adresi.</summary>
    public string StudyoAdresi(int konuk) => $"http://127.0.0.1:{StudyoPort}/studyo?k={konuk}&a={_studyoAnahtari}";

    /// <summary>Konuğun Studyo sayfasına JSON ileti kuyruğa yazar.</summary>
    public void StudyoyaGonder(int konuk, object mesaj)
    {
        // The message is dropped when the guest has no open page or its queue is full.
        if (_studyoSayfa.TryGetValue(konuk, out var b))
            b.Kuyruk.Writer.TryWrite((WebSocketMessageType.Text, J(mesaj)));
    }

    private async Task StudyoIstegiAsync(HttpContext c)
    {
        // A request is refused unless the guest number parses, the guest exists and the key
        // matches. FixedTimeEquals returns false for values of different lengths.
        if (!int.TryParse((string?)c.Request.Query["k"], out int no) || !_m.KonukVar(no)
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(c.Request.Query["a"].ToString()),
                Encoding.ASCII.GetBytes(_studyoAnahtari)))
        {
            c.Response.StatusCode = 403;   // geçersiz konuk veya anahtar
            return;
        }
        // Inside the /studyo mapping the path is relative, so this is /studyo/gorsel.
        if (c.Request.Path.Value == "/gorsel")
        {
            // kopma görseli yerel dosyadan verilir
            string yol = _m.Ayarlar.KopmaGorsel;
            string? tur = System.IO.Path.GetExtension(yol).ToLowerInvariant() switch
            {
                ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", _ => null
            };
            // Only PNG, JPEG and WebP files that exist and are no larger than 30 MB are served.
            // Anything else gets 404.
            if (tur == null || !System.IO.File.Exists(yol) || new System.IO.FileInfo(yol).Length > 30 * 1024 * 1024)
            { c.Response.StatusCode = 404; return; }
            c.Response.ContentType = tur;
            c.Response.Headers["Cache-Control"] = "no-store";
            await c.Response.SendFileAsync(yol);
            return;
        }
        if (!c.WebSockets.IsWebSocketRequest)
        {
            c.Response.ContentType = "text/html; charset=utf-8";
            c.Response.Headers["Cache-Control"] = "no-store";
            await c.Response.Body.WriteAsync(Kaynak("studyo.html"));
            return;
        }
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        var b = new StudyoBaglantisi { Soket = ws };
        // A new page replaces any earlier connection for the same guest. The old connection's
        // cleanup removes the entry only if it still points to that old connection.
        _studyoSayfa[no] = b;
        using var iptal = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token);
        // The sender and audio tasks share the linked token, and the finally block cancels and
        // awaits both of them.
        var gonderen = Task.Run(() => StudyoGonderenAsync(b, iptal.Token));
        var ses = Task.Run(() => StudyoSesAsync(no, b, iptal.Token));
        try
        {
            // When a page connects, the guest's display settings are sent to it at once.
            _m.GorunumAyarlariGonder(no);
            // A message may be up to 256 KB. A larger one makes MesajOkuAsync return -1, which
            // ends the session.
            var tampon = new byte[256 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                int n = await MesajOkuAsync(ws, tampon, iptal.Token);
                if (n < 0) break;
                try
                {
                    if (JsonNode.Parse(tampon.AsSpan(0, n)) is not { } m) continue;
                    await StudyoMesajiAsync(no, m);
                }
                catch (JsonException) { }   // JS tarafının bozuk göndermesi oturumu düşürmez
            }
        }
        catch { }
        finally
        {
            // kapanışta sayfa kaydı silinir, gönderen ve ses görevleri beklenir
            iptal.Cancel();
            // The KeyValuePair overload removes the entry only when the stored value is still b,
            // so a newer page for this guest keeps its registration.
            _studyoSayfa.TryRemove(new(no, b));
            // Completing the writer stops later TryWrite calls from this page's producers.
            b.Kuyruk.Writer.TryComplete();
            try { await Task.WhenAll(gonderen, ses); } catch { }
        }
    }

    /// <summary>Parçalı iletiyi bütün parçaları gelene kadar okur; kapanışta veya tampona sığmazsa -1 döner.</summary>
    private static async Task<int> MesajOkuAsync(WebSocket ws, byte[] tampon, CancellationToken ct)
    {
        // n is the fill level of the buffer, and each receive writes the next part of the message
        // after the data already read.
        int n = 0;
        do
        {
            var r = await ws.ReceiveAsync(tampon.AsMemory(n), ct);
            if (r.MessageType == WebSocketMessageType.Close) return -1;
            n += r.Count;
            if (r.EndOfMessage) return n;
        } while (n < tampon.Length);
        return -1;
    }

    /// <summary>Kuyruktaki iletileri sırayla sokete yazar; gönderilen görüntü karesi bekleyen sayısından düşülür.</summary>
    private static async Task StudyoGonderenAsync(StudyoBaglantisi b, CancellationToken ct)
    {
        try
        {
            await foreach (var (tur, veri) in b.Kuyruk.Reader.ReadAllAsync(ct))
            {
                await b.Soket.SendAsync(veri, tur, true, ct);
                // Only JPEG frames, whose tag is 2, lower the pending-frame count after they are
                // actually sent.
                if (tur == WebSocketMessageType.Binary && veri[0] == 2) Interlocked.Decrement(ref b.BekleyenKare);
            }
        }
        catch { }
    }

    /// <summary>
    /// Forwards the guest's return audio to its page as tagged binary frames.
    /// </summary>
    private async Task StudyoSesAsync(int no, StudyoBaglantisi b, CancellationToken ct)
    {
        try
        {
            await foreach (var paket in _m.Ses.DonusAkisi(no).ReadAllAsync(ct))
            {
                string durum = _m.K(no).Baglanti;
                // While the guest's connection is down, packets are discarded rather than queued.
                if (durum == "" || durum is "failed" or "closed") continue;   // çıkmış tarayıcı sesi biriktirmez
                // Bytes 1 to 3 of the header stay zero, and the packet starts at offset 4.
                var v = new byte[paket.Length + 4];
                v[0] = 1;
                Buffer.BlockCopy(paket, 0, v, 4, paket.Length);
                // When the queue is full, the packet is dropped.
                b.Kuyruk.Writer.TryWrite((WebSocketMessageType.Binary, v));
            }
        }
        catch { }
    }

    private async Task StudyoMesajiAsync(int no, JsonNode m)
    {
        // A message without "t", or with an unknown type, is ignored.
        switch (m["t"]?.ToString())
        {
            case "merhaba":
                // A hello that carries gorusme true does not count as the page connecting.
                if (m["gorusme"]?.GetValue<bool>() != true)
                    _m.Sinyal.SayfaBaglandi(no);
                break;
            case "sinyal":
                var tur = m["tur"]?.ToString();
                if (string.IsNullOrEmpty(tur)) break;
                await _m.Sinyal.StudyodanGonderAsync(no, tur, m["veri"]);
                break;
            case "durum":
                string d = m["d"]?.ToString() ?? "";
                var k = _m.K(no);
                // A repeated state is ignored. "" and "closed" are both stored as "".
                if (k.Baglanti == d) break;
                k.Baglanti = d is "" or "closed" ? "" : d;
                // When the guest is no longer connected, the measurements are cleared and remote
                // control is turned off.
                if (!k.Bagli) { k.Olcum = new(); k.Yonetilebilir = false; }
                Gunluk.Yaz($"KONUK {no} bağlantı: {d}");
                if (k.Bagli) { _m.KonugaDurumGonder(no); _m.GuvenlikDuvariDenetle(); }
                _ = _m.OnizlemeGuncelleAsync();
                _m.Bildir();
                break;
            case "kontrolAcik":
                _m.KontrolAcildi(no);
                break;
            case "konuk":
                if (m["veri"] is not JsonObject jv) break;
                _m.KonuktanGeldi(no, jv);
                break;
            case "kart":
                _m.KartDegisti(no, m["ac"]?.GetValue<bool>() == true);
                break;
            case "ornek":
                // TryRemove lets only the first reply complete the pending request. A reply with
                // no pending request is ignored.
                if (_ornekBekleyen.TryRemove(no, out var kaynak))
                {
                    try
                    {
                        string? p = m["p"]?.ToString();
                        // yalnız makul boyuttaki veri kabul edilir
                        kaynak.TrySetResult(p is { Length: > 100 and < 200_000 } ? Convert.FromBase64String(p) : null);
                    }
                    catch (FormatException) { kaynak.TrySetResult(null); }
                }
                break;
            case "olcum":
                if (m["o"] is JsonObject om)
                {
                    // The values are deep-cloned so that the stored measurements do not stay
                    // attached to the incoming message.
                    _m.K(no).Olcum = om.ToDictionary(kv => kv.Key, kv => (object?)kv.Value?.DeepClone());
                    _m.Gorusmeler.Olcum(no, _m.K(no).Olcum);
                    // The measurement is logged at most once every 30 seconds per guest, since
                    // TickCount64 counts milliseconds.
                    if (Environment.TickCount64 - _sonOlcumGunluk[no - 1] > 30_000)
                    {
                        _sonOlcumGunluk[no - 1] = Environment.TickCount64;
                        Gunluk.Yaz($"KONUK {no} ölçüm {om.ToJsonString()}");
                    }
                    _m.Bildir();
                }
                break;
        }
    }

    /// <summary>Konuğun Studyo sayfasından örnek kare ister; 2,5 sn içinde gelmezse null döner.</summary>
    public async Task<byte[]?> OrnekAlAsync(int konuk)
    {
        // Without an open page or a connected guest, no request is sent.
        if (!_studyoSayfa.ContainsKey(konuk) || !_m.K(konuk).Bagli) return null;
        var bekleyen = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ortak = _ornekBekleyen.GetOrAdd(konuk, bekleyen);   // eşzamanlı çağırana aynı cevabı paylaşır, ikinci örnek bozmasın
        if (ortak == bekleyen) StudyoyaGonder(konuk, new { t = "ornek" });
        // On a timeout, the page's request is left to answer later, and the entry is removed only
        // if it is still this request.
        if (await Task.WhenAny(ortak.Task, Task.Delay(2500)) == ortak.Task) return await ortak.Task;
        // The KeyValuePair overload stops this timeout from removing a newer request that a later
        // caller has started.
        _ornekBekleyen.TryRemove(new(konuk, ortak));
        return null;
    }

    // ---- dönüş görüntüsü: yalnız izleyen tarayıcı varken örnek alınır ve kodlanır ----

    private async Task DonusKareAsync()
    {
        // kare is the frame source. It exists only while some page wants return video, or for up
        // to 10 seconds after the last one stops.
        KareJpeg? kare = null;
        long sonIstek = 0, sonKare = 0;
        while (!_iptal.IsCancellationRequested)
        {
            try
            {
                // A page is a target while its guest is connecting, connected or briefly
                // disconnected and has return video turned on.
                var hedefler = _studyoSayfa
                    .Where(p => _m.K(p.Key).Baglanti is "connecting" or "connected" or "disconnected" && _m.K(p.Key).Ayar.DonusGoruntu)
                    .Select(p => p.Value).ToList();
                long simdi = Environment.TickCount64;
                if (hedefler.Count == 0)
                {
                    // When no page has wanted frames for 10 seconds, the source is closed and the
                    // engine is told to stop producing return frames.
                    if (kare != null && simdi - sonIstek > 10_000) { kare.Dispose(); kare = null; await _m.DonusKareAsync(false); }
                    await Task.Delay(200, _iptal.Token);
                    continue;
                }
                sonIstek = simdi;
                // The source is opened on demand when the first target appears.
                if (kare == null) { await _m.DonusKareAsync(true); kare = new KareJpeg(_m.DonusKareAdi); sonKare = simdi; }
                var jpg = kare.YeniKare();
                if (jpg == null)
                {
                    // 3 sn kare gelmezse kaynak yeniden açılır
                    if (simdi - sonKare > 3000)
                    {
                        kare.Dispose();
                        kare = new KareJpeg(_m.DonusKareAdi);
                        await _m.DonusKareAsync(true);
                        sonKare = simdi;
                    }
                    // While no new frame is ready, the loop checks again every 5 ms.
                    await Task.Delay(5, _iptal.Token);
                    continue;
                }
                sonKare = simdi;
                // The frame uses the same 4-byte header as audio, with tag 2. One array is shared
                // by every target queue.
                var v = new byte[jpg.Length + 4];
                v[0] = 2;
                Buffer.BlockCopy(jpg, 0, v, 4, jpg.Length);
                // A page with 2 frames already pending is skipped, so a slow page gets fewer
                // frames instead of a growing backlog. A write refused by a full queue is not
                // counted.
                foreach (var b in hedefler)
                    if (Volatile.Read(ref b.BekleyenKare) < 2
                        && b.Kuyruk.Writer.TryWrite((WebSocketMessageType.Binary, v))) Interlocked.Increment(ref b.BekleyenKare);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Gunluk.Yaz("Dönüş görüntüsü: " + ex.Message);
                try { await Task.Delay(500, _iptal.Token); } catch { break; }
            }
        }
        kare?.Dispose();
    }
}
