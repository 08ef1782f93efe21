/*
 * Runs the browser panel's side of the server: password login with session cookies, the JSON API
 * that turns requests into calls on the engine object _m, and the WebSocket links that push live
 * state, level meters, audio and video to open panels. ApiAsync in WebSunucusu.cs checks the
 * caller with ApiAnahtariDogru or OturumVar, and then IstekAsync dispatches on method and path.
 * Sessions live in two stores keyed by the SHA-256 hex of the cookie token: _oturumlar in memory,
 * and the saved settings list for remembered devices, which is written only through
 * HatirlananlariYaz. DurumYayAsync broadcasts through Yayinla to every connection that
 * PanelSoketAsync has added to _paneller.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Selvabex.Konusma;
using JalteRia.Core.Engine;
using JalteRia.Core.Renk;
using JalteRia.Core.Turn;
using Microsoft.AspNetCore.Http;
using QRCoder;

namespace JalteRia.Core;

public sealed partial class WebSunucusu
{
    // ---------- panel sunucusu (tarayıcı; HTTPS + API anahtarı) ----------

    private readonly object _hatirlaKilit = new();
    /// <summary>
    /// A remembered device stays valid for 180 days after its last use. When a new remembered login
    /// is saved, records older than this are dropped from the saved list.
    /// </summary>
    private const int HatirlamaGun = 180;
    /// <summary>
    /// The __Host- prefix makes browsers accept this cookie only when it is Secure, has Path "/"
    /// and has no Domain. The options built in OturumIstegiAsync meet all three.
    /// </summary>
    private const string CerezAdi = "__Host-jalteria";
    /// <summary>
    /// Son is the last time the session was used. It is a mutable class field so that OturumVar can
    /// slide the 12-hour idle window in place without rewriting the dictionary entry.
    /// </summary>
    private sealed class Oturum { public DateTime Son; }
    /// <summary>
    /// Holds the sessions that are not remembered. The key is Ozet of the cookie token, so the raw
    /// token itself is not stored, and nothing here survives a restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, Oturum> _oturumlar = new();
    /// <summary>
    /// Keyed by the client IP string. Hatali counts login tries inside the window that starts at
    /// Pencere; OturumIstegiAsync reads and updates it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Hatali, DateTime Pencere)> _hataliGiris = new();
    /// <summary>
    /// Every change to the saved device list goes through here. The lock makes read, change, trim
    /// and save one step, so two requests that update the list at the same time cannot overwrite
    /// each other. After the change only the 50 newest records by Son are kept: appending a 51st
    /// record drops the oldest one.
    /// </summary>
    private void HatirlananlariYaz(Func<List<KayitliOturum>, IEnumerable<KayitliOturum>> degistir)
    {
        lock (_hatirlaKilit)
        {
            _m.Ayarlar.WebOturumlar = degistir(_m.Ayarlar.WebOturumlar)
                .OrderByDescending(o => o.Son).Take(50).ToList();
            _m.Ayarlar.Kaydet();
        }
    }

    /// <summary>Tüm panel oturumlarını ve hatırlanan cihazları kapatır.</summary>
    public void OturumlariKapat()
    {
        // Clearing the in-memory sessions and emptying the saved list together logs out every
        // browser, whichever kind of login it used.
        _oturumlar.Clear();
        HatirlananlariYaz(_ => Array.Empty<KayitliOturum>());
        // Kapat only cancels the connection's token. The receive loop and send tasks of each
        // socket then end on their own and remove the connection from _paneller.
        foreach (var p in _paneller.Keys) p.Kapat();
    }

    /// <summary>
    /// Produces 64 upper-case hex characters. Both session stores use it as their key, so a cookie
    /// token is always hashed the same way before any lookup.
    /// </summary>
    private static string Ozet(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    /// <summary>
    /// Only a header that starts with "Bearer " (case-sensitive) is considered, and the rest of it
    /// is trimmed. A configured key shorter than 20 characters turns off API-key access completely.
    /// Both sides are hashed to 32 bytes before FixedTimeEquals, so the compared lengths always
    /// match and the time taken does not depend on where the values differ.
    /// </summary>
    private bool ApiAnahtariDogru(string? baslik)
    {
        if (baslik == null || !baslik.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        var anahtar = _m.Ayarlar.ApiAnahtari;
        return anahtar.Length >= 20 &&
            CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(baslik[7..].Trim())),
                SHA256.HashData(Encoding.UTF8.GetBytes(anahtar)));
    }

    /// <summary>
    /// A cookie is checked first against the in-memory sessions and then against the saved
    /// remembered devices. An expired in-memory entry is removed, and the check then falls through
    /// to the saved list, so a token can be found in either store.
    /// </summary>
    private bool OturumVar(HttpContext c)
    {
        var belirtec = c.Request.Cookies[CerezAdi];
        // Tokens of 20 characters or fewer are refused without being hashed.
        if (belirtec == null || belirtec.Length <= 20) return false;
        var ozet = Ozet(belirtec);
        var simdi = DateTime.UtcNow;
        if (_oturumlar.TryGetValue(ozet, out var o))
        {
            // Every accepted request moves Son to now, so the 12 hours count from the last use. A
            // session used at 09:00 is still valid at 20:59, but fails at 21:01 if it has been
            // idle in between.
            if (simdi - o.Son <= TimeSpan.FromHours(12)) { o.Son = simdi; return true; }
            _oturumlar.TryRemove(ozet, out _);
        }
        // hatırlanan cihaz kayıtları en fazla günde bir kez uzatılır
        var kayit = _m.Ayarlar.WebOturumlar.FirstOrDefault(x => x.Ozet == ozet);
        // A saved record whose last use is more than 180 days old is refused, but it stays in the
        // list until the next remembered login trims it.
        if (kayit == null || simdi - kayit.Son > TimeSpan.FromDays(HatirlamaGun)) return false;
        // The saved record is refreshed at most once a day, which keeps settings writes rare. A
        // device last seen 3 days ago has its Son rewritten to now; one last seen 2 hours ago is
        // accepted without a write.
        if (simdi - kayit.Son > TimeSpan.FromDays(1))
            HatirlananlariYaz(l => l.Select(x => x.Ozet == ozet ? new KayitliOturum { Ozet = ozet, Son = simdi } : x));
        return true;
    }

    /// <summary>
    /// GET reports whether the cookie is valid, DELETE logs out, POST logs in, and any other method
    /// gets 405.
    /// </summary>
    private async Task OturumIstegiAsync(HttpContext c, string yontem)
    {
        // HttpOnly keeps the token away from page scripts, and Strict SameSite keeps the cookie
        // off requests that start from other sites. The same options are passed to Delete so that
        // the expiring cookie matches the one that was set.
        var secenek = new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.Strict,
            Path = "/"
        };
        if (yontem == "GET")
        {
            var acik = OturumVar(c);
            // A missing or expired session answers 401 with acik false, which the panel can use to
            // show its login form.
            await YazAsync(c, acik ? 200 : 401, new { acik });
            return;
        }
        if (yontem == "DELETE")
        {
            // Logout removes the token from both stores. The settings file is rewritten only when
            // the token was a remembered one, and the cookie is deleted even when the request
            // carried none.
            var belirtec = c.Request.Cookies[CerezAdi];
            if (belirtec != null)
            {
                var ozet = Ozet(belirtec);
                _oturumlar.TryRemove(ozet, out _);
                if (_m.Ayarlar.WebOturumlar.Any(x => x.Ozet == ozet))
                    HatirlananlariYaz(l => l.Where(x => x.Ozet != ozet));
            }
            c.Response.Cookies.Delete(CerezAdi, secenek);
            await YazAsync(c, 200, new { sonuc = "tamam" });
            return;
        }
        // A 405 answer is sent without a body.
        if (yontem != "POST") { c.Response.StatusCode = 405; return; }
        // When the remote address is unknown, all such clients share the counter under "?".
        string ip = c.Connection.RemoteIpAddress?.ToString() ?? "?";
        // Each try is counted as a failure at once, in one atomic step, before the password is
        // checked, so concurrent tries each see their own count; a successful login clears it below.
        // The window is fixed at 15 minutes from its start and later failures do not extend it.
        var sayac = _hataliGiris.AddOrUpdate(ip, _ => (1, DateTime.UtcNow),
            (_, o) => DateTime.UtcNow - o.Pencere > TimeSpan.FromMinutes(15) ? (1, DateTime.UtcNow) : (o.Hatali + 1, o.Pencere));
        // The limit applies per address. With eight tries already counted in the current window,
        // the ninth AddOrUpdate gives Hatali 9, and that request gets 429 without its password
        // being read. Further requests keep getting 429 until 15 minutes have passed since
        // Pencere.
        if (sayac.Hatali > 8) { await YazAsync(c, 429, new { hata = "sinir" }); return; }
        // Malformed JSON throws here and ApiAsync turns it into a 400. The try has already been
        // counted.
        var g = await JsonNode.ParseAsync(c.Request.Body);
        // If the body is not an object or has no "parola" field, the empty string is checked,
        // which counts as a wrong password.
        if (!_m.Ayarlar.WebParolaDogru(g?["parola"]?.ToString() ?? ""))
        {
            Gunluk.Yaz("Web paneli: hatalı parola (" + ip + ")");
            // The 600 ms pause before the 403 slows down repeated wrong guesses from a single
            // client.
            await Task.Delay(600);
            await YazAsync(c, 403, new { hata = "parola" });
            return;
        }
        // A correct password clears this address's failure count.
        _hataliGiris.TryRemove(ip, out _);
        // Removes sessions idle for more than 12 hours that OturumVar has not already removed
        // because no one presented them again.
        foreach (var eski in _oturumlar.Where(o => DateTime.UtcNow - o.Value.Son > TimeSpan.FromHours(12)).ToList())
            _oturumlar.TryRemove(eski.Key, out _);
        // Only Ozet of this token is stored on the server. The token itself exists only in the
        // cookie sent back to the browser.
        string belirteci = Ayarlar.Rastgele(32);
        // Only a JSON true counts as a request to remember. A string such as "true" does not
        // count, because B accepts booleans only.
        var hatirla = g is JsonObject go && B(go, "hatirla") == true;
        // A remembered login goes to the saved list and is never added to _oturumlar, so each
        // request it makes is checked against the list. The cookie is kept for 400 days, but the
        // server accepts it only while the record has been used within the last 180 days. A login
        // that is not remembered gets a session cookie without MaxAge, which lasts until the
        // browser closes, and is also limited by the 12-hour idle window.
        if (hatirla)
        {
            HatirlananlariYaz(l => l.Where(x => DateTime.UtcNow - x.Son < TimeSpan.FromDays(HatirlamaGun))
                .Append(new KayitliOturum { Ozet = Ozet(belirteci), Son = DateTime.UtcNow }));
            secenek.MaxAge = TimeSpan.FromDays(400);
        }
        else _oturumlar[Ozet(belirteci)] = new Oturum { Son = DateTime.UtcNow };
        c.Response.Cookies.Append(CerezAdi, belirteci, secenek);
        Gunluk.Yaz("Web paneli: giriş (" + ip + ")");
        await YazAsync(c, 200, new { sonuc = "tamam" });
    }

    /// <summary>JSON isteğindeki alan beklenen türde değilse yok sayılır.</summary>
    private static bool? B(JsonObject g, string a) => g[a] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : null;
    /// <summary>
    /// Accepts any finite JSON number and truncates it toward zero: 3.9 becomes 3 and -2.5 becomes
    /// -2. A quoted "3" gives null, so the field is treated as absent.
    /// </summary>
    private static int? I(JsonObject g, string a) => g[a] is JsonValue v && v.TryGetValue<double>(out var x) && double.IsFinite(x) ? (int)x : null;
    /// <summary>
    /// Gives null for a missing field or for a value that is not a number, and callers then keep
    /// their current setting.
    /// </summary>
    private static double? S(JsonObject g, string a) => g[a] is JsonValue v && v.TryGetValue<double>(out var x) && double.IsFinite(x) ? x : null;
    /// <summary>
    /// Returns a value only when the field is a JSON string. A number or boolean in that field
    /// gives null.
    /// </summary>
    private static string? M(JsonObject g, string a) => g[a] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;

    /// <summary>Yetkisi doğrulanmış API isteğini yöntem ve yola göre işler.</summary>
    private async Task IstekAsync(HttpContext c, string yontem, string yol, JsonObject g)
    {
        // Many engine calls return an error text or null. Null becomes 200 with sonuc "tamam", and
        // any text becomes a 409 that carries the text as hata.
        Task CevapAsync(string? hata = null) => hata == null
            ? YazAsync(c, 200, new { sonuc = "tamam" })
            : YazAsync(c, 409, new { hata });

        // Routes that are not listed fall to the default branch, which handles the per-guest paths
        // under /konuk/N/.
        switch ((yontem, yol))
        {
            case ("GET", "/durum"):
                await YazAsync(c, 200, Durum());
                break;
            case ("GET", "/aygitlar"):
                // The device sources are refreshed (with true) before they are listed, so this GET
                // can take noticeably longer than /durum.
                await _m.KaynaklariYenileAsync(true);
                await YazAsync(c, 200, Aygitlar());
                break;
            case ("POST", "/giris"):
                // Missing fields fall back to tur "yok", an empty source, DeckLink 0 and an empty
                // format.
                await CevapAsync(await _m.GirisSecAsync(M(g, "tur") ?? "yok", M(g, "kaynak") ?? "", I(g, "decklink") ?? 0,
                    M(g, "bicim") ?? ""));
                break;
            case ("POST", "/yayini-bitir"):
                // New links are made only when the body has yeniLinkler set to true.
                await CevapAsync(await _m.Sinyal.YayiniBitirAsync(B(g, "yeniLinkler") == true));
                break;
            case ("GET", "/lut"):
                await YazAsync(c, 200, new { liste = Lutlar() });
                break;
            case ("POST", "/lut"):
                try
                {
                    // When "veri" is present it is read as base64 binary data, and otherwise
                    // "cube" is read as text. Bad base64 raises FormatException, which is caught
                    // below and answered with 409 lut_bozuk. ApiAsync raises the body limit to 32
                    // MB for this route.
                    var kimlik = M(g, "veri") is string veri
                        ? LutKitapligi.IceAktarVeri(M(g, "ad") ?? "", Convert.FromBase64String(veri))
                        : LutKitapligi.IceAktarMetin(M(g, "ad") ?? "", M(g, "cube") ?? "");
                    await YazAsync(c, 200, new { kimlik });
                    // The change notice is sent after the new id has already been written to the
                    // response.
                    _m.Bildir();
                }
                catch (Exception ex) when (ex is InvalidDataException or FormatException)
                {
                    await CevapAsync(Dil.T("lut_bozuk"));
                }
                break;
            case ("GET", "/lut/dosya"):
            {
                // This GET takes the id from the query string, because only POST and DELETE bodies
                // are parsed.
                string kimlik = c.Request.Query["kimlik"].ToString();
                if (!LutKitapligi.Var(kimlik))
                {
                    await YazAsync(c, 404, new { hata = Dil.T("lut_yok") });
                    break;
                }
                // The LUT is exported to a temporary file with a unique name and read back whole.
                // The finally block deletes the file whether or not sending succeeds, and errors
                // from the delete are ignored.
                string gecici = Path.Combine(Path.GetTempPath(), "selvabex-lut-" + Guid.NewGuid().ToString("N") + ".cube");
                try
                {
                    LutKitapligi.DisaAktar(kimlik, gecici);
                    c.Response.ContentType = "application/octet-stream";
                    // The filename* form with percent-encoded UTF-8 keeps non-ASCII LUT names
                    // intact in the download name.
                    c.Response.Headers["Content-Disposition"] =
                        "attachment; filename*=UTF-8''" + Uri.EscapeDataString(LutKitapligi.AdTemizle(LutKitapligi.Ad(kimlik)) + ".cube");
                    await c.Response.Body.WriteAsync(await File.ReadAllBytesAsync(gecici));
                }
                finally
                {
                    try { File.Delete(gecici); } catch { }
                }
                break;
            }
            case ("POST", "/lut/ad"):
            {
                // LutAdDegis returns the id after renaming, or null when the rename is refused,
                // and a refusal becomes 409 hata_gecersiz.
                string? ozgun = _m.LutAdDegis(M(g, "kimlik") ?? "", M(g, "ad") ?? "");
                if (ozgun == null) await CevapAsync(Dil.T("hata_gecersiz"));
                else await YazAsync(c, 200, new { kimlik = ozgun });
                break;
            }
            case ("DELETE", "/lut"):
                // A false result from LutSil is reported as 409 lut_yok.
                await CevapAsync(_m.LutSil(M(g, "kimlik") ?? "") ? null : Dil.T("lut_yok"));
                break;
            case ("POST", "/lut/tumune"):
                // When "guc" is missing, a strength of 1 is used.
                await CevapAsync(_m.LutTumune(M(g, "lut") ?? "", S(g, "guc") ?? 1));
                break;
            case ("GET", "/gorusmeler"):
                await YazAsync(c, 200, new { gorusmeler = GorusmeKaydi.Liste(GunOku(c)) });
                break;
            case ("GET", "/gorusmeler.csv"):
                c.Response.ContentType = "text/csv; charset=utf-8";
                // The file name uses the local date, for example jalteria-2024-05-01.csv.
                c.Response.Headers["Content-Disposition"] = $"attachment; filename=\"jalteria-{DateTime.Now:yyyy-MM-dd}.csv\"";
                await c.Response.Body.WriteAsync(GorusmeKaydi.Csv(GorusmeKaydi.Liste(GunOku(c))));
                break;
            case ("DELETE", "/gorusmeler"):
                GorusmeKaydi.HepsiniSil();
                await CevapAsync();
                break;
            case ("POST", "/kopma/gorsel"):
            {
                byte[] resim;
                // Invalid base64 does not cause a 400 here; KopmaGorselAta receives an empty array
                // instead. ApiAsync raises the body limit to 32 MB for this route.
                try { resim = Convert.FromBase64String(M(g, "veri") ?? ""); }
                catch (FormatException) { resim = Array.Empty<byte>(); }
                await CevapAsync(_m.KopmaGorselAta(resim, M(g, "ad") ?? ""));
                break;
            }
            case ("POST", "/gorusmeler/ayar"):
                if (B(g, "acik") is bool ga) _m.Ayarlar.GorusmeKaydi = ga;
                // The retention period is kept between 1 and 3650 days: 0 becomes 1 and 5000
                // becomes 3650.
                if (I(g, "gun") is int gu) _m.Ayarlar.GorusmeGun = Math.Clamp(gu, 1, 3650);
                _m.Ayarlar.Kaydet(); _m.Bildir();
                await CevapAsync();
                break;
            case ("POST", "/bekleme"):
                // The setting is changed and saved only when "acik" is a boolean, but the answer
                // is 200 either way.
                if (B(g, "acik") is bool ba) { _m.Ayarlar.BeklemeOdasi = ba; _m.Ayarlar.Kaydet(); _m.Bildir(); }
                await CevapAsync();
                break;
            case ("POST", "/altyazi"):
                // Each argument is null when its field is missing, so a request can change one
                // setting and leave the others alone.
                _m.AltyaziGenelAyarla(S(g, "kismaDb"), I(g, "boyut"), I(g, "alt"));
                await CevapAsync();
                break;
            case ("POST", "/kopma"):
                // The second argument is always null on this route, so this endpoint never sets
                // it.
                _m.KopmaAyarla(M(g, "goruntu"), null, B(g, "ad"), I(g, "zayifKbps"));
                await CevapAsync();
                break;
            case ("POST", "/turn"):
                if (I(g, "port") is int tp)
                {
                    // The port must be 443 or between 1024 and 65535. For example, 80 is refused
                    // and 443 or 1024 is accepted. A refused port returns before anything is saved
                    // or applied.
                    if (tp is < 1024 or > 65535 && tp != 443) { await CevapAsync(Dil.T("hata_gecersiz")); break; }
                    _m.Ayarlar.TurnPort = tp;
                }
                if (M(g, "disAdres") is { } tda)
                {
                    tda = tda.Trim();
                    // An empty string is allowed. Anything else may contain only letters, digits,
                    // dots and hyphens, up to 120 characters, so a value with a colon, such as an
                    // IPv6 literal or host:port, is refused.
                    if (tda.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(tda, @"^[A-Za-z0-9.-]{1,120}$"))
                    { await CevapAsync(Dil.T("hata_gecersiz")); break; }
                    _m.Ayarlar.TurnDisAdres = tda;
                }
                if (B(g, "acik") is bool ta) _m.Ayarlar.TurnAcik = ta;
                // Settings are saved before TurnUygula runs, so a failed start is still saved. Its
                // TurnHata text is returned as a 409.
                _m.Ayarlar.Kaydet();
                _m.TurnUygula();
                await CevapAsync(_m.TurnHata.Length > 0 ? _m.TurnHata : null);
                break;
            case ("POST", "/turn/dene"):
                await CevapAsync(await _m.TurnDeneAsync());
                break;
            case ("POST", "/turn/upnp"):
                await YazAsync(c, 200, new { adres = await _m.TurnPortAcAsync() });
                break;

            // ---------- konuk (1-4) ----------
            default:
            {
                // For example, "/konuk/2/renk/onizleme" splits into konuk, 2, renk and onizleme.
                // The guest number is 2 and alt becomes "renk/onizleme". Only paths with 3 or 4
                // parts are matched here.
                var par = yol.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (par.Length is 3 or 4 && par[0] == "konuk" && int.TryParse(par[1], out int no))
                {
                    // Any route for a guest number that KonukVar rejects answers 404 "konuk".
                    if (!_m.KonukVar(no)) { await YazAsync(c, 404, new { hata = "konuk" }); break; }
                    string alt = string.Join('/', par.Skip(2));
                    switch ((yontem, alt))
                    {
                        case ("POST", "link"):
                        {
                            // A non-null result is an error text. On success the answer carries
                            // the address of the new link.
                            if (await _m.Sinyal.YeniLinkAsync(no) is { } hata) await CevapAsync(hata);
                            else await YazAsync(c, 200, new { link = _m.Sinyal.LinkAdresi(no) });
                            break;
                        }
                        case ("DELETE", "link"):
                            await _m.Sinyal.LinkOldurAsync(no);
                            await CevapAsync();
                            break;
                        case ("GET", "karekod"):
                        {
                            // When the guest has no active link, the answer is 404 "link" instead
                            // of an image.
                            string? adres = _m.Sinyal.LinkAdresi(no);
                            if (adres == null) { await YazAsync(c, 404, new { hata = "link" }); break; }
                            c.Response.ContentType = "image/png";
                            await c.Response.Body.WriteAsync(Karekod(adres));
                            break;
                        }
                        case ("POST", "cikis"):
                        {
                            // Output settings are applied in order: DeckLink, then NDI, then OMT,
                            // and each is skipped when none of its fields are present. A later
                            // network output is skipped once an earlier step has returned an
                            // error. The audio settings are applied regardless, and the first
                            // error is the one reported.
                            string? hata = null;
                            if (I(g, "decklink") is int deckLinkNo)
                                hata = await _m.DeckLinkCikisAsync(no, deckLinkNo);
                            if (hata == null && (B(g, "ndi") != null || M(g, "ndiAd") != null))
                                hata = await _m.AgCikisAsync(no, false, B(g, "ndi"), M(g, "ndiAd"));
                            if (hata == null && (B(g, "omt") != null || M(g, "omtAd") != null))
                                hata = await _m.AgCikisAsync(no, true, B(g, "omt"), M(g, "omtAd"));
                            if (B(g, "ses") != null || S(g, "db") != null)
                                await _m.CikisSesiAsync(no, B(g, "ses"), S(g, "db"));
                            await CevapAsync(hata);
                            break;
                        }
                        case ("POST", "donus"):
                            _m.DonusAyarla(no, I(g, "cift"), S(g, "db"), B(g, "diger"), B(g, "goruntu"), M(g, "kalite"));
                            await CevapAsync();
                            break;
                        case ("POST", "sinir"):
                            await CevapAsync(_m.KonukSinir(no, I(g, "enYuk"), I(g, "enKbps")));
                            break;
                        case ("POST", "komut"):
                            // A JsonNode can belong to only one parent, so "deger" is deep-cloned
                            // to give KonukKomut a node that is detached from the request body.
                            await CevapAsync(_m.KonukKomut(no, M(g, "ad") ?? "", g["deger"]?.DeepClone()));
                            break;
                        case ("POST", "mesaj"):
                            _m.MesajGonder(no, M(g, "metin") ?? "");
                            await CevapAsync();
                            break;
                        case ("POST", "kadraj"):
                            _m.KadrajAta(no, S(g, "yakinlik"), S(g, "x"), S(g, "y"));
                            await CevapAsync();
                            break;
                        case ("POST", "sohbet-okundu"):
                            _m.SohbetOkundu(no);
                            await CevapAsync();
                            break;
                        case ("POST", "renk"):
                            // RenkOku merges the body into the guest's current color setting, so a
                            // partial body changes only the fields it contains.
                            _m.RenkAta(no, RenkOku(_m.K(no).Ayar.Renk, g));
                            await CevapAsync();
                            break;
                        case ("GET", "renk/onizleme"):
                            await OnizlemeAsync(c, no);
                            break;
                        case ("POST", "renk/otomatik"):
                            await CevapAsync(await _m.RenkOtomatikAsync(no));
                            break;
                        case ("POST", "renk/tumune"):
                            _m.RenkTumune(no);
                            await CevapAsync();
                            break;
                        case ("POST", "renk/kaydet"):
                        {
                            // The name is cleaned first, and a name that ends up empty is refused
                            // with lut_ad_gerek. The LUT is applied to all guests only when tumune
                            // is true.
                            string ad = LutKitapligi.AdTemizle(M(g, "ad") ?? "");
                            if (ad.Length == 0) { await CevapAsync(Dil.T("lut_ad_gerek")); break; }
                            await YazAsync(c, 200, new { kimlik = _m.LutKaydet(no, ad, B(g, "tumune") == true) });
                            break;
                        }
                        case ("POST", "ayar"):
                            // Each field is applied on its own, and fields that are missing or of
                            // the wrong type are skipped silently.
                            if (M(g, "etiket") is string etiket) _m.EtiketAta(no, etiket);
                            if (M(g, "uyum") is string uyum) _m.UyumAta(no, uyum);
                            if (B(g, "yayinda") is bool y) _m.YayindaAta(no, y);
                            await CevapAsync();
                            break;
                        case ("POST", "altyazi"):
                            await CevapAsync(await _m.AltyaziAyarlaAsync(no, B(g, "acik"), M(g, "dil"), B(g, "dublaj"),
                                M(g, "dublajDili"), M(g, "ses"), M(g, "konusmaDili")));
                            break;
                        case ("POST", "bekleme"):
                            await CevapAsync(await _m.Sinyal.BekleyeniKararAsync(no, B(g, "al") == true));
                            break;
                        case ("POST", "konus"):
                            _m.Ses.Konus(no, B(g, "ac") == true);
                            await CevapAsync();
                            break;
                        case ("POST", "dinle"):
                            _m.Ses.YerelDinle(no, B(g, "ac") == true);
                            await CevapAsync();
                            break;
                        default:
                            await YazAsync(c, 404, new { hata = "yol" });
                            break;
                    }
                    break;
                }
                // Paths outside /konuk/N/ that none of the cases match end here.
                await YazAsync(c, 404, new { hata = "yol" });
                break;
            }
        }
    }

    /// <summary>
    /// Encodes the text as a QR code with medium error correction and returns PNG bytes with 8
    /// pixels per module.
    /// </summary>
    public static byte[] Karekod(string metin)
    {
        using var uretici = new QRCodeGenerator();
        using var veri = uretici.CreateQrCode(metin, QRCoder.QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(veri).GetGraphic(8);
    }

    /// <summary>Renk önizlemesi: örnek kare en fazla 5 saniyede bir yenilenir; 96x54 BMP olarak verilir.</summary>
    private async Task OnizlemeAsync(HttpContext c, int no)
    {
        // A guest with no cache entry gets the default tuple, whose time is DateTime.MinValue, so
        // the first request always fetches a fresh sample.
        var o = _ornekOnbellek.GetValueOrDefault(no);
        if (DateTime.UtcNow - o.Zaman > TimeSpan.FromSeconds(5))
            _ornekOnbellek[no] = o = (DateTime.UtcNow, await OrnekAlAsync(no) ?? LutKitapligi.OrnekGorsel());
        var ayar = _m.K(no).Ayar.Renk;
        string lut = c.Request.Query["lut"].ToString();
        // Rendering runs on the thread pool so that the request thread is not busy with the
        // per-pixel work.
        var piksel = await Task.Run(() => LutKitapligi.Onizle(o.Veri, ayar, lut));
        // A null result (the lut_yok answer) means the LUT named in the query could not be used.
        if (piksel == null) { await YazAsync(c, 404, new { hata = Dil.T("lut_yok") }); return; }
        // 96x54, 24 bit, sıkıştırmasız BMP
        var bmp = new byte[14 + 40 + LutKitapligi.OrnekGen * LutKitapligi.OrnekYuk * 3];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        // Offset 2 holds the total file size.
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        // Offset 10 is where the pixel data starts (54), and offset 14 is the size of the info
        // header (40).
        bmp[10] = 54; bmp[14] = 40;
        BitConverter.TryWriteBytes(bmp.AsSpan(18), LutKitapligi.OrnekGen);
        // The height at offset 22 is negative, which stores the rows from the top down in the same
        // order as the renderer's output.
        BitConverter.TryWriteBytes(bmp.AsSpan(22), -LutKitapligi.OrnekYuk);       // üstten alta
        // One color plane and 24 bits per pixel. The compression field stays 0, which means
        // uncompressed.
        bmp[26] = 1; bmp[28] = 24;
        // The renderer gives RGB triples, and BMP stores each pixel as BGR, so the first and third
        // bytes are swapped.
        for (int i = 0; i < piksel.Length; i += 3)             // BGR
        {
            bmp[54 + i] = piksel[i + 2]; bmp[55 + i] = piksel[i + 1]; bmp[56 + i] = piksel[i];
        }
        c.Response.ContentType = "image/bmp";
        c.Response.Headers["Cache-Control"] = "no-store";
        await c.Response.Body.WriteAsync(bmp);
    }

    /// <summary>
    /// Accepts 1 to 3999 days. A missing, zero, negative or too large value means 3650. For
    /// example, gun=30 gives 30, and gun=0 gives 3650.
    /// </summary>
    private static int GunOku(HttpContext c)
        => int.TryParse((string?)c.Request.Query["gun"], out int g) && g is > 0 and < 4000 ? g : 3650;

    private static object Lutlar() => LutKitapligi.Liste()
        .Select(l => new { kimlik = l.Kimlik, ad = l.Ad, hazir = l.Hazir });

    /// <summary>Gövdede olmayan alanlar mevcut değerini korur.</summary>
    private static RenkAyari RenkOku(RenkAyari mevcut, JsonObject g)
    {
        // When sifirla is true, the result starts from a new RenkAyari, so every field missing
        // from the body takes its default instead of its current value.
        RenkAyari d = B(g, "sifirla") == true ? new() : mevcut.Kopya();
        if (B(g, "acik") is bool x) d.Acik = x;
        if (M(g, "lut") is string lut) d.Lut = lut;
        d.LutGuc = S(g, "lutGuc") is double lg ? lg : d.LutGuc;
        d.Isi = S(g, "isi") is double isi ? isi : d.Isi;
        d.RenkTonu = S(g, "renkTonu") is double rt ? rt : d.RenkTonu;
        d.Pozlama = S(g, "pozlama") is double pz ? pz : d.Pozlama;
        d.Kontrast = S(g, "kontrast") is double kn ? kn : d.Kontrast;
        d.Siyah = S(g, "siyah") is double sy ? sy : d.Siyah;
        d.Beyaz = S(g, "beyaz") is double by ? by : d.Beyaz;
        d.Ton = S(g, "ton") is double to ? to : d.Ton;
        d.Doygunluk = S(g, "doygunluk") is double dy ? dy : d.Doygunluk;
        // üç öğeli dizi değilse ayar korunur; geçersiz öğe mevcut değerinde kalır
        double[] Dizi(JsonObject o, string ad, double[] v) => o[ad] is JsonArray a && a.Count == 3
            ? a.Select((n, i) => n is JsonValue jv && jv.TryGetValue<double>(out var deger) && double.IsFinite(deger) ? deger : v[i]).ToArray()
            : v;
        d.Lift = Dizi(g, "lift", d.Lift);
        d.Gamma = Dizi(g, "gamma", d.Gamma);
        d.Gain = Dizi(g, "gain", d.Gain);
        return d;
    }

    /// <summary>
    /// Collects the TURN settings together with the live state. bayt is 0 while no server runs, and
    /// son is null until a reachability test has been recorded.
    /// </summary>
    private object TurnDurumu()
    {
        var yerel = PortYonlendirme.YerelAdresler().Select(a => a.ToString());
        return new
        {
            yerelAdresler = yerel,
            acik = _m.Ayarlar.TurnAcik,
            calisiyor = _m.Turn != null,
            port = _m.Ayarlar.TurnPort,
            istenenDis = _m.Ayarlar.TurnDisAdres,
            dis = _m.TurnDisAdres,
            hata = _m.TurnHata,
            bayt = _m.Turn?.Bayt ?? 0,
            son = _m.SonTurnDenemesi is { } s ? new { ip = s.Ip, tcp = s.Tcp, udp = s.Udp, zaman = s.Zaman } : null
        };
    }

    /// <summary>
    /// DeckLink devices are listed with their input and output flags next to the NDI and OMT
    /// sources and the known video formats.
    /// </summary>
    private object Aygitlar() => new
    {
        decklink = _m.DeckLinkler.Select(d => new { no = d.No, etiket = d.Etiket, giris = d.Giris, cikis = d.Cikis }),
        ndi = _m.NdiKaynaklari,
        omt = _m.OmtKaynaklari,
        bicimler = MotorSunucusu.Bicimler
    };
    /// <summary>
    /// The list itself is the lock. The last 60 messages are copied into an array while it is held,
    /// so serializing the result later does not hold the lock.
    /// </summary>
    private static object[] Sohbet(Konuk k)
    {
        lock (k.Sohbet) return k.Sohbet.TakeLast(60)
            .Select(s => (object)new { studyo = s.Studyo, metin = s.Metin, zaman = s.Zaman }).ToArray();
    }

    /// <summary>Panel için konuğun altyazı ve dublaj bilgisi.</summary>
    private object AltyaziBilgisi(Konuk k)
    {
        // The guest's stored subtitle and dubbing choices are combined with the live state from
        // AltyaziDurumu.
        var ay = k.Ayar;
        var durum = _m.AltyaziDurumu(k.No);
        return new
        {
            acik = ay.Altyazi,
            dil = ay.AltyaziDili,
            dublaj = ay.Dublaj,
            dublajDili = ay.DublajDili,
            ses = ay.DublajSesi,
            konusmaDili = ay.KonusmaDili,
            calisiyor = durum.Calisiyor,
            kisik = durum.Kisik,
            dublajCaliyor = durum.DublajCaliyor,
            metin = durum.Metin,
            hata = durum.Hata
        };
    }

    /// <summary>
    /// Builds the full snapshot that GET /durum returns and that the socket pushes as t "durum". It
    /// is rebuilt on every call, so everything it reads is current at that moment.
    /// </summary>
    private object Durum() => new
    {
        surum = Guncelleme.DerlemeSurumu,
        konuk = _m.KonukSayisi,
        hazir = _m.MotorHazir && _m.Motor.Calisiyor,
        biçim = _m.Motor.VideoBicimi,
        panel = _m.Sinyal.Cevrimici,
        beklenen = _m.Sinyal.BekleyenKapatma,
        lisans = new { tur = Lisans.Durum.ToString(), gun = Lisans.DenemeKalanGun, alan = (string?)Lisans.Gecerli?.Sahip },
        giris = new { tur = _m.Ayarlar.Giris.Tur, kaynak = _m.Ayarlar.Giris.Kaynak, decklink = _m.Ayarlar.Giris.DeckLinkNo,
                      bicim = _m.Ayarlar.Giris.Bicim, durum = _m.GirisDurum },
        kismaDb = _m.Ayarlar.KismaDb,
        uzakErisim = TurnDurumu(),
        kopma = new
        {
            goruntu = _m.Ayarlar.KopmaGoruntu, ad = _m.Ayarlar.KopmaAd, gorsel = System.IO.Path.GetFileName(_m.Ayarlar.KopmaGorsel),
            zayifKbps = _m.Ayarlar.ZayifAgKbps
        },
        gorusmeKaydi = new { acik = _m.Ayarlar.GorusmeKaydi, gun = _m.Ayarlar.GorusmeGun },
        beklemeOdasi = _m.Ayarlar.BeklemeOdasi,
        altyaziGenel = new
        {
            kismaDb = _m.Ayarlar.DublajKismaDb,
            boyut = _m.Ayarlar.AltyaziBoyut,
            alt = _m.Ayarlar.AltyaziAltYuzde,
            diller = CallMotoru.KonusmaDilleri,
            altyaziDilleri = CallMotoru.KonusmaDilleri.ToDictionary(d => d, CallMotoru.AltyaziDilleri),
            dublajDilleri = CallMotoru.KonusmaDilleri.ToDictionary(d => d, CallMotoru.DublajDilleri),
            sesler = DublajSesi.Hepsi.Select(s => new { id = s.Id, ad = s.Ad, cinsiyet = s.Cinsiyet, tanim = s.Tanim })
        },
        lutlar = Lutlar(),
        aygitlar = Aygitlar(),
        konuklar = _m.Konuklar.Select(k => new
        {
            no = k.No, ad = k.Ad, etiket = k.Ayar.Etiket, gorunenAd = k.GorunenAd, kod = k.Baglanti,
            odadan = !k.Bagli && DateTime.UtcNow - k.SonSinyal < TimeSpan.FromSeconds(20),
            yayinda = k.Yayinda, olcum = k.Olcum, link = _m.Sinyal.LinkAdresi(k.No),
            linkBitis = _m.Sinyal.Link(k.No)?.Bitis,
            cikis = new
            {
                decklink = k.Ayar.DeckLinkNo, decklinkDurum = k.DeckLinkDurum,
                ndi = k.Ayar.Ndi, ndiAd = _m.NdiAdi(k), ndiDurum = k.NdiDurum,
                omt = k.Ayar.Omt, omtAd = _m.OmtAdi(k), omtDurum = k.OmtDurum,
                ses = k.Ayar.CikisSesi, db = k.Ayar.CikisDb
            },
            donus = new { cift = k.Ayar.DonusCifti, db = k.Ayar.DonusDb, diger = k.Ayar.DigerKonuklar,
                          goruntu = k.Ayar.DonusGoruntu, kalite = k.Ayar.DonusKalite },
            kip = k.Kip, kart = k.Kart, cihaz = k.Cihaz,
            hareketli = k.Bagli && k.Yonetilebilir, aygit = k.Aygit,
            sinir = new { enYuk = k.Ayar.EnYuk, enKbps = k.Ayar.EnKbps },
            kadraj = new { yakinlik = k.Ayar.Yakinlik, x = k.Ayar.KaymaX, y = k.Ayar.KaymaY },
            renk = k.Ayar.Renk, okunmamis = k.Okunmamis, sohbet = Sohbet(k),
            bekliyor = k.Bekliyor, beklemeSn = k.Bekliyor ? (int)(DateTime.UtcNow - k.BeklemeBas).TotalSeconds : 0,
            altyazi = AltyaziBilgisi(k), uyum = k.Ayar.Uyum, konusuyor = _m.Ses.KonusuyorMu(k.No),
            yerelKonusuyor = _m.Ses.YerelKonusuyor(k.No), yerelDinliyor = _m.Ses.YerelDinliyor(k.No)
        })
    };

    // ---------- akış ----------

    private async Task DurumYayAsync()
    {
        // tur counts the 50 ms ticks so that state can be sent on every second tick while levels
        // go out on every tick.
        int tur = 0;
        while (!_iptal.IsCancellationRequested)
        {
            // Cancelling _iptal ends the loop.
            try { await Task.Delay(50, _iptal.Token); } catch { break; }
            // When no panel is connected, nothing is built.
            if (_paneller.IsEmpty) continue;
            try
            {
                tur++;
                // Exchange reads and clears the change flag in one step, so a change reported
                // during the build is kept for the next round. State is therefore sent at most
                // every 100 ms, and only after a change.
                if (tur % 2 == 0 && Interlocked.Exchange(ref _durumDegisti, 0) == 1)
                    Yayinla(J(new { t = "durum", d = Durum() }));
                var ses = _m.Ses;
                // Each guest's two peak values, and the program peaks, are rounded to 4 decimals
                // to keep the JSON small.
                var konuklar = new double[_m.KonukSayisi][];
                for (int s = 0; s < konuklar.Length; s++)
                    konuklar[s] = new[] { Math.Round(ses.KonukTepe[s, 0], 4), Math.Round(ses.KonukTepe[s, 1], 4) };
                Yayinla(J(new { t = "sev", program = ses.ProgramTepe.Select(x => Math.Round(x, 4)), konuklar }));
            }
            catch (Exception ex)
            {
                // An error is logged and the loop goes on, so one failure does not stop the
                // meters.
                Gunluk.Yaz("Panel yayını: " + ex.Message);
            }
        }
    }

    // ---------- panel WebSocket ----------

    private readonly ConcurrentDictionary<PanelBaglantisi, byte> _paneller = new();
    /// <summary>
    /// Holds one panel socket together with its send lock, its cancel token and the number of sends
    /// in flight.
    /// </summary>
    private sealed class PanelBaglantisi
    {
        public required WebSocket Soket;
        /// <summary>Sokette aynı anda yalnız bir SendAsync çalışır.</summary>
        public readonly SemaphoreSlim Gonderim = new(1, 1);
        public readonly CancellationTokenSource Iptal = new();
        /// <summary>
        /// The number of sends that are running or waiting for the lock. When it is above 8, new
        /// messages are dropped, so a slow client cannot pile up an unlimited backlog.
        /// </summary>
        public int Bekleyen;
        /// <summary>
        /// Cancel can throw once the token source has been disposed, and that exception is ignored.
        /// </summary>
        public void Kapat() { try { Iptal.Cancel(); } catch { } }
        public async Task GonderAsync(byte[] v, WebSocketMessageType tur)
        {
            if (Volatile.Read(ref Bekleyen) > 8) return;
            Interlocked.Increment(ref Bekleyen);
            try
            {
                // Waiting uses the connection's own token, so Kapat also releases sends that are
                // still waiting for the lock.
                await Gonderim.WaitAsync(Iptal.Token);
                try
                {
                    // Messages for a socket that is no longer open are dropped without an error.
                    if (Soket.State == WebSocketState.Open)
                        await Soket.SendAsync(v, tur, true, Iptal.Token);
                }
                finally { Gonderim.Release(); }
            }
            catch { }
            finally { Interlocked.Decrement(ref Bekleyen); }
        }
    }

    private async Task PanelSoketAsync(HttpContext c)
    {
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        var p = new PanelBaglantisi { Soket = ws };
        // The linked token ends when either the whole server or this panel is cancelled, and both
        // the receive loop and the audio task watch it.
        var bagli = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token, p.Iptal.Token);
        try
        {
            _paneller[p] = 0;
            // WebBagla gives this panel a speaker handle for its microphone, a listener whose
            // choices decide what it hears, and a channel of outgoing audio packets.
            var (konusmaci, dinleyici, akis) = _m.Ses.WebBagla();
            var sesGonderen = Task.Run(async () =>
            {
                // dinleme bitince birkaç paket daha gönderilir
                int kuyruk = 0;
                try
                {
                    await foreach (var paket in akis.ReadAllAsync(bagli.Token))
                    {
                        // While the panel is listening to the program or to any guest, every
                        // packet is sent and the counter is reset to 10. When listening stops, the
                        // counter runs 10, 9 … 1 and those ten packets still go out. At 0 each
                        // packet is skipped and the counter stays 0.
                        if (dinleyici.Program || dinleyici.Konuklar.Count > 0) kuyruk = 10;
                        else if (kuyruk-- <= 0) { kuyruk = 0; continue; }
                        await p.GonderAsync(paket, WebSocketMessageType.Binary);
                    }
                }
                catch { }
            });
            try
            {
                // ilk durum doğrudan bu bağlantıya yollanır
                await p.GonderAsync(J(new { t = "durum", d = Durum() }), WebSocketMessageType.Text);
                // An incoming message may be at most 32 KB. A longer one fills the buffer without
                // an end of message, and the loop below then closes the connection.
                var tampon = new byte[32 * 1024];
                while (ws.State == WebSocketState.Open)
                {
                    int n = 0; WebSocketMessageType tur; bool tamam;
                    do
                    {
                        var alan = await ws.ReceiveAsync(tampon.AsMemory(n), bagli.Token);
                        tur = alan.MessageType; n += alan.Count; tamam = alan.EndOfMessage;
                    } while (tur != WebSocketMessageType.Close && !tamam && n < tampon.Length);
                    // A close frame, or a message that did not fit, ends the session.
                    if (tur == WebSocketMessageType.Close || !tamam) break;
                    if (tur == WebSocketMessageType.Binary)
                    {
                        // Binary frames are always microphone audio from the panel, and they are
                        // passed on without parsing.
                        SesSantrali.WebMikrofon(konusmaci, tampon.AsSpan(0, n));
                        continue;
                    }
                    // Text that is not valid JSON throws and reaches the outer catch, which ends
                    // this connection. Valid JSON that is not an object is skipped.
                    if (JsonNode.Parse(tampon.AsSpan(0, n)) is not JsonObject g) continue;
                    // A missing "k" gives 0, and "ac" counts only as a JSON true.
                    int k = I(g, "k") ?? 0; bool ac = B(g, "ac") == true;
                    switch (M(g, "t"))
                    {
                        // The guest number is checked before talk or listen changes, while
                        // dinleProgram needs no guest number.
                        case "konus" when _m.KonukVar(k): _m.Ses.Konus(konusmaci, k, ac); break;
                        case "dinle" when _m.KonukVar(k): _m.Ses.Dinle(dinleyici, k, ac); break;
                        case "dinleProgram": _m.Ses.ProgramDinle(dinleyici, ac); break;
                    }
                }
            }
            catch { }
            finally
            {
                // The order of cleanup matters. The connection is removed first so that broadcasts
                // stop, then cancelled so that the audio task ends, then detached from audio, and
                // only then is the audio task awaited before the token source is disposed.
                _paneller.TryRemove(p, out _);
                p.Kapat();
                _m.Ses.WebAyir(konusmaci, dinleyici);
                await sesGonderen;
            }
        }
        finally { bagli.Dispose(); }
    }

    /// <summary>Canlı görüntü akışı: k=donus ise dönüş akışı, değilse ızgara.</summary>
    private async Task VideoSoketAsync(HttpContext c)
    {
        // Any value other than "donus", including a missing one, selects the grid stream.
        string anahtar = c.Request.Query["k"];
        var akis = _video[anahtar == "donus" ? 1 : 0];
        // The streams are created in BaslatAsync, and before that both slots are null, so the
        // request gets 404.
        if (akis == null) { c.Response.StatusCode = 404; return; }
        using var ws = await c.WebSockets.AcceptWebSocketAsync();
        using var iptal = CancellationTokenSource.CreateLinkedTokenSource(_iptal.Token);
        // Abone gives a reader of frames and an ayril action that must run once to detach. The
        // finally block below runs it on every path.
        var okur = akis.Abone(out var ayril);
        // The client is not expected to send anything. This loop only waits for the close frame or
        // an error, then cancels the send loop.
        _ = Task.Run(async () =>
        {
            // istemci soketi kapatınca akış iptal edilir
            try
            {
                // The 64-byte buffer is enough because incoming data is discarded and only the
                // message type is read.
                var tampon = new byte[64];
                while (ws.State == WebSocketState.Open)
                    if ((await ws.ReceiveAsync(tampon, iptal.Token)).MessageType == WebSocketMessageType.Close)
                        break;
            }
            catch { }
            try { iptal.Cancel(); } catch { }
        });
        try
        {
            bool basladi = false;
            await foreach (var (baslik, veri) in okur.ReadAllAsync(iptal.Token))
            {
                if (okur.Count > 20) basladi = false;   // kuyruk birikince sonraki başlık karesine kadar atlanır
                if (!basladi && !baslik) continue;      // akış başlık karesiyle başlar
                basladi = true;
                var parca = new byte[veri.Length + 1];   // ilk bayt başlık işaretidir
                parca[0] = (byte)(baslik ? 1 : 0);
                Buffer.BlockCopy(veri, 0, parca, 1, veri.Length);
                // Frames are sent one at a time, and a send that fails or is cancelled ends the
                // stream through the catch.
                await ws.SendAsync(parca, WebSocketMessageType.Binary, true, iptal.Token);
            }
        }
        catch { }
        finally { ayril(); try { iptal.Cancel(); } catch { } }
    }

    /// <summary>
    /// Sends are started without being awaited, so one slow panel does not hold up the others or
    /// the DurumYayAsync loop. GonderAsync catches its own errors.
    /// </summary>
    private void Yayinla(byte[] v)
    {
        foreach (var p in _paneller.Keys) p.GonderAsync(v, WebSocketMessageType.Text);
    }
}
