using System.Windows;
using System.Windows.Controls;
using JalteRia.Core;

namespace JalteRia.Views;

/// <summary>İlk açılışta arayüz dilini sorar; seçilen dil kaydedilir ve hemen uygulanır.</summary>
internal sealed class IlkAcilisWindow : Window
{
    public IlkAcilisWindow(Ayarlar ayar)
    {
        Style = (Style)Application.Current.FindResource("KoyuPencere");
        Title = "jalteRia";
        Ui.Kimlik(this, "ilk-acilis");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var kok = new StackPanel { Margin = new Thickness(28, 24, 28, 24), Width = 320 };
        // Until a choice is made the texts follow the system language (Dil.Uygula with no setting).
        var baslik = Ui.Yazi("dil_sec", "Text1", 16);
        baslik.FontWeight = FontWeights.SemiBold;
        baslik.Margin = new Thickness(0, 0, 0, 10);
        kok.Children.Add(baslik);
        for (var i = 0; i < Dil.Diller.Length; i++)
        {
            var kod = Dil.Diller[i];
            var d = Ui.Kimlik(new Button { Content = Dil.Adlar[i], Height = 38, FontSize = 14, Margin = new Thickness(0, 8, 0, 0) }, "ilk-dil-" + kod);
            d.Click += (_, _) =>
            {
                ayar.Dil = kod;
                ayar.Kaydet();
                Dil.Uygula(kod);
                DialogResult = true;
            };
            // The language the texts are already shown in answers Enter.
            if (kod == Dil.Aktif) { d.IsDefault = true; Loaded += (_, _) => d.Focus(); }
            kok.Children.Add(d);
        }
        Content = kok;
    }
}
