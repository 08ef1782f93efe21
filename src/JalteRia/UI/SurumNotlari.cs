using System.Text.RegularExpressions;

namespace JalteRia.UI;

/// <summary>
/// Sürüm notlarından bir dilin bölümünü seçer. Notlar her dil için "## tr", "## en", "## de"
/// satırıyla başlayan bölümlerden oluşur (release-notes.md ve güncelleme sunucusunun notları).
/// </summary>
public static class SurumNotlari
{
    /// <summary>
    /// A section heading is a line holding only "##" and a two-letter language code. Other
    /// headings ("# 1.0.0", "## Yenilikler") belong to the section they stand in.
    /// </summary>
    private static readonly Regex Bolum = new(@"^##[ \t]+([A-Za-z]{2})[ \t]*$", RegexOptions.Multiline);

    /// <summary>Dilin bölümü, başlık satırı olmadan; metin ya da bölüm yoksa "".</summary>
    public static string Sec(string? markdown, string dil)
    {
        if (string.IsNullOrEmpty(markdown)) return "";
        // "$" in multiline mode stops only before "\n", so Windows line ends are made plain first.
        var metin = markdown.Replace("\r\n", "\n");
        var bolumler = Bolum.Matches(metin);
        for (var i = 0; i < bolumler.Count; i++)
        {
            if (!bolumler[i].Groups[1].Value.Equals(dil, StringComparison.OrdinalIgnoreCase)) continue;
            // The section runs to the next language heading or to the end of the text.
            var bas = bolumler[i].Index + bolumler[i].Length;
            var son = i + 1 < bolumler.Count ? bolumler[i + 1].Index : metin.Length;
            return metin[bas..son].Trim();
        }
        return "";
    }
}
