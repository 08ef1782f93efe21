namespace JalteRia.Core;

/// <summary>Oluşturulmuş bir oda linkinin kaydı.</summary>
public sealed class LinkKaydi
{
    public string Oda { get; set; } = "";
    public DateTime Bitis { get; set; }
    public DateTime Olusturma { get; set; }
    /// <summary>
    /// Guest and studio secrets are kept alongside the room so the link can be rebuilt or closed
    /// later.
    /// </summary>
    public string KonukGizli { get; set; } = "";
    public string StudyoGizli { get; set; } = "";
}

/// <summary>Kapatılacak oda ve stüdyo gizlisi.</summary>
public sealed class KapanacakOda
{
    public string Oda { get; set; } = "";
    /// <summary>
    /// The studio secret is carried with the room name for the close request.
    /// </summary>
    public string StudyoGizli { get; set; } = "";
}

/// <summary>Kaydedilmiş bir oturumun özeti.</summary>
public sealed class KayitliOturum
{
    public DateTime Son { get; set; }
    public string Ozet { get; set; } = "";
}
