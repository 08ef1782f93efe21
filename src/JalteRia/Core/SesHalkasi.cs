/*
 * Keeps the last 48000 stereo frames in a circular buffer. Okuyucu instances read that buffer,
 * each from its own position, and mix it into an output block with a linear gain ramp. A reader
 * waits for a target backlog to build up, resyncs when its position is invalid or too far behind,
 * and goes back to filling on underrun. All buffer access happens under the one shared lock.
 */
namespace JalteRia.Core;

/// <summary>48 kHz stereo, bir saniyelik ses halkası.</summary>
public sealed class SesHalkasi
{
    private const int Boy = 48000;
    /// <summary>
    /// Samples are interleaved, so frame f occupies slots 2f (left) and 2f+1 (right).
    /// </summary>
    private readonly float[] _v = new float[Boy * 2];
    private readonly object _k = new();
    /// <summary>
    /// Counts all frames ever written; taking it modulo Boy gives the slot.
    /// </summary>
    private long _yazilan;

    public long SonYazma { get; private set; }

    public void Yaz(ReadOnlySpan<float> stereo)
    {
        lock (_k)
        {
            int kare = stereo.Length / 2;
            for (int i = 0; i < kare; i++)
            {
                // Example: after 47999 frames, i=1 writes frame 48000 into slot 0 and overwrites
                // the oldest frame.
                int j = (int)((_yazilan + i) % Boy) * 2;
                _v[j] = stereo[i * 2];
                _v[j + 1] = stereo[i * 2 + 1];
            }
            _yazilan += kare;
            SonYazma = Environment.TickCount64;
        }
    }

    public sealed class Okuyucu
    {
        private readonly SesHalkasi _h;
        private readonly int _hedef;
        private readonly int _enCok;
        private long _poz = -1;
        private bool _doluyor = true;

        public Okuyucu(SesHalkasi h, int hedefMs = 40, int enCokMs = 160)
        {
            _h = h;
            // Converts milliseconds to frames at 48 frames per ms, so 40 ms becomes 1920 frames.
            _hedef = hedefMs * 48;
            _enCok = enCokMs * 48;
        }

        public void Ekle(Span<float> karisim, float kazancBas, float kazancSon)
        {
            int kare = karisim.Length / 2;
            lock (_h._k)
            {
                // Example: a 1024-frame block gives target max(1920, 1504) = 1920 and ceiling
                // max(7680, 5760) = 7680.
                int hedef = Math.Max(_hedef, kare + 480);
                int enCok = Math.Max(_enCok, hedef * 3);
                long bekleyen = _poz < 0 ? 0 : _h._yazilan - _poz;
                // Resyncs to hedef frames behind the write head in three cases: first use, a
                // position ahead of the writer, or a backlog above the ceiling. When fewer than
                // hedef frames have been written, it starts at 0 and fills.
                if (_poz < 0 || bekleyen < 0 || bekleyen > enCok)
                {
                    _poz = Math.Max(0, _h._yazilan - hedef);
                    _doluyor = _h._yazilan < hedef;
                    bekleyen = _h._yazilan - _poz;
                }
                if (_doluyor)
                {
                    if (bekleyen < hedef) return;
                    _doluyor = false;
                }
                // Underrun: mixes nothing and refills until the target is reached again.
                if (bekleyen < kare)
                {
                    _doluyor = true;
                    return;
                }
                for (int i = 0; i < kare; i++)
                {
                    // Gain runs linearly from kazancBas toward kazancSon. The last frame stops one
                    // step short, at kazancBas + (kazancSon - kazancBas)(kare-1)/kare.
                    float kazanc = kazancBas + (kazancSon - kazancBas) * i / kare;
                    int j = (int)((_poz + i) % Boy) * 2;
                    karisim[i * 2] += _h._v[j] * kazanc;
                    karisim[i * 2 + 1] += _h._v[j + 1] * kazanc;
                }
                _poz += kare;
            }
        }
    }
}
