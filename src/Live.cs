/*
 * Gathers a snapshot of system load for display. CPU use comes from the change in system times
 * since the previous call, memory from GlobalMemoryStatusEx, and GPU figures from nvidia-smi at
 * most every 2 seconds, plus CPU temperature, process count and uptime. All calls share the
 * previous CPU counters and the cached GPU values, which is why Get runs under one lock.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DortaNex;

// Canlı sistem göstergeleri: CPU, RAM, GPU, sıcaklık, işlem sayısı, çalışma süresi.
internal static class Live
{
    private static readonly object L = new();
    private static ulong pIdle, pTotal;
    private static double cpu;

    /// <summary>
    /// Joins the two 32-bit halves of a FILETIME into one count of 100-nanosecond units.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct FT { public uint lo, hi; public ulong V => (ulong)hi << 32 | lo; }
    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out FT idle, out FT kernel, out FT user);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class MEMSTAT { public uint len = (uint)Marshal.SizeOf<MEMSTAT>(); public uint load; public ulong total, avail, tp, ap, tv, av, ae; }
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool GlobalMemoryStatusEx([In, Out] MEMSTAT m);
    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();

    // GPU sorgusu pahalı; 2 saniye önbelleğe al — CPU/RAM/temp her çağrıda taze
    private static DateTime gpuAt = DateTime.MinValue;
    /// <summary>
    /// -1 means no reading. The values stay -1 while Sys.Get().Nvidia is false and keep their last
    /// reading when a query fails.
    /// </summary>
    private static int gpuUtil = -1, gpuTemp = -1, vramUsed = -1, vramTotal = -1;

    public static JsonNode Get()
    {
        // Takes the first run of digits, so "45 %" gives 45 and "[N/A]" gives -1.
        int P(string? s) => int.TryParse(Regex.Match(s ?? "", @"\d+").Value, out int v) ? v : -1;
        lock (L)
        {
            if (GetSystemTimes(out var i, out var k, out var u))
            {
                ulong idle = i.V, tot = k.V + u.V;
                // Kernel time includes idle time, so busy share is 1 minus the idle delta over the
                // total delta; 600 idle out of 1000 gives 40. The first call only stores the
                // counters, leaving cpu at 0.
                if (pTotal > 0 && tot > pTotal) cpu = 100.0 * (1.0 - (double)(idle - pIdle) / (tot - pTotal));
                pIdle = idle; pTotal = tot;
            }
            var m = new MEMSTAT(); GlobalMemoryStatusEx(m);

            if (Sys.Get().Nvidia && (DateTime.Now - gpuAt).TotalSeconds > 2)
            {
                gpuAt = DateTime.Now;
                var (gc, gb) = Sys.Run("nvidia-smi", "--query-gpu=utilization.gpu,temperature.gpu,memory.used,memory.total --format=csv,noheader,nounits", 4000);
                // Only the first output line, the first GPU, is read. A non-zero exit code or
                // fewer than four fields keeps the previous values.
                var parts = gc == 0 ? Regex.Split(gb.Trim().Split('\n')[0], @",\s*") : Array.Empty<string>();
                if (parts.Length >= 4) { gpuUtil = P(parts[0]); var t = P(parts[1]); gpuTemp = t > 0 ? t : -1; vramUsed = P(parts[2]); vramTotal = P(parts[3]); }
            }
            int procs = 0; try { procs = System.Diagnostics.Process.GetProcesses().Length; } catch { }
            var (cpuTemp, src) = Temp.Cpu();

            // Byte counts are divided by 2^30, so 16 GiB total with 6 available gives ramUsedGB
            // 10. Uptime converts milliseconds, so 7200000 gives 2.0 hours.
            return new JsonObject
            {
                ["cpu"] = Math.Round(Math.Clamp(cpu, 0, 100)), ["ram"] = (int)m.load,
                ["ramUsedGB"] = Math.Round((m.total - m.avail) / 1073741824.0, 1), ["ramTotalGB"] = Math.Round(m.total / 1073741824.0, 1),
                ["gpu"] = gpuUtil, ["gpuTemp"] = gpuTemp, ["vramUsed"] = vramUsed, ["vramTotal"] = vramTotal,
                ["cpuTemp"] = cpuTemp, ["cpuTempSrc"] = src,
                ["procs"] = procs, ["uptimeH"] = Math.Round(GetTickCount64() / 3600000.0, 1),
            };
        }
    }
}
