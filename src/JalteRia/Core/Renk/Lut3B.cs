/*
 * Loads a colour lookup table from .cube, .3dl or Hald image files, samples colours through it,
 * and writes any colour function back out as .cube text. Oku checks the file size and picks a
 * parser by extension. Each parser produces a flat float grid in red-fastest order and passes it
 * to the private constructor. Ornekle maps an input colour through the input domain, then
 * interpolates either per channel (1D table) or trilinearly (3D table). CubeYaz samples a delegate
 * on a grid in that same red-fastest order. Bad input surfaces as InvalidDataException with a
 * short code message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;

namespace JalteRia.Core.Renk;

/// <summary>
/// Üç boyutlu renk arama tablosu. Okuduğu biçimler .cube, .3dl ve Hald (kare PNG/TIFF/JPEG) resimleridir.
/// </summary>
public sealed class Lut3B
{
    /// <summary>Okunacak dosyanın en büyük boyutu (40 MB).</summary>
    public const int EnCokDosya = 40 * 1024 * 1024;

    /// <summary>
    /// Grid values indexed as (r + N*(g + N*b))*3 + channel, so red varies fastest; empty for a 1D
    /// table.
    /// </summary>
    private readonly float[] _v;       // N*N*N*3
    /// <summary>
    /// Non-null only for a 1D table, and then Ornekle uses it instead of _v; N holds the 1D entry
    /// count.
    /// </summary>
    private readonly float[]? _tek;    // 1B .cube: n*3

    public int N { get; }

    public bool TekBoyutlu => _tek != null;

    // DOMAIN_MIN/MAX ile verilen giriş aralığı.
    private readonly double[] _alt = { 0, 0, 0 }, _ust = { 1, 1, 1 };

    /// <summary>
    /// A null domain keeps the field defaults 0 and 1 per channel.
    /// </summary>
    private Lut3B(int n, float[] v, double[] alt = null, double[] ust = null, float[]? tek = null)
    { N = n; _v = v; _tek = tek; if (alt != null) { _alt = alt; } if (ust != null) { _ust = ust; } }

    public void Ornekle(double r, double g, double b, out double or, out double og, out double ob)
    {
        // Maps each channel from [alt, ust] to [0,1] before lookup; values outside the domain
        // stick to the edge entries.
        r = Math.Clamp((r - _alt[0]) / (_ust[0] - _alt[0]), 0, 1); g = Math.Clamp((g - _alt[1]) / (_ust[1] - _alt[1]), 0, 1); b = Math.Clamp((b - _alt[2]) / (_ust[2] - _alt[2]), 0, 1);
        if (_tek != null)
        {
            or = Tek(r, 0); og = Tek(g, 1); ob = Tek(b, 2);
            return;
        }
        // With N=33, r=0.5 gives x=16 and a=0, so the node at index 16 is returned exactly.
        double x = r * (N - 1), y = g * (N - 1), z = b * (N - 1);
        int i = (int)x, j = (int)y, k = (int)z;
        // At r=1, x=N-1 would read one cell past the edge; dropping to N-2 gives a=1, which still
        // returns the last node.
        if (i >= N - 1) { i = N - 2; }
        if (j >= N - 1) { j = N - 2; }
        if (k >= N - 1) { k = N - 2; }
        double a = x - i, c = y - j, d = z - k;
        // Strides step one cell along red, green and blue in the flat array, matching the _v
        // layout.
        int o = (i + N * (j + N * k)) * 3, di = 3, dj = N * 3, dk = N * N * 3;
        Span<double> s = stackalloc double[3];
        for (int q = 0; q < 3; q++)
        {
            double x00 = _v[o + q] * (1 - a) + _v[o + di + q] * a;
            double x10 = _v[o + dj + q] * (1 - a) + _v[o + di + dj + q] * a;
            double x01 = _v[o + dk + q] * (1 - a) + _v[o + di + dk + q] * a;
            double x11 = _v[o + dj + dk + q] * (1 - a) + _v[o + di + dj + dk + q] * a;
            // Blends along red first, then green, then blue.
            s[q] = (x00 * (1 - c) + x10 * c) * (1 - d) + (x01 * (1 - c) + x11 * c) * d;
        }
        or = s[0]; og = s[1]; ob = s[2];
    }

    private double Tek(double v, int k)
    {
        // Uses the same edge handling as the 3D path: v=1 gives i=n-2 and a weight of 1 on the
        // last entry.
        double x = v * (_tek!.Length / 3 - 1); int i = Math.Min((int)x, _tek!.Length / 3 - 2);
        return _tek![i * 3 + k] * (1 - (x - i)) + _tek![(i + 1) * 3 + k] * (x - i);
    }

    public static Lut3B Oku(string yol)
    {
        // The size check comes before any parser reads the file.
        if (new FileInfo(yol).Length > EnCokDosya)
        {
            throw new InvalidDataException("boyut");
        }
        switch (Path.GetExtension(yol).ToLowerInvariant())
        {
            case ".png": case ".tif": case ".tiff": case ".jpg": case ".jpeg": return Hald(yol);
            case ".3dl": return UcDl(File.ReadLines(yol));
            case ".cube": return Cube(File.ReadLines(yol));
            default: throw new InvalidDataException("tur");
        }
    }

    public static Lut3B Cube(IEnumerable<string> satirlar)
    {
        int n3 = 0, n1 = 0;
        double[] alt = { 0, 0, 0 }, ust = { 1, 1, 1 };
        // Capacity 107811 is 33*33*33*3, enough for a common 33-sized cube without regrowing.
        var v = new List<float>(107811);
        foreach (string ham in satirlar)
        {
            string si = ham.Trim().TrimStart('\uFEFF');
            if (si.Length == 0 || si[0] == '#') { continue; }
            // Lines that start with a letter are keywords; unknown ones such as TITLE are skipped.
            // Data lines may start with a digit, sign or dot.
            if (char.IsLetter(si[0]))
            {
                string[] p = si.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0].ToUpperInvariant())
                {
                    case "LUT_3D_SIZE": n3 = Tam(p); break;
                    case "LUT_1D_SIZE": n1 = Tam(p); break;
                    case "DOMAIN_MIN": alt = Uc(p); break;
                    case "DOMAIN_MAX": ust = Uc(p); break;
                    case "LUT_3D_INPUT_RANGE": case "LUT_1D_INPUT_RANGE":
                        // A single input range is applied to all three channels.
                        if (p.Length >= 3) { double a = Sayi(p[1]), b = Sayi(p[2]); alt = new[] { a, a, a }; ust = new[] { b, b, b }; }
                        break;
                }
            }
            else
            {
                string[] p = si.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length >= 3)
                {
                    for (int q = 0; q < 3; q++) { v.Add((float)Sayi(p[q])); }
                    // Caps the value count at a 129-sized cube, which matches the largest
                    // LUT_3D_SIZE accepted below.
                    if (v.Count > 129 * 129 * 129 * 3) { throw new InvalidDataException("boyut"); }
                }
            }
        }
        // The !(>) form also rejects an empty or inverted domain.
        for (int q = 0; q < 3; q++) { if (!(ust[q] > alt[q])) { throw new InvalidDataException("domain"); } }
        if (n3 >= 2 && n3 <= 129 && v.Count >= n3 * n3 * n3 * 3)
        {
            int sapma = v.Count - n3 * n3 * n3 * 3;
            // When a 1D shaper block comes before the 3D data, the 3D part is the tail. Example:
            // n1=1024, n3=33 gives sapma=3072, so reading starts after the shaper values. Only the
            // 3D part is kept.
            return new Lut3B(n3, v.GetRange(n1 > 0 && sapma > 0 ? sapma : 0, n3 * n3 * n3 * 3).ToArray(), alt, ust);
        }
        if (n1 >= 2 && n1 <= 65536 && v.Count >= n1 * 3)
        { return new Lut3B(n1, Array.Empty<float>(), alt, ust, v.GetRange(0, n1 * 3).ToArray()); }
        throw new InvalidDataException("bicim");
    }

    private static Lut3B UcDl(IEnumerable<string> satirlar)
    {
        var v = new List<double>();
        int arti = 0;
        foreach (string ham in satirlar)
        {
            string si = ham.Trim();
            // Header keywords and comments are skipped; only numeric rows count.
            if (si.Length == 0 || si[0] == '#' || char.IsLetter(si[0])) { continue; }
            string[] p = si.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
            // The first row with more than three numbers is taken as the input mesh line and not
            // as colour data.
            if (p.Length > 3 && arti == 0) { arti = p.Length; continue; }
            if (p.Length < 3) { continue; }
            for (int q = 0; q < 3; q++) { v.Add(Sayi(p[q])); }
            if (v.Count > 129 * 129 * 129 * 3) { throw new InvalidDataException("boyut"); }
        }
        // The side length is inferred from the triplet count: 35937 triplets give n=33. A count
        // that is not a perfect cube is rejected.
        int n = (int)Math.Round(Math.Cbrt(v.Count / 3.0));
        // This check also stops an empty file before v.Max, which would throw on an empty list.
        if (n < 2 || n * n * n * 3 != v.Count) { throw new InvalidDataException("bicim"); }
        double m = v.Max();
        // Integer tables are scaled by their inferred bit depth. Example: a maximum of 1000 falls
        // in the 1023 band, so every value is divided by 1023.
        double olc = m <= 1.01 ? 1 : m <= 255 ? 255 : m <= 1023 ? 1023 : m <= 4095 ? 4095 : 65535;
        var o = new float[v.Count];
        int i = 0;
        // File order has blue varying fastest; the target index reorders it so red varies fastest.
        for (int kirmizi = 0; kirmizi < n; kirmizi++)
            for (int yesil = 0; yesil < n; yesil++)
                for (int mavi = 0; mavi < n; mavi++, i++)
                    for (int q = 0; q < 3; q++) { o[(kirmizi + n * (yesil + n * mavi)) * 3 + q] = (float)(v[i * 3 + q] / olc); }
        return new Lut3B(n, o);
    }

    private static Bitmap Resim(string yol)
    {
        // GDI+ load failures are rethrown as InvalidDataException, like the other format errors.
        try { return new Bitmap(yol); }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or ExternalException)
        { throw new InvalidDataException("resim"); }
    }

    private static Lut3B Hald(string yol)
    {
        using var resim = Resim(yol);
        int n = (int)Math.Round(Math.Cbrt(resim.Width));
        // A Hald image of level n is n³ pixels on each side and holds a cube of side n². Example:
        // n=8 gives a 512×512 image and a 64-sized cube.
        if (resim.Width != resim.Height || n * n * n != resim.Width || n < 2 || n > 12) { throw new InvalidDataException("hald"); }
        int n2 = n * n;
        var v = new float[n2 * n2 * n2 * 3];
        var data = resim.LockBits(new Rectangle(0, 0, resim.Width, resim.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Stride can include row padding, so rows are copied one at a time and pixels are
            // indexed from the row start.
            var satir = new byte[data.Stride];
            for (int y = 0, idx = 0; y < resim.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, satir, 0, data.Stride);
                // Pixels are read row by row, which matches the red-fastest layout of _v, so no
                // reordering is needed.
                for (int x = 0; x < resim.Width && idx < n2 * n2 * n2; x++, idx++)
                {
                    // Format24bppRgb stores bytes as blue, green, red; 2-k reverses them into r,
                    // g, b.
                    for (int k = 0; k < 3; k++) { v[idx * 3 + k] = satir[x * 3 + 2 - k] / 255f; }  // BGR
                }
            }
        }
        finally { resim.UnlockBits(data); }
        return new Lut3B(n2, v);
    }

    private static int Tam(string[] p)
    { if (p.Length <= 1 || !int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { throw new InvalidDataException("bicim"); } return n; }

    private static double[] Uc(string[] p)
    { if (p.Length < 4) { throw new InvalidDataException("bicim"); } return new[] { Sayi(p[1]), Sayi(p[2]), Sayi(p[3]) }; }

    private static double Sayi(string s)
    { if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) || !double.IsFinite(x)) { throw new InvalidDataException("sayi"); } return x; }

    /// <summary>Verilen renk işlemini n×n×n bir küpte örnekleyip .cube metni olarak yazar.</summary>
    public static string CubeYaz(string baslik, Islem islem, int n = 33)
    {
        var sb = new StringBuilder(n * n * n * 24);
        // Double quotes in the title become apostrophes so the quoted TITLE value stays well
        // formed.
        sb.Append("TITLE \"").Append(baslik.Replace("\"", "'")).Append("\"\nLUT_3D_SIZE ").Append(n).Append('\n');
        Span<char> t = stackalloc char[16];
        // Blue is the outer loop and red the inner one, giving the red-fastest order that Cube
        // reads back.
        for (int b = 0; b < n; b++)
            for (int g = 0; g < n; g++)
                for (int r = 0; r < n; r++)
                {
                    // Grid coordinates run over 0..1. Example: n=33, r=16 gives 0.5.
                    double kr = r / (n - 1.0), kg = g / (n - 1.0), kb = b / (n - 1.0);
                    islem(ref kr, ref kg, ref kb);
                    Yaz(sb, t, kr); sb.Append(' '); Yaz(sb, t, kg); sb.Append(' '); Yaz(sb, t, kb); sb.Append('\n');
                }
        return sb.ToString();
    }

    private static void Yaz(StringBuilder sb, Span<char> t, double v)
    { v = Math.Clamp(v, 0, 1); v.TryFormat(t, out int n, "0.#####", CultureInfo.InvariantCulture); sb.Append(t[..n]); }

    /// <summary>
    /// Receives a normalized colour and replaces it in place with the transformed colour.
    /// </summary>
    public delegate void Islem(ref double r, ref double g, ref double b);
}
