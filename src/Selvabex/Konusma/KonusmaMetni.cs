namespace Selvabex.Konusma;

// Altyazı ve dublaj aynı özeti görsün diye tek yerde.
public static class KonusmaMetni
{
    // Metnin son en çok enCok karakteri; mümkünse sözcük sınırından kesilir.
    public static string Kuyruk(string metin, int enCok = 110)
    {
        metin = metin.Trim();
        if (metin.Length <= enCok) return metin;
        // Searches for a space starting where the last enCok characters begin, so the result never
        // exceeds enCok after the ellipsis; with no space it cuts mid-word.
        int bosluk = metin.IndexOf(' ', metin.Length - enCok);
        return "… " + (bosluk <= 0 ? metin[^enCok..] : metin[(bosluk + 1)..]);
    }

    // Taslak, harf içeren en az iki sözcük varsa gerçek bir söz sayılır.
    public static bool GercekTaslak(KonusmaSatiri? d) =>
        d != null && d.Metin.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Count(w => w.Any(char.IsLetter)) >= 2;

    // Sözcük başına 0.3 sn, 2 ile 6 sn arasında.
    public static double OkumaSuresi(string metin) =>
        Math.Clamp(metin.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length * 0.3, 2, 6);
}
