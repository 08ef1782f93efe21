using System.Windows;

namespace JalteRia.Views;

/// <summary>Anahtar başına tek pencere: açık olan öne gelir, yoksa yenisi açılır.</summary>
internal static class TekPencere
{
    private static readonly Dictionary<string, Window> Acik = new();

    /// <summary>
    /// `yeni` builds the window when none is open under the key; an open one is brought to the
    /// front and handed to `acikken` instead.
    /// </summary>
    public static void Goster<T>(string anahtar, Func<T> yeni, Action<T> acikken) where T : Window
    {
        if (Acik.TryGetValue(anahtar, out var w) && w is T p)
        {
            if (p.WindowState == WindowState.Minimized) p.WindowState = WindowState.Normal;
            p.Activate();
            acikken(p);
            return;
        }
        var n = yeni();
        Acik[anahtar] = n;
        // The entry goes when the window closes, so the next call builds a fresh one.
        n.Closed += (_, _) => Acik.Remove(anahtar);
        n.Show();
    }
}
