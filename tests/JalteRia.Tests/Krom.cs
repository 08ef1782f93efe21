/*
 * Runs a headless Chromium with its DevTools port on a free local port and drives it over one
 * WebSocket. AcAsync starts the process with a throwaway profile folder, polls /json/list until a
 * page target shows up, connects to its debugger socket and navigates. GonderAsync sends numbered
 * commands and reads until the reply with that number; DegerAsync builds page evaluation on it,
 * and BekleAsync polls DegerAsync. Calls must not overlap, since each one reads from the shared
 * socket and drops replies it does not own.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace JalteRia.Tests;

/// <summary>
/// Başsız Chromium (Debian'ın chromium paketi), DevTools protokolüyle sürülür: sayfa açar, JavaScript
/// ifadesi değerlendirir, bir koşulu bekler. Her adım süreyle sınırlıdır; kapanışta süreç öldürülür.
/// </summary>
public sealed class Krom : IAsyncDisposable
{
    private readonly Process _surec;
    private readonly string _klasor;
    private readonly ClientWebSocket _ws = new();
    /// <summary>
    /// Numbers commands so that their replies can be told apart from events and from each other.
    /// </summary>
    private int _sira;

    private Krom(Process surec, string klasor) { _surec = surec; _klasor = klasor; }

    /// <summary>Chromium'u açar ve adresi yükler.</summary>
    public static async Task<Krom> AcAsync(string adres)
    {
        // A fresh profile folder per instance, deleted on dispose.
        var klasor = Path.Combine(Path.GetTempPath(), "jalteria-krom-" + Guid.NewGuid().ToString("N")[..8]);
        int port = MotorOrtami.BosPort();
        // Output is redirected and drained by empty handlers, so a full pipe cannot stall the
        // browser.
        var bilgi = new ProcessStartInfo("chromium") { RedirectStandardError = true, RedirectStandardOutput = true };
        // about:blank gives the browser a page target from the start, and certificate errors are
        // ignored so that pages whose certificates would not validate still load.
        foreach (var a in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                     "--disable-background-networking", "--disable-component-update", "--disable-sync",
                     "--mute-audio", "--disable-features=WebRtcHideLocalIpsWithMdns",
                     "--ignore-certificate-errors", "--user-data-dir=" + klasor, "--remote-debugging-port=" + port, "about:blank" })
            bilgi.ArgumentList.Add(a);
        var k = new Krom(Process.Start(bilgi)!, klasor);
        k._surec.OutputDataReceived += (_, _) => { };
        k._surec.ErrorDataReceived += (_, _) => { };
        k._surec.BeginOutputReadLine();
        k._surec.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            string? soket = null;
            // Connection failures and 2-second timeouts while the port is not yet listening count
            // as not ready, and the wait gives up after 30 seconds.
            await Bekleme.Bekle(async () =>
            {
                try
                {
                    using var j = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/json/list"));
                    soket = j.RootElement.EnumerateArray().Where(t => t.GetProperty("type").GetString() == "page")
                        .Select(t => t.GetProperty("webSocketDebuggerUrl").GetString()).FirstOrDefault();
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
                return soket != null;
            }, "chromium DevTools", 30);
            using var zaman = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await k._ws.ConnectAsync(new Uri(soket), zaman.Token);
            // Navigation is sent without waiting for the load; callers use BekleAsync for the
            // page's state.
            await k.GonderAsync("Page.navigate", new { url = adres });
            return k;
        }
        catch
        {
            // A failure after the process started kills it and removes the folder before
            // rethrowing.
            await k.DisposeAsync();
            throw;
        }
    }

    /// <summary>Bir DevTools komutu gönderir ve yanıtının "result" kısmını döner; olaylar atlanır.</summary>
    public async Task<JsonElement> GonderAsync(string yontem, object? p = null)
    {
        int id = ++_sira;
        // One 15-second limit covers the send and all reads, skipped events included.
        using var zaman = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // params is always sent, as an empty object when none is given.
        await _ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id, method = yontem, @params = p ?? new { } }),
            WebSocketMessageType.Text, true, zaman.Token);
        // A message can span frames, so each frame is read into a 64 KiB buffer and appended until
        // EndOfMessage.
        var tampon = new byte[64 * 1024];
        while (true)
        {
            using var ileti = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await _ws.ReceiveAsync(tampon, zaman.Token);
                ileti.Write(tampon, 0, r.Count);
            } while (!r.EndOfMessage);
            var j = JsonDocument.Parse(ileti.ToArray()).RootElement;
            // Events have no id, and replies to other ids are skipped. An error reply throws with
            // the method and the error JSON, and the result is cloned so it stays usable after the
            // parsed document is gone.
            if (j.TryGetProperty("id", out var no) && no.GetInt32() == id)
                return j.TryGetProperty("error", out var hata)
                    ? throw new InvalidOperationException(yontem + ": " + hata)
                    : j.GetProperty("result").Clone();
        }
    }

    /// <summary>Sayfada bir ifadeyi değerlendirir (söz verirse bekler) ve değerini metin olarak döner.</summary>
    public async Task<string?> DegerAsync(string ifade)
    {
        var r = await GonderAsync("Runtime.evaluate", new { expression = ifade, returnByValue = true, awaitPromise = true });
        // A page exception comes back as "!" followed by its details.
        if (r.TryGetProperty("exceptionDetails", out var hata)) return "!" + hata;
        var v = r.GetProperty("result");
        // Strings come back raw and other values as JSON text, such as true, 3 or {...}; undefined
        // has no value and gives null.
        return v.TryGetProperty("value", out var d) ? d.ValueKind == JsonValueKind.String ? d.GetString() : d.GetRawText() : null;
    }

    /// <summary>İfade boş olmayan bir metin (ya da true) verene dek bekler; süre dolarsa son değeriyle hata verir.</summary>
    public async Task<string> BekleAsync(string ifade, int saniye = 20)
    {
        var son = DateTime.UtcNow.AddSeconds(saniye);
        string? d = null;
        while (DateTime.UtcNow < son)
        {
            // The expression runs inside an arrow function whose catch returns '', so a throwing
            // expression counts as not ready yet.
            d = await DegerAsync($"(() => {{ try {{ return {ifade}; }} catch (e) {{ return ''; }} }})()");
            // Values such as "0" or "[]" count as ready; null, empty, "false" and anything
            // starting with '!' are retried every 150 ms.
            if (d is { Length: > 0 } and not "false" && !d.StartsWith('!')) return d;
            await Task.Delay(150);
        }
        // The timeout message names the expression and its last value.
        throw new TimeoutException($"{ifade} → {d}");
    }

    public async ValueTask DisposeAsync()
    {
        // Each step has its own try, so one failure does not skip the rest. Kill(true) ends the
        // whole process tree, and the wait for exit is capped at 10 seconds.
        try { _ws.Abort(); _ws.Dispose(); } catch { }
        try { _surec.Kill(true); await _surec.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
        _surec.Dispose();
        try { Directory.Delete(_klasor, true); } catch { }
    }
}
