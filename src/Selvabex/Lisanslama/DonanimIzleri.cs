using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Selvabex.Lisanslama;

/// <summary>Bilgisayarı tanımlayan, donanımdan ve işletim sisteminden gelen kimlikler — hepsi birden.</summary>
public sealed record DonanimIzleri(string? Uuid, string? Kart, string? Disk, string? Windows, bool Sanal)
{
    // SMBIOS tablosu ve disk sorguları için Win32 çağrıları
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint saglayici, uint tablo, byte[]? tampon, uint boyut);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string ad, uint erisim, uint paylasim, nint guvenlik, uint olustur, uint bayrak, nint sablon);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint kod, byte[]? giris, int girisBoy, byte[]? cikis, int cikisBoy, out int donen, nint ust);

    /// <summary>
    /// SMBIOS'un "varsayılan/uydurma" dediği değerler.
    /// Alt dizge olarak denetlenir.
    /// </summary>
    private static readonly string[] YerTutucu = { "o.e.m", "oem", "default", "to be filled", "not specified", "none", "n/a", "invalid",
                                                   "unknown", "system serial", "base board", "baseboard", "chassis", "0123456789", "123456789", "xxxxxxx", "not applicable", "empty", "virtual" };

    /// <summary>Ana kart UUID'si — uydurma görünen değerler reddedilir.</summary>
    private static string? UuidGecerli(string h)
    {
        h = h.ToLowerInvariant();
        // çok az farklı karakter ya da çok sayıda sıfır = gerçek bir UUID değil
        if (h.Distinct().Count() < 5 || h.Count(c => c == '0') >= 20) return null;
        // bilinen uydurma desenler
        if (h.Contains("0123456789") || h.StartsWith("78563412") || h.StartsWith("12345678")) return null;
        return h;
    }

    /// <summary>
    /// Seri numarası gerçek mi — rakam/harf yoksa ya da üreticinin yer tutucusuysa yok sayılır.
    /// Örnek gerçek değerler: "Default string", "To Be Filled By O.E.M.", "System Serial Number", "123456789", "O.E.M."
    /// </summary>
    public static string? SeriGecerli(string s)
    {
        s = s.Trim();
        var a = s.ToLowerInvariant();
        // The placeholder check is by substring, so a real serial that merely contains "none" or
        // "oem" is rejected too.
        if (a.Length < 5 || YerTutucu.Any(a.Contains)) return null;
        // en az dört farklı harf/rakam — doldurma karakterleri ("-", yıldız, boşluk) uzun olsa da geçmesin
        return a.Where(char.IsLetterOrDigit).Distinct().Count() >= 4 ? s : null;
    }

    private static (string? Uuid, string? Kart, bool Sanal) Smbios()
    {
        // The first call with no buffer only returns the required size. Fewer than 16 bytes means
        // there is no usable table.
        uint n = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
        if (n < 16) return (null, null, false);
        byte[] b = new byte[n];
        // The second call can still return less than asked, so its result is checked on its own.
        if (GetSystemFirmwareTable(0x52534D42, 0, b, n) < 16) return (null, null, false);
        return SmbiosCoz(b);
    }

    /// <summary>Sistemin bulunduğu diskin seri numarası.</summary>
    private static string? SistemDiski()
    {
        // sistemin bulunduğu sürücü → fiziksel disk numarası
        string kok = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
        using var sd = CreateFileW("\\\\.\\" + kok, 0, 3, nint.Zero, 3, 0, nint.Zero);
        var uz = new byte[12];
        if (sd.IsInvalid || !DeviceIoControl(sd, 0x002D1080, null, 0, uz, uz.Length, out _, nint.Zero)) return null;
        int no = BitConverter.ToInt32(uz, 4);

        using var h = CreateFileW("\\\\.\\PhysicalDrive" + no, 0, 3, nint.Zero, 3, 0, nint.Zero);
        var sorgu = new byte[12];                 // StorageDeviceProperty
        var cikis = new byte[4096];
        if (h.IsInvalid || !DeviceIoControl(h, 0x002D1400, sorgu, sorgu.Length, cikis, cikis.Length, out int d, nint.Zero) || d < 28) return null;
        int ofset = BitConverter.ToInt32(cikis, 24);
        // The serial offset must point inside the bytes actually returned, otherwise no serial is
        // reported.
        if (ofset <= 0 || ofset >= d) return null;
        // The scan is bounded by the returned length, so an unterminated serial stops at the end
        // of the data.
        int e = ofset; while (e < d && cikis[e] != 0) e++;
        return SeriGecerli(System.Text.Encoding.Latin1.GetString(cikis, ofset, e - ofset))?.ToLowerInvariant();
    }

    /// <summary>Bilgisayarın kimliklerini bir kerede oku: donanım + Windows.</summary>
    public static DonanimIzleri Oku()
    {
        string? uuid = null, kart = null;
        bool sanal = false;
        // Any failure leaves the SMBIOS values null and not virtual; the record is still built
        // from whatever succeeded.
        try { (uuid, kart, sanal) = Smbios(); } catch { }
        string? disk = null; try { disk = SistemDiski(); } catch { }
        return new DonanimIzleri(uuid, kart, disk, WindowsKimligi(), sanal);
    }

    /// <summary>Bu bilgisayarın Windows kimliği (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid); yoksa makine adı ve işlemci sayısı.</summary>
    private static string WindowsKimligi()
    {
        string v = "";
        try
        {
            // The 64-bit view is read explicitly so that a 32-bit process sees the same
            // MachineGuid.
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            v = k?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // This fallback changes if the machine is renamed or its processor count changes.
        if (v.Length == 0) v = Environment.MachineName + "|" + Environment.ProcessorCount.ToString();
        return v.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// SMBIOS tablosunu bayt bayt çöz: UUID, anakart kimliği ve sanal makine belirtisi.
    /// </summary>
    public static (string? Uuid, string? Kart, bool Sanal) SmbiosCoz(byte[] b)
    {
        string? uuid = null, kart = null;
        string model = "";
        int i = 8;
        // The end is capped at the buffer length, so a header that claims more bytes than were
        // returned cannot push reads past the array. Structures start after the 8-byte header.
        int son = Math.Min(b.Length, 8 + BitConverter.ToInt32(b, 4));

        while (i + 4 <= son)
        {
            byte t = b[i];
            int uz = b[i + 1];
            if (uz < 4 || i + uz > son) break;             // kesik çöp tabloyu kabul edip 4 baytlık hayali bir alana geçme
            int k = i + uz;
            // dizgi alanları — sıfır ile sonlanan, sonda iki sıfır
            var dizgiler = new List<string>();
            while (k < son && b[k] != 0)
            {
                int e = k;
                while (e < son && b[e] != 0) e++;
                dizgiler.Add(System.Text.Encoding.Latin1.GetString(b, k, e - k).Trim());
                k = e + 1;
            }
            // A structure with no strings ends in two zero bytes, so one extra byte is skipped.
            // The shared "i = k + 1" then lands after both zeros.
            if (dizgiler.Count == 0) k++;

            string Al(int konum)
            {
                // A string index beyond the formatted length counts as 0, and indexes outside the
                // string list give "", so short structures yield empty text rather than throwing.
                int s = konum < uz ? b[i + konum] : 0;
                return s >= 1 && s <= dizgiler.Count ? dizgiler[s - 1] : "";
            }

            if (t == 1) // Sistem Bilgisi: üretici, ürün, sürüm, seri, UUID
            {
                // Only manufacturer and product text is gathered here; it feeds the virtual
                // machine check below.
                model += " " + Al(4) + " " + Al(5);
                // The UUID takes 16 bytes from offset 8, so the formatted part must be at least
                // 0x19 (25) bytes long.
                if (uz >= 0x19 && uuid is null)
                {
                    var hex = Convert.ToHexString(b, i + 8, 16);
                    uuid = UuidGecerli(hex);
                }
            }
            else if (t == 2 && kart is null) // Anakart bilgisi: üretici, ürün, SERİ
            {
                var seri = SeriGecerli(Al(7) ?? "");
                // Only the first type 2 structure with a usable serial is kept; later ones are
                // ignored because kart is no longer null.
                if (seri is not null) { kart = (Al(4) + "|" + Al(5) + "|" + seri).ToLowerInvariant(); i = k + 1; continue; }
            }
            else if (t == 127) break;
            i = k + 1;
        }
        string a = model.ToLowerInvariant();
        // Matching is by substring on the lowercased text, so short entries such as "xen" or "kvm"
        // also match inside longer words.
        bool sanal = new[] { "vmware", "virtualbox", "innotek", "qemu", "xen", "kvm", "bochs",
                             "parallels", "virtual machine", "hvm domu", "amazon ec2", "google compute",
                             "openstack", "bhyve", "nutanix", "proxmox" }.Any(a.Contains);
        return (uuid, kart, sanal);
    }
}
