/*
 * Looks up short interface texts by key in a fixed table of Turkish, English and German variants.
 * It can also fill numbered placeholders with arguments. The language is taken from the active
 * product identity on every call, so switching the identity or its language function changes the
 * next lookup without any reload. Keys missing from the table come back unchanged. Any language
 * code other than "de" or "en" gets the Turkish text. Dates are formatted separately with a fixed
 * day.month.year pattern that does not depend on the language.
 */
using System.Globalization;

namespace Selvabex.Arayuz;

/// <summary>Ürünlerin ortak kullandığı üç dilli metinler. Bilinmeyen anahtar anahtarın kendisini verir.</summary>
public static class OrtakMetin
{
    /// <summary>
    /// Example: T("ls_konuk_n", 3) with language "en" finds ("{0} konuk", "{0} guest(s)", "{0}
    /// Gast/Gäste"), picks the English variant and returns "3 guest(s)". With language "tr" the
    /// same call gives "3 konuk".
    /// </summary>
    public static string T(string anahtar, params object[] a)
    {
        // An unknown key is returned as is, and its arguments are never formatted into it, so a
        // missing entry shows on screen as its raw key instead of throwing.
        if (!S.TryGetValue(anahtar, out var d)) return anahtar;
        // Dil is invoked on each lookup rather than cached, so the result always follows the
        // current UrunKimligi.Aktif.
        var dil = UrunKimligi.Aktif.Dil();
        // Only the exact lowercase codes "de" and "en" are matched. Codes such as "EN" or "en-US"
        // fall back to the Turkish variant.
        var m = dil == "de" ? d.De : dil == "en" ? d.En : d.Tr;
        // With no arguments the text is returned untouched, so braces in it are never parsed. With
        // arguments, string.Format uses the current culture, so numbers follow the user's regional
        // settings. A placeholder index beyond the supplied arguments throws FormatException;
        // gh_metin, for example, needs two arguments.
        return a.Length == 0 ? m : string.Format(CultureInfo.CurrentCulture, m, a);
    }

