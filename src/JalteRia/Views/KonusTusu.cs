/*
 * Makes a WPF button work as push-to-talk over a SesSantrali. Each press opens talk on every
 * target the delegate returns, and the release closes it. A second press within 400 ms of the
 * previous one latches talk open, and the next press unlatches it and closes talk. The press takes
 * mouse capture, so the release is handled through LostMouseCapture, which calls Birak.
 */
using JalteRia.Core;
using System.Windows;
using System.Windows.Controls;

namespace JalteRia.Views;

/// <summary>
/// Basınca-konuş: basılıyken mikrofon açık, bırakılınca kapanır; kısa art arda basış kilitler,
/// kilitliyken yeni basış kilidi açıp mikrofonu kapatır.
/// </summary>
internal sealed class KonusTusu
{
    private readonly Func<IEnumerable<int>> _hedefler;
    private readonly SesSantrali _ses;
    private DateTime _son;
    private bool _basili;

    public bool Kilitli { get; private set; }

    public KonusTusu(Button b, SesSantrali ses, Func<IEnumerable<int>> hedefler)
    {
        _ses = ses;
        _hedefler = hedefler;
        b.ClickMode = ClickMode.Press;
        b.PreviewMouseLeftButtonDown += (_, e) => { b.CaptureMouse(); Bas(); e.Handled = true; };
        b.PreviewMouseLeftButtonUp += (_, e) => { b.ReleaseMouseCapture(); e.Handled = true; };
        b.LostMouseCapture += (_, _) => Birak();
        b.Unloaded += (_, _) => Birak();
    }

    public void Bas()
    {
        if (_basili) return;
        _basili = true;
        var simdi = DateTime.UtcNow;
        if (Kilitli)
        {
            Kilitli = false;
            // Clearing _son stops the unlatching press from counting as the first half of a new
            // double press.
            _son = default;
            Uygula(false);
            return;
        }
        // Presses at t=0 and t=300 ms latch, and the second release then leaves talk open. With
        // _son at default, a first press never latches.
        if (simdi - _son < TimeSpan.FromMilliseconds(400)) Kilitli = true;
        _son = simdi;
        Uygula(true);
    }

    public void Birak()
    {
        if (!_basili) return;
        _basili = false;
        if (!Kilitli) Uygula(false);
    }

    /// <summary>Kilitliyken ve tuş basılı değilken hiçbir hedefte yerel konuşma kalmadıysa kilit kalkar.</summary>
    public void Esitle()
    {
        // Targets are queried only when latched and released, so talk that was closed elsewhere
        // drops the latch.
        if (Kilitli && !_basili && _hedefler().All(h => !_ses.YerelKonusuyor(h))) Kilitli = false;
    }

    private void Uygula(bool ac)
    {
        foreach (var h in _hedefler()) _ses.Konus(h, ac);
    }
}
