using System.Net;
using System.Text;
using JalteRia.Core;
using JalteRia.Core.Renk;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>LUT kitaplığı (/api/lut*), konuğun renk ayarı (/api/konuk/n/renk*) ve motorun LUT'u,
/// Lut3B'nin okuma kuralları. Hald resimleri GDI+ ister (yalnız Windows): onlara girilmez.</summary>
public class RenkLutTests
{
    /// <summary>Renkleri ters çeviren 2'lik küp (kırmızı en hızlı).</summary>
    internal const string Kup = "LUT_3D_SIZE 2\n1 1 1\n0 1 1\n1 0 1\n0 0 1\n1 1 0\n0 1 0\n1 0 0\n0 0 0\n";
    private const string Ters = "TITLE \"Ters\"\n" + Kup;

    /// <summary>Kitaplıkta kullanıcı tablosu bırakmaz (veri klasörü süreç boyunca ortak).</summary>
    private static void Bosalt()
    {
        foreach (var l in LutKitapligi.Liste().Where(l => !l.Hazir))
            LutKitapligi.Sil(l.Kimlik);
    }

    private static (double, double, double) Ornek(Lut3B lut, double r, double g, double b)
    {
        lut.Ornekle(r, g, b, out var or, out var og, out var ob);
        return (Math.Round(or, 3), Math.Round(og, 3), Math.Round(ob, 3));
    }

