/*
 * Shows frames that a separate engine process renders on the GPU. A background thread opens a
 * read-only memory-mapped region named after the host and reads from it the frame size, three
 * shared texture handles, the latest frame number and that frame's slot. It opens those textures
 * on a D3D11 device, trying other adapters when the current one cannot open them. It then binds a
 * composition swap chain to the hosted child window through DirectComposition and repeatedly picks
 * the next frame from an estimated frame period and the announce times. When the region's version
 * changes or a present fails, the textures and chain are rebuilt; zoom and visibility reach the
 * loop from the UI thread through volatile fields.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace JalteRia.Views;

/// <summary>
/// Motorun GPU'da işlediği görüntüyü GPU'dan taşımadan ekrana basar.
///
/// Motor paylaşımlı belleğe üç paylaşımlı dokunun tutamaçlarını ve en son yazılan karenin
/// numarasıyla yuvasını koyar. Bu pencerenin sunum iş parçacığı kareleri ölçülen üretim hızına
/// göre zamanlar, sıradaki karenin dokusunu DirectComposition zincirinin arka arabelleğine
/// kopyalar ve Present(1) yapar.
/// </summary>
public sealed class GpuOnizlemeHost : HwndHost
{
    /// <summary>SELVABEX_ONIZLEME_OLC=1 iken sunum istatistikleri on saniyede bir günlüğe yazılır.</summary>
    private static readonly bool Olc = Environment.GetEnvironmentVariable("SELVABEX_ONIZLEME_OLC") == "1";

    /// <summary>
    /// Window styles for the hosted child: a visible child window that clips its siblings.
    /// </summary>
    private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000;

    /// <summary>
    /// Child window handle created in BuildWindowCore; the presentation thread uses it for the swap
    /// chain target and client size, so it is set before that thread starts.
    /// </summary>
    private nint _hwnd;
    private Thread? _is;
    /// <summary>
    /// Stop flag set by DestroyWindowCore; volatile because the presentation loop checks it on
    /// another thread at the top of each iteration.
    /// </summary>
    private volatile bool _dur;
    /// <summary>
    /// Set on the UI thread from IsVisibleChanged; while it is true the loop sleeps 5 ms per
    /// iteration and presents nothing.
    /// </summary>
    private volatile bool _gizli;
    /// <summary>
    /// Diagnostic counters that OlcumYaz reports and resets; _sunulan instead counts every
    /// successful present and is never reset.
    /// </summary>
    private long _sunulan, _olcAtlanan, _olcYuvasiz, _olcGec, _olcSunulan0, _olcDurak, _olcYaris,
                 _olcIkili, _olcCoklu, _olcHrSay, _olcBosluk30;
    private int _olcHr;
    private double _olcBas, _olcOncekiTur, _olcEnUzunDurak, _olcGcMs;
    private int _olcG0, _olcG1, _olcG2;
    public string Ad { get; }
    /// <summary>
    /// True after the first Present that followed a texture copy; the initial Present after a
    /// rebuild does not count.
    /// </summary>
    public bool Calisiyor => _sunulan > 0;
    /// <summary>
    /// Set when the device cannot be created or the loop throws; the presentation thread then
    /// exits.
    /// </summary>
    public bool Hata { get; private set; }

    /// <summary>
    /// Ring of eight (frame number, texture slot) pairs indexed by frame &amp; 7, written by Kaydet
    /// and read by Yuva.
    /// </summary>
    private readonly (long kare, int yuva)[] _yuvalar = new (long, int)[8];
    /// <summary>
    /// Announce times in ms of the most recent distinct frames, capped at 150 and cleared on
    /// rewind; SureYenile derives the period and base from it.
    /// </summary>
    private readonly System.Collections.Generic.Queue<(long kare, double t)> _gecmis = new();
    /// <summary>
    /// Last frame number treated as shown; the next target is this plus one.
    /// </summary>
    private long _gosterilen = -1;
    /// <summary>
    /// _sure is the estimated frame period in ms, 20 until the history spans at least 25 frames,
    /// and _taban is the time base; frame k is due at _taban + k * _sure + 15.
    /// </summary>
    private double _sure = 20, _taban;
    /// <summary>
    /// Compositor refresh period, read once when the host is constructed; it bounds how soon two
    /// presents may follow each other.
    /// </summary>
    private double _yenileme = YenilemeOku();
    /// <summary>
    /// Time in ms of the last present decision, including decisions where no texture was available
    /// to copy.
    /// </summary>
    private double _sonSunum;

    /// <summary>
    /// Focus and hit testing are turned off so the host takes no keyboard or mouse input; the child
    /// window also returns transparent hit tests in WndProc.
    /// </summary>
    public GpuOnizlemeHost(string ad) { Ad = ad; Focusable = false; IsHitTestVisible = false; }

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        // A plain child window of the system static class serves only as the DirectComposition
        // target; OlcekYenile reads its client size on every iteration, so the initial 16 by 9
        // size does not fix the output size.
        _hwnd = CreateWindowEx(0, "static", "",
            WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS, 0, 0, 16, 9,
            parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // Cleared before the thread starts, so a window rebuilt after DestroyWindowCore runs a
        // fresh loop.
        _dur = false;
        // A background thread does not keep the process alive. The thread owns every D3D and
        // DirectComposition object it creates and releases them in its finally block.
        _is = new Thread(Calis) { IsBackground = true, Name = "selvabex önizleme sunumu " + Ad,
                                  Priority = ThreadPriority.AboveNormal };
        _is.Start();
        // Visibility is mirrored into a volatile flag because WPF properties cannot be read from
        // the presentation thread.
        IsVisibleChanged += (_, e) => _gizli = !(bool)e.NewValue;
        return new HandleRef(this, _hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // Signals the loop and waits at most one second for it to release its objects before the
        // child window is destroyed.
        _dur = true;
        _is?.Join(1000);
        DestroyWindow(hwnd.Handle);
    }

    /// <summary>Alt pencerenin Win32 kancası: fare iletileri alttaki pencereye geçer, arka plan
    /// silinmez ve WM_PAINT içerik çizilmeden doğrulanır; görüntüyü DirectComposition verir.</summary>
    protected override unsafe nint WndProc(nint hwnd, int msg, nint wParam, nint lParam,
                                           ref bool handled)
    {
        if (msg == 0x0084) { handled = true; return new IntPtr(-1); }   // WM_NCHITTEST → fare geçer
        if (msg == 0x0014) { handled = true; return new IntPtr(1); }    // WM_ERASEBKGND
        if (msg == 0x000F)                                              // WM_PAINT
        {
            // A 96-byte stack buffer receives the paint structure that BeginPaint fills and
            // EndPaint reads back.
            var fo = stackalloc byte[96];
            var dc = BeginPaint(hwnd, fo);
            // BeginPaint has already validated the update region; when it returns no device
            // context, ValidateRect with a null rectangle validates the whole client area, so
            // WM_PAINT does not repeat.
            if (dc != IntPtr.Zero)
            {
                GetClientRect(hwnd, out var r);
                FillRect(dc, &r, GetStockObject(5));                    // NULL_BRUSH → dokunma
                EndPaint(hwnd, fo);
            }
            else ValidateRect(hwnd, IntPtr.Zero);
            handled = true; return IntPtr.Zero;
        }
        // All other messages get HwndHost's default handling.
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    private void Calis()
    {
        // Raises the system timer resolution to 1 ms so that Sleep(1) and Sleep(5) in the loop
        // wait close to their requested times; timeEndPeriod in the finally block undoes it.
        timeBeginPeriod(1);
        // Device, immediate context, swap chain and its back buffer; dokular holds the three
        // opened shared textures, and dc holds the DirectComposition device, target and visual in
        // that order.
        nint aygit = 0, baglam = 0, zincir = 0, arka = 0;
        var dokular = new nint[3];
        var dc = new nint[3];

        // Dokuları, zinciri ve DirectComposition nesnelerini bırakır; aygıt kalır.
        void Birak()
        {
            // Release order is textures, back buffer, visual, target, chain, then composition
            // device. Serbest zeroes each handle, so calling Birak repeatedly or on a partly built
            // set is harmless.
            for (int k = 0; k < 3; k++) Serbest(ref dokular[k]);
            Serbest(ref arka); Serbest(ref dc[2]); Serbest(ref dc[1]);
            Serbest(ref zincir); Serbest(ref dc[0]);
            _olcekG = _olcekY = 0;    // ölçek yeni zincirde yeniden kurulur
        }

        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? acc = null;
        // Last seen region version. Setting it to MaxValue forces a rebuild on the next iteration,
        // which is how every failure path retries.
        ulong tutSurum = ulong.MaxValue;
        // Newest frame number taken from the region; it is -1 until the first frame after a
        // rebuild.
        long bizimSonKare = -1;
        // Frame height and width from the region header, used for the chain size and the zoom
        // matrix.
        int boy = 0, en = 0;
        try
        {
            // Without a device the thread logs the failure, sets Hata and ends, and the host shows
            // nothing.
            if (!AygitAc(out aygit, out baglam)) { Hata = true;
                Core.Gunluk.Yaz("Önizleme sunumu: D3D11 aygıtı açılamadı (" + Ad + ")"); return; }

            while (!_dur)
            {
                // Until the engine creates the mapping, opening fails and is retried every 250 ms;
                // each host name maps to its own region.
                if (acc == null)
                {
                    try
                    {
                        mmf = MemoryMappedFile.OpenExisting("Local\\SelvabexEngine.GpuPreview." + Ad,
                                                            MemoryMappedFileRights.Read);
                        // Only the first 64 bytes are mapped; the highest field read, the third
                        // handle at offset 56, ends exactly at that boundary.
                        acc = mmf.CreateViewAccessor(0, 64, MemoryMappedFileAccess.Read);
                    }
                    catch { acc?.Dispose(); mmf?.Dispose(); acc = null; mmf = null; Thread.Sleep(250); continue; }
                }
                // Waits in 50 ms steps until the expected marker value is present at offset 0.
                if (acc.ReadUInt32(0) != 0x50474B49) { Thread.Sleep(50); continue; }

                // The value at offset 28 forms the high half and the value at offset 20 the low
                // half; any change triggers a full per-chain rebuild with the new handles.
                var surum = ((ulong)acc.ReadUInt32(28) << 32) | acc.ReadUInt32(20);
                if (surum != tutSurum)
                {
                    // Resetting bizimSonKare makes the first frame after the rebuild take the
                    // rewind path, which restarts the pacing history.
                    Birak(); tutSurum = surum; bizimSonKare = -1;
                    en = acc.ReadInt32(8); boy = acc.ReadInt32(12);
                    var tut = new[] { acc.ReadUInt64(40), acc.ReadUInt64(48), acc.ReadUInt64(56) };
                    // Evaluation short-circuits: a zero or negative size skips opening, and a
                    // texture failure skips chain creation. DokulariAc may replace aygit and
                    // baglam with a device on another adapter.
                    bool tamam = en > 0 && boy > 0 && DokulariAc(ref aygit, ref baglam, tut, dokular)
                                 && ZincirKur(aygit, _hwnd, en, boy, out zincir, out arka, dc);
                    // On failure the partly built set is released and the version forgotten, so
                    // the next attempt comes 500 ms later.
                    if (!tamam)
                    { Birak(); Thread.Sleep(500); tutSurum = ulong.MaxValue; continue; }
                    // A single Present with sync interval 0 runs right after the chain is built,
                    // before any frame is copied into it.
                    Cagir<PresentF>(zincir, 8)(zincir, 0, 0);
                }
                // Görünmeyen önizleme sunulmaz.
                if (_gizli) { Thread.Sleep(5); continue; }
                // Yakınlaştırma sunumda zincirin dönüşüm matrisiyle uygulanır (bkz. _yakinlik).
                if (dc[0] != 0) OlcekYenile(zincir, en, boy);
                // Current time in milliseconds from the high-resolution counter; every pacing
                // value below uses this unit.
                double simdi = System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                if (Olc)
                {
                    // Gaps above 5 ms between loop iterations count as thread stalls, and the
                    // longest one is kept for the report.
                    var dt = simdi - _olcOncekiTur;
                    if (_olcOncekiTur > 0 && dt > 5) { _olcDurak++; if (dt > _olcEnUzunDurak) _olcEnUzunDurak = dt; }
                    _olcOncekiTur = simdi;
                }
                // Reads the frame number, then the slot, then the frame number again. If the
                // number changed in between, the slot may belong to the newer frame, so nothing is
                // recorded and the loop retries without sleeping.
                long son = acc.ReadInt64(32);
                var yazan = acc.ReadInt32(24);
                if (acc.ReadInt64(32) != son)
                    _olcYaris++;   // motor okuma sırasında yeni kare duyurdu
                else
                {
                    // Only a new frame number with a slot in 0..2 is recorded; a repeated number
                    // only re-runs the presentation check below.
                    if (son != bizimSonKare && yazan is >= 0 and <= 2)
                    {
                        // Gaps of three or more frames are only counted; frames lost between two
                        // polls are never recorded, so their targets are later skipped.
                        if (bizimSonKare >= 0 && son > bizimSonKare + 2) _olcCoklu++;
                        // Example: the previous frame is 40 and the new one is 42 in slot 0; frame
                        // 41 is then recorded in slot (0 + 2) % 3 = 2, the slot before 0 in
                        // rotation.
                        if (bizimSonKare >= 0 && son == bizimSonKare + 2)
                        {
                            _olcIkili++;
                            // Arada kalan kare bir önceki yuvadadır; o da sunulabilsin diye kaydedilir.
                            Kaydet(son - 1, (yazan + 2) % 3, simdi);
                        }
                        Kaydet(son, yazan, simdi);
                        // A number lower than before means the engine restarted its count.
                        // _gosterilen becomes son - 1 so that son is the next target, and the
                        // history is cleared so its timing starts over.
                        if (bizimSonKare < 0 || son < bizimSonKare)
                        { _gosterilen = son - 1; _gecmis.Clear(); }     // önizleme geri sarıldı
                        bizimSonKare = son;
                        // The history holds only distinct, increasing frames in arrival order, so
                        // SureYenile can treat the first entry as oldest and the last as newest.
                        _gecmis.Enqueue((son, simdi));
                        while (_gecmis.Count > 150) _gecmis.Dequeue();
                        SureYenile();
                    }
                    // The presentation decision runs on every iteration, even when no new frame
                    // arrived.
                    var hedef = _gosterilen + 1;
                    if (bizimSonKare >= 0 && hedef <= bizimSonKare)
                    {
                        // The target is never older than the frame before the newest. Example:
                        // _gosterilen 10 and newest 15 give target 11, which advances to 14 and
                        // counts 3 skipped frames.
                        if (hedef < bizimSonKare - 1) { _olcAtlanan += bizimSonKare - 1 - hedef; hedef = bizimSonKare - 1; }
                        // Due time of the target. Example: base 1000 ms, period 16.67 ms and
                        // target 60 give 1000 + 1000.2 + 15 = 2015.2 ms.
                        double konum = _taban + hedef * _sure + 15;
                        // İki sunum arasında en az bir tazeleme (ya da kare süresinin çoğu) geçer.
                        double istek = _sonSunum + Math.Min(_sure * 0.85, _yenileme * 1.03);
                        // Hedefin zamanı gelmemiş olsa da arkasında daha yeni kare bekliyorsa sunulur.
                        if (simdi >= istek && (simdi >= konum || hedef < bizimSonKare))
                        {
                            // Counts gaps above 30 ms between consecutive presents, for the report
                            // only.
                            if (Olc && _sonSunum > 0 && simdi - _sonSunum > 30) _olcBosluk30++;
                            // The time is stored even if no texture ends up copied, so the spacing
                            // rule still applies. Example: a 16.67 ms period and a 16.68 ms
                            // refresh give min(14.17, 17.18), so presents are at least 14.17 ms
                            // apart.
                            _sonSunum = simdi;
                            // The lookup fails when the target's ring entry was overwritten by a
                            // frame eight numbers later or was never recorded; the frame is then
                            // marked shown without a copy.
                            int yuva = Yuva(hedef);
                            if (yuva < 0) _olcYuvasiz++;
                            if (simdi > konum + 8) _olcGec++;
                            if (yuva >= 0 && dokular[yuva] != 0)
                            {
                                // Copies the shared texture into back buffer 0 on the GPU. Flush
                                // submits the queued copy, and Present with sync interval 1
                                // synchronizes with the next vertical blank.
                                Cagir<CopyResourceF>(baglam, 47)(baglam, arka, dokular[yuva]);
                                Cagir<FlushF>(baglam, 111)(baglam);
                                int hr = Cagir<PresentF>(zincir, 8)(zincir, 1, 0);
                                if (Olc && hr != 0) { _olcHrSay++; _olcHr = hr; }
                                // A negative HRESULT tears down the chain and textures and forces
                                // a rebuild after 200 ms; non-zero success codes are only counted,
                                // and only when Olc is on.
                                if (hr < 0) { Birak(); tutSurum = ulong.MaxValue; Thread.Sleep(200); continue; }
                                Interlocked.Increment(ref _sunulan);
                            }
                            // continue goes straight to the next iteration without sleeping, so a
                            // second pending frame is checked at once; the report is also skipped
                            // on these iterations.
                            _gosterilen = hedef;
                            continue;
                        }
                    }
                    // Reached only when nothing was presented, followed by a 1 ms sleep before the
                    // next poll.
                    OlcumYaz(simdi);
                    Thread.Sleep(1);
                }
            }
        }
        catch (Exception ex) { Hata = true; Core.Gunluk.Yaz("Önizleme sunumu hata (" + Ad + "): " + ex.Message); }
        finally { Birak(); Serbest(ref baglam); Serbest(ref aygit); acc?.Dispose(); mmf?.Dispose(); timeEndPeriod(1); }
    }

    /// <summary>
    /// Writes one diagnostics line about every ten seconds as per-second rates. The first call only
    /// records the start time and present count, and later calls return until 10000 ms have passed.
    /// Example: 600 presents over 10 s report 60.0/s. GC counts and pause time are process-wide and
    /// are reported as differences from the previous report.
    /// </summary>
    private void OlcumYaz(double simdi)
    {
        if (!Olc) return;
        if (_olcBas == 0) { _olcBas = simdi; _olcSunulan0 = _sunulan; return; }
        if (simdi - _olcBas < 10000) return;
        var dt = (simdi - _olcBas) / 1000.0;
        var g0 = GC.CollectionCount(0); var g1 = GC.CollectionCount(1); var g2 = GC.CollectionCount(2);
        double gcms = GC.GetTotalPauseDuration().TotalMilliseconds;
        Core.Gunluk.Yaz($"Sunum {Ad}: sunulan {(_sunulan - _olcSunulan0) / dt:0.0}/sn, atlanan sıra {_olcAtlanan / dt:0.00}/sn, dokusuz {_olcYuvasiz / dt:0.00}/sn, 8 ms+ geç {_olcGec / dt:0.0}/sn, "
            + $"iş parçacığı 5 ms+ durdu {_olcDurak / dt:0.00}/sn (en uzun {_olcEnUzunDurak:0.0} ms), GC/sn 0:{(g0 - _olcG0) / dt:0.00} 1:{(g1 - _olcG1) / dt:0.00} 2:{(g2 - _olcG2) / dt:0.00}, "
            + $"GC duraklaması {(gcms - _olcGcMs) / dt:0.0} ms/sn, kare süresi {_sure:0.00} ms, okuma yarışı {_olcYaris}, ikili duyuru {_olcIkili}, 3+ kare sıçraması {_olcCoklu}, Present S_OK dışı {_olcHrSay} (son 0x{_olcHr:X8}), 30 ms+ sunum boşluğu {_olcBosluk30}");
        _olcYaris = _olcIkili = _olcCoklu = _olcHrSay = _olcBosluk30 = 0;
        _olcG0 = g0; _olcG1 = g1; _olcG2 = g2; _olcGcMs = gcms; _olcDurak = 0; _olcEnUzunDurak = 0;
        _olcAtlanan = _olcYuvasiz = _olcGec = 0; _olcSunulan0 = _sunulan; _olcBas = simdi;
    }

    /// <summary>Masaüstü yöneticisinin tazeleme periyodu (ms, 4–34 arasına sınırlı).
    /// Okunamazsa 60 hertz varsayılır.</summary>
    private static unsafe double YenilemeOku()
    {
        // DWM_TIMING_INFO (292 bayt): cbSize, ardından rateRefresh pay/payda.
        var bilgi = stackalloc byte[292];
        *(int*)bilgi = 292;
        // An exception from the native call, a failing HRESULT or a zero rate all fall through to
        // the 60 Hz default.
        try
        {
            if (DwmGetCompositionTimingInfo(0, bilgi) >= 0)
            {
                // The refresh rate is a numerator over a denominator in hertz, so the period is
                // 1000 * denominator / numerator ms. Examples: 60000/1001 gives 16.68 ms and 144/1
                // gives 6.94 ms.
                var pay = *(uint*)(bilgi + 4);
                var payda = *(uint*)(bilgi + 8);
                if (pay > 0 && payda > 0) return Math.Clamp(1000.0 * payda / pay, 4, 34);
            }
        }
        catch { }
        // 16.67 ms.
        return 1000.0 / 60;
    }

    /// <summary>
    /// Stores the slot at index frame &amp; 7. Example: frame 13 goes to index 5 and replaces
    /// whatever frame was there.
    /// </summary>
    private void Kaydet(long kare, int yuva, double t)
    {
        _yuvalar[(int)(kare & 7)] = (kare, yuva);
    }
    /// <summary>
    /// Returns -1 unless the index still holds exactly this frame. Example: once frame 21 is
    /// recorded, Yuva(13) returns -1.
    /// </summary>
    private int Yuva(long kare)
    {
        var (k, y) = _yuvalar[(int)(kare & 7)];
        return k == kare ? y : -1;
    }

    /// <summary>Son duyurulardan kare süresi ve zamanlama tabanı çıkarılır. Her kare, tabana
    /// kare numarası kadar kare süresi eklenerek bulunan konumda sunulur.</summary>
    private void SureYenile()
    {
        // En eski izlenen kare ile en yenisi arasındaki ortalama süre kullanılır.
        var (ilk, tIlk) = _gecmis.Peek();
        // Walks the queue to find its newest entry, which is the last one enqueued.
        long son = 0; double tSon = 0;
        foreach (var (k, t) in _gecmis) { son = k; tSon = t; }
        // The period is re-estimated only when the history spans at least 25 frame numbers, and it
        // is clamped to 8..50 ms. Example: frames 100 to 130 announced 500 ms apart give 500 / 30
        // = 16.67 ms.
        if (son - ilk >= 25) _sure = Math.Clamp((tSon - tIlk) / (son - ilk), 8, 50);
        // Taban: geçmişteki her karenin duyurusu kendi konumundan önce kalmayacak şekilde
        // en erken değer seçilir.
        double en = double.MaxValue;
        // Taking the minimum of t - k * _sure means _taban + k * _sure is never later than any
        // frame's announce time, so every frame in history is due at most 15 ms after its
        // announcement. Example with period 16: frames 10, 11 and 12 at 100, 120 and 135 ms give
        // -60, -56 and -57, so the base is -60 and frame 11 is due at 131 ms.
        foreach (var (k, t) in _gecmis) en = Math.Min(en, t - k * _sure);
        _taban = en;
    }

    // --- Kart seçimi ----------------------------------------------------------------

    internal static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    /// <summary>
    /// Interface identifiers used with QueryInterface, OpenSharedResource, CreateDXGIFactory1,
    /// GetParent and GetBuffer.
    /// </summary>
    internal static readonly Guid IID_Factory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    internal static readonly Guid IID_Factory2 = new("50c83a1c-e072-4c48-87b0-3630fa36a6d0");
    internal static readonly Guid IID_DxgiDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
    internal static readonly Guid IID_DxgiDevice1 = new("77db970f-6276-48ba-ba28-070143b4392c");
    internal static readonly Guid IID_DcompDevice = new("c37ea93a-e7aa-450d-b16f-9746cb0407f3");
    internal static readonly Guid IID_SwapChain2 = new("a8be2ac4-199f-4946-b331-79599fb98de7");

    // Sınama için: "kart" varsayılan aygıtı WARP sürücüsüyle kurar, "yok" paylaşımlı dokuları hiç açmaz.
    private static readonly string Sinama = Environment.GetEnvironmentVariable("SELVABEX_GPU_ONIZLEME_SINA") ?? "";

    /// <summary>
    /// Adapter state shared by every host in the process, guarded by this lock.
    /// </summary>
    private static readonly object s_kartKilidi = new();
    /// <summary>
    /// LUID of the adapter where a search found the textures, 0 until a search succeeds; AygitAc
    /// tries this adapter first.
    /// </summary>
    private static long s_kartKimligi;
    /// <summary>
    /// Tick count of the last failed search, 0 when there is none; it suppresses new searches for
    /// three seconds.
    /// </summary>
    private static long s_aramaZamani;
    /// <summary>
    /// Makes KartiYaz log only once per process.
    /// </summary>
    private static bool s_kartYazildi;

    /// <summary>Önceden dokuların açılabildiği bilinen kart varsa aygıtı onda, yoksa varsayılan
    /// kartta kurar.</summary>
    internal static bool AygitAc(out nint aygit, out nint baglam)
    {
        // With a remembered adapter, the device is created there without opening textures; if that
        // fails, the default adapter is used.
        long kimlik; lock (s_kartKilidi) kimlik = s_kartKimligi;
        if (kimlik != 0 && KarttaAygitAc(kimlik, 0, out aygit, out baglam, out _, null, null))
            return true;
        return AygitKur(0, out aygit, out baglam);
    }

    /// <summary>Verilen kartta (0 ise varsayılan donanımda) BGRA destekli, tek iş parçacıklı
    /// D3D11 aygıtı kurar.</summary>
    private static bool AygitKur(nint kart, out nint aygit, out nint baglam)
    {
        // D3D11CreateDevice needs the unknown driver type when an explicit adapter is given;
        // otherwise hardware is used, or WARP when the test variable is "kart".
        int surucu = kart != 0 ? 0 : Sinama == "kart" ? 5 : 1;   // UNKNOWN / WARP / HARDWARE
        // Success requires a nonnegative HRESULT plus both the device and the context pointers.
        return D3D11CreateDevice(kart, surucu, 0, 0x21, 0, 0, 7, out aygit, out _, out baglam) >= 0
               && aygit != 0 && baglam != 0;
    }

    /// <summary>Motorun paylaşım tutamacından dokuyu bu aygıtta açar.</summary>
    internal static unsafe bool PaylasimAc(nint aygit, ulong tutamac, out nint doku)
    {
        // Zeroing first leaves doku at 0 on any failure, which HepsiniAc relies on when it
        // releases.
        doku = 0;
        if (tutamac == 0) return false;
        var iid = IID_Texture2D;
        // Calls OpenSharedResource through the device's vtable and asks for the 2D texture
        // interface.
        return Cagir<OpenSharedResourceF>(aygit, 28)(aygit, (nint)tutamac, &iid, out doku) >= 0
               && doku != 0;
    }

    /// <summary>Üç paylaşılan dokuyu açar. Mevcut aygıtta açılamazlarsa (motor başka kartta
    /// çalışıyorsa) diğer kartlar denenir ve bulunan kartın aygıtına geçilir; başarısız arama
    /// üç saniye tekrarlanmaz.</summary>
    internal static bool DokulariAc(ref nint aygit, ref nint baglam, ulong[] t, nint[] dokular)
    {
        // Returns false without touching any device in the "yok" test mode or when any handle is
        // zero.
        if (Sinama == "yok" || t[0] == 0 || t[1] == 0 || t[2] == 0) return false;
        if (HepsiniAc(aygit, t, dokular))
        {
            // The current device can open all three textures, so no search is needed.
            KartiYaz(aygit, false); return true;
        }
        long simdi = Environment.TickCount64;
        // A failed search within the last 3000 ms makes this return false at once. Example: a
        // search that fails at 0 s turns the 500 ms retries from Calis into immediate failures
        // until 3 s.
        lock (s_kartKilidi) { if (s_aramaZamani != 0 && simdi - s_aramaZamani < 3000) return false; }
        // The current adapter is excluded from the search because it just failed; if its LUID
        // cannot be read, atla is 0 and excludes nothing.
        var kartKimligi = AygitKartKimligi(aygit, out _);
        if (!KarttaAygitAc(0, kartKimligi, out var kart, out var kartBaglam, out var bulunan, t, dokular))
        { lock (s_kartKilidi) s_aramaZamani = Environment.TickCount64; return false; }
        // The old device and context are released only after a replacement succeeded. The caller's
        // references then point at the new pair, so Calis's finally releases the device actually
        // in use.
        Serbest(ref baglam); Serbest(ref aygit);
        aygit = kart; baglam = kartBaglam;
        // Remembers the adapter so later AygitAc calls start there, and clears the search
        // throttle.
        lock (s_kartKilidi) { s_kartKimligi = bulunan; s_aramaZamani = 0; }
        KartiYaz(aygit, true);
        return true;
    }

    /// <summary>Üç dokunun tümü açılırsa true; biri açılamazsa açılanlar bırakılır.</summary>
    private static bool HepsiniAc(nint aygit, ulong[] t, nint[] dokular)
    {
        // The loop stops at the first failure and all three slots are then released; slots never
        // opened are already 0, which Serbest skips.
        bool tam = true;
        for (int i = 0; i < 3 && tam; i++)
            tam = PaylasimAc(aygit, t[i], out dokular[i]);
        if (!tam) for (int i = 0; i < 3; i++) Serbest(ref dokular[i]);
        return tam;
    }

    private static void KartiYaz(nint aygit, bool arandi)
    {
        // Only the first successful open in the process is logged; later calls return before
        // querying the adapter name.
        lock (s_kartKilidi) { if (s_kartYazildi) return; s_kartYazildi = true; }
        AygitKartKimligi(aygit, out var ad);
        Core.Gunluk.Yaz(arandi ? $"GPU önizleme: paylaşımlı dokular varsayılan ekran kartında açılamadı; motorun kullandığı kartta açıldı ({ad})."
                               : $"GPU önizleme: paylaşımlı dokular açıldı ({ad}).");
    }

    /// <summary>Aygıtın bağlı olduğu kartın LUID'i ve adı (IDXGIDevice::GetAdapter üzerinden).</summary>
    private static long AygitKartKimligi(nint aygit, out string ad)
    {
        // Returns 0 and "?" when the device has no DXGI device interface or GetAdapter fails.
        ad = "?";
        var iid = IID_DxgiDevice;
        if (Marshal.QueryInterface(aygit, in iid, out var dxgi) < 0) return 0;
        nint kart = 0;
        // The adapter and the DXGI interface obtained here are both released before returning, on
        // every path.
        try { return Cagir<GetAdapterF>(dxgi, 7)(dxgi, out kart) < 0 ? 0 : KartKimligi(kart, 8, out ad, out _); }
        finally { Serbest(ref kart); Marshal.Release(dxgi); }
    }

    /// <summary>
    /// Fills an adapter description through the given vtable slot, so the same code serves both
    /// description calls its callers use.
    /// </summary>
    private static unsafe long KartKimligi(nint kart, int getDescSirasi, out string ad, out uint bayraklar)
    {
        ad = "?"; bayraklar = 0;
        var d = stackalloc byte[320];   // DXGI_ADAPTER_DESC1: ad WCHAR[128] başta,
        // Zeroing means any field the description call does not write reads back as 0.
        new Span<byte>(d, 320).Clear(); // AdapterLuid 296'da, Flags 304'te
        if (Cagir<SetPtrF>(kart, getDescSirasi)(kart, (nint)d) < 0) return 0;
        // The name is a fixed 128-character field, cut at its first null character.
        ad = new string((char*)d, 0, 128);
        int r = ad.IndexOf('\0');
        if (r >= 0) ad = ad[..r];
        bayraklar = *(uint*)(d + 304);
        return *(long*)(d + 296);
    }

    /// <summary>DXGI kartlarını sırayla dener. Yazılım kartları ve kimliği okunamayanlar atlanır;
    /// kimlik verilmişse yalnız o kart, verilmemişse "atla" dışındaki kartlar denenir. Dokular
    /// verilmişse üçünü de açabilen ilk kartın aygıtı döner.</summary>
    private static unsafe bool KarttaAygitAc(long kimlik, long atla, out nint aygit,
                                             out nint baglam, out long bulunan,
                                             ulong[]? t, nint[]? dokular)
    {
        // Outputs start at zero, so a failure leaves the caller nothing to release.
        aygit = baglam = 0; bulunan = 0;
        var iid = IID_Factory1;
        if (CreateDXGIFactory1(&iid, out var fab) < 0 || fab == 0) return false;
        try
        {
            // At most 16 adapters are tried; enumeration stops at the first failing index or null
            // adapter.
            for (uint i = 0; i < 16; i++)
            {
                nint kart;
                if (Cagir<EnumAdaptersF>(fab, 12)(fab, i, out kart) < 0) break;
                if (kart == 0) break;
                try
                {
                    long k = KartKimligi(kart, 10, out var ad, out var bayr);
                    if ((bayr & 0x2) != 0 || k == 0) continue;      // software / kimlik bilinmiyor
                    // With kimlik set, only that LUID qualifies; otherwise every adapter except
                    // atla does. Zero LUIDs are already skipped, so atla 0 excludes nothing.
                    if (kimlik != 0 ? k != kimlik : k == atla) continue;
                    // A device creation failure simply moves on to the next adapter.
                    if (!AygitKur(kart, out var dev, out var bag)) continue;
                    // Without textures, as on the AygitAc path, the first qualifying adapter wins.
                    if (t != null && dokular != null && !HepsiniAc(dev, t, dokular))
                    { Serbest(ref bag); Serbest(ref dev); continue; }
                    // The caller owns the returned device and context. The adapter is released in
                    // the finally, which also runs on every continue.
                    aygit = dev; baglam = bag; bulunan = k; return true;
                }
                finally { Marshal.Release(kart); }
            }
        }
        finally { Marshal.Release(fab); }
        return false;
    }

    // --- Yakınlaştırma --------------------------------------------------------------
    // Yakınlık sunumda zincirin dönüşüm matrisiyle uygulanır: 1'de karenin tamamı görünür,
    // büyüdükçe görüntü merkezden yakınlaştırılır.
    private int _olcekG, _olcekY;
    /// <summary>
    /// Zoom of the last successfully applied matrix, compared with the current value to skip
    /// needless updates.
    /// </summary>
    private float _olcekZ;
    /// <summary>
    /// Written from the UI thread through Yakinlik and read by the presentation loop; volatile so
    /// the loop sees each change.
    /// </summary>
    private volatile float _yakinlik = 1f;

    /// <summary>1 = karenin tamamı; en fazla 4 kat merkezden yakınlaştırma.</summary>
    public double Yakinlik
    {
        get => _yakinlik;
        // Out-of-range values are clamped. Example: 0.5 becomes 1 and 6 becomes 4.
        set => _yakinlik = (float)Math.Clamp(value, 1, 4);
    }

    /// <summary>Zincirin dönüşüm matrisini pencerenin istemci boyutuna ve yakınlığa göre kurar.
    /// Boyut ve yakınlık değişmedikçe yeniden kurulmaz.</summary>
    private unsafe void OlcekYenile(nint zincir, int g, int y)
    {
        // The client size is read on each call, so window resizing takes effect without rebuilding
        // the chain.
        if (!GetClientRect(_hwnd, out var r)) return;
        int w = r.Sag - r.Sol, h = r.Alt - r.Ust;
        float z = _yakinlik;
        // Birak zeroes _olcekG and _olcekY, so a new chain always gets its matrix.
        if (w <= 0 || h <= 0 || (w == _olcekG && h == _olcekY && z == _olcekZ)) return;
        // IDXGISwapChain2 yoksa ölçek kurulmaz.
        var iid = IID_SwapChain2;
        if (Marshal.QueryInterface(zincir, in iid, out var c2) < 0) return;
        try
        {
            var m = stackalloc float[6];   // DXGI_MATRIX_3X2_F
            // The scale maps the g by y frame onto the w by h client area times the zoom, with
            // width and height scaled independently, and the offset keeps the center fixed.
            // Example: a 960x540 window with a 1920x1080 frame at zoom 2 gives scale 1 and offset
            // (-480, -270); at zoom 1 it gives scale 0.5 and offset 0.
            m[0] = z * w / g; m[1] = 0; m[2] = 0; m[3] = z * h / y;
            m[4] = w * (1 - z) / 2; m[5] = h * (1 - z) / 2;  // merkezden yakınlaştırma
            // Size and zoom are recorded only on success, so a failed call is retried on the next
            // iteration.
            if (Cagir<SetPtrF>(c2, 34)(c2, (nint)m) >= 0) { _olcekG = w; _olcekY = h; _olcekZ = z; }
        }
        finally { Marshal.Release(c2); }
    }

    /// <summary>
    /// Builds the composition swap chain and the DirectComposition tree for the window, with dc
    /// receiving the device, target and visual. If GetBuffer fails, the created chain and objects
    /// stay in their out slots and Calis's Birak releases them.
    /// </summary>
    private static unsafe bool ZincirKur(nint aygit, nint hwnd, int g, int y,
                                         out nint zincir, out nint arka, nint[] dc)
    {
        zincir = arka = 0;
        var iid = IID_DxgiDevice;
        if (Marshal.QueryInterface(aygit, in iid, out var dxgi) < 0) return false;
        nint kart = 0, fab = 0;
        try
        {
            // Sıraya alınabilecek kare sayısı 1 ile sınırlanır (SetMaximumFrameLatency).
            var iid1 = IID_DxgiDevice1;
            if (Marshal.QueryInterface(aygit, in iid1, out var d1) >= 0)
            { try { Cagir<SetIntF>(d1, 12)(d1, 1); } finally { Marshal.Release(d1); } }
            // The chain is created by the factory that owns the device's own adapter.
            if (Cagir<GetAdapterF>(dxgi, 7)(dxgi, out kart) < 0) return false;
            var iid2 = IID_Factory2;
            if (Cagir<GetParentF>(kart, 6)(kart, &iid2, out fab) < 0) return false;
            // The chain has the frame's size and three buffers.
            var d = new SwapChainDesc1 { Width = (uint)g, Height = (uint)y,
                Format = 87, SampleCount = 1, BufferUsage = 0x20, BufferCount = 3,
                Scaling = 0, SwapEffect = 3, AlphaMode = 3 };
            var iidDcomp = IID_DcompDevice;
            // If creating the chain, composition device, window target or visual fails, whatever
            // exists is released in reverse order and the method returns false.
            if (Cagir<CreateSwapChainForCompositionF>(fab, 24)(fab, aygit, &d, 0, out zincir) < 0
                || DCompositionCreateDevice(dxgi, &iidDcomp, out dc[0]) < 0
                || Cagir<CreateTargetForHwndF>(dc[0], 6)(dc[0], hwnd, 1, out dc[1]) < 0
                || Cagir<CreateVisualF>(dc[0], 7)(dc[0], out dc[2]) < 0)
            {
                Core.Gunluk.Yaz("Önizleme sunumu: DirectComposition kurulamadı");
                Serbest(ref dc[2]); Serbest(ref dc[1]); Serbest(ref zincir); Serbest(ref dc[0]);
                return false;
            }
            // The visual shows the chain and becomes the target's root; Commit applies these
            // changes to the composition.
            Cagir<SetIntF>(dc[2], 11)(dc[2], 1);      // SetBitmapInterpolationMode
            Cagir<SetPtrF>(dc[2], 15)(dc[2], zincir); // SetContent
            Cagir<SetPtrF>(dc[1], 3)(dc[1], dc[2]);   // SetRoot
            Cagir<CommitF>(dc[0], 3)(dc[0]);
            // Kareler 0. arabelleğe kopyalanır.
            var iidTex = IID_Texture2D;
            if (Cagir<GetBufferF>(zincir, 9)(zincir, 0, &iidTex, out arka) < 0) return false;
            return true;
        }
        finally { Serbest(ref fab); Serbest(ref kart); Serbest(ref dxgi); }
    }

    /// <summary>
    /// Releases a COM pointer once and zeroes it, so repeated calls on the same variable do
    /// nothing.
    /// </summary>
    internal static void Serbest(ref nint p)
    { if (p != 0) { Marshal.Release(p); p = 0; } }

    /// <summary>
    /// Reads the object's vtable pointer from its first field and wraps entry sira as delegate T;
    /// nothing checks that the slot matches T's signature.
    /// </summary>
    internal static unsafe T Cagir<T>(nint nesne, int sira) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(((nint*)*(nint*)nesne)[sira]);

    /// <summary>
    /// Native imports; calls that return an HRESULT report failure as a negative value, which
    /// callers test with &lt; 0 or &gt;= 0.
    /// </summary>
    [DllImport("dxgi.dll")] internal static extern unsafe int CreateDXGIFactory1(Guid* iid, out nint factory);
    [DllImport("dcomp.dll")] internal static extern unsafe int DCompositionCreateDevice(nint dxgiDevice,
        Guid* iid, out nint device);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(nint h, out Dikdortgen r);
    [DllImport("d3d11.dll")] internal static extern int D3D11CreateDevice(nint adapter, int driverType,
        nint software, uint flags, nint levels, uint levelCount, uint sdk, out nint device,
        out int featureLevel, out nint context);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern nint CreateWindowEx(
        int exStyle, string cls, string name, int style, int x, int y, int w, int h,
        nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] internal static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll", EntryPoint = "BeginPaint")]
    private static extern unsafe nint BeginPaint(nint h, byte* ps);
    [DllImport("user32.dll", EntryPoint = "EndPaint")]
    private static extern unsafe bool EndPaint(nint h, byte* ps);
    [DllImport("user32.dll", EntryPoint = "FillRect")]
    private static unsafe extern int FillRect(nint dc, Dikdortgen* r, nint firca);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int i);
    [DllImport("user32.dll")] internal static extern bool ValidateRect(nint h, nint rect);
    [DllImport("winmm.dll")] internal static extern uint timeBeginPeriod(uint ms);
    [DllImport("winmm.dll")] internal static extern uint timeEndPeriod(uint ms);
    [DllImport("dwmapi.dll")] internal static extern unsafe int DwmGetCompositionTimingInfo(nint hwnd,
        byte* info);

    /// <summary>
    /// Field order matches the Win32 RECT: left, top, right, bottom.
    /// </summary>
    internal struct Dikdortgen { public int Sol, Ust, Sag, Alt; }

    /// <summary>
    /// Delegate shapes for COM methods invoked through Cagir; the first parameter is always the
    /// object itself.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int EnumAdaptersF(nint self, uint i, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int GetAdapterF(nint self, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate int OpenSharedResourceF(nint self, nint h, Guid* iid, out nint res);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void CopyResourceF(nint self, nint dst, nint src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void FlushF(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate int CreateSwapChainForCompositionF(nint self, nint device,
        SwapChainDesc1* desc, nint output, out nint chain);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int PresentF(nint self, uint sync, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate int GetBufferF(nint self, uint i, Guid* iid, out nint buf);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int SetIntF(nint self, int v);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CreateTargetForHwndF(nint self, nint hwnd, int topmost, out nint target);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CreateVisualF(nint self, out nint visual);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CommitF(nint self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int SetPtrF(nint self, nint p);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal unsafe delegate int GetParentF(nint self, Guid* iid, out nint parent);

    /// <summary>
    /// Sequential layout matching the swap chain description passed by pointer to
    /// CreateSwapChainForComposition; Stereo is a 32-bit BOOL.
    /// </summary>
    internal struct SwapChainDesc1
    {
        public uint Width, Height, Format; public int Stereo;
        public uint SampleCount, SampleQuality, BufferUsage, BufferCount, Scaling, SwapEffect,
                    AlphaMode, Flags;
    }
}
