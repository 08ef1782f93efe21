using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace JalteRia.Core.Turn;

/// <summary>
/// Yönlendiricide UPnP üzerinden UDP/TCP port yönlendirmesi.
///
/// <para>Bulma <c>239.255.255.250:1900</c>'e çoklu yayın sorusu atmakla başlar.
/// Birden çok ağ kartı olan evlerde soruyu tüm adaptör adreslerinden teker teker
/// atıyoruz, çünkü çoklu yayın yalnız VARSAYILAN ROTADAN gönderilir: VPN takılıyken
/// varsayılan rota sanal adaptöre geçer ve soru ev ağından hiç çıkmazdı.
/// Ağ geçidi tanımlı olmayan adaptörler elenir.</para>
///
/// <para>Sonuçtaki dış IP yönlendiricinin bildirdiği adrestir; yalnız bilgi amaçlıdır.</para>
/// </summary>
public static class PortYonlendirme
{
#pragma warning disable CA2213 // bir kez
    /// <summary>
    /// The single shared client stays alive for the process; no redirects or proxy are followed,
    /// and responses are capped at 512 KB.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(4),
    })
    { Timeout = TimeSpan.FromSeconds(6), MaxResponseContentBufferSize = 512 * 1024 };
#pragma warning restore CA2213

    /// <summary>Portu UDP ve TCP için yönlendir.</summary>
    public static Task<Sonuc> AcAsync(int port, IPEndPoint? arama = null) => CalistirAsync(port, true, arama);
    public static Task<Sonuc> KapatAsync(int port, IPEndPoint? arama = null) => CalistirAsync(port, false, arama);

    static async Task<Sonuc> CalistirAsync(int port, bool ac, IPEndPoint? arama)
    {
        Hizmet? h;
        try { h = await BulAsync(arama ?? new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900)); }
        catch (Exception ex) { return new Sonuc(false, false, null, ex.Message); }
        // No router answered on any adapter, so the result carries an empty error text, which
        // differs from a discovery exception carrying its message.
        if (h == null) return new Sonuc(false, false, null, "");

        string? dis = null;
        // A failed or empty external address reply leaves dis as null and never stops the mapping.
        try { dis = Deger(await SoapAsync(h, "GetExternalIPAddress", ""), "NewExternalIPAddress"); }
        catch { /* Dış adres yalnız bilgi amaçlı. */ }

        try
        {
            // UDP is mapped before TCP. If TCP fails after UDP succeeded, the UDP mapping stays in
            // place and the result reports Acildi = false.
            foreach (var p in new[] { "UDP", "TCP" })
            {
                if (ac)
                    try { await SoapAsync(h, "AddPortMapping", Govde(0, port, h, p)); }
                    catch (SoapHatasi ex) when (ex.Kod == 402)
                    {
                        // Süresiz eşlemeyi reddeden yönlendiricilerde bir haftalık süre denenir.
                        await SoapAsync(h, "AddPortMapping", Govde(7 * 24 * 60 * 60, port, h, p));
                    }
                else
                    await SoapAsync(h, "DeletePortMapping",
                        $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>{p}</NewProtocol>");
            }
            // Bulundu = true means a WANIPConnection or WANPPPConnection service was found; Acildi
            // = true means every SOAP call for both protocols returned success.
            return new Sonuc(true, true, dis, "");
        }
        catch (Exception ex) { return new Sonuc(true, false, dis, ex.Message); }
    }

    // Bulma

    /// <summary>Yönlendiriciyi bul. Birden çok ağ kartı olan evlerde soruyu tüm kartlardan teker teker atıyoruz.</summary>
    static async Task<Hizmet?> BulAsync(IPEndPoint hedef)
    {
        foreach (var yerel in YerelAdresler())
        {
            // Binding to the adapter's own address makes the query leave through that adapter, and
            // the reply arrives on the same socket.
            using var udp = new UdpClient(new IPEndPoint(yerel, 0));

            // A TTL of 2 lets the query cross at most one extra hop, enough for a router just past
            // the local segment.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);

            foreach (var st in new[] { "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
                                       "urn:schemas-upnp-org:device:InternetGatewayDevice:2" })
            {
                var soru = Encoding.ASCII.GetBytes(
                    "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n");
                await udp.SendAsync(soru, hedef);
            }

            using var sure = new CancellationTokenSource(3500);
            while (true)
            {
                UdpReceiveResult gelen;
                try { gelen = await udp.ReceiveAsync(sure.Token); } catch { break; /* zaman aşımı: bu adaptörde yanıt yok */ }
                string? konum = Encoding.ASCII.GetString(gelen.Buffer).Split('\n')
                    .Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
                // "LOCATION:" is 9 characters, so Substring(9) keeps only the value after the
                // colon.
                konum = konum?.Substring(9).Trim();

                // SSDP yanıtı tüm yerel ağdaki yayıncı tarafından yapılabilir; yalnız o
                // adresin sunduğu denetim arabirimini kabul etmek yayın sızıntısını kapatır.
                if (!Uri.TryCreate(konum, UriKind.Absolute, out var adres)) continue;
                if (adres.Scheme != "http") continue;
                // The LOCATION host must be the same address the SSDP reply came from, so a device
                // cannot point discovery at some other host.
                if (adres.Host != gelen.RemoteEndPoint.Address.ToString()) continue;

                try
                {
                    // The adapter address goes into the Hizmet so that NewInternalClient names the
                    // address the router can actually reach.
                    var hizmet = await HizmetAsync(adres, yerel);
                    if (hizmet != null) return hizmet; // ilk bulduğu
                }
                catch { /* Bu adresin hizmeti okunamadı; öteki adreslere bak */ }
            }
        }
        return null;
    }

    static async Task<Hizmet?> HizmetAsync(Uri adres, IPAddress yerel)
    {
        string xml = await Http.GetStringAsync(adres);
        var belge = XDocument.Parse(xml);
        foreach (var svc in belge.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            string tur = svc.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value.Trim() ?? "";
            string ctrl = svc.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value.Trim() ?? "";
            // Only WAN connection services accept AddPortMapping; other services in the
            // description are skipped.
            if (!tur.Contains(":WANIPConnection:") && !tur.Contains(":WANPPPConnection:")) continue;
            if (ctrl.Length == 0) continue;

            var denetim = new Uri(adres, ctrl); // denetim adresi aynı yönlendiricide olmalı.
            // A controlURL may be absolute; it is resolved against the description URL and dropped
            // if that moves it to a different host.
            if (denetim.Host != adres.Host) continue;

            return new Hizmet(denetim, tur, yerel);
        }
        return null;
    }

    /// <summary>SOAP hatası ve UPnP hata kodu.</summary>
    sealed class SoapHatasi : Exception { public int Kod { get; } public SoapHatasi(int kod, string m) : base(m) => Kod = kod; }

    static async Task<string> SoapAsync(Hizmet h, string islem, string govde)
    {
        using var ist = new HttpRequestMessage(HttpMethod.Post, h.Denetim);
        ist.Headers.TryAddWithoutValidation("SOAPAction", $"\"{h.Tur}#{islem}\"");
        ist.Content = new StringContent(
            $"<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><u:{islem} xmlns:u=\"{h.Tur}\">{govde}</u:{islem}></s:Body></s:Envelope>",
            Encoding.UTF8, "text/xml");

        using var yanit = await Http.SendAsync(ist);
        string icerik = await yanit.Content.ReadAsStringAsync();
        if (!yanit.IsSuccessStatusCode)
            throw new SoapHatasi(int.TryParse(Deger(icerik, "errorCode"), out var k) ? k : 0,
                $"UPnP {Deger(icerik, "errorCode")} {Deger(icerik, "errorDescription")}".Trim());
        return icerik;
    }

    static string? Deger(string xml, string ad)
    {
        // This returns null for XML that fails to parse and for a missing element; callers treat
        // both the same.
        try { return XDocument.Parse(xml).Descendants().FirstOrDefault(e => e.Name.LocalName == ad)?.Value.Trim(); }
        catch { return null; }
    }

    /// <summary>Hangi yerel adaptörden çoklu yayın soracağız?</summary>
    public static List<IPAddress> YerelAdresler() => NetworkInterface.GetAllNetworkInterfaces()
        // Çalışmayan ve geri çevrim adaptörleri elenir.
        .Where(n => n.OperationalStatus == OperationalStatus.Up
                 && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => n.GetIPProperties())
        .Where(p => p.GatewayAddresses.Any(g =>
            g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
        .SelectMany(p => p.UnicastAddresses).Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !a.ToString().StartsWith("169.254."))
        .Distinct().ToList();

    /// <summary>
    /// Özel, geri çevrim, CGNAT veya link-local bir IPv4 adresi mi?
    /// </summary>
    public static bool OzelMi(IPAddress a)
    {
        var b = a.GetAddressBytes();
        // IPv6 addresses have 16 bytes and always return false here.
        if (b.Length == 4)
            return b[0] == 10
                || b[0] == 127
                || (b[0] == 172 && b[1] is >= 16 and < 32)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && b[1] is >= 64 and < 128) // CGNAT 100.64.0.0/10 (RFC 6598)
                || (b[0] == 169 && b[1] == 254);            // Link-Local (RFC 3927)
        return false;
    }


    /// <summary>
    /// The external and internal port are always the same number, and an empty NewRemoteHost means
    /// traffic from any remote host.
    /// </summary>
    static string Govde(int sure, int port, Hizmet h, string p) =>
        $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>{p}</NewProtocol><NewInternalPort>{port}</NewInternalPort><NewInternalClient>{h.Yerel}</NewInternalClient><NewEnabled>1</NewEnabled><NewPortMappingDescription>jalteRia</NewPortMappingDescription><NewLeaseDuration>{sure}</NewLeaseDuration>";

    public sealed record Sonuc(bool Bulundu, bool Acildi, string? DisAdres, string Hata);
    sealed record Hizmet(Uri Denetim, string Tur, IPAddress Yerel);
}
