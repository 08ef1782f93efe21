/*
 * Holds one color correction setting and applies it to single RGB pixels. Duzelt pulls every value
 * into range, and Kopya makes an independent copy. Uygula works in a fixed order: basic stage,
 * then LUT blend, then lift/gamma/gain wheels with hue and saturation, then a final clamp. Each
 * stage runs only when its flag shows a non-neutral value. The flags are excluded from JSON.
 */
using System.Text.Json.Serialization;

namespace JalteRia.Core.Renk;

/// <summary>Temel ayarlar, renk tekerleri ve LUT'tan oluşan renk düzeltme ayarı.</summary>
public sealed class RenkAyari
{
    public bool Acik { get; set; } = true;
    public string Lut { get; set; } = "";
    public double LutGuc { get; set; } = 1;

    public double Isi { get; set; }
    public double RenkTonu { get; set; }
    public double Pozlama { get; set; }
    public double Kontrast { get; set; }
    public double Siyah { get; set; }
    public double Beyaz { get; set; } = 1;

    public double Ton { get; set; }
    public double Doygunluk { get; set; }
    public double[] Lift { get; set; } = new double[3];
    public double[] Gamma { get; set; } = new double[3];
    public double[] Gain { get; set; } = { 1, 1, 1 };

    [JsonIgnore]
    public bool TemelVar =>
        Isi != 0 || RenkTonu != 0 || Pozlama != 0 || Kontrast != 0 || Siyah != 0 || Beyaz != 1;

    [JsonIgnore]
    public bool TekerVar =>
        Ton != 0 || Doygunluk != 0
        || Lift.Any(x => x != 0)
        || Gamma.Any(x => x != 0)
        || Gain.Any(x => x != 1);

    [JsonIgnore]
    public bool LutVar => Lut.Length > 0 && LutGuc > 0;

    [JsonIgnore]
    public bool Etkin => Acik && (TemelVar || TekerVar || LutVar);

    public RenkAyari Kopya()
    {
        // MemberwiseClone shares the arrays, so each is cloned separately; otherwise editing the
        // copy's wheels would also change the original.
        var kopya = (RenkAyari)MemberwiseClone();
        kopya.Lift = (double[])Lift.Clone();
        kopya.Gamma = (double[])Gamma.Clone();
        kopya.Gain = (double[])Gain.Clone();
        return kopya;
    }

    /// <summary>Değerleri geçerli aralıklara çeker; sayı olmayanlar nötr değere döner.</summary>
    public RenkAyari Duzelt()
    {
        Lut ??= "";
        LutGuc = Sinirla(LutGuc, 0, 1, 1);
        Isi = Sinirla(Isi, -1, 1, 0);
        RenkTonu = Sinirla(RenkTonu, -1, 1, 0);
        Pozlama = Sinirla(Pozlama, -2, 2, 0);
        Kontrast = Sinirla(Kontrast, -1, 1, 0);
        Siyah = Sinirla(Siyah, -0.3, 0.3, 0);
        Beyaz = Sinirla(Beyaz, 0.5, 1.5, 1);
        Ton = Sinirla(Ton, -1, 1, 0);
        Doygunluk = Sinirla(Doygunluk, -1, 1, 0);
        Lift = DiziSinirla(Lift, 0);
        Gamma = DiziSinirla(Gamma, 0);
        Gain = DiziSinirla(Gain, 1);
        return this;
    }

