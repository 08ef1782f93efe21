namespace JalteRia.Core;

/// <summary>Web video akışlarının kodlayıcısı için motor kanalının değerleri; CallMotoru her
/// motor açılışında MotorSunucusu'ndan yazar.</summary>
public static class Kodlayici
{
    /// <summary>Kanalın boyutu, "GENxYÜK" (ör. "1920x1080").</summary>
    public static string KanalCozunurluk { get; set; } = "1920x1080";

    /// <summary>Kanalın saniyedeki tam kare sayısı (yuvarlanmış).</summary>
    public static int KanalFps { get; set; } = 50;

    /// <summary>Kanal ilerlemeli (p) mi; false ise geçmeli (i).</summary>
    public static bool KanalIlerlemeli { get; set; } = true;
}
