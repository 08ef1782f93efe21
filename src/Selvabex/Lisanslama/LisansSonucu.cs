namespace Selvabex.Lisanslama;

/// <summary>Denetimin dışarıya döndürdüğü hüküm.</summary>
public sealed record LisansSonucu(
    string Durum,
    string Mesaj,
    List<(string Uid, DateTime Bitis)> Makineler,
    string? TasimaAdresi);
