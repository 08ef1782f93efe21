using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Selvabex.Konusma;
using JalteRia.Core.Engine;
using JalteRia.Core.Renk;
using JalteRia.Core.Turn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using QRCoder;

namespace JalteRia.Core;

/// <summary>Web paneli (HTTPS), Studyo sayfaları ve API'yi sunan Kestrel sunucuları.</summary>
public sealed partial class WebSunucusu
{
    /// <summary>Genel panel: her bağlantı HTTPS ile açılır; düz HTTP yalnız 127.0.0.1'e giden Studyo içindir.</summary>
    public int PanelPort { get; private set; }
    /// <summary>
    /// Holds the error message from the last failed panel start. It is empty after a successful
    /// start and when the panel is turned off.
    /// </summary>
    public string PanelHata { get; private set; } = "";
    public int StudyoPort { get; private set; }

    private readonly CallMotoru _m;
    /// <summary>
    /// Set to 1 by the engine's Degisti event and cleared by DurumYayAsync when it broadcasts, so
    /// many changes in a row lead to one state push.
    /// </summary>
    private int _durumDegisti;
    /// <summary>
    /// Cancelled by DurdurAsync, which ends the background loops and the open panel, video and
    /// Studyo sockets.
    /// </summary>
    private readonly CancellationTokenSource _iptal = new();

    private WebApplication? _studyo, _panel;
    /// <summary>
    /// Holds at most one pending sample-frame request per guest. OrnekAlAsync fills it, and the
    /// page's "ornek" message completes it.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]?>> _ornekBekleyen = new();
    /// <summary>
    /// Caches the last sample frame per guest with the time it was fetched, which OnizlemeAsync
    /// uses to limit fetches to one every 5 seconds.
    /// </summary>
    private readonly ConcurrentDictionary<int, (DateTime Zaman, byte[] Veri)> _ornekOnbellek = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    // ---------- açılış ----------

    public WebSunucusu(CallMotoru m) => _m = m;

    /// <summary>
    /// Returns the first free port in [tercih, tercih + adet). For example, tercih 8398 searches
    /// 8398 to 8417 and throws when all of them are taken.
    /// </summary>
    private static int PortBul(int tercih, int adet = 20)
    {
        for (int i = tercih; i < tercih + adet; i++)
            if (MotorSunucusu.PortBos(i))
                return i;
        throw new InvalidOperationException($"Port {tercih}-{tercih + adet - 1}");
    }

