/*
 * Checks the translation table against the code that reads it. The sources and web files are
 * scanned as text, and every key passed to Dil.T, panel T or a key-binding helper is collected
 * together with the number of format arguments that follow it. Each key must exist in the embedded
 * diller.json and must not need a higher {n} than the call passes. The scan first blanks comments,
 * then finds call heads with one regex and splits their arguments with a bracket-depth walk that
 * skips strings whole. A second test exercises language selection and fallback, which Dil keeps as
 * static, process-wide state.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using JalteRia.Core;
using JalteRia.Core.Renk;

namespace JalteRia.Tests;

/// <summary>
/// diller.json: every key the program's sources and the web panel use is there, with the same
/// {0}.. arguments in all three languages as the call passes; Dil.T, Dil.Uygula, Dil.Sozluk.
/// </summary>
public class DilTests
{
    /// <summary>
    /// Root of the program's sources that the first test scans.
    /// </summary>
    static readonly string Kok = Path.Combine(MotorOrtami.Kok, "src", "JalteRia");

    // Strings and comments of C# and JavaScript; comments are blanked before calls are read.
    const string Desen = @"@""(?:[^""]|"""")*""|\$?""(?:[^""\\\n]|\\.)*""|'(?:[^'\\\n]|\\.)*'|`(?:[^`\\]|\\.)*`|//[^\n]*|/\*[\s\S]*?\*/|<!--[\s\S]*?-->";
    /// <summary>
    /// Desen matches verbatim, regular and interpolated C# strings, JavaScript single-quoted and
    /// template strings, and line, block and HTML comments. Dizgi finds them anywhere; Burada,
    /// anchored by \G, only matches one that starts exactly at the index given to Match.
    /// </summary>
    static readonly Regex Dizgi = new(Desen), Burada = new(@"\G(?:" + Desen + ")");
    // Dil.T / panel.js T, and the helpers that bind a key: which arguments hold keys.
    static readonly Regex Cagri = new(@"(?:Dil\.T|(?<![\w.])T|(?<![\w.])(?:Ui\.)?(Yazi|Bagla|Dugme|SimgeDugme|Satir|MenuOgesi|Sekme|Not|AltBaslik|Baslik|Kutu|Kaydirici|Tekerlek|Pencere|Oge|Ekle|Sonuc))\(");
    /// <summary>
    /// In Cagri, group 1 holds the helper name and is empty for a T call, and the lookbehinds keep
    /// members such as x.T( or XT( out. Konum lists the zero-based argument positions that hold
    /// keys; a helper not listed here defaults to position 0.
    /// </summary>
    static readonly Dictionary<string, int[]> Konum = new() { ["Bagla"] = [2], ["Dugme"] = [0, 3], ["SimgeDugme"] = [2], ["Satir"] = [0, 2], ["Pencere"] = [1], ["Sonuc"] = [2] };
    /// <summary>
    /// Only lowercase, identifier-like texts count as keys, which drops ordinary literals such as
    /// "OK" picked up from ternaries.
    /// </summary>
    static readonly Regex Anahtar = new(@"^[a-z][a-z0-9_-]*$");

    /// <summary>Splits the argument list that starts at i (just after the opening parenthesis).</summary>
    static List<string> Argumanlar(string s, int i)
    {
        var l = new List<string>();
        // bas marks where the current argument starts, and derin counts brackets opened inside it,
        // so commas within f(a, b) or [a, b] do not split. Example: from just after T( in T("a",
        // f(x, y), 3), the result is "\"a\"", " f(x, y)" and " 3".
        for (int bas = i, derin = 0; i < s.Length; i++)
        {
            var m = Burada.Match(s, i);
            // A string or comment is skipped whole, so the brackets and commas inside it are
            // ignored; the minus one offsets the loop's own increment.
            if (m.Success) { i += m.Length - 1; continue; }
            // A closing bracket at depth zero is the call's own parenthesis and ends the last
            // argument; the decrement runs on every closing bracket. An empty call T() yields one
            // empty argument.
            if (s[i] is '(' or '[' or '{') derin++;
            else if (s[i] is ')' or ']' or '}' && derin-- == 0) { l.Add(s[bas..i]); break; }
            else if (s[i] == ',' && derin == 0) { l.Add(s[bas..i]); bas = i + 1; }
        }
        // If the text ends before the closing parenthesis, only the arguments already ended by a
        // comma are returned.
        return l;
    }

    /// <summary>Used keys with their argument counts: literals, ternary branches, "prefix_" + value.</summary>
    static IEnumerable<(string anahtar, int n, string yer)> Kullanilan(string yol)
    {
        // Comments become a single space, so commented-out calls are not collected, while strings
        // stay so that key literals remain readable. Matching strings and comments in one
        // left-to-right pass keeps a // inside a string from being taken as a comment.
        var s = Dizgi.Replace(File.ReadAllText(yol), m => m.Value[0] is '/' or '<' ? " " : m.Value);
        var ad = Path.GetFileName(yol);
        foreach (Match c in Cagri.Matches(s))
        {
            var a = Argumanlar(s, c.Index + c.Length);
            // For T, the first argument is the key and the rest are its format arguments, so n is
            // the count minus one. Helper-bound keys get n of zero, so their texts may hold no {n}
            // placeholder at all.
            bool t = c.Groups[1].Value == "";
            foreach (var p in Konum.GetValueOrDefault(c.Groups[1].Value, [0]).Where(p => p < a.Count))
            {
                // A named-argument label such as metin: is stripped before the literal is read.
                var x = Regex.Replace(a[p].Trim(), @"^\w+:\s", "");
                // A literal prefix followed by + expands to the prefix plus each value Degerler
                // gives. "dil_" takes the subtitle and dub languages of every speaking language,
                // and "lut_" takes the ready LutKitapligi identifiers without their first
                // character. "kopma_" and "giris_" take literals read from other sources, and any
                // other prefix fails the test.
                var on = Regex.Match(x, @"^(['""])([\w-]+)\1\s*\+");
                // Otherwise a whole literal gives its own text, and anything else yields each
                // literal after ? or :, so ok ? "a_x" : "b_x" gives a_x and b_x.
                var k = on.Success ? Degerler(on.Groups[2].Value).Select(v => on.Groups[2].Value + v)
                    : Regex.IsMatch(x, @"^(['""])[^'""\\]*\1$") ? [x[1..^1]]
                    : Regex.Matches(x, @"[?:]\s*(['""])([^'""\\]*)\1").Select(m => m.Groups[2].Value);
                foreach (var y in k.Where(z => Anahtar.IsMatch(z))) yield return (y, t ? a.Count - 1 : 0, ad);
            }
        }
        // Keys that reach T through a variable (status tuples, CSV columns) and the panel's data-t.
        foreach (Match m in Regex.Matches(s, @"(?<!T\(\s*)['""]((?:durum|gk)_[a-z_]+)['""]|data-t=""([^""]+)""")) yield return (m.Groups[1].Value + m.Groups[2].Value, 0, ad);
    }

    /// <summary>The values the code puts after each key prefix.</summary>
    static IEnumerable<string> Degerler(string onek) => onek switch
    {
        "dil_" => CallMotoru.KonusmaDilleri.SelectMany(d => CallMotoru.AltyaziDilleri(d).Concat(CallMotoru.DublajDilleri(d))),
        "lut_" => LutKitapligi.Liste().Where(o => o.Hazir).Select(o => o.Kimlik[1..]),
        "kopma_" => Literaller(Regex.Match(File.ReadAllText(Path.Combine(Kok, "Views/AyarlarWindow.cs")), @"turler = \[(.*?)\]").Value),
        "giris_" => Literaller(string.Concat(Regex.Matches(File.ReadAllText(Path.Combine(Kok, "Core/CallMotoru.cs")), @"GirisDurum = [^;=]*;"))),
        _ => throw new Xunit.Sdk.XunitException("key prefix with unknown values: " + onek),
    };
    /// <summary>
    /// Returns the word-only contents of double-quoted literals. For kopma_, the turler = [...]
    /// list must sit on one line, because . in that pattern stops at a newline. For giris_, only
    /// GirisDurum assignments whose right side has no further = are read.
    /// </summary>
    static IEnumerable<string> Literaller(string s) => Regex.Matches(s, @"""(\w+)""").Select(m => m.Groups[1].Value);

    static Dictionary<string, string[]> Sozluk()
    {
        // The JSON is an embedded resource of the assembly that holds Dil; if it is missing, the
        // test fails here rather than with a null reference.
        using var s = typeof(Dil).Assembly.GetManifestResourceStream("diller.json");
        Assert.NotNull(s);
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(s)!;
    }

    /// <summary>
    /// Placeholder indexes of a text: "{0} of {1:N0}" gives {0, 1}.
    /// </summary>
    static SortedSet<int> Yerler(string metin) => new(Regex.Matches(metin, @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value)));

    [Fact]
    public void KaynaklarinVePanelinAnahtarlariSozlukte()
    {
        var d = Sozluk();
        // Build output under obj or bin is left out, and web files are taken only from the top of
        // the web folder.
        var dosyalar = Directory.GetFiles(Kok, "*.cs", SearchOption.AllDirectories).Where(f => !Regex.IsMatch(f, @"[\\/](obj|bin)[\\/]"))
            .Concat(Directory.GetFiles(Path.Combine(Kok, "web")).Where(f => f.EndsWith(".js") || f.EndsWith(".html")));
        var kullanilan = dosyalar.SelectMany(Kullanilan).ToList();
        // A floor on the count catches a scan that silently finds almost nothing, which would
        // otherwise pass.
        Assert.True(kullanilan.Count > 300, "found only " + kullanilan.Count);
        var hatalar = new SortedSet<string>();
        // A placeholder index at or past n needs an argument the call does not pass. T("konuk_no",
        // 3) has n of 1, so "Guest {0}" passes and a text with {1} would not. The sorted set
        // reports each problem once.
        foreach (var (k, n, yer) in kullanilan)
            if (!d.TryGetValue(k, out var v)) hatalar.Add($"{k}: missing ({yer})");
            else if (v.Any(x => Yerler(x).Any(i => i >= n))) hatalar.Add($"{k}: needs more than the {n} argument(s) {yer} passes");
        // Every entry needs exactly three texts, and the second and third must have the same
        // placeholder set as the first.
        foreach (var (k, v) in d)
            if (v.Length != 3 || !Yerler(v[0]).SetEquals(Yerler(v[1])) || !Yerler(v[0]).SetEquals(Yerler(v[2]))) hatalar.Add($"{k}: languages differ in arguments");
        Assert.Empty(hatalar);
    }

    [Fact]
    public void UygulaBilinmeyenDildeIngilizceyeDuserTVeSozlukBuDiliVerir()
    {
        // An unknown code falls back to English, and a missing key comes back as itself. Sozluk
        // applies the same fallback for an unknown code. The test ends by switching the shared
        // language to "tr".
        Dil.Uygula("fr");
        Assert.Equal("en", Dil.Aktif);
        Assert.Equal("Guest 3", Dil.T("konuk_no", 3));
        Assert.Equal("olmayan_anahtar", Dil.T("olmayan_anahtar"));
        Assert.Equal("Gast {0}", Dil.Sozluk("de")["konuk_no"]);
        Assert.Equal("Guest {0}", Dil.Sozluk("xx")["konuk_no"]);
        Dil.Uygula("tr");
        Assert.Equal("Konuk 3", Dil.T("konuk_no", 3));
    }
}
