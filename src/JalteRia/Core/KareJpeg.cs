using System.Drawing;
using System.Drawing.Imaging;
using System.IO.MemoryMappedFiles;

namespace JalteRia.Core;

/// <summary>
/// Motorun işlemci önizlemesini (SELVABEX_PREVIEW, GPU'suz) paylaşımlı bellekten okur ve her yeni
/// kareyi JPEG olarak verir.
/// </summary>
/// <remarks>
/// The mapping "Local\SelvabexEngine.Preview.{ad}" has the 64-byte header of the GPU preview
/// (Views/GpuOnizlemeHost.cs): marker at 0, width at 8, height at 12, slot (0-2) at 24 and frame
/// number at 32; the three slots follow the header as BGRA pictures of width × height × 4 bytes.
/// </remarks>
public sealed class KareJpeg : IDisposable
{
    private const uint Isaret = 0x50474B49;
    private static ImageCodecInfo? _kodek;

    private readonly MemoryMappedFile? _mmf;
    private readonly MemoryMappedViewAccessor? _acc;
    private long _sonKare = -1;

    public KareJpeg(string ad)
    {
        // The engine may not have created the mapping yet; then YeniKare returns null and the
        // caller makes a new reader later.
        try
        {
            _mmf = MemoryMappedFile.OpenExisting("Local\\SelvabexEngine.Preview." + ad, MemoryMappedFileRights.Read);
            _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
        }
        catch { _acc?.Dispose(); _mmf?.Dispose(); _acc = null; _mmf = null; }
    }

    /// <summary>Son okunandan sonra yeni kare varsa JPEG'i, yoksa null; beklemez.</summary>
    public unsafe byte[]? YeniKare()
    {
        var acc = _acc;
        if (acc == null || acc.Capacity < 64 || acc.ReadUInt32(0) != Isaret) return null;
        long kare = acc.ReadInt64(32);
        int yuva = acc.ReadInt32(24), en = acc.ReadInt32(8), boy = acc.ReadInt32(12);
        long boyut = (long)en * boy * 4;
        if (kare == _sonKare || yuva is < 0 or > 2 || en <= 0 || boy <= 0 || 64 + 3 * boyut > acc.Capacity)
            return null;
        using var resim = new Bitmap(en, boy, PixelFormat.Format32bppRgb);
        var alan = resim.LockBits(new Rectangle(0, 0, en, boy), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        byte* taban = null;
        acc.SafeMemoryMappedViewHandle.AcquirePointer(ref taban);
        try
        {
            var kaynak = taban + acc.PointerOffset + 64 + yuva * boyut;
            for (int y = 0; y < boy; y++)
                Buffer.MemoryCopy(kaynak + (long)y * en * 4, (byte*)alan.Scan0 + (long)y * alan.Stride, alan.Stride, en * 4);
        }
        finally
        {
            acc.SafeMemoryMappedViewHandle.ReleasePointer();
            resim.UnlockBits(alan);
        }
        // Two newer frames mean the engine has come round to this slot again while it was copied;
        // the picture may be torn, so it is dropped and the next call reads afresh.
        if (acc.ReadInt64(32) >= kare + 2) return null;
        _sonKare = kare;
        using var cikti = new MemoryStream();
        using var ayar = new EncoderParameters(1);
        ayar.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 80L);
        _kodek ??= ImageCodecInfo.GetImageEncoders().First(k => k.FormatID == ImageFormat.Jpeg.Guid);
        resim.Save(cikti, _kodek, ayar);
        return cikti.ToArray();
    }

    public void Dispose()
    {
        _acc?.Dispose();
        _mmf?.Dispose();
    }
}
