using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace JalteRia.Core;

public sealed partial class WebSunucusu
{
    private X509Certificate2? _sertifika;

    private static string SertifikaDosyasi => Path.Combine(Ayarlar.VeriKoku, "panel-sertifika.pfx");

    /// <summary>
    /// Panelin kendinden imzalı sertifikası: bir kez üretilir ve VeriKoku'nda saklanır, böylece
    /// tarayıcıların istisnaları ve oturumlar yeniden başlatmada kalır.
    /// </summary>
    /// <remarks>
    /// The kept certificate is used while it names every address the panel advertises (local IPv4
    /// addresses, the machine name) plus localhost and 127.0.0.1, and is valid for 30 more days;
    /// otherwise a new one is made that names the old names as well as the current ones.
    /// </remarks>
    private X509Certificate2 Sertifika()
    {
        var adlar = new HashSet<string>(YerelIpler(), StringComparer.OrdinalIgnoreCase)
            { Environment.MachineName.ToLowerInvariant(), "localhost", "127.0.0.1" };
        // The file is read on every panel start, so a replaced file is taken up; the old panel has
        // stopped by now, so its certificate is released.
        _sertifika?.Dispose();
        _sertifika = null;
        X509Certificate2? eski = null;
        if (File.Exists(SertifikaDosyasi))
            try { eski = Yukle(File.ReadAllBytes(SertifikaDosyasi)); }
            catch (Exception ex) { Gunluk.Yaz("Panel sertifikası okunamadı: " + ex.Message); }
        if (eski != null)
        {
            var eskiAdlar = SertifikaAdlari(eski);
            if (eski.HasPrivateKey && adlar.IsSubsetOf(eskiAdlar) && eski.NotAfter > DateTime.Now.AddDays(30))
                return _sertifika = eski;
            adlar.UnionWith(eskiAdlar);
            eski.Dispose();
        }

        using var rsa = RSA.Create(2048);
        var istek = new CertificateRequest("CN=jalteRia Call " + Environment.MachineName, rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var ad in adlar)
            if (IPAddress.TryParse(ad, out var ip)) san.AddIpAddress(ip);
            else san.AddDnsName(ad);
        istek.CertificateExtensions.Add(san.Build());
        istek.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        istek.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        istek.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));   // serverAuth
        istek.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(istek.PublicKey, false));
        // 800 days stays under the 825 days Apple devices accept for a server certificate.
        using var yeni = istek.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(800));
        var pfx = yeni.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(Ayarlar.VeriKoku);
        File.WriteAllBytes(SertifikaDosyasi + ".tmp", pfx);
        File.Move(SertifikaDosyasi + ".tmp", SertifikaDosyasi, true);
        Gunluk.Yaz("Panel sertifikası üretildi: " + string.Join(", ", adlar));
        return _sertifika = Yukle(pfx);
    }

    /// <summary>
    /// Loads the PFX with its key in the user's key store: Windows TLS (SChannel) cannot use an
    /// ephemeral key, which a certificate straight from CreateSelfSigned has.
    /// </summary>
    private static X509Certificate2 Yukle(byte[] pfx)
        => X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet);

    /// <summary>Sertifikanın SAN'ındaki DNS adları ve IP adresleri.</summary>
    private static HashSet<string> SertifikaAdlari(X509Certificate2 s)
    {
        var adlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in s.Extensions)
            if (e.Oid?.Value == "2.5.29.17")
            {
                var san = new X509SubjectAlternativeNameExtension(e.RawData, e.Critical);
                adlar.UnionWith(san.EnumerateDnsNames());
                adlar.UnionWith(san.EnumerateIPAddresses().Select(i => i.ToString()));
            }
        return adlar;
    }
}
