/*
 * Runs two background network diagnostics and reports their progress as JSON for a caller to poll.
 * Start picks the active adapter's IPv4 gateway as a "modem" target, adds two public resolvers,
 * and runs one probe thread per target plus a watcher that marks the job done. Status and Row turn
 * the shared job into per-target latency, jitter and loss figures, and Advice turns them into tips
 * once the job is done. TraceStart runs a TTL-stepped ping trace on its own thread, and
 * TraceStatus and TraceAdvice report it. Both keep only the latest run in a static field, and
 * starting again while one is running just returns its status.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DortaNex;

// Ağ tanılama.
//
// Ping'i ilk 3 istekte cevap alamazsak TCP'ye geçeriz: bazı modemler ICMP'ye
// cevap vermiyor ve "erişilmiyor" olan sağlıklı modemler raporları kirletirdi.

internal static class Net
{
    /// <summary>
    /// Caps both the probes sent per target and the highest TTL the trace tries.
    /// </summary>
    private const int Count = 15;

    /// <summary>
    /// Fills the job's Wi-Fi fields from netsh text by pattern, so each field stays null when its
    /// pattern doesn't match; any failure is swallowed and leaves the fields as they are.
    /// </summary>
    static void ReadWifi(Job j)
    {
        try {
            // netsh çıktısı sistem diline göre değişir; Türkçe sistemde anahtar
            // kelimeler Türkçe çıkar (Kanal: 36).
            string txt = Sys.Run("netsh", "wlan show interfaces", 6000).output ?? "";
            // Only the first match of each pattern counts, so a percentage or standard appearing
            // earlier in the output wins.
            Match ghz  = Regex.Match(txt, @":\s*(2[.,]4|5|6)\s*GHz", RegexOptions.IgnoreCase);
            Match chan = Regex.Match(txt, @"^\s*(Channel|Kanal)\s*:\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Match sig  = Regex.Match(txt, @":\s*(\d{1,3})\s*%");
            Match rad  = Regex.Match(txt, @":\s*(802\.11\w+)");
            int ch;
            if (chan.Success) j.WifiChannel = chan.Groups[2].Value;
            if (sig.Success)  j.WifiSignal  = sig.Groups[1].Value + "%";
            if (rad.Success)  j.WifiRadio   = rad.Groups[1].Value;
            // When no GHz text is found the band is guessed from the channel: channel 6 gives "2.4
            // GHz", channel 36 gives "5 GHz".
            if (ghz.Success)  j.WifiBand    = ghz.Groups[1].Value.Replace(',', '.') + " GHz";
            else if (chan.Success && int.TryParse(j.WifiChannel, out ch))
                j.WifiBand = ch <= 14 ? "2.4 GHz" : "5 GHz";
        } catch { }
    }

    /// <summary>
    /// Latest trace, replaced on each new start; it is read by status callers while the trace
    /// thread still writes to it.
    /// </summary>
    static Trace tr;

    /// <summary>
    /// One TTL step: the replying router's address, the number of failed tries, and the times of
    /// the successful tries.
    /// </summary>
    sealed class Hop
    {
        public int N; public string Addr; public int Lost;
        public List<double> T = new List<double>();
    }

    sealed class Trace
    {
        public bool Done;
        public List<Hop> Hops = new List<Hop>();
        public string Target = "1.1.1.1";
    }

    /// <summary>
    /// Steps the TTL from 1 to Count with three pings per step, and stops after the step where the
    /// target itself answers.
    /// </summary>
    public static JsonNode TraceStart()
    {
        if (tr != null && !tr.Done) return TraceStatus();
        var t = (tr = new Trace());
        new Thread(() => {
            try {
                using var p = new Ping();
                var data = new byte[32];
                for (int ttl = 1; ttl <= Count; ttl++) {
                    var h = new Hop { N = ttl };
                    lock (t.Hops) t.Hops.Add(h);
                    bool last = false;
                    for (int k = 0; k < 3; k++) {
                        var sw = Stopwatch.StartNew();
                        try {
                            // DontFragment is set to true; a TtlExpired reply carries the address
                            // of the router where the packet died.
                            var r = p.Send(t.Target, 1000, data, new PingOptions(ttl, true));
                            if (r.Status == IPStatus.TtlExpired || r.Status == IPStatus.Success) {
                                // With mixed replies the address of the last successful try is
                                // kept.
                                h.Addr = r.Address?.ToString();
                                // her ttl'e 3 ping atıyoruz;
                                // zamanlar kilitli listede — Status JSON serileştirirken okuyor
                                lock (h.T) h.T.Add(r.Status == IPStatus.Success && r.RoundtripTime > 0
                                    ? r.RoundtripTime : Math.Round(sw.Elapsed.TotalMilliseconds, 1));
                                // Only a reply from the target ends the trace, and only after all
                                // three tries of this TTL have finished.
                                if (r.Status == IPStatus.Success) last = true;
                            } else h.Lost++;
                        } catch { h.Lost++; }
                    }
                    if (last) break;
                }
            } catch { } finally { t.Done = true; }
        }) { IsBackground = true }.Start();
        return TraceStatus();
    }

    /// <summary>
    /// Copies the hop list and each time list under their locks, so it can run while the trace
    /// thread is still adding hops.
    /// </summary>
    public static JsonNode TraceStatus()
    {
        var t = tr;
        if (t == null) return new JsonObject { ["state"] = "idle" };
        var hs = new JsonArray();
        Hop[] all; lock (t.Hops) all = t.Hops.ToArray();
        foreach (var h in all) {
            double[] times; lock (h.T) times = h.T.ToArray();
            // A hop with no replies shows "*" and an average of -1.
            hs.Add(new JsonObject {
                ["n"] = h.N, ["addr"] = h.Addr ?? "*",
                ["avg"] = times.Length > 0 ? Math.Round(times.Average(), 1) : -1,
                ["lost"] = h.Lost,
                ["private"] = h.Addr != null && IsPrivate(h.Addr)
            });
        }
        var o = new JsonObject { ["state"] = t.Done ? "done" : "running", ["target"] = t.Target, ["hops"] = hs };
        // Advice is added only after the thread has finished, so it is computed on complete hop
        // data.
        if (t.Done) o["advice"] = TraceAdvice(all);
        return o;
    }

    /// <summary>
    /// Matches the 10/8, 172.16/12 and 192.168/16 private ranges and the 100.64–100.127 shared
    /// address range by their text prefix.
    /// </summary>
    static bool IsPrivate(string ip) =>
        Regex.IsMatch(ip, @"^(10\.|192\.168\.|172\.(1[6-9]|2\d|3[01])\.|100\.(6[4-9]|[7-9]\d|1[01]\d|12[0-7])\.)");

    // En büyük gecikme sıçramasını bulup ev ağında mı sağlayıcıda mı olduğunu
    // söylüyoruz; bazı yönlendiriciler ping'e geç cevap verdiği için bu kesin kanıt değil.
    static string TraceAdvice(Hop[] hs)
    {
        // Silent hops are skipped, so each jump is measured from the previous hop that answered.
        var rows = hs.Where(h => h.T.Count > 0).ToList();
        if (rows.Count == 0)
            return "Hiçbir atlamadan yanıt gelmedi; ağ ICMP'yi engelliyor olabilir.";
        double prev = 0, worst = 0; Hop hw = null;
        // With hop averages of 1, 3 and 40 ms the jumps are 1, 2 and 37, so hop 3 is the worst at
        // 37 ms.
        foreach (var h in rows) {
            double m = h.T.Average();
            if (m - prev > worst) { worst = m - prev; hw = h; }
            prev = m;
        }
        // A worst jump under 15 ms counts as no jump.
        if (hw == null || worst < 15) return "Hatta belirgin bir gecikme sıçraması yok.";
        // A jump past hop 2 at a public or unknown address is blamed on the provider; otherwise it
        // is blamed on the home network or modem.
        if (hw.N > 2 && (hw.Addr == null || !IsPrivate(hw.Addr)))
            return $"En büyük gecikme artışı ({Math.Round(worst)} ms) {hw.N}. atlamada, internet sağlayıcının hattında. Sürerse sağlayıcıya bu sonucu göster. Not: bazı yönlendiriciler ping'e geç cevap verir, tek başına kesin kanıt değildir.";
        return $"Gecikmenin büyük kısmı ({Math.Round(worst)} ms) ev ağında veya modemde ({hw.N}. atlama) ekleniyor. Kablo kullan, modemi yeniden başlat.";
    }

    /// <summary>
    /// One probe target. Port is what the TCP fallback connects to, and Method records which kind
    /// of probe produced the times.
    /// </summary>
    sealed class Target
    {
        public string Label; public string Host; public int Port;
        public string Method = "ICMP";
        public int Sent; public int Lost;
        public readonly List<double> Times = new List<double>();
        public bool Done;
    }

    static Job cur;

    /// <summary>
    /// Shared by the probe threads, the watcher and status callers; Cancel is volatile so the probe
    /// loops see it without locks.
    /// </summary>
    sealed class Job
    {
        public DateTime Start = DateTime.Now;
        public List<Target> T = new List<Target>();
        public bool Wifi;
        public bool Done;
        public string Adapter;
        public string Error;
        public string WifiBand, WifiSignal, WifiChannel, WifiRadio;
        public volatile bool Cancel;
    }

    /// <summary>
    /// Sends up to Count pings 70 ms apart and stops early on cancel or when 18 seconds have passed
    /// since the job started.
    /// </summary>
    static void Run(Target t, Job j)
    {
        try {
            using var p = new Ping();
            for (int k = 0; k < Count && !j.Cancel && (DateTime.Now - j.Start).TotalSeconds < 18; k++) {
                t.Sent++;
                try {
                    var r = p.Send(t.Host, 800);
                    if (r.Status == IPStatus.Success) lock (t.Times) t.Times.Add(r.RoundtripTime);
                    else t.Lost++;
                } catch { t.Lost++; }
                // 3 istekte hiç ICMP cevabı gelmediyse bu hedef ICMP'yi engelliyor;
                // beklemeyip TCP'ye geçiyoruz.
                if (k == 2 && t.Times.Count == 0 && t.Port > 0) break;
                Thread.Sleep(70);
            }
            // hiç yanıt döndürmediyse TCP dene (80/443 bekleyen bir hedef olmalı)
            if (t.Times.Count == 0 && t.Port > 0 && IPAddress.TryParse(t.Host, out var ip)) {
                // The counters are reset so the reported loss covers TCP attempts only.
                t.Method = "TCP"; t.Sent = 0; t.Lost = 0;
                for (int k = 0; k < Count && !j.Cancel && (DateTime.Now - j.Start).TotalSeconds < 18; k++) {
                    t.Sent++;
                    var sw = Stopwatch.StartNew();
                    try {
                        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        var ar = s.BeginConnect(ip, t.Port, null, null);
                        // A connect that doesn't finish within one second counts as lost; the time
                        // recorded is the full connect time.
                        if (ar.AsyncWaitHandle.WaitOne(1000) && s.Connected) {
                            s.EndConnect(ar);
                            lock (t.Times) t.Times.Add(Math.Round(sw.Elapsed.TotalMilliseconds, 1));
                        } else t.Lost++;
                    } catch { t.Lost++; }
                    Thread.Sleep(70);
                }
            }
        } catch { } finally { t.Done = true; }
    }

    /// <summary>
    /// Adapters are ordered wired first, so a machine with both uses the wired gateway, and the
    /// first adapter with an IPv4 gateway becomes the modem target.
    /// </summary>
    public static JsonNode Start()
    {
        if (cur != null && !cur.Done) return Status();
        var j = new Job();
        try {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces()
                                              .Where(n => n.OperationalStatus == OperationalStatus.Up
                                                       && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                                       && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                                              .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)) {
                var gw = n.GetIPProperties().GatewayAddresses.Select(x => x.Address)
                          .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                if (gw != null) { j.Adapter = n.Description; j.Wifi = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                    j.T.Add(new Target { Label = "Modem (ev ağın)", Host = gw.ToString(), Port = 80 }); break; }
            }
        } catch { }
        // With no gateway the job has only the two internet targets, and Advice detects this from
        // the target count.
        if (j.T.Count == 0) j.Adapter = "?";
        if (j.Wifi) ReadWifi(j);
        j.T.Add(new Target { Label = "Cloudflare", Host = "1.1.1.1", Port = 443 });
        j.T.Add(new Target { Label = "Google", Host = "8.8.8.8", Port = 443 });
        cur = j;
        // Each thread captures its own loop variable, so every target is probed in parallel.
        foreach (var t in j.T) new Thread(() => Run(t, j)) { IsBackground = true }.Start();
        new Thread(() => {
            while (!j.T.All(t => t.Done) && (DateTime.Now - j.Start).TotalSeconds < 22) Thread.Sleep(200);
            j.Done = true;
        }) { IsBackground = true }.Start();
        return Status();
    }

    public static JsonNode Cancel()
    {
        // Only sets the flag; the probe loops see it at their next step and end, and the job
        // reaches done through the watcher.
        if (cur != null) cur.Cancel = true;
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Jitter is the mean absolute change between consecutive times: 10, 14 and 12 ms give (4 + 2)
    /// / 2 = 3. Loss is rounded: 2 lost of 15 sent gives 13.
    /// </summary>
    static JsonObject Row(Target t)
    {
        double[] v; lock (t.Times) v = t.Times.ToArray();
        double avg = v.Length > 0 ? v.Average() : -1, jit = 0;
        for (int i = 1; i < v.Length; i++) jit += Math.Abs(v[i] - v[i - 1]);
        if (v.Length > 1) jit /= (v.Length - 1);
        return new JsonObject {
            ["label"] = t.Label, ["host"] = t.Host, ["method"] = t.Method, ["done"] = t.Done,
            ["sent"] = t.Sent, ["count"] = Count,
            ["avg"] = Math.Round(avg, 1), ["min"] = v.Length > 0 ? Math.Round(v.Min(), 1) : -1,
            ["max"] = v.Length > 0 ? Math.Round(v.Max(), 1) : -1,
            ["jitter"] = Math.Round(jit, 1), ["loss"] = t.Sent == 0 ? 0 : (int)Math.Round(100.0 * t.Lost / t.Sent),
            ["times"] = new JsonArray(v.Select(x => (JsonNode)x).ToArray())
        };
    }

    public static JsonNode Status()
    {
        var j = cur;
        if (j == null) return new JsonObject { ["state"] = "idle" };
        var rows = j.T.Select(Row).ToList();
        var o = new JsonObject {
            ["state"] = j.Done ? "done" : "running",
            ["adapter"] = j.Adapter, ["wifi"] = j.Wifi,
            ["wifiBand"] = j.WifiBand, ["wifiSignal"] = j.WifiSignal,
            ["wifiChannel"] = j.WifiChannel, ["wifiRadio"] = j.WifiRadio,
            ["results"] = new JsonArray(rows.Select(r => (JsonNode)r).ToArray())
        };
        if (j.Done) o["advice"] = Advice(j, rows);
        return o;
    }

    /// <summary>
    /// Takes the worst value over the internet targets, so one bad target sets netAvg, netJit and
    /// netLoss.
    /// </summary>
    static JsonArray Advice(Job j, List<JsonObject> rows)
    {
        var tips = new JsonArray();
        // Three targets means a gateway was found and the modem row comes first.
        var modem = j.T.Count == 3 ? rows[0] : null;
        var net = rows.Skip(modem != null ? 1 : 0).ToList();
        double netAvg = net.Max(r => Num(r, "avg")), netJit = net.Max(r => Num(r, "jitter"));
        int netLoss = net.Max(r => r["loss"].GetValue<int>());
        if (modem == null) tips.Add("Modem bulunamadı; sadece internet ölçüldü.");
        // A target's average is -1 when it never answered, so this checks that nothing answered at
        // all.
        if (net.All(r => Num(r, "avg") < 0) && (modem == null || Num(modem, "avg") < 0)) {
            tips.Add("Hiçbir hedeften cevap alınamadı. İnternet bağlantını, VPN'i veya güvenlik duvarını kontrol et.");
            return tips;
        }
        if (modem != null) {
            double ma = Num(modem, "avg"), mj = Num(modem, "jitter");
            int ml = modem["loss"].GetValue<int>();
            if (ma < 0) tips.Add("Modemin ping isteklerine cevap vermiyor (bazı modemler bunu kapatır). İnternet ölçümleri yine de geçerli.");
            else if (ma > 5 || mj > 5 || ml > 0)
                tips.Add(j.Wifi
                    ? "Modemine olan bağlantı dalgalı; sorun ev içinde. Wi-Fi yerine ethernet kablosu kullanmak ping dalgalanmasını büyük ölçüde çözer. Mümkün değilse modeme yaklaş veya 5 GHz ağa bağlan."
                    : "Kablolu bağlantıda bile modeme gecikme yüksek. Kabloyu, modem portunu değiştirmeyi ve modemi yeniden başlatmayı dene.");
        }
        if (j.Wifi && j.WifiBand == "2.4 GHz")
            tips.Add("Wi-Fi 2.4 GHz bantta. Bu bant daha kalabalık ve yavaştır; modemin destekliyorsa 5 GHz (veya 6 GHz) ağa bağlan.");
        if (j.Wifi) {
            int sig;
            // The signal text carries a trailing "%", which is trimmed before parsing; 55% adds
            // the tip and 60% does not.
            if (int.TryParse((j.WifiSignal ?? "").TrimEnd('%'), out sig) && sig < 60)
                tips.Add($"Wi-Fi sinyal gücü %{sig}. Modeme yaklaşmak veya arada duvar azaltmak ping dalgalanmasını düşürür.");
        }
        if (netLoss > 0) tips.Add($"İnternette %{netLoss} paket kaybı var. Oyunda ışınlanma ve vuruş kaydı sorunu yapar. Modemi yeniden başlat; sürerse internet sağlayıcını ara.");
        if (netAvg > 60) tips.Add("Genel internet gecikmen yüksek. Arka planda indirme (Steam güncellemesi, torrent, bulut yedekleme) varsa durdur.");
        if (netJit > 15) tips.Add("Ping dalgalanması (jitter) yüksek. Aynı ağda video izleyen veya indirme yapan cihazlar olabilir.");
        if (tips.Count == 0) tips.Add("Bağlantın oyun için iyi görünüyor.");
        return tips;
    }

    /// <summary>
    /// Reads a numeric field back from a row built by Row.
    /// </summary>
    internal static double Num(JsonObject r, string k) => r[k].GetValue<double>();
}
