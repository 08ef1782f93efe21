/*
 * Keeps a signed JSON permit file that a later process can check once. Baslat stores the approval
 * kind, writes the file and rewrites it every minute under a lock, and returns a per-instance
 * random secret. Dogrula checks the secret's hash, an HMAC keyed from the machine identity, the
 * age and the kind, then deletes the file. GeriAl stops the refresh and removes the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selvabex.Lisanslama;

// Çökme için geri alınabilir yaşam izni. İmzalı ve makineye bağlı
// olduğundan kopyalamak işe yaramaz; silmek yalnızca izni düşürür.
public sealed class CokmeIzni
{
    /// <summary>
    /// Maximum accepted age in seconds. Since the file is rewritten every 60 s, a running process
    /// keeps it far younger than this.
    /// </summary>
    private const long Omur = 1800; // 30 dakika

    private readonly string _yol;
    private readonly byte[] _anahtar;
    private readonly Func<long> _simdi;
    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters. Only its SHA-256 goes into the file, so
    /// Dogrula succeeds only for a caller handed this value.
    /// </summary>
    private readonly string _gizli = Convert.ToHexString(
        RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    private readonly object _kilit = new();
    private Timer? _zamanlayici;
    private string _onay = "";
    private bool _kapali;

    public CokmeIzni(string veriKoku, string makineKimligi, Func<long>? simdi = null)
    {
        _yol = Path.Combine(veriKoku, ".calisma");
        // The HMAC key is derived from the machine identity, so a file signed on another machine
        // fails Dogrula.
        _anahtar = SHA256.HashData(Encoding.UTF8.GetBytes("selvabex-cokme-1|" + makineKimligi));
        _simdi = simdi ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Signs the text "ozet|an|onay". For an = 1000 and onay "lisans", the HMAC input ends with
    /// "|1000|lisans".
    /// </summary>
    private string Imza(string ozet, long an, string onay) =>
        Convert.ToHexString(HMACSHA256.HashData(_anahtar,
            Encoding.UTF8.GetBytes(ozet + "|" + an + "|" + onay)));

    private static string Ozet(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    public string? Dogrula(string gizli)
    {
        Belge? b = null;
        try
        {
            if (File.Exists(_yol))
                b = JsonSerializer.Deserialize<Belge>(File.ReadAllText(_yol));
        }
        catch { }
        if (b == null || string.IsNullOrEmpty(gizli) ||
            b.ozet != Ozet(gizli) || b.imza != Imza(b.ozet, b.an, b.onay))
            return null;
        long yas = _simdi() - b.an;
        // The timestamp may be up to 120 s ahead (clock skew) or up to 1800 s old, and only
        // "lisans" or "deneme" pass.
        if (yas < -120 || yas > Omur || (b.onay != "lisans" && b.onay != "deneme"))
            return null;
        Sil(); // bildirilen bir kez sayılır
        return b.onay;
    }

    public string Baslat(string onay)
    {
        _onay = onay;
        Yaz();
        // The first tick comes after one minute, so the Yaz call just before makes the file exist
        // immediately.
        _zamanlayici = new Timer(_ => Yaz(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        return _gizli;
    }

    // Yenilemeyi durdurur ve izni siler.
    public void GeriAl()
    {
        lock (_kilit)
        {
            // The flag is set under the same lock Yaz takes, so a timer tick waiting on the lock
            // returns without recreating the deleted file.
            _kapali = true;
            _zamanlayici?.Dispose();
            Sil();
        }
    }

    public void Kapat() => GeriAl();

    private void Yaz()
    {
        lock (_kilit)
        {
            if (_kapali) return;
            try
            {
                string oz = Ozet(_gizli);
                long an = _simdi();
                Directory.CreateDirectory(Path.GetDirectoryName(_yol)!);
                // Writing to a side file and then moving it over the target means a reader never
                // sees half-written JSON.
                string gecici = _yol + ".yeni";
                File.WriteAllText(gecici, JsonSerializer.Serialize(
                    new Belge(oz, an, _onay, Imza(oz, an, _onay))));
                File.Move(gecici, _yol, true);
            }
            catch { }
        }
    }

    private void Sil()
    {
        try { File.Delete(_yol); } catch { }
    }

    /// <summary>
    /// The lowercase property names become the JSON keys. Missing fields deserialize as null and
    /// fail the comparisons in Dogrula.
    /// </summary>
    private sealed record Belge(string? ozet, long an, string? onay, string? imza);
}
