/*
 * Sends requests to the license server, trying each configured base URL in turn; if none answers,
 * it repeats the round using addresses looked up over DNS-over-HTTPS. Send builds the list from
 * Urls, moves the last server that worked to the front, and hands each attempt to Once, which
 * makes a new client through Client. On the second pass Doh supplies an IPv4 address and the
 * connect callback in Client dials it, while the request URL and certificate checks keep the host
 * name. The static good index is the only state kept between calls, and Remember updates it after
 * each success.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace DortaNex;

// License host may be blocked by some ISPs / DNS. Normal routes are tried first;
// the fallback resolves the host over DoH and dials that IP; TLS certificate + SNI
// still use the host name.
internal static class LicNet
{
    /// <summary>
    /// Index into the Urls list of the server that last answered, or -1 before any success; Send
    /// tries it first and Remember sets it.
    /// </summary>
    private static int good = -1;

    private static string[] Urls()
    {
        string? env = Environment.GetEnvironmentVariable("FPSG_LIC_URL");
        if (!string.IsNullOrEmpty(env)) return env.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(u => u.TrimEnd('/')).ToArray();
        var list = new List<string> { License.ServerUrl };
        if (License.Config()["yedek"] is JsonArray arr) list.AddRange(arr.Select(x => x?.ToString()?.TrimEnd('/')).Where(x => !string.IsNullOrEmpty(x))!);
        return list.Distinct().ToArray()!;
    }

    private static HttpClient Client(int sec, IPAddress? ip = null)
    {
        // The connect step is capped at 7 seconds while the whole request may take sec, so with
        // the default 10 a dead address gives up after 7.
        var h = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(Math.Min(sec, 7)) };
        if (ip != null)
        {
            // doğrudan IP'ye bağlan, SNI/sertifika için host adı değişmez
            h.ConnectCallback = async (ctx, ct) =>
            {
                // The port comes from the requested URL, so only the address lookup is replaced.
                // If the connect fails the socket is disposed; otherwise the returned stream owns
                // it.
                var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try { await s.ConnectAsync(new IPEndPoint(ip, ctx.DnsEndPoint.Port), ct); return new NetworkStream(s, ownsSocket: true); }
                catch { s.Dispose(); throw; }
            };
        }
        var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(sec) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("DortaNex/" + Bridge.Version);
        return c;
    }
    /// <summary>
    /// Sends a GET, or a POST of json when it is not null, with a client made for this call only.
    /// Any HTTP status is returned with the body, so only transport errors and timeouts throw.
    /// </summary>
    private static (int, string) Once(string url, string path, string? json, int sec, IPAddress? ip)
    {
        using var c = Client(sec, ip);
        using var r = json == null ? c.GetAsync(url + path).GetAwaiter().GetResult()
                                   : c.PostAsync(url + path, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        return ((int)r.StatusCode, r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public static (int status, string body) Send(string path, string? json = null, int sec = 10)
    {
        // With good = 2 and three URLs the sort keys are 0, 1 and -1, so the order is 2, 0, 1;
        // with good = -1 it stays 0, 1, 2. Both passes walk the same order.
        var urls = Urls();
        Exception? last = null;
        // 1) normal yol, 2) DoH ile çözülen IP (normal yol ulaşılamazsa)
        var order = Enumerable.Range(0, urls.Length).OrderBy(i => i == good ? -1 : i).ToList();
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (int i in order)
            {
                IPAddress? ip = null;
                // The second pass runs only after every normal attempt has failed. A host with no
                // A answer is skipped without updating last.
                if (pass == 1)
                {
                    string host = Host(urls[i]);
                    try { ip = Doh(host); }
                    catch (Exception ex) { last = ex; Tweaks.Log($"DNS yedeği ({host}) çözülemedi: {Short(ex)}"); continue; }
                    if (ip == null) continue;
                }
                try
                {
                    var r = Once(urls[i], path, json, sec, ip);
                    Remember(i, urls[i], ip);
                    return r;
                }
                catch (Exception ex) { last = ex; Tweaks.Log(pass == 0 ? $"Lisans sunucusu ({Host(urls[i])}) ulaşılamadı: {Short(ex)}" : $"DNS yedeği ({Host(urls[i])} -> {ip}) ulaşılamadı: {Short(ex)}"); }
            }
        }
        // Reaching here means every attempt failed, so the last error is rethrown, or a new one is
        // raised when the list was empty.
        throw last ?? new Exception("Lisans sunucusu adresi yok");
    }

    private static void Remember(int i, string url, IPAddress? ip)
    {
        // Logs only when the working server changes or was reached through a looked-up address, so
        // repeated normal successes stay quiet.
        if (good != i || ip != null) Tweaks.Log("Lisans sunucusuna bağlanıldı: " + Host(url) + (ip == null ? "" : " (DNS yedeğiyle " + ip + ")"));
        good = i;
    }
    private static string Host(string url) { try { return new Uri(url).Host; } catch { return url; } }
    /// <summary>
    /// Reports the innermost exception's message, cut to at most 120 characters.
    /// </summary>
    private static string Short(Exception e) { while (e.InnerException != null) e = e.InnerException; var m = e.Message; return m.Length > 120 ? m[..120] : m; }

    // DoH: 1.1.1.1 (Cloudflare) -> 8.8.8.8 (Google) -> 1.0.0.1
    private static IPAddress? Doh(string host)
    {
        // Each resolver gets its own 6-second attempt and any error moves on to the next one; null
        // means none returned a usable address.
        string[] resolvers = { "https://1.1.1.1/dns-query?name=", "https://8.8.8.8/resolve?name=", "https://1.0.0.1/dns-query?name=" };
        foreach (var r in resolvers)
        {
            try
            {
                using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                using var req = new HttpRequestMessage(HttpMethod.Get, r + Uri.EscapeDataString(host) + "&type=A");
                req.Headers.Accept.ParseAdd("application/dns-json");
                using var resp = c.Send(req);
                var o = JsonNode.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                var ans = o?["Answer"] as JsonArray ?? new JsonArray();
                foreach (var a in ans)
                {
                    // Type 1 is an A record; other answer types, such as CNAME entries, are passed
                    // over.
                    if (a?["type"]?.GetValue<int>() != 1) continue; // A kaydı
                    if (IPAddress.TryParse(a["data"]?.ToString(), out var ip)) return ip;
                }
            }
            catch { }
        }
        return null;
    }
}
