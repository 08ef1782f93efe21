/*
 * Holds the two live video streams, grid and return, and lays out the grid: each guest is routed
 * into its own layer on channel 2, scaled to a quarter of the frame, or to the full frame when
 * there is only one guest, and muted.
 */
using JalteRia.Core.Engine;

namespace JalteRia.Core;

public sealed partial class WebSunucusu
{
    // ---------- canlı video ----------

    private readonly VideoAkisi?[] _video = new VideoAkisi?[2];
    public void MotorYenilendi() { foreach (var v in _video) v?.MotorYenilendi(); }

    private async Task IzgaraKurAsync()
    {
        int n = _m.KonukSayisi;
        double boy = n == 1 ? 1 : 0.5;
        for (int i = 0; i < n; i++)
        {
            string katman = $"2-{10 + i}";
            await _m.KomutAsync($"PLAY {katman} route://{MotorSunucusu.Kaynak(i + 1)}");
            // For example, with four guests, guest index 2 gets FILL 0 0.5 0.5 0.5, which places
            // it in the bottom-left quarter.
            await _m.KomutAsync($"MIXER {katman} FILL {Sayi(i % 2 * 0.5)} {Sayi(i / 2 * 0.5)} {Sayi(boy)} {Sayi(boy)}");
            await _m.KomutAsync("MIXER " + katman + " VOLUME 0");
        }
    }

    internal static string Sayi(double d) => Engine.Amcp.Sayi(d);
}