    [Fact]
    public async Task LutIceAktarilirAdiDegisirDisaAktarilirSilinir()
    {
        await using var m = await PanelOturumu.MotorAsync();
        using var p = await PanelOturumu.AcAsync(m);
        Bosalt();

        Assert.Equal("Ters", (string?)(await p.PostAsync("lut", new { ad = "Ters", cube = Ters })).Govde!["kimlik"]);
        // A file sent as base64 keeps its name, made free with a number.
        var veri = Convert.ToBase64String(Encoding.UTF8.GetBytes(Ters));
        Assert.Equal("Ters (2)", (string?)(await p.PostAsync("lut", new { ad = "Ters.cube", veri })).Govde!["kimlik"]);
        var liste = (await p.GetAsync("lut")).Govde!["liste"]!.AsArray();
        Assert.Equal(new[] { "Ters", "Ters (2)" }, liste.TakeWhile(l => !(bool)l!["hazir"]!).Select(l => (string)l!["kimlik"]!));
        Assert.Contains(liste, l => (string?)l!["kimlik"] == "@sinema");

        var (kod, g) = await p.PostAsync("lut/ad", new { kimlik = "Ters (2)", ad = "Ters" });
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("hata_gecersiz")), (kod, (string?)g!["hata"]));
        Assert.Equal("Negatif 1", (string?)(await p.PostAsync("lut/ad", new { kimlik = "Ters (2)", ad = "Negatif/1" })).Govde!["kimlik"]);

        using (var dosya = await p.HamAsync("lut/dosya?kimlik=" + Uri.EscapeDataString("Negatif 1")))
        {
            Assert.Equal(Ters, await dosya.Content.ReadAsStringAsync());
            Assert.Equal("Negatif 1.cube", dosya.Content.Headers.ContentDisposition?.FileNameStar);
        }
        // A preset is written out as a 33-point cube.
        using (var hazir = await p.HamAsync("lut/dosya?kimlik=@sinema"))
            Assert.Equal(33, Lut3B.Cube((await hazir.Content.ReadAsStringAsync()).Split('\n')).N);

        Assert.Equal(HttpStatusCode.OK, (await p.IsteAsync(HttpMethod.Delete, "lut", new { kimlik = "Negatif 1" })).Kod);
        foreach (var kimlik in new[] { "Negatif 1", "@sinema" })
            Assert.Equal(Dil.T("lut_yok"), (string?)(await p.IsteAsync(HttpMethod.Delete, "lut", new { kimlik })).Govde!["hata"]);
        Assert.Equal(HttpStatusCode.NotFound, (await p.GetAsync("lut/dosya?kimlik=" + Uri.EscapeDataString("Negatif 1"))).Kod);

        (kod, g) = await p.PostAsync("lut", new { ad = "Bozuk", cube = "LUT_3D_SIZE 2\n0 0 0\n" });
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("lut_bozuk")), (kod, (string?)g!["hata"]));
        Assert.False(LutKitapligi.Var("Bozuk"));
    }

    [Fact]
    public async Task RenkAyariMotorunLutuOlurLutDegisinceIzler()
    {
        await using var m = await PanelOturumu.MotorAsync(2);
        using var p = await PanelOturumu.AcAsync(m);
        Bosalt();
        var katman = MotorSunucusu.Kaynak(1);
        async Task<string?> MotorLutu() =>
            (string?)(await m.InfoAsync(katman)).Descendants("layer_10").Single().Element("lut");
        Assert.Equal("Ters", (string?)(await p.PostAsync("lut", new { ad = "Ters", cube = Ters })).Govde!["kimlik"]);

        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/renk", new { lut = "Ters", acik = true })).Kod);
        await Bekle(async () => await MotorLutu() is { Length: > 4 } y && y.EndsWith(".cube"), "LUT", 10);
        var dosya = Lut3B.Cube(File.ReadLines((await MotorLutu())!));
        Assert.Equal((0.8, 0.6, 0.4), Ornek(dosya, 0.2, 0.4, 0.6));

        // Renaming the table keeps the guest on it; deleting it takes it off.
        Assert.Equal("Negatif", (string?)(await p.PostAsync("lut/ad", new { kimlik = "Ters", ad = "Negatif" })).Govde!["kimlik"]);
        Assert.Equal("Negatif", m.K(1).Ayar.Renk.Lut);
        Assert.Equal(HttpStatusCode.OK, (await p.IsteAsync(HttpMethod.Delete, "lut", new { kimlik = "Negatif" })).Kod);
        Assert.Equal("", m.K(1).Ayar.Renk.Lut);
        await Bekle(async () => await MotorLutu() == "NONE", "LUT NONE", 10);

        // Basic controls alone make a table too; an unknown table is dropped from the setting.
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("konuk/1/renk", new { sifirla = true, pozlama = 1, lut = "Yok" })).Kod);
        Assert.Equal("", m.K(1).Ayar.Renk.Lut);
        await Bekle(async () => await MotorLutu() != "NONE", "pozlama", 10);
        Assert.True(Ornek(Lut3B.Cube(File.ReadLines((await MotorLutu())!)), 0.25, 0.25, 0.25).Item1 > 0.3);

        // One table for every guest, its strength kept within 0..1.
        var (kod, g) = await p.PostAsync("lut/tumune", new { lut = "Yok" });
        Assert.Equal((HttpStatusCode.Conflict, Dil.T("lut_yok")), (kod, (string?)g!["hata"]));
        Assert.Equal(HttpStatusCode.OK, (await p.PostAsync("lut/tumune", new { lut = "@canli", guc = 2 })).Kod);
        Assert.All(m.Konuklar, k => Assert.Equal(("@canli", 1.0, true), (k.Ayar.Renk.Lut, k.Ayar.Renk.LutGuc, k.Ayar.Renk.Acik)));
        await Bekle(async () => (string?)(await m.InfoAsync(MotorSunucusu.Kaynak(2))).Descendants("layer_10").Single().Element("lut") != "NONE", "konuk 2", 10);

        // The preview is the guest's sample (here the library's own, no guest is connected) through
        // a table, as a 96x54 BMP; automatic colour needs a real sample.
        using (var onizleme = await p.HamAsync("konuk/1/renk/onizleme?lut=@siyah-beyaz"))
        {
            var bmp = await onizleme.Content.ReadAsByteArrayAsync();
            Assert.Equal(("BM", 54 + 96 * 54 * 3), (Encoding.ASCII.GetString(bmp, 0, 2), bmp.Length));
            Assert.All(bmp.Skip(54).Chunk(3), px => Assert.True(px.Max() - px.Min() <= 1));
        }
        Assert.Equal(HttpStatusCode.NotFound, (await p.GetAsync("konuk/1/renk/onizleme?lut=Yok")).Kod);
        Assert.Equal(Dil.T("ornek_yok"), (string?)(await p.PostAsync("konuk/1/renk/otomatik", new { })).Govde!["hata"]);

        // The guest's look saved as a table: the guest then uses just that table.
        Assert.Equal("Benim", (string?)(await p.PostAsync("konuk/1/renk/kaydet", new { ad = "Benim" })).Govde!["kimlik"]);
        Assert.True(LutKitapligi.Var("Benim"));
        Assert.Equal(("Benim", 0.0), (m.K(1).Ayar.Renk.Lut, m.K(1).Ayar.Renk.Pozlama));
        Assert.Equal(Dil.T("lut_ad_gerek"), (string?)(await p.PostAsync("konuk/1/renk/kaydet", new { ad = "///" })).Govde!["hata"]);
    }

    [Fact]
    public void MotorDosyasiYalnizEtkinAyardaVeAyarBasinaTek()
    {
        Assert.Equal("", LutKitapligi.MotorDosyasi(new RenkAyari()));
        Assert.Equal("", LutKitapligi.MotorDosyasi(new RenkAyari { Acik = false, Kontrast = 0.5 }));
        Assert.Equal("", LutKitapligi.MotorDosyasi(new RenkAyari { Lut = "@canli", LutGuc = 0 }));
        var a = LutKitapligi.MotorDosyasi(new RenkAyari { Kontrast = 0.5 });
        Assert.Equal(a, LutKitapligi.MotorDosyasi(new RenkAyari { Kontrast = 0.5 }));
        Assert.NotEqual(a, LutKitapligi.MotorDosyasi(new RenkAyari { Kontrast = 0.4 }));

        // Out-of-range values are pulled in, non-numbers go neutral.
        var d = new RenkAyari { Pozlama = 5, Beyaz = double.NaN, Lift = [2, 0.1], LutGuc = -1 }.Duzelt();
        Assert.Equal((2.0, 1.0, 0.0), (d.Pozlama, d.Beyaz, d.LutGuc));
        Assert.Equal(new[] { 1, 0.1, 0 }, d.Lift);
    }

    [Theory]
    [InlineData("LUT_3D_SIZE 2\n0 0 0\n", "bicim")]                         // too few entries
    [InlineData("LUT_3D_SIZE x\n", "bicim")]
    [InlineData("LUT_1D_SIZE 2\n0 0 nan\n1 1 1\n", "sayi")]
    [InlineData("DOMAIN_MIN 0 0 1\nDOMAIN_MAX 1 1 1\nLUT_1D_SIZE 2\n0 0 0\n1 1 1\n", "domain")]
    public void CubeBozukDosyayiNedeniyleReddeder(string metin, string neden)
        => Assert.Equal(neden, Assert.Throws<InvalidDataException>(() => Lut3B.Cube(metin.Split('\n'))).Message);

    [Fact]
    public void CubeAralikTekBoyutVeIkiBlokluDosyayiOkur()
    {
        // DOMAIN maps the input range onto the table; values outside take the edge entries.
        var alan = Lut3B.Cube(("\uFEFF# yorum\nDOMAIN_MIN 0 0 0\nDOMAIN_MAX 2 2 2\n" + Kup).Split('\n'));
        Assert.Equal((0.5, 0.5, 0.0), Ornek(alan, 1, 1, 3));
        // A 1D table works per channel.
        var tek = Lut3B.Cube("LUT_1D_SIZE 3\n0 0 1\n0.5 0.25 1\n1 1 0\n".Split('\n'));
        Assert.True(tek.TekBoyutlu);
        Assert.Equal((0.75, 0.125, 1.0), Ornek(tek, 0.75, 0.25, 0.25));
        // With both blocks, the 3D cube is the last one.
        var iki = Lut3B.Cube(("LUT_1D_SIZE 2\n0 0 0\n1 1 1\n" + Kup).Split('\n'));
        Assert.Equal((2, false), (iki.N, iki.TekBoyutlu));
        Assert.Equal((0.8, 0.6, 0.4), Ornek(iki, 0.2, 0.4, 0.6));
    }

    [Fact]
    public void UcDlTamSayiTablosuOlceklenirUzantiDenetlenir()
    {
        var klasor = Directory.CreateTempSubdirectory("jalteria-lut-").FullName;
        try
        {
            // A 10-bit .3dl: header line, then blue fastest; here out = (b, g, r) scaled to 0..1023.
            var satirlar = new List<string> { "0 341 682 1023" };
            for (var r = 0; r < 2; r++)
                for (var g = 0; g < 2; g++)
                    for (var b = 0; b < 2; b++)
                        satirlar.Add($"{b * 1023} {g * 1023} {r * 1000}");
            var yol = Path.Combine(klasor, "takas.3dl");
            File.WriteAllLines(yol, satirlar);
            Assert.Equal((0.0, 0.0, 0.978), Ornek(Lut3B.Oku(yol), 1, 0, 0));
            Assert.Equal((1.0, 0.0, 0.0), Ornek(Lut3B.Oku(yol), 0, 0, 1));

            File.WriteAllText(Path.Combine(klasor, "a.lut"), Ters);
            Assert.Equal("tur", Assert.Throws<InvalidDataException>(() => Lut3B.Oku(Path.Combine(klasor, "a.lut"))).Message);
        }
        finally { Directory.Delete(klasor, true); }
    }
}
