using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Media;

namespace JalteRia.Views;

/// <summary>İki kanallı tepe göstergesi: -60..0 dBFS, yeşil/sarı/kırmızı bölgeli; dikey veya yatay.</summary>
internal sealed class VuMetre : FrameworkElement
{
    private double _sol, _sag;

    private static readonly Pen KenarKalem = Dondur(new Pen(Dondur(new SolidColorBrush(
        Color.FromRgb(0x2B, 0x2F, 0x33))), 1));
    // The zone colours are the theme's (App.xaml).
    private static readonly Brush Yesil = Ui.F("Green");
    private static readonly Brush Sari = Ui.F("Orange");
    private static readonly Brush Kirmizi = Ui.F("Red");

    private static T Dondur<T>(T f) where T : Freezable { f.Freeze(); return f; }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    public bool Yatay { get; init; }

    /// <summary>Doğrusal tepe 0..1; her 50 ms'de yazılır.</summary>
    public double Sol
    {
        get => _sol;
        set { if (Ayarla(ref _sol, value)) InvalidateVisual(); }
    }

    public double Sag
    {
        get => _sag;
        set { if (Ayarla(ref _sag, value)) InvalidateVisual(); }
    }

    private static bool Ayarla(ref double alan, double deger)
    {
        // Only a change visible on the meter (about a quarter dB near the top) redraws it.
        var d = Oran(deger);
        if (Math.Abs(d - Oran(alan)) < 0.004) return false;
        alan = deger;
        return true;
    }

    /// <summary>Doğrusal tepeyi 0..1 göstergeye çevirir: -60 dBFS ve altı boş, 0 dBFS dolu.</summary>
    private static double Oran(double v) => v <= 0.001 ? 0 : Math.Clamp((20 * Math.Log10(v) + 60) / 60, 0, 1);

    protected override void OnRender(DrawingContext dc)
    {
        double g = ActualWidth, y = ActualHeight;
        dc.DrawRectangle(DikeyCubuk.KoyuZemin, KenarKalem, new Rect(0, 0, g, y));
        // The two channels sit side by side (vertical) or one above the other (horizontal),
        // inside a one-pixel border.
        for (int k = 0; k < 2; k++)
        {
            double oran = Oran(k == 0 ? _sol : _sag);
            if (oran <= 0) continue;
            // Zones: green up to -18 dBFS, yellow up to -6 dBFS, red above.
            Bolge(dc, k, 0, Math.Min(oran, 0.7), Yesil);
            if (oran > 0.7) Bolge(dc, k, 0.7, Math.Min(oran, 0.9), Sari);
            if (oran > 0.9) Bolge(dc, k, 0.9, oran, Kirmizi);
        }
    }

    private void Bolge(DrawingContext dc, int kanal, double bas, double son, Brush f)
    {
        double g = ActualWidth - 2, y = ActualHeight - 2;
        if (g <= 0 || y <= 0) return;
        if (Yatay)
        {
            double h = y / 2;
            dc.DrawRectangle(f, null, new Rect(1 + bas * g, 1 + kanal * h, (son - bas) * g, h));
        }
        else
        {
            double w = g / 2;
            dc.DrawRectangle(f, null, new Rect(1 + kanal * w, 1 + (1 - son) * y, w, (son - bas) * y));
        }
    }
}