    /// <summary>
    /// The invariant culture keeps the dots as separators whatever the regional settings are. Day
    /// and month are zero-padded to two digits and the year has four, so every language shows the
    /// same date form inside texts like ls_sureli or gh_metin.
    /// </summary>
    public static string Tarih(DateTime t) => t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each entry is a tuple of Turkish, English and German text in that order, and T picks one
    /// member of it. All three variants of a key must use the same placeholder numbers, because one
    /// argument list is formatted into whichever variant is chosen. The ls_ keys serve the licence
    /// screen, gn_ the download and install steps of an update, and gh_ the notice that the update
    /// period has ended. In this indexer-style initializer a repeated key keeps the later value
    /// instead of throwing.
    /// </summary>
    static readonly Dictionary<string, (string Tr, string En, string De)> S = new()
    {
        // Bölüm özetleri
        ["ozet_playout"] = ("7/24 televizyon yayın otomasyonu", "24/7 television playout automation", "24/7-Fernseh-Sendeautomation"),
        ["ozet_mixer"]   = ("Canlı yayın görüntü mikseri", "Live video production switcher", "Live-Bildmischer"),
        ["ozet_call"]    = ("Canlı yayına görüntülü konuk bağlantısı", "Video guests for live broadcasts", "Videogäste für Live-Sendungen"),

        ["surum"]      = ("Sürüm {0}", "Version {0}", "Version {0}"),

        // Açılış bandı – altına yazan adım cümleleri
        ["aciliyor"]        = ("Açılıyor…", "Starting…", "Wird gestartet…"),
        ["lisans_denetimi"] = ("Lisans denetleniyor…", "Checking the licence…", "Lizenz wird geprüft…"),
        ["motor"]           = ("Yayın motoru başlatılıyor…", "Starting the broadcast engine…", "Sende-Engine wird gestartet…"),
        ["ayarlar"]  = ("Ayarlar yükleniyor…", "Loading settings…", "Einstellungen werden geladen…"),
        ["cikislar"] = ("Çıkışlar ve önizlemeler hazırlanıyor…", "Preparing outputs and previews…", "Ausgänge und Vorschauen werden vorbereitet…"),
        ["ses"]      = ("Ses aygıtları hazırlanıyor…", "Preparing audio devices…", "Audiogeräte werden vorbereitet…"),
        ["veritabani"] = ("Veritabanı açılıyor…", "Opening the database…", "Datenbank wird geöffnet…"),
        ["medya"]      = ("Medya arşivi yükleniyor…", "Loading the media archive…", "Medienarchiv wird geladen…"),
        ["kj"]         = ("KJ'ler yükleniyor…", "Loading graphics…", "Grafiken werden geladen…"),
        ["liste"]      = ("Yayın listesi yükleniyor…", "Loading the playlist…", "Wiedergabeliste wird geladen…"),
        ["arayuz"]     = ("Arayüz hazırlanıyor…", "Preparing the interface…", "Oberfläche wird vorbereitet…"),
        ["hazir"]      = ("Hazır", "Ready", "Bereit"),

        // Lisans ekranı
        ["ls_lisansli"]    = ("Lisanslı", "Licensed", "Lizenziert"),
        ["ls_suresiz"]     = ("Süresiz kullanım", "Unlimited use", "Unbegrenzte Nutzung"),
        ["ls_sureli"]      = ("{0} tarihine kadar", "Until {0}", "Bis {0}"),
        ["ls_deneme"]      = ("Deneme sürümü", "Trial version", "Testversion"),
        ["ls_deneme_kalan"] = ("{0} gün kaldı · bütün özellikler açık", "{0} days left · all features enabled", "noch {0} Tage · alle Funktionen freigeschaltet"),
        ["ls_yok"]         = ("Lisans gerekli", "Licence required", "Lizenz erforderlich"),
        ["ls_sahip"]       = ("Lisans sahibi", "Licensed to", "Lizenznehmer"),
        ["ls_anahtar"]     = ("Lisans anahtarı", "Licence key", "Lizenzschlüssel"),
        ["ls_kullanim"]    = ("Kullanım", "Use", "Nutzung"),
        ["ls_guncelleme"]  = ("Güncellemeler", "Updates", "Updates"),
        ["ls_gunc_var"]    = ("{0} tarihine kadar ücretsiz", "Free until {0}", "Kostenlos bis {0}"),
        ["ls_gunc_doldu"]  = ("Güncelleme süresi {0} tarihinde doldu. Programı kullanmaya devam edebilirsiniz.", "The update period ended on {0}. You can keep using the program.", "Der Update-Zeitraum endete am {0}. Sie können das Programm weiter nutzen."),
        ["ls_gunc_sinirsiz"] = ("Açık", "Enabled", "Aktiv"),
        ["ls_bilgisayar"]  = ("Bu bilgisayar", "This computer", "Dieser Computer"),
        ["ls_konuk"]       = ("Konuk girişi", "Guest inputs", "Gasteingänge"),
        ["ls_konuk_n"]     = ("{0} konuk", "{0} guest(s)", "{0} Gast/Gäste"),
        ["ls_koltuk"]      = ("Bilgisayar hakkı", "Computers allowed", "Erlaubte Computer"),
        ["ls_kopyala"]     = ("Kopyala", "Copy", "Kopieren"),
        ["ls_kopyalandi"]  = ("Kopyalandı", "Copied", "Kopiert"),
        ["ls_dogrula"]     = ("Lisansın doğrulanması için {0} gün içinde bir kez internete bağlanın.", "Connect to the internet once within {0} days so that the licence can be verified.", "Verbinden Sie sich innerhalb von {0} Tagen einmal mit dem Internet, damit die Lizenz geprüft werden kann."),
        ["ls_gunc_al"]     = ("Güncelleme lisansı al", "Get an update licence", "Update-Lizenz erwerben"),
        ["ls_degistir"]    = ("Anahtarı değiştir", "Change key", "Schlüssel ändern"),
        ["ls_yonet"]       = ("Lisansı yönet…", "Manage licence…", "Lizenz verwalten…"),

        // Güncelleme
        ["gn_baslik"]   = ("Güncelleme", "Update", "Update"),
        ["gn_iniyor"]   = ("{0} sürümü indiriliyor", "Downloading version {0}", "Version {0} wird heruntergeladen"),
        ["gn_bekle"]    = ("İndirme bitince program kapanır, güncelleme kurulur ve program yeniden açılır.", "When the download finishes, the program closes, the update is installed and the program starts again.", "Nach dem Download wird das Programm geschlossen, das Update installiert und das Programm neu gestartet."),
        ["gn_kuruluyor"] = ("Güncelleme kuruluyor", "Installing the update", "Update wird installiert"),
        ["gn_kapanacak"] = ("Program şimdi kapanıyor ve birazdan yeni sürümle açılacak.", "The program is closing now and will start again with the new version.", "Das Programm wird jetzt geschlossen und startet gleich mit der neuen Version."),
        ["gn_hata"]     = ("Güncelleme indirilemedi: {0}", "The update could not be downloaded: {0}", "Das Update konnte nicht heruntergeladen werden: {0}"),
        ["gn_vazgec"]   = ("Vazgeç", "Cancel", "Abbrechen"),
        ["gn_kapat"]    = ("Kapat", "Close", "Schließen"),
        ["gn_yeniden"]  = ("Yeniden dene", "Try again", "Erneut versuchen"),

        // Güncelleme hakkı dolmuş (1 yıl)
        ["gh_baslik"] = ("Güncelleme süreniz doldu", "Your update period has ended", "Ihr Update-Zeitraum ist abgelaufen"),
        ["gh_metin"]  = ("{0} sürümü hazır; ancak lisansınızın 1 yıllık güncelleme süresi {1} tarihinde doldu.\n\nProgramı süresiz kullanmaya devam edebilirsiniz. Bu sürümü ve sonraki yenilikleri almak için güncelleme lisansı alın.",
                         "Version {0} is available, but the 1-year update period of your licence ended on {1}.\n\nYou can keep using the program without a time limit. To get this version and later ones, please get an update licence.",
                         "Version {0} ist verfügbar, aber der einjährige Update-Zeitraum Ihrer Lizenz endete am {1}.\n\nSie können das Programm unbegrenzt weiter nutzen. Für diese und spätere Versionen erwerben Sie bitte eine Update-Lizenz."),
        ["gh_konu"]   = ("{0} güncelleme lisansı", "{0} update licence", "{0} Update-Lizenz"),
    };
}
