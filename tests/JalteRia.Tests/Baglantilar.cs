using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Xml.Linq;
using JalteRia.Core;

namespace JalteRia.Tests;

public static class Bekleme
{
    public static async Task Bekle(Func<Task<bool>> kosul, string ne, int sn = 40)
    {
        for (var sure = Stopwatch.StartNew(); !await kosul(); await Task.Delay(100))
            if (sure.Elapsed > TimeSpan.FromSeconds(sn))
                throw new TimeoutException(ne);
    }

    public static Task Bekle(Func<bool> kosul, string ne, int sn = 40) => Bekle(() => Task.FromResult(kosul()), ne, sn);

    /// <summary>Akıştan koşulu sağlayan ilk öğe (en çok sn saniye); öncekiler atlanır.</summary>
    public static async Task<T> IlkAsync<T>(this ChannelReader<T> akis, Func<T, bool> kosul, string ne, int sn = 10)
    {
        using var sure = new CancellationTokenSource(TimeSpan.FromSeconds(sn));
        try
        {
            await foreach (var x in akis.ReadAllAsync(sure.Token))
                if (kosul(x)) return x;
        }
        catch (OperationCanceledException) { }
        throw new TimeoutException(ne);
    }

    public static async Task<XElement> InfoAsync(this CallMotoru m, int kanal)
    {
        var cevap = await m.Amcp!.GonderAsync($"INFO {kanal}", 8000);
        return XElement.Parse(cevap[cevap.IndexOf('<')..]);
    }
}

/// <summary>Web paneline parolayla girilmiş (POST /api/oturum) bir HTTPS istemcisi: API'ye oturum
/// çereziyle gider. DPAPI burada olmadığından API anahtarı saklanamaz; oturum onun yerini tutar.</summary>
public sealed class PanelOturumu : IDisposable
{
    public const string Parola = "panel-parolasi-1";
    private readonly HttpClient _h;

    private PanelOturumu(HttpClient h) => _h = h;

    /// <summary>Web paneli açık ve <see cref="Parola"/> ile korunan bir CallMotoru.</summary>
    public static Task<CallMotoru> MotorAsync(int konukSayisi = 1, Action<Ayarlar>? ayarla = null) =>
        MotorOrtami.BaslatAsync(konukSayisi, a => { a.WebAcik = true; a.WebParolaAta(Parola); ayarla?.Invoke(a); });

    /// <summary>Panelin API'sine (kendinden imzalı sertifikayla) giden, henüz girmemiş bir istemci.</summary>
    public static HttpClient Istemci(CallMotoru m, CookieContainer? cerezler = null) =>
        new(new HttpClientHandler { CookieContainer = cerezler ?? new(), ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new Uri($"https://127.0.0.1:{m.Web.PanelPort}/api/"), Timeout = TimeSpan.FromSeconds(30) };

    public static async Task<PanelOturumu> AcAsync(CallMotoru m)
    {
        var h = Istemci(m);
        using var r = await h.PostAsync("oturum", Govde(new { parola = Parola }));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return new PanelOturumu(h);
    }

    /// <summary>İstek yollar; yanıtın kodu ve (JSON ise) gövdesi.</summary>
    public async Task<(HttpStatusCode Kod, JsonNode? Govde)> IsteAsync(HttpMethod yontem, string yol, object? govde = null)
    {
        using var istek = new HttpRequestMessage(yontem, yol) { Content = govde == null ? null : Govde(govde) };
        using var r = await _h.SendAsync(istek);
        var metin = await r.Content.ReadAsStringAsync();
        return (r.StatusCode, r.Content.Headers.ContentType?.MediaType == "application/json" ? JsonNode.Parse(metin) : null);
    }

    // With its length known: the API reads a body only when Content-Length says it has one
    // (JsonContent would go chunked).
    private static ByteArrayContent Govde(object o) =>
        new(JsonSerializer.SerializeToUtf8Bytes(o)) { Headers = { ContentType = new("application/json") } };

    public Task<(HttpStatusCode Kod, JsonNode? Govde)> PostAsync(string yol, object govde) => IsteAsync(HttpMethod.Post, yol, govde);
    public Task<(HttpStatusCode Kod, JsonNode? Govde)> GetAsync(string yol) => IsteAsync(HttpMethod.Get, yol);
    public Task<HttpResponseMessage> HamAsync(string yol) => _h.GetAsync(yol);

    public void Dispose() => _h.Dispose();
}

/// <summary>Konuğun Studyo soketi (motorun HTML üreticisindeki studyo.html'in açtığı): gelen JSON
/// iletileri sırayla okunur, gönderilenler programa gider.</summary>
public sealed class StudyoSoketi : IAsyncDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly Channel<JsonNode> _gelen = Channel.CreateUnbounded<JsonNode>();
    private Task _okuyan = Task.CompletedTask;

    public static async Task<StudyoSoketi> AcAsync(CallMotoru m, int konuk)
    {
        var s = new StudyoSoketi();
        await s._ws.ConnectAsync(new Uri(m.Web.StudyoAdresi(konuk).Replace("http://", "ws://")), default);
        s._okuyan = Task.Run(s.OkuAsync);
        return s;
    }

    private async Task OkuAsync()
    {
        var tampon = new byte[1 << 20];
        try
        {
            while (true)
            {
                int n = 0;
                WebSocketReceiveResult r;
                do n += (r = await _ws.ReceiveAsync(new ArraySegment<byte>(tampon, n, tampon.Length - n), default)).Count;
                while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (r.MessageType == WebSocketMessageType.Text) _gelen.Writer.TryWrite(JsonNode.Parse(tampon.AsSpan(0, n))!);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        _gelen.Writer.TryComplete();
    }

    /// <summary>Koşulu sağlayan ilk iletiyi bekler (en çok 10 sn); öncekiler atlanır.</summary>
    public Task<JsonNode> BekleAsync(Func<JsonNode, bool> kosul) => _gelen.Reader.IlkAsync(kosul, "Studyo soketi");

    /// <summary>Sayfanın kontrol kanalına giden, türü t olan ilk ileti (kontrol zarfının içi).</summary>
    public async Task<JsonNode> KontrolAsync(string t) =>
        (await BekleAsync(i => (string?)i["t"] == "kontrol" && (string?)i["m"]!["t"] == t))["m"]!;

    public Task GonderAsync(object ileti) =>
        _ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(ileti), WebSocketMessageType.Text, true, default);

    public async ValueTask DisposeAsync()
    {
        _ws.Abort();
        await _okuyan;
        _ws.Dispose();
    }
}
