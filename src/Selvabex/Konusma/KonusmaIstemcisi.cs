using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selvabex.Konusma;

public sealed class KonusmaIstemcisi : IDisposable
{
    private readonly HttpClient _http;
    public int Port { get; }

    public KonusmaIstemcisi(int port = 8790)
    {
        Port = port;
        // The 200-second timeout applies to every request on this client, health checks included.
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(200) };
    }

    /// <summary>SelvabexKonusma.exe'nin yeri (ya da null).</summary>
    public static string? ServisBul()
    {
        // Candidates are tried in order: the SELVABEX_KONUSMA_EXE environment variable, a konusma
        // folder beside or one level above the application, shared program data, two Program Files
        // folders, then a fixed build path. The first existing file wins.
        var adaylar = new List<string>();
        var ev = Environment.GetEnvironmentVariable("SELVABEX_KONUSMA_EXE");
        if (!string.IsNullOrEmpty(ev)) adaylar.Add(ev);
        var baz = AppContext.BaseDirectory;
        adaylar.Add(Path.Combine(baz, "konusma", "SelvabexKonusma.exe"));
        adaylar.Add(Path.GetFullPath(Path.Combine(baz, "..", "konusma", "SelvabexKonusma.exe")));
        adaylar.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "selvabex", "konusma", "SelvabexKonusma.exe"));
        var program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        adaylar.Add(Path.Combine(program, "selvabex", "konusma", "SelvabexKonusma.exe"));
        adaylar.Add(Path.Combine(program, "selvabex Playout Studio", "konusma", "SelvabexKonusma.exe"));
        adaylar.Add(@"C:\SelvabexPlayoutStudio.CG\app\src\SelvabexKonusma\bin\Release\net8.0\SelvabexKonusma.exe");
        return adaylar.FirstOrDefault(File.Exists);
    }

    public async Task<bool> SaglikliAsync(CancellationToken ct = default)
    {
        try
        {
            // Any exception, cancellation included, becomes false, so callers only see healthy or
            // not.
            using var r = await _http.GetAsync("saglik", ct);
            return r.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Servis çalışmıyorsa kendi sürecinde başlatır; hazır olana dek bekler.</summary>
    public async Task<string?> CalistirAsync(CancellationToken ct = default)
    {
        // Returns null on success and a Turkish error message otherwise. A service already
        // answering is reused without starting another process.
        if (await SaglikliAsync(ct)) return null;
        var exe = ServisBul();
        if (exe is null) return "Konuşma servisi (SelvabexKonusma.exe) bulunamadı.";
        Process.Start(new ProcessStartInfo(exe, $"--port {Port}")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        // Checks every half second, up to 60 times, for about 30 seconds in all. Cancellation
        // during the delay throws instead of returning a message.
        for (int i = 0; i < 60; i++)
        {
            await Task.Delay(500, ct);
            if (await SaglikliAsync(ct)) return null;
        }
        return "Konuşma servisi başlamadı (modeller yüklü mü?).";
    }

    public async Task OturumAcAsync(string oturum, int sesPortu, string dil, IEnumerable<string> ceviriler,
                                    string altyaziDili, CancellationToken ct = default)
    {
        using var r = await _http.PostAsJsonAsync("basla", new {
            oturum, sesPortu, dil, ceviriler = ceviriler.Distinct().ToArray(), altyaziDili }, ct);
        r.EnsureSuccessStatusCode();
    }

    public async Task OturumKapatAsync(string oturum)
    {
        // Errors are ignored so closing never throws, and no cancellation token is passed.
        try { using var r = await _http.PostAsJsonAsync("dur", new { oturum }); } catch { }
    }

    /// <summary>Son numaradan sonraki altyazı satırlarını ve taslağı getirir.</summary>
    public async Task<KonusmaOkuma> OkuAsync(string oturum, long son, CancellationToken ct = default)
    {
        // The caller passes the last number it received. The reply's son becomes the value for the
        // next read, and the passed value is kept when the reply omits it.
        var j = await _http.GetFromJsonAsync<JsonObject>($"altyazi?oturum={Uri.EscapeDataString(oturum)}&son={son}", ct);
        var satirlar = new List<KonusmaSatiri>();
        foreach (var s in (j?["satirlar"]?.AsArray() ?? new JsonArray()))
            if (s is not null) satirlar.Add(SatiraCevir(s, "id"));
        KonusmaSatiri? taslak = j?["taslak"] is JsonObject tj ? SatiraCevir(tj, "no") : null;
        // sessizMs is -1 when the service does not send it.
        return new KonusmaOkuma(j?["son"]?.GetValue<long>() ?? son, satirlar, taslak,
                                j?["sessizMs"]?.GetValue<long>() ?? -1);
    }

    /// <summary>
    /// Finished lines carry their number under "id" and the draft under "no", hence the key
    /// parameter. A missing number becomes 0, missing text becomes empty, and null translations
    /// become empty strings.
    /// </summary>
    internal static KonusmaSatiri SatiraCevir(JsonNode s, string idAdi)
    {
        var ceviri = new Dictionary<string, string>();
        if (s["ceviri"] is JsonObject obj)
            foreach (var (k, v) in obj) ceviri[k] = v?.GetValue<string>() ?? "";
        return new KonusmaSatiri(s[idAdi]?.GetValue<long>() ?? 0, s["metin"]?.GetValue<string>() ?? "", ceviri);
    }

    /// <summary>Seslendirme motoruna sesleri önceden hazırlatır; hata olursa yutulur.</summary>
    public async Task IsitAsync()
    {
        try { using var r = await _http.PostAsync("sesler/hazirla", null); } catch { }
    }

    public async Task<(string wav, double sure)> SeslendirAsync(string metin, string dil, string ses,
                                                                CancellationToken ct = default)
    {
        using var r = await _http.PostAsJsonAsync("seslendir", new { metin, dil, ses }, ct);
        var j = await r.Content.ReadFromJsonAsync<JsonObject>(ct);
        // Fails when the status is unsuccessful or no wav field came back, using the service's
        // hata text or else the HTTP status code. A missing sure field becomes 0.
        if (!r.IsSuccessStatusCode || j?["wav"] is null)
            throw new InvalidOperationException(j?["hata"]?.GetValue<string>() ?? "HTTP " + (int)r.StatusCode);
        return (j["wav"]!.GetValue<string>(), j["sure"]?.GetValue<double>() ?? 0);
    }

    public void Dispose() => _http.Dispose();
}
