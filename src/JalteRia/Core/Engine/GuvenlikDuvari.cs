using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace JalteRia.Core.Engine;

/// <summary>
/// Windows Güvenlik Duvarı'nda motor, web paneli ve aktarma sunucusu için gelen bağlantı
/// kurallarını denetler ve ekler.
/// </summary>
public static class GuvenlikDuvari
{
    public enum Durum { Izinli, Yok, Engelli, Bilinmiyor }

    private const string MotorKurali = "jalteRia Motoru - Konuk Baglantisi (UDP)";
    private const string PanelKurali = "jalteRia - Web Paneli (TCP)";
    private const string AktarmaKurali = "jalteRia - Aktarma Sunucusu";

    public static string MotorYolu() => Path.GetFullPath(Path.Combine(MotorSunucusu.MotorKlasorunuBul(), MotorSunucusu.ExeAdi));

    /// <summary>
    /// Eski kuralları silip motor, web paneli ve (port verilmişse) aktarma sunucusu için gelen
    /// kurallarını yönetici yetkisiyle ekler. Başarıyla bittiyse true döner.
    /// </summary>
    public static bool KurallariEkle(int panelPort, int aktarmaPort)
    {
        // Both programs' old inbound rules are deleted first, so running this again replaces rules
        // instead of adding duplicates.
        var motor = MotorYolu();
        var exe = Environment.ProcessPath ?? "";

        var komutlar = new List<string>
        {
            // Aynı programa ait eski gelen kurallarını temizle.
            $"netsh advfirewall firewall delete rule name=all dir=in program=\"{motor}\"",
            $"netsh advfirewall firewall delete rule name=all dir=in program=\"{exe}\"",
            // Web paneli yalnız özel ve etki alanı profillerinde açılır.
            $"netsh advfirewall firewall add rule name=\"{PanelKurali}\" dir=in action=allow program=\"{exe}\" protocol=TCP localport={panelPort} profile=private,domain enable=yes",
            // Motorun UDP trafiği her profilde açık.
            $"netsh advfirewall firewall add rule name=\"{MotorKurali}\" dir=in action=allow program=\"{motor}\" protocol=UDP profile=any enable=yes",
        };
        // Aktarma sunucusu hem UDP hem TCP ister.
        if (aktarmaPort > 0)
            foreach (var yon in new[] { "UDP", "TCP" })
                komutlar.Add($"netsh advfirewall firewall add rule name=\"{AktarmaKurali} ({yon})\" dir=in action=allow program=\"{exe}\" protocol={yon} localport={aktarmaPort} profile=any enable=yes");

        try
        {
            // All netsh commands run in one elevated cmd, so a single consent prompt covers them;
            // "&" joins them, so a failing command does not stop the rest.
            var bilgi = new ProcessStartInfo("cmd.exe", BirlesikKabuk(komutlar))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var surec = Process.Start(bilgi);
            if (surec is null) return false;
            surec.WaitForExit(30000);
            // The exit code is cmd's, which is normally that of the last netsh command; after the
            // 30 s wait a process still running counts as failure.
            return surec.HasExited && surec.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            // Yönetici onayı reddedildi.
            return false;
        }
    }

    private static string BirlesikKabuk(IEnumerable<string> komutlar) => "/c " + string.Join(" & ", komutlar);

    /// <summary>
    /// Verilen programa ait etkin gelen kurallarına bakar: engelleyen kural varsa Engelli,
    /// izin veren varsa Izinli, hiç yoksa Yok; güvenlik duvarı sorgulanamazsa Bilinmiyor.
    /// </summary>
    public static Durum MotorDurumu(string exe)
    {
        try
        {
            var tip = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (tip is null) return Durum.Bilinmiyor;           // istemci olmayan SKU
            dynamic politika = Activator.CreateInstance(tip)!;
            var izinli = false;
            var engelli = false;
            foreach (dynamic kural in (IEnumerable)politika.Rules)
            {
                try
                {
                    // Only enabled rules are counted; Direction 1 is inbound.
                    if ((bool)kural.Enabled != true || (int)kural.Direction != 1) continue;
                    string? uyg = (string?)kural.ApplicationName;
                    if (string.IsNullOrEmpty(uyg)) continue;
                    // Environment variables are expanded in the stored path before comparing, so a
                    // rule using something like %ProgramFiles% still matches; exe must already be
                    // a full path.
                    if (!string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(uyg)), exe, StringComparison.OrdinalIgnoreCase)) continue;

                    // 17=UDP, 256=tüm protokoller.
                    if ((int)kural.Protocol is not (17 or 256)) continue;
                    if ((int)kural.Action == 1) izinli = true; else engelli = true;
                }
                catch { }
            }
            // A blocking rule wins over any allowing rule, just as the firewall gives block rules
            // priority.
            return engelli ? Durum.Engelli : izinli ? Durum.Izinli : Durum.Yok;
        }
        catch { return Durum.Bilinmiyor; }
    }
}
