using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace JalteRia.Core;

/// <summary>selvabex Engine sürecinin sahibi: yapılandırmayı yazar, motoru boş AMCP/OSC
/// portlarıyla başlatır, durdurur; kanal numaralarını ve görüntü biçimini bilir.</summary>
public sealed class MotorSunucusu : IDisposable
{
    public const string ExeAdi = "SelvabexEngine.exe";

    private const string VarsayilanBicim = "1080p5000";

    /// <summary>Kanal ve giriş için sunulan görüntü biçimleri.</summary>
    public static readonly string[] Bicimler =
    {
        "720p5000", "720p5994", "720p6000",
        "1080i5000", "1080i5994", "1080i6000",
        "1080p2500", "1080p2997", "1080p3000",
        VarsayilanBicim, "1080p5994", "1080p6000",
    };

    private readonly object _kilit = new();
    private Process? _surec;

    public MotorSunucusu(string veriKoku) => VeriKlasoru = veriKoku;

    /// <summary>Motorun şablon, günlük ve yapılandırma klasörlerinin kökü ({VeriKlasoru}/motor/...).</summary>
    public string VeriKlasoru { get; }

    public int KonukSayisi { get; set; } = 1;
    public string VideoBicimi { get; set; } = VarsayilanBicim;
    public string DonanimCozucu { get; set; } = "auto";
    public int AmcpPort { get; private set; }
    public int OscPort { get; private set; }

    /// <summary>Kanal 1 stüdyo girişi, kanal 2 ızgara, her konuğa kaynak ve çıkış kanalı.</summary>
    public int ToplamKanal => 2 + 2 * KonukSayisi;

    public bool Calisiyor
    {
        get
        {
            lock (_kilit)
                return _surec is { HasExited: false };
        }
    }

    // Guest n gets two channels above the studio input (1) and the grid (2): 3,4 for guest 1,
    // 5,6 for guest 2 and so on, so they never collide and fit in ToplamKanal.
    public static int Kaynak(int n) => 1 + 2 * n;

    public static int Cikis(int n) => 2 + 2 * n;

    private Match BicimParca()
    {
        var m = Regex.Match(VideoBicimi ?? "", @"^(\d+)([pi])(\d{2})(\d{2})$");
        return m.Success ? m : Regex.Match(VarsayilanBicim, @"^(\d+)([pi])(\d{2})(\d{2})$");
    }

    /// <summary>Biçimin piksel boyutu (16:9), ör. 1080p5000 → 1920x1080.</summary>
    public (int, int) Cozunurluk
    {
        get
        {
            var yukseklik = int.Parse(BicimParca().Groups[1].Value);
            return (yukseklik * 16 / 9, yukseklik);
        }
    }

    public bool Gecmeli => BicimParca().Groups[2].Value == "i";

    /// <summary>Saniyedeki tam kare sayısı; geçmeli biçimde adın hızı alan hızıdır (1080i5000 → 25).</summary>
    public double KareHizi
    {
        get
        {
            var m = BicimParca();
            var hiz = int.Parse(m.Groups[3].Value + m.Groups[4].Value) / 100.0;
            return Gecmeli ? hiz / 2 : hiz;
        }
    }

    /// <summary>TCP portu bu makinede boş mu (dinleyen yok ve bağlanabiliyor).</summary>
    public static bool PortBos(int port)
    {
        if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(u => u.Port == port))
            return false;
        try
        {
            var dinleyici = new TcpListener(IPAddress.Any, port);
            dinleyici.Start();
            dinleyici.Stop();
            return true;
        }
        catch (SocketException) { return false; }
    }

    private static int BosPortBul(int tercih)
    {
        for (var p = tercih; p < tercih + 200; p++)
            if (PortBos(p))
                return p;
        throw new InvalidOperationException($"selvabex Engine için boş port yok ({tercih}-{tercih + 199}).");
    }

    /// <summary>SelvabexEngine.exe'nin klasörü: önce SELVABEX_ENGINE_DIR, sonra kurulum
    /// klasörleri; hiçbirinde yoksa ilk kurulum klasörü (hata iletisi orayı gösterir).</summary>
    public static string MotorKlasorunuBul()
    {
        var adaylar = new List<string>();
        var ev = Environment.GetEnvironmentVariable("SELVABEX_ENGINE_DIR");
        if (!string.IsNullOrEmpty(ev)) adaylar.Add(ev);
        var baz = AppContext.BaseDirectory;
        adaylar.Add(Path.Combine(baz, "engine"));
        adaylar.Add(Path.GetFullPath(Path.Combine(baz, "..", "engine")));
        adaylar.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "selvabex", "engine"));
        var program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        adaylar.Add(Path.Combine(program, "selvabex", "engine"));
        adaylar.Add(Path.Combine(program, "selvabex Playout Studio", "engine"));
        return adaylar.FirstOrDefault(k => File.Exists(Path.Combine(k, ExeAdi))) ?? adaylar[0];
    }

    /// <summary>Yapılandırmayı yazar ve motoru başlatır; çalışan eski süreç önce durdurulur.</summary>
    public void Baslat()
    {
        Durdur();
        var klasor = MotorKlasorunuBul();
        var exe = Path.Combine(klasor, ExeAdi);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"selvabex Engine bulunamadı: {exe}", exe);

        AmcpPort = BosPortBul(5250);
        OscPort = BosPortBul(6250);
        var motor = Path.Combine(VeriKlasoru, "motor");
        var sablon = Path.Combine(motor, "template");
        var gunluk = Path.Combine(motor, "log");
        Directory.CreateDirectory(sablon);
        Directory.CreateDirectory(gunluk);

        // The engine reads one XML file given as its first argument.
        var bicim = BicimParca().Value;
        var yapilandirma = Path.Combine(motor, "selvabex-engine.config");
        new XElement("configuration",
            new XElement("paths",
                new XElement("template-path", sablon + Path.DirectorySeparatorChar),
                new XElement("log-path", gunluk + Path.DirectorySeparatorChar)),
            new XElement("decoder", new XElement("hardware", DonanimCozucu)),
            new XElement("channels", Enumerable.Range(1, ToplamKanal).Select(_ =>
                new XElement("channel", new XElement("video-mode", bicim)))),
            new XElement("controllers",
                new XElement("tcp",
                    new XElement("port", AmcpPort),
                    new XElement("protocol", "AMCP"))),
            new XElement("osc",
                new XElement("default-port", OscPort))).Save(yapilandirma);

        var bilgi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = klasor,
        };
        bilgi.ArgumentList.Add(yapilandirma);
        try
        {
            var surec = Process.Start(bilgi)
                ?? throw new InvalidOperationException($"selvabex Engine başlatılamadı: {exe}");
            lock (_kilit)
                _surec = surec;
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException($"selvabex Engine başlatılamadı ({exe}): {ex.Message}", ex);
        }
    }

    /// <summary>Motor sürecini (ve alt süreçlerini) kapatır.</summary>
    public void Durdur()
    {
        Process? surec;
        lock (_kilit)
        {
            surec = _surec;
            _surec = null;
        }
        if (surec is null)
            return;
        try
        {
            if (!surec.HasExited)
            {
                surec.Kill(entireProcessTree: true);
                surec.WaitForExit(3000);
            }
        }
        catch (Exception ex) { Gunluk.Yaz("Motor durdurulamadı: " + ex.Message); }
        finally { surec.Dispose(); }
    }

    public void Dispose() => Durdur();
}