    /// <summary>Gövde boyutu sınırlı, WebSocket destekli küçük bir Kestrel sunucusu kurar.</summary>
    private static WebApplication Olustur(Action<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions> kestrel)
    {
        // The slim builder with logging cleared and no Server header keeps each instance small and
        // quiet. Request bodies are limited to 256 KB unless ApiAsync raises the limit for a
        // specific route.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelCore().ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            k.Limits.MaxRequestBodySize = 256 * 1024;
            kestrel(k);
        });
        var app = builder.Build();
        // WebSocket keep-alive pings every 15 seconds.
        app.UseWebSockets(new() { KeepAliveInterval = TimeSpan.FromSeconds(15) });
        return app;
    }

    public async Task BaslatAsync()
    {
        // The grid stream uses IzgaraKurAsync to set up its layers. The return stream is fixed at
        // 960x540.
        _video[0] = new VideoAkisi(_m, 2, null, 6000) { Kuruldu = IzgaraKurAsync };
        _video[1] = new VideoAkisi(_m, 1, "960x540", 2500);
        // The environment override is used only when it parses and is above 1024. Otherwise the
        // preferred port is 8388.
        int tercihStudyo = int.TryParse(
            Environment.GetEnvironmentVariable("JALTERIA_HTTP_PORT"), out int envStudyo) && envStudyo > 1024
            ? envStudyo : 8388;
        // When the preferred port is busy, the search starts 10 higher. For 8388 that means 8398
        // to 8417.
        StudyoPort = MotorSunucusu.PortBos(tercihStudyo) ? tercihStudyo : PortBul(tercihStudyo + 10);
        _studyo = Olustur(k => k.Listen(IPAddress.Loopback, StudyoPort));
        _studyo.Use(async (c, sonraki) =>
        {
            // DNS yeniden bağlanma: HTTP içeriği yalnız bilinen yerel adresten gelen yanıtla okunur
            string ev = c.Request.Host.Host;
            // The port is not part of Host.Host. Any name other than these two, including [::1] or
            // the machine's own name, gets 403.
            if (ev != "127.0.0.1" && ev != "localhost")
            {
                c.Response.StatusCode = 403;
                return;
            }
            await sonraki();
        });
        _studyo.Map("/studyo", a => a.Run(StudyoIstegiAsync));
        // This mount calls ApiAsync with panel false, so only an API key grants access and the
        // /oturum login route is not available here.
        _studyo.Map("/api", a => a.Run(async c =>
        {
            // API belgesi (oturum veya API anahtarı gerektirmez — yalnız okuma)
            if (c.Request.Method == "GET" && c.Request.Path.Value is "" or "/" or null) { await BelgeAsync(c); return; }
            await ApiAsync(c, false);
        }));
        // The root redirects to the API documentation, and every other unmapped path gets 404.
        _studyo.Run(async c => { if (c.Request.Path.Value == "/") c.Response.Redirect("/api"); else { c.Response.StatusCode = 404; await Task.CompletedTask; } });
        await _studyo.StartAsync();

        await PanelBaslatAsync();
        // The handler only sets the flag, so the engine's event is never held up by building or
        // sending state.
        _m.Degisti += () => Interlocked.Exchange(ref _durumDegisti, 1);
        _ = Task.Run(DurumYayAsync);
        _ = Task.Run(DonusKareAsync);
        // Settings are saved once after startup, after the Studyo and panel servers have been
        // started and the background loops launched.
        _m.Ayarlar.Kaydet();
    }

    /// <summary>Panel sunucusunu (yeniden) kurar — web erişimi veya sertifika değişince.</summary>
    public async Task PanelBaslatAsync()
    {
        // The old server is stopped first so that its port is free before the new one searches for
        // a port.
        var eski = _panel;
        _panel = null;
        PanelPort = 0;
        PanelHata = "";
        if (eski != null)
        {
            try { await eski.StopAsync(TimeSpan.FromSeconds(2)); await eski.DisposeAsync(); } catch { }
        }
        // With web access turned off, the panel stays down with PanelPort 0, and listeners are
        // still notified.
        if (!_m.Ayarlar.WebAcik) { _m.Bildir(); return; }
        WebApplication? panel = null;
        try
        {
            // The environment override wins over the saved port when it is above 1024.
            int tercih = int.TryParse(
                Environment.GetEnvironmentVariable("JALTERIA_HTTPS_PORT"), out int envPanel) && envPanel > 1024
                ? envPanel : _m.Ayarlar.WebPort;
            int port = PortBul(tercih);
            var sertifika = Sertifika();
            // The panel listens on every interface, and only over HTTPS.
            panel = Olustur(k => k.ListenAnyIP(port, l => l.UseHttps(sertifika)));
            // tarayıcı tarafı güvenlik üstbilgileri (yalnız panel sunucusunda)
            panel.Use(async (c, sonraki) =>
            {
                var h = c.Response.Headers;
                h["X-Frame-Options"] = "DENY";
                h["X-Content-Type-Options"] = "nosniff";
                h["Referrer-Policy"] = "no-referrer";
                h["Cache-Control"] = "no-store";
                h["Content-Security-Policy"] =
                    "default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; " +
                    "script-src 'self' blob:; connect-src 'self' wss:; worker-src 'self' blob:; " +
                    "media-src 'self' blob:; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
                await sonraki();
            });
            panel.Map("/api", a => a.Run(c => ApiAsync(c, true)));
            panel.Run(PanelDosyaAsync);
            await panel.StartAsync();
            // The new server is published in _panel and PanelPort only after StartAsync has
            // succeeded.
            _panel = panel;
            PanelPort = port;
            Gunluk.Yaz($"Web paneli: https://{Environment.MachineName}:{port}");
        }
        catch (Exception ex)
        {
            // A panel that was built but failed to start is disposed with its host services.
            if (panel != null) try { await panel.DisposeAsync(); } catch { }
            PanelHata = ex.Message;
            Gunluk.Yaz("Web paneli açılamadı: " + ex.Message);
        }
        // Listeners are notified on success and on failure, so the shown state matches PanelPort
        // and PanelHata.
        _m.Bildir();
    }

    public async Task DurdurAsync()
    {
        // Cancelling first ends the broadcast and frame loops and the open sockets before the
        // servers are stopped.
        _iptal.Cancel();
        foreach (var v in _video) v?.Dispose();
        foreach (var app in new[] { _panel, _studyo })
            if (app != null)
                try { await app.StopAsync(TimeSpan.FromSeconds(1)); await app.DisposeAsync(); } catch { }
    }

    /// <summary>Origin üstbilgisi varsa isteğin kendi adresiyle eşleşmelidir.</summary>
    private static bool KaynakDogru(HttpContext c)
        => c.Request.Headers.Origin.ToString() is not { Length: > 0 } o
           || string.Equals(o, $"{c.Request.Scheme}://{c.Request.Host}", StringComparison.OrdinalIgnoreCase);

    private async Task ApiAsync(HttpContext c, bool panel)
    {
        string yol = c.Request.Path.Value ?? "";
        string yontem = c.Request.Method;
        try
        {
            if (!KaynakDogru(c)) { await YazAsync(c, 403, new { hata = "origin" }); return; }
            // The language endpoint needs no login. An unknown or missing d falls back to the
            // active language. parolaVar tells the page whether a panel password has been set.
            if (yol == "/dil" && yontem == "GET")
            {
                string? d = (string?)c.Request.Query["d"];
                await YazAsync(c, 200, new
                {
                    dil = Array.IndexOf(Dil.Diller, d) >= 0 ? d : Dil.Aktif,
                    sozluk = Dil.Sozluk(d),
                    parolaVar = _m.Ayarlar.WebParolaOzet.Length > 0
                });
                return;
            }
            // Login and logout are served before the authorization check, and only on the panel
            // server.
            if (panel && yol == "/oturum") { await OturumIstegiAsync(c, yontem); return; }
            // && binds tighter than ||, so a valid API key is enough on either server, while a
            // session cookie counts only on the panel.
            if (!(ApiAnahtariDogru(c.Request.Headers.Authorization) || panel && OturumVar(c)))
            {
                await YazAsync(c, 401, new { hata = "yetki" });
                return;
            }
            // WebSocket upgrades are handled only after authorization, and only /ws and /video are
            // accepted.
            if (c.WebSockets.IsWebSocketRequest)
            {
                if (yol == "/ws") { await PanelSoketAsync(c); return; }
                if (yol == "/video") { await VideoSoketAsync(c); return; }
                c.Response.StatusCode = 404;
                return;
            }
            // LUT ve görsel yüklemelerinde gövde sınırı 32 MB'a çıkar
            if ((yol == "/lut" || yol == "/kopma/gorsel") && yontem == "POST")
            {
                var sinir = c.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // Some hosts give a read-only feature, for example once the body has started to be
                // read, and then the 256 KB limit stays.
                if (sinir != null && !sinir.IsReadOnly) sinir.MaxRequestBodySize = 32 * 1024 * 1024;
            }
            JsonObject g = new();
            // A body is parsed only for POST or DELETE with a positive Content-Length. A request
            // without a length, or JSON that is not an object, is handled as an empty object.
            if ((yontem == "POST" || yontem == "DELETE") && c.Request.ContentLength > 0)
                g = await JsonNode.ParseAsync(c.Request.Body) as JsonObject ?? new JsonObject();
            await IstekAsync(c, yontem, yol, g);
        }
        catch (JsonException)
        {
            await YazAsync(c, 400, new { hata = "json" });
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            // Errors thrown by the engine as FormatException or InvalidOperationException become
            // 400 with their message.
            await YazAsync(c, 400, new { hata = ex.Message });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Gunluk.Yaz($"API {yontem} {yol}: {ex}");
            // The 500 body is written only when nothing has been sent yet. Otherwise the error is
            // only logged.
            if (!c.Response.HasStarted) await YazAsync(c, 500, new { hata = ex.Message });
        }
    }

    /// <summary>Bağlantı bilgisi: çalışan arayüzlerin IP'leri + makinenin kendi adı.</summary>
    public List<string> PanelAdresleri()
    {
        var liste = new List<string>();
        // When the panel is not running, the list is empty.
        if (PanelPort == 0) return liste;
        foreach (var ip in YerelIpler())
            liste.Add($"https://{ip}:{PanelPort}");
        // The machine name, in lower case, comes last, after the IPv4 addresses.
        liste.Add($"https://{Environment.MachineName.ToLowerInvariant()}:{PanelPort}");
        return liste;
    }

    /// <summary>Çalışan arayüzlerin IPv4 adresleri; IPv4 ağ geçidi olanlar önce gelir.</summary>
    private static List<string> YerelIpler()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !u.Address.ToString().StartsWith("169.254."))
            .Select(u => u.Address.ToString())
            .Distinct().ToList();

    private static byte[]? Kaynak(string ad)
    {
        // Files are read from embedded resources named "web/" plus the file name, and null means
        // no such resource exists.
        using var akis = typeof(WebSunucusu).Assembly.GetManifestResourceStream("web/" + ad);
        if (akis == null) return null;
        var veri = new byte[akis.Length];
        akis.ReadExactly(veri);
        return veri;
    }

    private static byte[] J(object o) => JsonSerializer.SerializeToUtf8Bytes(o, Json);

    private static async Task YazAsync(HttpContext c, int kod, object o)
    {
        // The status and content type are set before the body is written, because headers cannot
        // change once writing has begun.
        c.Response.StatusCode = kod;
        c.Response.ContentType = "application/json; charset=utf-8";
        await c.Response.Body.WriteAsync(J(o));
    }

    /// <summary>API belgesi, istenen dilde (yoksa etkin dilde).</summary>
    private async Task BelgeAsync(HttpContext c)
    {
        Gunluk.Yaz("API belgesi açıldı: " + c.Request.Headers.UserAgent);
        string dil = c.Request.Query["d"].ToString();
        // An unknown or missing language falls back to the active one before the file name is
        // built.
        if (Array.IndexOf(Dil.Diller, dil) < 0) dil = Dil.Aktif;
        c.Response.ContentType = "text/html; charset=utf-8";
        c.Response.Headers["Cache-Control"] = "no-store";
        c.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'";
        // The page gets the actual Studyo port and the build version in place of its {{PORT}} and
        // {{SURUM}} placeholders.
        string html = Encoding.UTF8.GetString(Kaynak("belge-" + dil + ".html")!)
            .Replace("{{PORT}}", StudyoPort.ToString())
            .Replace("{{SURUM}}", Guncelleme.DerlemeSurumu);
        await c.Response.WriteAsync(html);
    }

    private static async Task PanelDosyaAsync(HttpContext c)
    {
        // Only four fixed paths map to embedded files, and every other path gets 404.
        var (ad, tur) = (c.Request.Path.Value ?? "/") switch
        {
            "/" => ("panel.html", "text/html; charset=utf-8"),
            "/panel.js" => ("panel.js", "text/javascript; charset=utf-8"),
            "/ses.js" => ("ses.js", "text/javascript; charset=utf-8"),
            "/ikon.png" or "/favicon.ico" => ("ikon.png", "image/png"),
            _ => ((string?)null, "")
        };
        var veri = ad == null ? null : Kaynak(ad);
        if (veri == null) { c.Response.StatusCode = 404; return; }
        c.Response.ContentType = tur;
        await c.Response.Body.WriteAsync(veri);
    }
}
