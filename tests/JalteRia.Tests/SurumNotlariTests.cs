/*
 * Checks that SurumNotlari.Sec cuts one language's section out of release notes headed "##
 * <code>". It is run both on the embedded release-notes.md and on a small sample.
 */
using JalteRia.Core;
using JalteRia.UI;

namespace JalteRia.Tests;

public class SurumNotlariTests
{
    /// <summary>
    /// The sample uses CRLF, while the expected English section uses LF. Its "## New" line stays
    /// inside the section, while "## de" ends it.
    /// </summary>
    private const string Notlar = "## tr\r\n# 1.0.0\r\n- Türkçe\r\n\r\n## en\r\n# 1.0.0\r\n## New\r\n- English\r\n\r\n## de\r\n- Deutsch\r\n";

    [Fact]
    public void GomuluNotlarHerDilIcinKendiBolumunuVerir()
    {
        using var s = typeof(Guncelleme).Assembly.GetManifestResourceStream("release-notes.md");
        Assert.NotNull(s);
        var md = new StreamReader(s).ReadToEnd();
        foreach (var dil in new[] { "tr", "en", "de" })
        {
            var bolum = SurumNotlari.Sec(md, dil);
            Assert.NotEqual("", bolum);
            Assert.DoesNotContain("## ", bolum);
        }
    }

    [Fact]
    public void DilinBolumuSonrakiDilBasliginaKadarSurer() =>
        Assert.Equal("# 1.0.0\n## New\n- English", SurumNotlari.Sec(Notlar, "en"));

    [Fact]
    public void OlmayanDilBosVerir() => Assert.Equal("", SurumNotlari.Sec(Notlar, "fr"));

    [Fact]
    public void BosMetinBosVerir()
    {
        Assert.Equal("", SurumNotlari.Sec(null, "tr"));
        Assert.Equal("", SurumNotlari.Sec("", "tr"));
    }
}
