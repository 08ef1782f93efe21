/*
 * Holds per-application license-check settings as init-only properties: plain values must be set
 * at construction, while the delegate hooks default to fixed messages, an extra check that accepts
 * every token, and a backup request that returns false.
 */
namespace Selvabex.Lisanslama;

/// <summary>
/// Lisans denetiminin uygulamaya özgü ayarları.
/// </summary>
public sealed class LisansAyari
{
    public required string Urun { get; init; }
    public required string Onek { get; init; }
    public required string VeriKoku { get; init; }
    /// <summary>Belirteç dosyasının yolu.</summary>
    public string? KayitYolu { get; init; }
    public required string YerelKlasor { get; init; }
    public required string Surum { get; init; }
    public required string Adres { get; init; }
    public required string AcikAnahtar { get; init; }
    public required Action<string> Gunluk { get; init; }
    /// <summary>
    /// Messages are delegates, so each text is built only when it is invoked.
    /// </summary>
    public Func<string> BosYanit { get; init; } = () => "Boş yanıt";
    public Func<string> ImzaHatasi { get; init; } = () => "Sunucu imzası doğrulanamadı.";
    /// <summary>Belirteç için ek denetim.</summary>
    public Func<LisansBelirteci, bool> EkDenetim { get; init; } = _ => true;
    public Func<bool> YedekIstegi { get; init; } = () => false;

    // ── Test kancaları ──
    public DonanimIzleri? TestIzleri { get; init; }
    public Func<long>? TestSaati { get; init; }
    public Func<long>? TestTik { get; init; }
}