    /// <summary>Bir pikselin 0..1 aralığındaki RGB değerlerine düzeltmeyi uygular.</summary>
    public void Uygula(ref double r, ref double g, ref double b, Lut3B lut)
    {
        if (TemelVar)
        {
            // Isı/renk tonu kanal kazançları; parlaklık korunarak pozlama uygulanır.
            var kr = 1 + Isi * 0.25 + RenkTonu * 0.08;
            var kg = 1 - RenkTonu * 0.16;
            var kb = 1 - Isi * 0.25 + RenkTonu * 0.08;
            var parlaklik = 0.2126 * kr + 0.7152 * kg + 0.0722 * kb;
            // Dividing by the weighted luminance of the gains keeps warmth from shifting
            // brightness. For example, Isi=1 gives gains 1.25/1/0.75 and parlaklik ≈1.035, so
            // kazanc ≈0.966 at Pozlama 0. Pozlama=2 doubles the result.
            var kazanc = Math.Pow(2, Pozlama * 0.5) / parlaklik;
            r *= kr * kazanc;
            g *= kg * kazanc;
            b *= kb * kazanc;

            // The 0.05 floor keeps the division away from zero or negative ranges. Siyah 0.1 and
            // Beyaz 0.9 map 0.1 to 0 and 0.9 to 1.
            var aralik = Math.Max(0.05, Beyaz - Siyah);
            r = (r - Siyah) / aralik;
            g = (g - Siyah) / aralik;
            b = (b - Siyah) / aralik;

            if (Kontrast != 0)
            {
                // Negative contrast is scaled by 0.7, so Kontrast -1 gives a slope of 0.3 around
                // the 0.435 pivot instead of flattening to it.
                var egim = Kontrast >= 0 ? 1 + Kontrast : 1 + Kontrast * 0.7;
                r = 0.435 + (r - 0.435) * egim;
                g = 0.435 + (g - 0.435) * egim;
                b = 0.435 + (b - 0.435) * egim;
            }
            r = Math.Clamp(r, 0, 1);
            g = Math.Clamp(g, 0, 1);
            b = Math.Clamp(b, 0, 1);
        }

        // The blend is linear, so LutGuc 0.5 lands halfway between the input and the LUT output.
        if (lut != null && LutGuc > 0)
        {
            lut.Ornekle(r, g, b, out var lr, out var lg, out var lb);
            r += (lr - r) * LutGuc;
            g += (lg - g) * LutGuc;
            b += (lb - b) * LutGuc;
        }

        if (TekerVar)
        {
            r = Kanal(r, 0);
            g = Kanal(g, 1);
            b = Kanal(b, 2);

            // Parlaklık korunarak ton döndürme ve doygunluk.
            var aci = Ton * Math.PI;
            var doyum = 1 + Doygunluk;
            var cos = Math.Cos(aci);
            var sin = Math.Sin(aci);
            var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            var db = b - luma;
            var dr = r - luma;
            var yeniB = (db * cos - dr * sin) * doyum;
            var yeniR = (db * sin + dr * cos) * doyum;
            r = luma + yeniR;
            b = luma + yeniB;
            // Green is solved from the luma equation so the pixel keeps its original luma after
            // red and blue are rotated and scaled.
            g = (luma - 0.2126 * r - 0.0722 * b) / 0.7152;
        }

        r = Math.Clamp(r, 0, 1);
        g = Math.Clamp(g, 0, 1);
        b = Math.Clamp(b, 0, 1);
    }

    private double Kanal(double v, int i)
    {
        v = Math.Clamp(v, 0, 1);
        // Lift raises a value toward 1 in proportion to its distance from 1. With Lift 0.2, an
        // input of 0 becomes 0.2 and 1 stays 1.
        v += Lift[i] * (1 - v);
        v *= Gain[i];
        // The exponent is 2^(-2·Gamma), so Gamma 0.5 gives 0.5 (brighter midtones) and Gamma -0.5
        // gives 2.
        return Math.Pow(Math.Clamp(v, 0, 1), Math.Pow(2, -Gamma[i] * 2));
    }

    internal static double Sinirla(double v, double enAz, double enCok, double yok)
    {
        // NaN or infinite input returns the neutral value rather than a clamped bound.
        if (!double.IsFinite(v)) return yok;
        return Math.Clamp(v, enAz, enCok);
    }

    internal static double[] DiziSinirla(double[] d, double notr)
    {
        var sonuc = new[] { notr, notr, notr };
        // A null or short array is padded with the neutral value. The allowed range is neutral ±1,
        // so Lift and Gamma fall in -1..1 and Gain in 0..2.
        for (var i = 0; i < 3 && d != null && i < d.Length; i++)
            sonuc[i] = Sinirla(d[i], notr - 1, notr + 1, notr);
        return sonuc;
    }
}
