/*
 * Plain serializable records with public get/set properties and defaults. Ayarlar embeds one
 * GirisAyari as Giris and a list of KonukAyari as Konuklar, so every property here round-trips
 * through ayarlar.json.
 */
namespace JalteRia.Core;

/// <summary>Bir girişin kaynak ayarı.</summary>
public sealed class GirisAyari
{
    public long DeckLinkKimlik { get; set; }
    public int DeckLinkNo { get; set; }
    public string Tur { get; set; } = "yok";
    public string Kaynak { get; set; } = "";
    public string Bicim { get; set; } = "";
}

/// <summary>Bir konuğun çıkış, dönüş ve görüntü ayarları.</summary>
public sealed class KonukAyari
{
    /// <summary>
    /// Properties without an initializer start at 0 or false, which is also what they keep when the
    /// file lacks their keys.
    /// </summary>
    public long DeckLinkKimlik { get; set; }
    public int DeckLinkNo { get; set; }
    public bool Ndi { get; set; }
    public bool Omt { get; set; }
    public double CikisDb { get; set; }
    public double DonusDb { get; set; }
    public bool DigerKonuklar { get; set; }
    public int EnYuk { get; set; }
    public int EnKbps { get; set; }
    public double KaymaX { get; set; }
    public double KaymaY { get; set; }
    public bool Altyazi { get; set; }
    public bool Dublaj { get; set; }
    public string Etiket { get; set; } = "";
    public string NdiAd { get; set; } = "";
    public string OmtAd { get; set; } = "";
    public bool CikisSesi { get; set; } = true;
    public int DonusCifti { get; set; } = 1;
    public bool DonusGoruntu { get; set; } = true;
    public string DonusKalite { get; set; } = "oto";
    public string Uyum { get; set; } = "sigdir";
    public double Yakinlik { get; set; } = 1;
    /// <summary>
    /// Defaults to a new instance, but the JSON can still set it to null. Yukle replaces a null
    /// value and then calls Duzelt on it.
    /// </summary>
    public Renk.RenkAyari Renk { get; set; } = new();
    public string AltyaziDili { get; set; } = "tr";
    public string DublajDili { get; set; } = "en";
    public string DublajSesi { get; set; } = "kadin-1";
    public string KonusmaDili { get; set; } = "tr";
}
