/*
 * Moves a value toward a target by a fixed step on each call, and snaps to the target once it is
 * closer than one step.
 */
namespace JalteRia.Core;

/// <summary>Kazancı her adımda sabit miktarla hedefe yaklaştırır.</summary>
public sealed class Rampa
{
    private float _simdi;
    private readonly float _adim;

    public Rampa(float bas = 0f, float adim = 0.34f)
    {
        _simdi = bas;
        _adim = adim;
    }

    public (float, float) Ilerle(float hedef)
    {
        float onceki = _simdi;
        // Example with step 0.34 going from 0 to 1: 0.34, then 0.68, then 1, because the remaining
        // gap of 0.32 is under one step.
        _simdi = Math.Abs(hedef - _simdi) < _adim
            ? hedef
            : _simdi + Math.Sign(hedef - _simdi) * _adim;
        return (onceki, _simdi);
    }
}
