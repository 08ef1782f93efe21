/*
 * Tests the call log. A call is built from a guest's live state by the engine's watchdog ticks and
 * written as one JSON line to a file per local month under the data folder. GorusmeKaydi.Liste
 * reads calls back newest first, Csv exports them, and EskileriSil prunes them. Each test first
 * wipes the shared folder with HepsiniSil and writes dated lines by hand, so that retention and
 * ordering can be observed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using JalteRia.Core;
using static JalteRia.Tests.Bekleme;

namespace JalteRia.Tests;

/// <summary>Görüşme kaydı: bekçinin saniyelik tikleriyle tutulan görüşme ayın dosyasına yazılır,
/// yeniden eskiye listelenir, CSV'ye çıkar; süresi geçenler açılışta silinir.</summary>
public class GorusmeKaydiTests
{
    private static string Klasor => Path.Combine(Ayarlar.VeriKoku, "gorusmeler");

    /// <summary>
    /// One stored line: guest 2, five minutes long, 300 seconds connected.
    /// </summary>
    private static string Satir(string ad, DateTime baslangic) => JsonSerializer.Serialize(
        new Gorusme { Ad = ad, No = 2, Baslangic = baslangic, Bitis = baslangic.AddMinutes(5), BagliSn = 300 });

    [Fact]
    public async Task BagliKonugunGorusmesiAyinDosyasinaYazilirListelenirCsvOlurEskilerSilinir()
    {
        GorusmeKaydi.HepsiniSil();
        Directory.CreateDirectory(Klasor);
        var simdi = DateTime.UtcNow;
        // Calls 200, 120 and 10 days old spread over two month files; with 90 days kept, only the
        // 10-day one should be listed.
        File.WriteAllText(Path.Combine(Klasor, "2000-01.jsonl"), Satir("çok eski", simdi.AddDays(-200)) + "\n");
        File.WriteAllText(Path.Combine(Klasor, "2000-02.jsonl"), Satir("eski", simdi.AddDays(-120)) + "\n" + Satir("önceki", simdi.AddDays(-10)) + "\n");

        var m = await MotorOrtami.BaslatAsync(2, a => a.GorusmeGun = 90);
        try
        {
            // The guest's page reports the device and the connection; the call opens at the next tick.
            await using var s = await StudyoSoketi.AcAsync(m, 1);
            // A label beginning with = and holding ';' is checked later in the CSV.
            m.EtiketAta(1, "=SUM(A1;A2)");
            await s.GonderAsync(new { t = "konuk", veri = new { t = "bilgi", cihaz = "iPhone 15" } });
            await s.GonderAsync(new { t = "durum", d = "connected" });
            await Bekle(() => m.K(1).Bagli, "bağlı", 10);
            m.YayindaAta(1, true);
            // The pauses let the ticks count on-air and connected seconds.
            await Task.Delay(2000);
            foreach (var (yuk, fps) in new[] { (720, 30), (360, 20) })
                await s.GonderAsync(new { t = "olcum", o = new { yuk, fps, kbps = 1000, rtt = 40, kayip = 3 } });
            await Task.Delay(3000);
            m.K(2).Baglanti = "connected";   // under 3 s connected: an attempt, not written
            await Task.Delay(1500);
        }
        finally { await m.DisposeAsync(); }   // closing the program ends the open calls

        // The month file is named from local time as yyyy-MM.
        var ay = Path.Combine(Klasor, simdi.ToLocalTime().ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl");
        // Only guest 1's call is written.
        var g = JsonSerializer.Deserialize<Gorusme>(Assert.Single(File.ReadAllLines(ay)))!;
        Assert.Equal((1, "=SUM(A1;A2)", "iPhone 15", 0), (g.No, g.Ad, g.Cihaz, g.Kopma));
        // Connected time is checked as a range, because ticks are per second and the pauses are
        // only approximate.
        Assert.InRange(g.BagliSn, 3, 12);
        Assert.InRange(g.YayinSn, 1, g.BagliSn);
        Assert.Equal((720, 360, 25.0, 1000, 40, 6), (g.EnIyiYuk, g.EnKotuYuk, g.OrtFps, g.OrtKbps, g.OrtRtt, g.Kayip));

        // What the calls window lists and exports: newest first, the old ones removed at start.
        var liste = GorusmeKaydi.Liste();
        Assert.Equal(["=SUM(A1;A2)", "önceki"], liste.Select(x => x.Ad));
        // A month file whose calls have all expired is deleted at start.
        Assert.False(File.Exists(Path.Combine(Klasor, "2000-01.jsonl")));
        var csv = Encoding.UTF8.GetString(GorusmeKaydi.Csv(liste)).Split(Environment.NewLine);
        // The CSV begins with a UTF-8 byte order mark and separates fields with ';'.
        Assert.StartsWith("\uFEFF" + Dil.T("gk_baslangic") + ";", csv[0]);
        // The name gets a leading ' because it starts with =, and quotes because it holds ';'.
        Assert.Contains(";1;\"'=SUM(A1;A2)\";iPhone 15;", csv[1]);
        Assert.Contains(";2;önceki;", csv[2]);
    }

    /// <summary>
    /// A leading =, +, -, @, tab or carriage return gets an apostrophe so that a spreadsheet reads
    /// the field as text; ';', quotes and the carriage return force quoting, with inner quotes
    /// doubled.
    /// </summary>
    [Theory]
    [InlineData("=1+1", "'=1+1")]
    [InlineData("+90 555", "'+90 555")]
    [InlineData("-2", "'-2")]
    [InlineData("@A1", "'@A1")]
    [InlineData("\tx", "'\tx")]
    [InlineData("a;b", "\"a;b\"")]
    [InlineData("Pixel \"8\"", "\"Pixel \"\"8\"\"\"")]
    [InlineData("\r=x", "\"'\r=x\"")]
    [InlineData("Ayşe", "Ayşe")]
    public void CsvFormulGibiAlaniMetinTutarAyiriciyiTirnaklar(string ad, string alan)
    {
        var g = new Gorusme { Ad = ad, No = 1, Baslangic = DateTime.UtcNow, Bitis = DateTime.UtcNow, BagliSn = 3725 };
        var satir = Encoding.UTF8.GetString(GorusmeKaydi.Csv([g])).Split(Environment.NewLine)[1];
        // 3725 s is 1 h 2 min 5 s, shown as 1:02:05, and the empty ;; before it is the empty
        // device field.
        Assert.Contains($";1;{alan};;1:02:05;", satir);
    }

    [Fact]
    public void ListeBozukSatiriAtlarEskileriSilEnAzBirGunTutar()
    {
        GorusmeKaydi.HepsiniSil();
        Directory.CreateDirectory(Klasor);
        var simdi = DateTime.UtcNow;
        var dosya = Path.Combine(Klasor, "2001-01.jsonl");
        var saat = Satir("bir saat", simdi.AddHours(-1));
        // A broken line and an empty one sit among valid lines that are 1 hour, 2 days and 40 days
        // old.
        File.WriteAllLines(dosya, [saat, "{bozuk", Satir("iki gün", simdi.AddDays(-2)), "", Satir("kırk gün", simdi.AddDays(-40))]);

        // Liste skips unreadable lines. With 30 days only the two recent calls come back, newest
        // first; without the argument all three valid lines are listed.
        Assert.Equal(["bir saat", "iki gün"], GorusmeKaydi.Liste(30).Select(g => g.Ad));
        Assert.Equal(3, GorusmeKaydi.Liste().Count);

        // Zero days still keeps the last day; the broken line goes with the old ones.
        GorusmeKaydi.EskileriSil(0);
        // The surviving line is kept exactly as written, and the empty line is dropped as well.
        Assert.Equal([saat], File.ReadAllLines(dosya));
    }
}
