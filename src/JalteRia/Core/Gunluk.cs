/*
 * Appends a timestamped line to a per-day file in the log folder under Ayarlar.VeriKoku. One lock
 * keeps writers in order, and any failure to write is silently dropped.
 */
using System.IO;

namespace JalteRia.Core;

/// <summary>Günlük dosyası: VeriKoku\log\call-YYYY-MM-DD.log</summary>
public static class Gunluk
{
    private static readonly object _k = new();

    public static void Yaz(string s)
    {
        try
        {
            lock (_k)
            {
                var d = Path.Combine(Ayarlar.VeriKoku, "log");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, $"call-{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
