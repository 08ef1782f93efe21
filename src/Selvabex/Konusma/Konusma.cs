/*
 * Defines the data shapes for speech text. A line keeps its source text plus per-language
 * translations, and a read result bundles lines with an optional draft. A fixed catalog lists the
 * dubbing voices, each with a short description in three languages.
 */
using System.Text.Json;

namespace Selvabex.Konusma;

public sealed record KonusmaSatiri(long Id, string Metin,
    Dictionary<string, string> Ceviri)
{
    // dil boşsa ya da kaynak dilse metni verir, yoksa çevirisini (yoksa boş)
    public string Dilde(string dil, string kaynak = "tr")
        => (string.IsNullOrEmpty(dil) || dil == kaynak)
            ? Metin
            : (Ceviri.TryGetValue(dil, out var t) ? t : "");
}

/// <summary>
/// Groups what one read returns: Son, the finished lines, an optional draft line and a millisecond
/// count. KonusmaMetni.GercekTaslak decides whether that draft counts as real speech.
/// </summary>
public sealed record KonusmaOkuma(
    long Son,
    List<KonusmaSatiri> Satirlar,
    KonusmaSatiri? Taslak,
    long SessizMs);

// Dublaj sesleri ve üç dildeki tanımları.
public sealed record DublajSesi(string Id, string Ad, string Cinsiyet, string[] Tanim)
{
    /// <summary>
    /// Index 1 is used for "en" and 2 for "de". Any other code, including "tr" or an unknown one,
    /// falls back to index 0. For example, Hepsi[0].Etiket("de") gives "Kemal — tief, ruhiger
    /// Nachrichtensprecher".
    /// </summary>
    public string Etiket(string dil)
        => Ad + " — " + Tanim[dil == "en" ? 1 : dil == "de" ? 2 : 0];

    /// <summary>
    /// Ten voices, five with Cinsiyet "erkek" and five with "kadin". Every Tanim array is ordered
    /// Turkish, English, German, matching the indices Etiket picks.
    /// </summary>
    public static readonly DublajSesi[] Hepsi =
    {
        new("erkek-1", "Kemal", "erkek", new[]{"tok, sakin haber spikeri", "deep, calm news anchor", "tief, ruhiger Nachrichtensprecher"}),
        new("erkek-2", "Emre",  "erkek", new[]{"genç, net, enerjik", "young, clear, energetic", "jung, klar, energisch"}),
        new("erkek-3", "Hasan", "erkek", new[]{"yaşlı, sıcak, ağır", "elderly, warm, slow", "älter, warm, ruhig"}),
        new("erkek-4", "Burak", "erkek", new[]{"samimi, sohbet", "friendly, conversational", "freundlich, im Gesprächston"}),
        new("erkek-5", "Selim", "erkek", new[]{"kalın, belgesel anlatıcısı", "deep, documentary narrator", "tief, Dokumentarsprecher"}),
        new("kadin-1", "Ayşe",  "kadin", new[]{"profesyonel haber spikeri", "professional news anchor", "professionelle Nachrichtensprecherin"}),
        new("kadin-2", "Zeynep","kadin", new[]{"genç, yumuşak", "young, soft", "jung, sanft"}),
        new("kadin-3", "Elif",  "kadin", new[]{"sıcak, samimi", "warm, friendly", "warm, freundlich"}),
        new("kadin-4", "Meryem","kadin", new[]{"yaşlı, sakin", "elderly, calm", "älter, ruhig"}),
        new("kadin-5", "Selin", "kadin", new[]{"genç, canlı", "young, lively", "jung, lebhaft"}),
    };
}
