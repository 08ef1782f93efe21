using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteRia.Core.Engine;

/// <summary>AMCP komut yardımcıları.</summary>
public static class Amcp
{
    /// <summary>AMCP komut satırı tek satır olmak zorunda; satır sonlarını at.</summary>
    public static string Temizle(string komut) =>
        (komut ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace("\0", "").Trim();

    /// <summary>AMCP parametresi tırnak içine alınır; içteki tırnak/ters slaş kaçırılır.</summary>
    public static string Tirnak(string deger)
    {
        // AMCP parametresi tek satırdır; parametreden gelen \r\n kesilir.
        var d = (deger ?? "").Replace("\r", "").Replace("\n", "").Replace("\0", "");
        // Backslashes are doubled before quotes are escaped; reversing the order would double the
        // backslash added in front of each quote.
        return "\"" + d.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>Windows yolunu ileri slaşlarla tırnak içinde verir.</summary>
    public static string Yol(string yol) => Tirnak(yol.Replace('\\', '/'));

    /// <summary>
    /// Any reply starting with 200, 201 or 202 counts as success, after leading whitespace is
    /// trimmed; null or empty counts as failure.
    /// </summary>
    public static bool Basarili(string cevap)
    {
        var t = (cevap ?? "").TrimStart();
        return t.StartsWith("200") || t.StartsWith("201") || t.StartsWith("202");
    }

    /// <summary>Komutlarda nokta ondalık zorunlu; bölgesel sistemlerde InvariantCulture ile üret.</summary>
    public static string Sayi(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Günlüğe/arayüze düşen AMCP satırındaki akış adreslerini maskele; sorgu parametreleri ve
    /// (HTTP dışı adreslerde) son ayraçtan sonraki yayın anahtarı gizlenir.
    /// </summary>
    public static string Maskele(string komut) =>
        Regex.Replace(komut,
            @"(?i)\b(rtmp[a-z]*|srt|udp|rtsp|rist|https?)://[^\s""]+",
            m =>
            {
                var adres = m.Value;
                var http = m.Groups[1].Value.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                // Sorgu parametreleri anahtar taşıyabilir; gizle.
                var parametre = adres.IndexOf('?');
                if (parametre > 0) adres = adres[..parametre] + "?****";
                // HTTP adreslerinde yalnız parametreler gizlenir.
                if (http) return adres;
                var son = adres.LastIndexOf('/');
                // Son ayraç şemanın içindeyse adres olduğu gibi kalır.
                return son > 8 ? adres[..(son + 1)] + "****" : adres;
            });
}

/// <summary>
/// AMCP over RAW TCP. İstemci protokolü: komut yaz; cevap 201 ise bir satır daha,
/// 200 ise boş satıra kadar oku. Tek eşzamanlı komut kuralı için kilit.
/// </summary>
public sealed class AmcpIstemci : IDisposable
{
    /// <summary>
    /// These three fields are replaced together on connect and cleared together in Kapat, so a
    /// command sees either a full connection or none.
    /// </summary>
    private TcpClient? _tcp;
    private CrlfOkuyucu? _okur;
    private StreamWriter? _yazar;
    private readonly SemaphoreSlim _kilit = new(1, 1);
    private readonly int _port;

    /// <summary>Her komut/cevap çifti göstergede canlı izlensin diye.</summary>
    public event Action<string, string>? KomutGonderildi;

    public AmcpIstemci(int port) => _port = port;

    public bool Bagli => _tcp?.Connected == true;

    public async Task BaglanAsync(TimeSpan zamanAsimi, Func<bool>? motorKapandi = null)
    {
        // Retries every 300 ms until the deadline, so an engine that is still starting gets time
        // to open its port.
        var son = DateTime.UtcNow + zamanAsimi;
        Exception? hata = null;
        while (DateTime.UtcNow < son)
        {
            // Motor süreci kapandıysa beklemeyi bırak.
            if (motorKapandi?.Invoke() == true)
                throw new InvalidOperationException(
                    $"selvabex Engine açılırken kapandı ({_port} portu açılmadı).", hata);
            TcpClient? tcp = null;
            try
            {
                tcp = new TcpClient { NoDelay = true };
                await tcp.ConnectAsync("127.0.0.1", _port);
                var akis = tcp.GetStream();
                // The reader and writer share the stream; _tcp is set last, so Bagli becomes true
                // only after both exist.
                _okur = new CrlfOkuyucu(akis);
                _yazar = new StreamWriter(akis, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                _tcp = tcp;
                return;
            }
            catch (Exception ex)
            {
                tcp?.Dispose();
                hata = ex;
                await Task.Delay(300);
            }
        }
        throw new InvalidOperationException($"selvabex Engine {_port} portunda cevap vermedi.", hata);
    }

    /// <summary>Komutu gönder, cevabın ilk satırını döndür (200/202 veya 201 gövdesiyle).</summary>
    public async Task<string> GonderAsync(string komut, int zamanAsimiMs = 8000)
    {
        // Cleaned before taking the lock, so line breaks inside the command can never split it
        // into two protocol lines.
        komut = Amcp.Temizle(komut);
        await _kilit.WaitAsync();
        try
        {
            // No socket means a protocol-style error reply comes back instead of an exception, so
            // callers can always test the result with Amcp.Basarili.
            if (_yazar is null || _okur is null) return "500 BAGLI DEGIL";
            await _yazar.WriteLineAsync(komut);
            var okuma = OkuAsync();
            var bitis = await Task.WhenAny(okuma, Task.Delay(zamanAsimiMs));
            // On timeout the pending read is abandoned and may still use the old reader; dropping
            // the connection keeps a late reply from being read as the answer to the next command.
            if (bitis != okuma)
            {
                // Cevap akışı artık güvenilmez; bağlantıyı kapatıp arka planda yeniden bağlan.
                Kapat();
                // The background reconnect runs without the lock and sets the fields on its own; a
                // command sent before it finishes gets "500 BAGLI DEGIL".
                _ = Task.Run(() => BaglanAsync(TimeSpan.FromSeconds(10)));
                return "504 ZAMAN ASIMI";
            }
            var cevap = await okuma;
            // The event gets the masked command, so stream keys never reach the live display; the
            // reply is passed through unchanged.
            KomutGonderildi?.Invoke(Amcp.Maskele(komut), cevap);
            return cevap;
        }
        catch (Exception ex) { return "500 " + ex.Message; }
        finally { _kilit.Release(); }
    }

    /// <summary>
    /// Cevabı satır satır oku. Ayırıcı CR-LF'dir. 201 cevabında bir sonraki satır,
    /// 200 cevabında boş satıra kadar gelen satırlar eklenir.
    /// </summary>
    private async Task<string> OkuAsync()
    {
        var bas = await _okur!.SatirAsync();
        // Baştaki boş satırları (en çok 8 tane) atla.
        const int AraSiniri = 8;
        // Skips at most 8 empty lines; after that an empty line is returned as the reply and no
        // code prefix will match.
        for (var araSayisi = 0; bas.Length == 0 && araSayisi < AraSiniri; araSayisi++)
            bas = await _okur!.SatirAsync();
        var sb = new StringBuilder(bas);
        if (bas.StartsWith("201"))
        {
            // 201: sonuç bir sonraki satırda gelir.
            sb.Append('\n').Append(await _okur!.SatirAsync());
        }
        else if (bas.StartsWith("200"))
        {
            string satir;
            // For 200 the loop runs until an empty line; if the connection closes first, the
            // IOException becomes a "500" reply.
            while ((satir = await _okur!.SatirAsync()).Length > 0)
                sb.Append('\n').Append(satir);
        }
        return sb.ToString();
    }

    private void Kapat()
    {
        try { _tcp?.Close(); } catch { }
        _tcp = null; _okur = null; _yazar = null;
    }

    public void Dispose() => Kapat();
}

/// <summary>
/// AMCP satırlarını CRLF ayırıcıyla ve UTF-8 olarak okur; akıştan gelen her parça
/// çözülüp bekleyen metne eklenir.
/// </summary>
internal sealed class CrlfOkuyucu
{
    private readonly Stream _akis;
    private readonly byte[] _bayt = new byte[64 * 1024];
    /// <summary>
    /// Four extra chars leave room for a character whose bytes were split across reads and are
    /// released by the decoder with the next chunk.
    /// </summary>
    private readonly char[] _kar = new char[64 * 1024 + 4];   // çözücüde kalan kuyruk dahil — taşırmasın
    private readonly StringBuilder _bekleyen = new();
    /// <summary>
    /// One decoder is kept for the whole connection, so a UTF-8 sequence split between two reads is
    /// still decoded correctly.
    /// </summary>
    private readonly Decoder _cozucu = new UTF8Encoding(false).GetDecoder();

    public CrlfOkuyucu(Stream akis) => _akis = akis;

    /// <summary>Ayırıcı CR-LF; LF tek başına ayırıcı SAYILMAZ.</summary>
    public async Task<string> SatirAsync()
    {
        while (true)
        {
            var ix = CrLf();
            if (ix >= 0)
            {
                var satir = _bekleyen.ToString(0, ix);
                // Removes the CR-LF along with the line; any text after it stays buffered for the
                // next call.
                _bekleyen.Remove(0, ix + 2);
                return satir;
            }
            var n = await _akis.ReadAsync(_bayt);
            if (n <= 0)
            {
                throw new IOException("selvabex Engine bağlantısı kapandı.");
            }
            var c = _cozucu.GetChars(_bayt, 0, n, _kar, 0);
            _bekleyen.Append(_kar, 0, c);
        }
    }

    private int CrLf()
    {
        // Scans from the start on every call, so a long reply read in many chunks is searched
        // again each time.
        for (var i = 0; i < _bekleyen.Length - 1; i++)
            if (_bekleyen[i] == '\r' && _bekleyen[i + 1] == '\n') return i;
        return -1;
    }
}
