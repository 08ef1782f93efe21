using System;
using System.Windows;
using System.Windows.Controls;

namespace JalteRia.Views
{
    /// <summary>
    /// Çocuğu 16:9 oranında, verilen alana sığan en büyük boyutta ortalar;
    /// sonsuz alan verildiğinde de çocuğa sonlu bir boyut gider.
    /// </summary>
    public sealed class OranKutusu : Decorator
    {
        // Sonsuz boyut diğerinden 16:9 oranıyla türetilir; ikisi de sonsuzsa
        // 320×180 kullanılır.
        private static Size Sigdir(Size s)
        {
            // Example: 1000×300 has 9×1000 > 16×300, so height sets the size, giving 533×300.
            double w = s.Width, h = s.Height;
            // Infinite space happens inside a ScrollViewer or StackPanel; returning it from
            // MeasureOverride is not allowed in WPF, so a finite fallback is used.
            if (double.IsInfinity(w) && double.IsInfinity(h)) return new Size(320, 180);
            if (double.IsInfinity(w)) w = h * 16.0 / 9.0;
            if (double.IsInfinity(h)) h = w * 9.0 / 16.0;
            // Both sides are floored so the child lands on whole pixels and never exceeds the
            // space it was given.
            return 9.0 * w <= 16.0 * h
                ? new Size(Math.Floor(w), Math.Floor(w * 9.0 / 16.0))
                : new Size(Math.Floor(h * 16.0 / 9.0), Math.Floor(h));
        }

        protected override Size MeasureOverride(Size s)
        {
            var sigdir = Sigdir(s);
            Child?.Measure(sigdir);
            return sigdir;
        }

        protected override Size ArrangeOverride(Size s)
        {
            var sigdir = Sigdir(s);
            Child?.Arrange(new Rect(
                Math.Floor((s.Width - sigdir.Width) / 2), Math.Floor((s.Height - sigdir.Height) / 2),
                sigdir.Width, sigdir.Height));
            // Takes the whole arranged area and centres the child in it; the offset is floored to
            // keep pixel edges aligned.
            return s;
        }
    }
}
