/*
 * Two custom-drawn WPF input controls for colour adjustment: a hue wheel whose selected point lies
 * in the unit disc, and a vertical bar holding a clamped value. Both draw everything in OnRender
 * with frozen brushes and pens. Both take their point or value from left-button drags under mouse
 * capture, store it through their property setter and then raise Degisti with the stored value.
 * The wheel also offers static conversions between a disc point and three zero-sum component
 * offsets, Kayma and Noktaya, which invert each other up to the radius clamp.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;

namespace JalteRia.Views;

/// <summary>
/// Draws a hue ring with a draggable marker; Nokta uses unit-disc coordinates with y pointing up,
/// where (0,0) is the centre and length 1 sits at 0.78 of the drawn radius.
/// </summary>
internal sealed class RenkTekerlegi : FrameworkElement
{
    private static readonly Brush TekerZemin = Dondur(new SolidColorBrush(
        Color.FromRgb(0x1B, 0x1E, 0x21)));

    private static readonly Pen InceKalem = Dondur(new Pen(Dondur(new SolidColorBrush(
        Color.FromArgb(0xA0, 0xFF, 0xFF, 0xFF))), 1));

    private static readonly Pen NoktaKalem = Dondur(new Pen(Brushes.White, 2.5));

    /// <summary>
    /// The Nokta setter does not clamp; only Tasi normalises points into the unit disc.
    /// </summary>
    private Point _nokta;
    public event Action<Point>? Degisti;

    public Point Nokta
    {
        get => _nokta;
        set
        {
            _nokta = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Cached ring drawing, rebuilt only when the rendered size changes; the -1 sizes force a build
    /// on first render.
    /// </summary>
    private DrawingGroup? _halka;
    private double _halkaW = -1, _halkaH = -1;

    public RenkTekerlegi()
    {
        Width = 140;
        Height = 140;
        Cursor = Cursors.Hand;
        Focusable = false;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    /// <summary>
    /// Freezing makes the static brushes and pens immutable so they can be reused across instances
    /// and render passes.
    /// </summary>
    private static T Dondur<T>(T f) where T : Freezable { f.Freeze(); return f; }

    /// <summary>
    /// Builds 180 wedges between 0.8r and r, stepping 2° but spanning 2.5° each so neighbours
    /// overlap and no seams show between fills.
    /// </summary>
    private DrawingGroup HalkaKur(Point m, double r)
    {
        // merkez + açı (saat yönünün tersine, x sağ, y yukarı)
        Point P(double a, double rr) =>
            new(m.X + rr * Math.Cos(a), m.Y - rr * Math.Sin(a));

        var g = new DrawingGroup();
        for (var i = 0; i < 360; i += 2)
        {
            var a1 = i * Math.PI / 180.0;
            var a2 = (i + 2.5) * Math.PI / 180.0;
            // The -90 offset puts red at the top: at i = 90 (straight up) TonRengi(0) is red,
            // while i = 0 on the right gives hue 270, i.e. (127, 0, 255).
            var renk = TonRengi(i - 90);

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(P(a1, r * 0.8), isFilled: true, isClosed: true);
                ctx.LineTo(P(a1, r), isStroked: false, isSmoothJoin: false);
                ctx.LineTo(P(a2, r), isStroked: false, isSmoothJoin: false);
                ctx.LineTo(P(a2, r * 0.8), isStroked: false, isSmoothJoin: false);
            }
            geo.Freeze();
            g.Children.Add(new GeometryDrawing(
                Dondur(new SolidColorBrush(renk)), null, geo));
        }
        g.Freeze();
        return g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var gen = ActualWidth;
        var yuk = ActualHeight;
        var r = Math.Min(gen, yuk) / 2 - 1;
        var m = new Point(gen / 2, yuk / 2);

        dc.DrawEllipse(TekerZemin, null, m, r, r);

        // The ring geometry is built around m and r, so any change in ActualWidth or ActualHeight
        // must regenerate it.
        if (_halka is null || gen != _halkaW || yuk != _halkaH)
        {
            _halka = HalkaKur(m, r);
            _halkaW = gen;
            _halkaH = yuk;
        }
        dc.DrawDrawing(_halka);

        // artı işareti
        dc.DrawLine(InceKalem, new Point(m.X - r * 0.8, m.Y), new Point(m.X + r * 0.8, m.Y));
        dc.DrawLine(InceKalem, new Point(m.X, m.Y - r * 0.8), new Point(m.X, m.Y + r * 0.8));

        // seçili nokta
        var p = new Point(m.X + _nokta.X * r * 0.78, m.Y - _nokta.Y * r * 0.78);
        dc.DrawEllipse(null, NoktaKalem, p, 8, 8);
    }

    /// <summary>Kırmızıdan başlayıp 360° dönen tam doygun ton rengi.</summary>
    public static Color TonRengi(double derece)
    {
        // Wraps negative angles into [0, 360) before dividing into six 60° sectors; e.g. -90
        // becomes 270 and h = 4.5.
        var h = ((derece % 360) + 360) % 360 / 60;
        // x rises and falls linearly across each pair of sectors and feeds the varying channel;
        // for h = 4.5 it is 0.5.
        var x = 1 - Math.Abs(h % 2 - 1);
        var (r, g, b) = h switch
        {
            < 1 => (1.0, x, 0.0),
            < 2 => (x, 1.0, 0.0),
            < 3 => (0.0, 1.0, x),
            < 4 => (0.0, x, 1.0),
            < 5 => (x, 0.0, 1.0),
            _ => (1.0, 0.0, x),
        };
        // The byte cast truncates, so 0.5 becomes 127, not 128.
        return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A double click resets the marker; capture is released because the first click of the
        // pair captured the mouse.
        if (e.ClickCount == 2)
        {
            // Çift tık: noktayı merkeze (0,0) döndürür
            ReleaseMouseCapture();
            Nokta = new Point(0, 0);
            Degisti?.Invoke(_nokta);
            return;
        }
        CaptureMouse();
        Tasi(e.GetPosition(this));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured)
            Tasi(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        => ReleaseMouseCapture();

    private void Tasi(Point p)
    {
        // Inverse of the OnRender mapping: pixel offset from centre divided by 0.78 of the
        // half-size, with y negated so up is positive.
        var r = Math.Min(ActualWidth, ActualHeight) / 2 * 0.78;
        var x = (p.X - ActualWidth / 2) / r;
        var y = -(p.Y - ActualHeight / 2) / r;
        var m = Math.Sqrt(x * x + y * y);
        // Points past the rim are projected onto the unit circle, so dragging outside keeps the
        // marker on the edge in the same direction.
        if (m > 1)
        {
            x /= m;
            y /= m;
        }
        Nokta = new Point(x, y);
        Degisti?.Invoke(_nokta);
    }

    /// <summary>Tekerlekteki noktayı, ölçekle çarpılmış üç renk bileşeni kaymasına çevirir.</summary>
    public static double[] Kayma(Point n, double olcek)
    {
        // Rotating by -90° maps the top of the wheel to the first component; (0,1) at scale 1
        // yields [0.667, -0.333, -0.333], matching red at the top of the ring.
        var a = Math.Atan2(n.Y, n.X) - Math.PI / 2;
        var d = Math.Sqrt(n.X * n.X + n.Y * n.Y) * olcek;
        var x = d * Math.Cos(a);
        var y = d * Math.Sin(a);
        // The three outputs always sum to zero, so they shift balance between components without
        // changing their mean.
        return [
            2.0 * x / 3.0,
            -x / 3.0 + y / Math.Sqrt(3),
            -x / 3.0 - y / Math.Sqrt(3),
        ];
    }

    /// <summary>Renk bileşenlerinden tekerlekteki karşılık gelen noktayı bulur.</summary>
    public static Point Noktaya(double r, double g, double b, double olcek)
    {
        // Removing the mean makes a common offset irrelevant; [0.667, -0.333, -0.333] gives x = 1,
        // y = 0, angle π/2 and so point (0,1).
        var o = (r + g + b) / 3;
        r -= o;
        g -= o;
        b -= o;
        var x = r - (g + b) / 2;
        var y = (g - b) * Math.Sqrt(3) / 2;
        var d = Math.Sqrt(x * x + y * y) / olcek;
        var a = Math.Atan2(y, x) + Math.PI / 2;
        // Distances beyond olcek are capped at 1, keeping the result inside the unit disc.
        d = Math.Min(1, d);
        return new Point(d * Math.Cos(a), d * Math.Sin(a));
    }
}

/// <summary>Değeri yatay bir çizgiyle gösteren dikey kaydırıcı.</summary>
internal sealed class DikeyCubuk : FrameworkElement
{
    private double _deger;
    private System.Windows.Media.Brush? _renkFircasi;

    public event Action<double>? Degisti;

    public DikeyCubuk()
    {
        Width = 40;
        Height = 138;
        Cursor = Cursors.SizeNS;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    internal static readonly Brush KoyuZemin = Dondur(new SolidColorBrush(
        Color.FromRgb(0x0B, 0x0E, 0x10)));

    private static readonly Pen KenarKalem = Dondur(new Pen(Dondur(new SolidColorBrush(
        Color.FromRgb(0x2B, 0x2F, 0x33))), 1));

    private static T Dondur<T>(T f) where T : Freezable { f.Freeze(); return f; }

    public double Deger
    {
        get => _deger;
        set
        {
            // Clamps into [Min, Max], which default to -1 and 1.
            _deger = Math.Clamp(value, Min, Max);
            InvalidateVisual();
        }
    }

    public double Min { get; init; } = -1;
    public double Max { get; init; } = 1;
    public Color Renk { get; init; } = Colors.White;


    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(KoyuZemin, KenarKalem,
            new Rect(0, 0, ActualWidth, ActualHeight));

        const double kalemKalinlik = 2;
        // Normalised position: Min maps to the bottom edge, Max to the top.
        var deg = (_deger - Min) / (Max - Min);           // 0..1
        var y = ActualHeight - deg * ActualHeight;        // yukarıdan göreli

        // The brush is built once on first render from Renk, which is init-only.
        var fircasi = _renkFircasi ??= Dondur(new SolidColorBrush(Renk));
        dc.DrawRectangle(fircasi, null,
            new Rect(ActualWidth * 0.12, y - kalemKalinlik / 2, ActualWidth * 0.76, kalemKalinlik));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        CaptureMouse();
        Tasi(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsMouseCaptured) Tasi(e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    private void Tasi(Point p)
    {
        // The top maps to Max and the bottom to Min; with the defaults, a click a quarter of the
        // way down gives -1 + 0.75 * 2 = 0.5. Positions dragged outside the control clamp to the
        // ends.
        Deger = Min + (1 - Math.Clamp(p.Y / ActualHeight, 0, 1)) * (Max - Min);
        Degisti?.Invoke(_deger);
    }
}
