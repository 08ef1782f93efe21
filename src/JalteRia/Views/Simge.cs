/*
 * Holds the string constants used as glyph codes across the app, together with an attached string
 * property Kod that stores such a code on any DependencyObject. Koy sets Kod on a button and
 * returns that same button, so a button can be created and tagged in one expression.
 */
using System.Windows;
using System.Windows.Controls;

namespace JalteRia.Views
{
    /// <summary>
    /// Uygulama genelinde kullanılan Segoe MDL2 simge kodları ve düğmelere
    /// simge kodu bağlayan ekli özellik.
    /// </summary>
    public static class Simge
    {
        public const string Mikrofon = "\uE720", Kulaklik = "\uE7F6", Ses = "\uE767", Yayin = "\uE93E";
        public const string Ag = "\uEC05", Baglanti = "\uE71B", Sil = "\uE74D", Gonder = "\uE724";
        public const string Ayarlar = "\uE713", Durdur = "\uE71A", Megafon = "\uE789", Kaydet = "\uE74E";
        public const string Kopyala = "\uE8C8", Yenile = "\uE72C", Goster = "\uE7B3", Gizle = "\uED1A";
        public const string Kalkan = "\uEA18", Renk = "\uE790", Sohbet = "\uE8BD", Kamera = "\uE714";
        public const string Yonet = "\uE7F8", Oto = "\uE945", Geri = "\uE7A7", Kisiler = "\uE716";
        public const string Indir = "\uE896", Cevir = "\uE89E", Odak = "\uE7C5";
        public const string Fener = "\uE754", Gecmis = "\uE81C", Resim = "\uE91B";
        public const string Dene = "\uE768", Anahtar = "\uE8D7", Guncelle = "\uE895", Onay = "\uE73E";
        public const string Kapat = "\uE711", Tasi = "\uE8AB", Ileri = "\uE72A", Cikis = "\uE7E8";
        public const string Uyari = "\uE7BA", Giris = "\uE8B2", Altyazi = "\uE7F0";

        /// <summary>
        /// The default is null and no change callback is registered, so setting Kod only stores the
        /// value; it shows only where something reads it.
        /// </summary>
        public static readonly DependencyProperty KodProperty =
            DependencyProperty.RegisterAttached("Kod", typeof(string), typeof(Simge), new PropertyMetadata(null));

        public static string GetKod(DependencyObject o) => (string)o.GetValue(KodProperty);
        public static void SetKod(DependencyObject o, string v) => o.SetValue(KodProperty, v);

        /// <summary>Düğmeye simge kodunu bağlar ve düğmeyi geri döndürür.</summary>
        public static T Koy<T>(T b, string kod) where T : Button
        {
            // The generic T keeps the caller's concrete button type, so the result needs no cast.
            SetKod(b, kod);
            return b;
        }
    }
}
