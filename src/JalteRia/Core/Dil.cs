/*
 * Holds the interface text in every offered language and switches between them at run time. A JSON
 * resource maps each key to an array of texts, and the array is indexed by the language's position
 * in Diller. Uygula chooses that position, makes DilKaynagi tell WPF to re-read its indexer, and
 * then raises Degisti. T reads one key in the active language. In XAML, D binds to the DilKaynagi
 * indexer, so the bound text changes when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalteRia.Core
{
    public static class Dil
    {
        public static readonly string[] Diller = ["tr", "en", "de"];
        public static readonly string[] Adlar = ["Türkçe", "English", "Deutsch"];

        /// <summary>
        /// Loaded once, when the type is first used. Each array must keep the order of Diller,
        /// because T and Sozluk index it by language position.
        /// </summary>
        private static readonly Dictionary<string, string[]> _metin = Yukle();
        /// <summary>
        /// Starts at 0, so the texts are in Turkish until Uygula runs.
        /// </summary>
        private static int _sira;

        public static string Aktif => Diller[_sira];
        public static event Action Degisti;

        private static Dictionary<string, string[]> Yukle()
        {
            using var s = typeof(Dil).Assembly.GetManifestResourceStream("diller.json");
            return JsonSerializer.Deserialize<Dictionary<string, string[]>>(s);
        }

        public static void Uygula(string dil)
        {
            if (string.IsNullOrEmpty(dil))
                dil = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            int i = System.Array.IndexOf(Diller, dil);
            // For example, "fr" is not in Diller, so IndexOf gives -1 and the index becomes 1,
            // which is "en".
            _sira = i >= 0 ? i : 1;            // bilinmeyen dil → İngilizce
            DilKaynagi.Ornek.Yenile();        // XAML satırları anlık güncellensin
            Degisti?.Invoke();
        }

        public static string T(string anahtar, params object[] a)
        {
            // A key that is missing from the resource comes back unchanged, so T("x") returns "x".
            string s = _metin.TryGetValue(anahtar, out var v) ? v[_sira] : anahtar;
            // Format runs only when arguments are passed, so braces in a text without arguments
            // stay as they are.
            return a.Length > 0 ? string.Format(s, a) : s;
        }

        public static Dictionary<string, string> Sozluk(string dil)
        {
            int i = System.Array.IndexOf(Diller, dil ?? "");
            // A null or unknown language gives the active language's table.
            if (i < 0) i = _sira;
            return _metin.ToDictionary(p => p.Key, p => p.Value[i]);
        }
    }

    /// <summary>Arayüz satırları XAML'dan {local:D anahtar} ile çekilir; dil değişince yeniden okunur.</summary>
    public sealed class DilKaynagi : System.ComponentModel.INotifyPropertyChanged
    {
        public static readonly DilKaynagi Ornek = new();
        public string this[string anahtar] => Dil.T(anahtar);
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The name "Item[]" tells WPF that every indexer binding, meaning every key, must be read
        /// again.
        /// </summary>
        public void Yenile() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
    }

    [System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
    public sealed class D : System.Windows.Markup.MarkupExtension
    {
        public string Anahtar { get; set; } = "";
        public D() { }
        public D(string anahtar) => Anahtar = anahtar;

        public override object ProvideValue(IServiceProvider sp) =>
            new System.Windows.Data.Binding($"[{Anahtar}]")
            {
                Source = DilKaynagi.Ornek,
                Mode = System.Windows.Data.BindingMode.OneWay,
            }.ProvideValue(sp);
    }
}
