/*
 * Switches the DNS servers to Cloudflare and, on builds 22000 and later, to DNS over HTTPS, then
 * undoes that from saved state. On() visits each adapter that Adapters() selects. It saves the
 * adapter's NameServer values and its existing Doh/Doh6 subkeys, applies the static Cloudflare
 * lists through netsh, and sets per-address DohFlags. It then snapshots and rewrites the
 * PowerShell DoH server entries and returns everything as a JsonObject. Off() takes that object
 * back, or a bare adapters array, and matches adapters by GUID. It restores the saved lists,
 * deletes only the DoH subkeys it added, and rewrites or removes DoH entries from the snapshot.
 * Both paths end with a DNS cache flush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DortaNex;

// Cloudflare DNS + DNS-over-HTTPS (cloudflare-dns.com/dns-query).
internal static class SecureDns
{
    /// <summary>
    /// On() registers this template for each Cloudflare address, and Off() falls back to it when a
    /// saved template fails SafeTpl.
    /// </summary>
    private const string Tpl = "https://cloudflare-dns.com/dns-query";
    private static readonly string[] V4 = { "1.1.1.1", "1.0.0.1" };
    private static readonly string[] V6 = { "2606:4700:4700::1111", "2606:4700:4700::1001" };
    /// <summary>
    /// Each entry is matched case-insensitively against the adapter's description plus name, so an
    /// adapter described as "WireGuard Tunnel" is left untouched.
    /// </summary>
    private static readonly string[] Skip = { "virtual", "hyper-v", "vpn", "tap-", "wireguard", "wiresock", "vmware", "virtualbox", "loopback", "bluetooth", "wintun", "zerotier", "tailscale", "hamachi" };

    /// <summary>
    /// This gates every DoH step in On() and Off(); older builds only get the plain server
    /// addresses.
    /// </summary>
    private static bool Win11 => Environment.OSVersion.Version.Build >= 22000;

    /// <summary>
    /// An adapter must be up, of type Ethernet, Wi-Fi or GigabitEthernet, and match no Skip entry.
    /// </summary>
    private static List<NetworkInterface> Adapters() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up &&
            (n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet) &&
            !Skip.Any(k => (n.Description + " " + n.Name).Contains(k, StringComparison.OrdinalIgnoreCase))).ToList();

    // Arayüz başına (registry) kayıtlı DNS.
    private static string RegNs(bool v6, string guid)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + (v6 ? "Tcpip6" : "Tcpip") + @"\Parameters\Interfaces\" + guid);
            // A missing key or value gives "", which Off() parses into an empty list, and SetList
            // turns that back into DHCP.
            return ((k?.GetValue("NameServer") as string) ?? "").Trim();
        }
        catch { return ""; }
    }

    private static string DohKey(string guid) => @"SYSTEM\CurrentControlSet\Services\Dnscache\InterfaceSpecificParameters\" + guid + @"\DohInterfaceSettings";

    private static int? Idx(NetworkInterface n, bool v6)
    {
        try
        {
            var p = n.GetIPProperties();
            // Null means the adapter has no interface index for that family, and callers then skip
            // that family.
            return v6 ? p.GetIPv6Properties()?.Index : p.GetIPv4Properties()?.Index;
        }
        catch { return null; }
    }

    // Sabit DNS; boş liste DHCP'ye döner.
    private static void SetList(string fam, int idx, IList<string> list)
    {
        // An empty list switches the family back to DHCP instead of setting no servers.
        if (list.Count == 0) Sys.Run("netsh.exe", $"interface {fam} set dnsservers name={idx} source=dhcp", 15000);
        else
        {
            // The first address replaces the whole static list as primary.
            Sys.Run("netsh.exe", $"interface {fam} set dnsservers name={idx} source=static address={list[0]} register=primary validate=no", 15000);
            // Later addresses are appended in order, so list[1] gets index 2.
            for (var i = 1; i < list.Count; i++) Sys.Run("netsh.exe", $"interface {fam} add dnsservers name={idx} address={list[i]} index={i + 1} validate=no", 15000);
        }
    }

    private static bool IsIp(string s) => IPAddress.TryParse(s, out _);
    private static string PsIps => string.Join(",", V4.Concat(V6).Select(ip => "'" + ip + "'"));
    private static (int code, string output) Ps(string script) => Sys.Run("powershell.exe", "-NoProfile -NonInteractive -Command \"" + script + "\"", 60000);

    // Gerçek bir DoH yayın noktası değilse kullanıcı yol/ana bilgisayara yazamaz.
    private static bool SafeTpl(string? t) => t != null && Regex.IsMatch(t, @"^https://[A-Za-z0-9.\-]+(/[A-Za-z0-9.\-_/{}?=&]*)?$");

    // ServerAddress + şablon + otomatik yükseltme + DNS'e geri dönüş; bunlardan biri eksik geri kurulamaz.
    private static JsonArray DohSnapshot()
    {
        // The query is limited to the four Cloudflare addresses, so unrelated DoH entries are
        // neither saved nor touched later.
        var r = Ps($"@(Get-DnsClientDohServerAddress -ErrorAction SilentlyContinue | Where-Object {{ @({PsIps}) -contains $_.ServerAddress }} | Select-Object ServerAddress,DohTemplate,AutoUpgrade,AllowFallbackToUdp) | ConvertTo-Json -Compress");
        try
        {
            var j = (r.output ?? "").Trim();
            var arr = new JsonArray();
            // Empty output gives an empty array, which Off() reads as "none existed" and removes
            // all four entries.
            if (j.Length == 0) return arr;
            var node = JsonNode.Parse(j);
            // ConvertTo-Json emits a lone object rather than an array for a single result, so both
            // shapes are accepted.
            foreach (var o in node is JsonArray ja ? ja.OfType<JsonObject>() : node is JsonObject jo ? new[] { jo } : Array.Empty<JsonObject>())
                arr.Add(new JsonObject { ["ip"] = o["ServerAddress"]?.ToString(), ["tpl"] = o["DohTemplate"]?.ToString(), ["auto"] = o["AutoUpgrade"]?.GetValue<bool>() ?? false, ["udp"] = o["AllowFallbackToUdp"]?.GetValue<bool>() ?? false });
            return arr;
        }
        catch { return new JsonArray(); }
    }

    public static JsonObject On()
    {
        var adapters = new JsonArray();
        foreach (var n in Adapters())
        {
            var guid = n.Id;
            var had = new JsonArray();
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(DohKey(guid));
                foreach (var sub in new[] { "Doh", "Doh6" })
                {
                    using var f = k?.OpenSubKey(sub);
                    foreach (var ip in f?.GetSubKeyNames() ?? Array.Empty<string>()) had.Add(sub + "\\" + ip);
                }
            }
            catch { }
            // The old settings are stored before anything is changed on this adapter.
            adapters.Add(new JsonObject { ["guid"] = guid, ["name"] = n.Name, ["v4"] = RegNs(false, guid), ["v6"] = RegNs(true, guid), ["dohHad"] = had });

            var a = Idx(n, false);
            if (a != null) SetList("ipv4", a.Value, V4);
            var b = Idx(n, true);
            if (b != null) SetList("ipv6", b.Value, V6);

            if (Win11)
            {
                try
                {
                    foreach (var (sub, list) in new (string s, string[] v)[] { ("Doh", V4), ("Doh6", V6) })
                        foreach (var ip in list)
                        {
                            using var k = Registry.LocalMachine.CreateSubKey(DohKey(guid) + @"\" + sub + @"\" + ip);
                            // A registry failure is logged for this adapter and does not stop the
                            // loop over the others.
                            k.SetValue("DohFlags", 1L, RegistryValueKind.QWord);
                        }
                }
                catch (Exception ex) { Tweaks.Log("DNS over HTTPS ayarlanamadı (" + n.Name + "): " + ex.Message); }
            }
        }

        // On older builds this stays null, and Off() then skips the DoH restore.
        JsonArray? doh = null;
        if (Win11)
        {
            // The snapshot must be taken before the Set/Add below; otherwise it would capture the
            // new Cloudflare entries.
            doh = DohSnapshot();
            // An existing entry is updated and a missing one is added, which keeps repeated runs
            // from failing on duplicates.
            var r = Ps($"foreach($ip in @({PsIps})){{ if(Get-DnsClientDohServerAddress -ServerAddress $ip -ErrorAction SilentlyContinue){{ Set-DnsClientDohServerAddress -ServerAddress $ip -DohTemplate '{Tpl}' -AutoUpgrade $true -AllowFallbackToUdp $false }} else {{ Add-DnsClientDohServerAddress -ServerAddress $ip -DohTemplate '{Tpl}' -AutoUpgrade $true -AllowFallbackToUdp $false }} }}");
            if (r.code != 0) Tweaks.Log("DNS over HTTPS şablonu ayarlanamadı: " + r.output.Trim());
        }
        Sys.Run("ipconfig.exe", "/flushdns", 15000);
        Tweaks.Log($"Güvenli DNS açıldı: Cloudflare 1.1.1.1{(Win11 ? " + DNS over HTTPS" : "")} ({adapters.Count} bağdaştırıcı, eski ayarlar kaydedildi)");
        return new JsonObject { ["adapters"] = adapters, ["doh"] = doh };
    }

    public static void Off(JsonNode? state)
    {
        // A bare array or a missing state is accepted; null gives an empty list and only the flush
        // runs.
        var adapters = state as JsonArray ?? (state?["adapters"] as JsonArray) ?? new JsonArray();
        var ifaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var a in adapters.OfType<JsonObject>())
        {
            var n = ifaces.FirstOrDefault(x => x.Id == a["guid"]?.ToString());
            // Adapters that no longer exist are skipped.
            if (n == null) continue;
            var v4 = Idx(n, false);
            if (v4 != null) SetList("ipv4", v4.Value, Parse(a["v4"]?.ToString()));
            var v6 = Idx(n, true);
            if (v6 != null) SetList("ipv6", v6.Value, Parse(a["v6"]?.ToString()));
            var had = (a["dohHad"] as JsonArray)?.Select(x => x?.ToString()).ToHashSet() ?? new HashSet<string?>();
            try
            {
                // The key is opened writable so subkeys can be deleted; a missing key leaves
                // nothing to clean.
                using var k = Registry.LocalMachine.OpenSubKey(DohKey(n.Id), true);
                if (k != null)
                    foreach (var (sub, list) in new (string s, string[] v)[] { ("Doh", V4), ("Doh6", V6) })
                        foreach (var ip in list)
                            if (!had.Contains(sub + @"\" + ip)) k.DeleteSubKeyTree(sub + @"\" + ip, false);
            }
            catch { }
        }
        static List<string> Parse(string? v) => (v ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(IsIp).ToList();

        // Kaydedilen DoH kayıtlarını geri yaz; kaydı olmayan adres önceden DoH'a sahip değildi, kaldırılır.
        if (Win11 && state?["doh"] is JsonArray da)
        {
            var sb = new StringBuilder();
            foreach (var ip in V4.Concat(V6))
            {
                var o = da.OfType<JsonObject>().FirstOrDefault(x => x["ip"]?.ToString() == ip);
                // No saved entry means the address had no DoH registration before, so it is
                // removed.
                if (o == null) sb.Append($"Remove-DnsClientDohServerAddress -ServerAddress '{ip}' -ErrorAction SilentlyContinue; ");
                else
                {
                    // Güvenli görünmeyen bir şablon varsayılana döner.
                    var t = o["tpl"]?.ToString();
                    // A null or non-matching template is replaced with Tpl before it is inserted
                    // into the script.
                    if (!SafeTpl(t)) t = Tpl;
                    // Missing flags default to false and are written as $true or $false for
                    // PowerShell.
                    sb.Append($"Set-DnsClientDohServerAddress -ServerAddress '{ip}' -DohTemplate '{t}' -AutoUpgrade ${(o["auto"]?.GetValue<bool>() ?? false ? "true" : "false")} -AllowFallbackToUdp ${(o["udp"]?.GetValue<bool>() ?? false ? "true" : "false")}; ");
                }
            }
            // All four address commands run in a single PowerShell call, so one failure is logged
            // once for the batch.
            var r = Ps(sb.ToString());
            if (r.code != 0) Tweaks.Log("DNS over HTTPS eski haline getirilemedi: " + r.output.Trim());
        }
        Sys.Run("ipconfig.exe", "/flushdns", 15000);
        Tweaks.Log("Güvenli DNS kapatıldı, eski DNS ayarları geri yüklendi");
    }
}
