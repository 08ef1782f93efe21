/*
 * Writes a 2-second, 48 kHz, 16-bit stereo PCM WAV file holding a very quiet 25 Hz sine tone into
 * the given folder and returns its path. An existing file of the exact expected size is reused.
 * Any failure returns null.
 */
using System.IO;

namespace Selvabex.Konusma;

public static class DublajTonu
{
    public static string? Hazirla(string klasor)
    {
        try
        {
            Directory.CreateDirectory(klasor);
            var yol = Path.Combine(klasor, "dublaj-tetik.wav");

            // 2 sn'lik stereo ton zaten yazılmışsa yeniden yazılmaz
            if (File.Exists(yol) && new FileInfo(yol).Length == 384044) return yol;

            // There are 96000 sample frames for 2 seconds. Each frame is 4 bytes (two 16-bit
            // channels), so the data is 384000 bytes and the whole file is 384044 with the 44-byte
            // header.
            int n = 48000 * 2;
            using var w = new BinaryWriter(File.Create(yol));
            w.Write("RIFF"u8);
            // The RIFF size is the file length minus 8 bytes: 36 + 384000 = 384036.
            w.Write(36 + n * 4);
            w.Write("WAVE"u8);
            w.Write("fmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)2);
            w.Write(48000);
            w.Write(48000 * 4);
            w.Write((short)4);
            w.Write((short)16);
            w.Write("data"u8);
            w.Write(n * 4);
            // Each frame writes the same sample twice, left then right. The peak amplitude of 16
            // is tiny compared with the 16-bit range.
            for (int i = 0; i < n; i++)
            {
                // 25 Hz, çok düşük genlikli ton
                short s = (short)Math.Round(16 * Math.Sin(2 * Math.PI * 25 * i / 48000.0));
                w.Write(s);
                w.Write(s);
            }
            return yol;
        }
        catch { return null; }
    }
}
