/*
 * Lists candidate game processes and measures a chosen one's frame rate from ETW present events,
 * then reports live status, final statistics and a saved history as JSON nodes. Start validates
 * the request, stores a Run in the shared cur field and hands it to a background Worker thread.
 * Worker waits out the delay, opens a trace session and collects timestamps until the timer, the
 * exit watchdog or Cancel stops it, then calls Compute and Save. Status and Cancel read cur from
 * the caller's thread while the event callback fills the Run's lists, which is why each list is
 * locked on access.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace DortaNex;

/// <summary>
/// FPS ölçer — PresentMon'un yaptığı şeyin ta kendisi: ETW'ye (Windows'un kendi kare kayıtçısı) abone
/// olup oyunun her karesi için sistemin yaptığı kaydı toplar. DLL enjekte etmiyor, kancalamıyor, okumuyor:
/// Microsoft'un resmi pakedi Microsoft.Diagnostics.Tracing.TraceEvent'i kullanıyorum.
///
/// Provider'lar (PresentMon'un kendi listesi):
///   {CA11C036-0102-4A2D-A6AD-F03CFED5D3C9} DXGI   — DX10/11/12 Present/PresentMultiPlaneOverlay (42/55)
///   {783ACA0A-790E-4D7F-8451-AA850511C6B9} D3D9   — Present Start (1)
///   {802EC45A-1E99-4B83-9920-87C98277BA9D} D3D Kernel — VSyncDPC (184)
/// PID filtresi provider bazında enableProperty'ye geçirilince çalışması garanti değil (User Mode, kernel),
/// yalnızca provider yazdırırken uygular — burada her olayı ayrıca elle pid'le süzüyorum.
/// </summary>
static class FpsMeter {
  /// <summary>
  /// One measurement, shared between the caller and the worker thread; the three lists hold event
  /// timestamps in milliseconds relative to the session start, one list per provider, and Done is
  /// set whether the run succeeded, failed or was cancelled.
  /// </summary>
  sealed class Run {
    public int Pid, Delay;
    public string? Name, Exe;
    public int Seconds;
    public DateTime Started;
    public bool Done, Cancelled;
    public string? Error;
    public TraceEventSession? Session;
    public JsonObject? Result;
    public readonly List<double> Dxgi = [], D3d9 = [], Krnl = [];
  }
  /// <summary>
  /// Most recent run; kept after completion so Status can keep reporting its result until the next
  /// Start replaces it.
  /// </summary>
  static Run? cur;
  static readonly object L = new();
  static readonly Guid DXGI = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
  static readonly Guid D3D9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
  static readonly Guid DXGKRNL = new("802EC45A-1E99-4B83-9920-87C98277BA9D");

  static string HistFile => Path.Combine(Tweaks.Dir, "fps_gecmisi.json");

  /// <summary>Oyun sayılabilecek süren süreçler.</summary>
  public static JsonNode Processes() {
    int me = Environment.ProcessId;
    var outJ = new JsonArray();
    foreach (var p in Process.GetProcesses()) {
      // A process that exits or refuses access while being inspected is left out by the outer
      // catch.
      try {
        // Skips this process, windowless processes and session 0, so only windows in a user
        // session are offered.
        if (p.Id == me || p.MainWindowHandle == IntPtr.Zero || p.SessionId == 0) continue;
        string? exe = null;
        // MainModule can throw for processes this one may not open; exe then stays null.
        try { exe = p.MainModule?.FileName; } catch { }
        var g = Games.ByExe(exe);
        // The exclusion list applies only when no known game matched the exe, so a recognised game
        // is never filtered out by its process name.
        if (g == null && Regex.IsMatch(p.ProcessName,
          "^(explorer|ApplicationFrameHost|TextInputHost|SystemSettings|msedge|chrome|firefox|opera|Discord|Spotify|Steam|steamwebhelper|EpicGamesLauncher|RiotClientServices|Battle.net|EADesktop|devenv|Code|DortaNex)$",
          RegexOptions.IgnoreCase))
          continue;
        outJ.Add(new JsonObject {
          ["pid"] = p.Id,
          ["name"] = g?.Name ?? (string.IsNullOrWhiteSpace(p.MainWindowTitle) ? p.ProcessName : p.MainWindowTitle),
          ["process"] = p.ProcessName, ["exe"] = exe, ["isGame"] = g != null
        });
      } catch { }
    }
    // Games sort first; each node is cloned because it already belongs to outJ and a JsonNode can
    // have only one parent.
    return new JsonObject {
      ["list"] = new JsonArray(outJ.OrderByDescending(x => x!["isGame"]!.GetValue<bool>()).Select(x => x!.DeepClone()).ToArray())
    };
  }

  public static JsonNode Start(int pid, int seconds, int delay) {
    lock (L) {
      // Only one measurement at a time; a finished run may be replaced.
      if (cur != null && !cur.Done) throw new Exception("Zaten bir ölçüm sürüyor.");
      if (TraceEventSession.IsElevated() != true) throw new Exception("FPS ölçümü için uygulama yönetici olarak çalışmalı.");
      // Throws for an unknown pid, so the exception leaves the lock and no run is created.
      using var p = Process.GetProcessById(pid);
      string? exe = null;
      try { exe = p.MainModule?.FileName; } catch { }
      var r = new Run {
        Pid = pid, Name = Games.ByExe(exe)?.Name ?? (string.IsNullOrWhiteSpace(p.MainWindowTitle) ? p.ProcessName : p.MainWindowTitle),
        Exe = exe, Seconds = Math.Clamp(seconds, 10, 300), Delay = Math.Clamp(delay, 0, 60),
        Started = DateTime.Now.AddSeconds(Math.Clamp(delay, 0, 60))
      };
      // cur is replaced before the thread starts, so Status immediately sees the waiting run.
      cur = r;
      new Thread(() => Worker(r)) { IsBackground = true, Name = "fps" }.Start();
      return new JsonObject { ["ok"] = true, ["name"] = r.Name };
    }
  }

  static void Worker(Run r) {
    try {
      // Geri sayım: önce bekle, sonra oyunu doğal durumunda ölç (menülerde/lobide değil, maçın içinde).
      for (int i = 0; i < r.Delay * 10; i++) {
        // Cancel is polled every 100 ms, so a 3 s delay means 30 checks.
        if (r.Cancelled) { r.Done = true; return; }
        Thread.Sleep(100);
      }
      // Kalmış oturumu kapat
      try { TraceEventSession.GetActiveSession("DortaNex_FrameCapture")?.Stop(true); } catch { }
      // The fixed name allows one capture session from this app at a time; StopOnDispose ends the
      // session when the using scope exits.
      using var s = new TraceEventSession("DortaNex_FrameCapture", TraceEventSessionOptions.Create) { StopOnDispose = true };
      // Published so Cancel can stop the session from another thread.
      r.Session = s;
      var pidO = new TraceEventProviderOptions { ProcessIDFilter = [r.Pid] };
      s.EnableProvider(DXGI, TraceEventLevel.Informational, ulong.MaxValue, pidO);
      s.EnableProvider(D3D9, TraceEventLevel.Informational, ulong.MaxValue, pidO);
      s.EnableProvider(DXGKRNL, TraceEventLevel.Informational, 0x8000001UL, pidO);

      // Runs on this worker thread inside Source.Process while Status may read the lists at the
      // same time, hence the per-list locks.
      s.Source.AllEvents += e => {
        if (e.ProcessID != r.Pid) return;
        int id = (int)e.ID;
        double t = e.TimeStampRelativeMSec;
        if (e.ProviderGuid == DXGI) {
          if (id == 42 || id == 55)
            lock (r.Dxgi)
              r.Dxgi.Add(t);
        } else if (e.ProviderGuid == D3D9) {
          if (id == 1)
            lock (r.D3d9)
              r.D3d9.Add(t);
        } else if (e.ProviderGuid == DXGKRNL && id == 184)
          lock (r.Krnl)
            r.Krnl.Add(t);
      };
      // Fires once after the chosen duration; Stop(false) makes Process return.
      var autoEnd = new Timer(_ => { try { s.Stop(false); } catch { } }, null, r.Seconds * 1000, Timeout.Infinite);
      // Each second, stops the session if the run was cancelled or the game exited; GetProcessById
      // throwing for a vanished pid also stops it.
      var watchdog = new Timer(_ => {
        try {
          using var game = Process.GetProcessById(r.Pid);
          if (r.Cancelled || game.HasExited) s.Stop(false);
        } catch { try { s.Stop(false); } catch { } }
      }, null, 1000, 1000);
      s.Source.Process(); // bloke — Stop çağrılınca döner
      autoEnd.Dispose(); watchdog.Dispose();
      r.Result = Compute(r);
      // A null result, meaning too few frames, is not saved; Status then reports a cancellation or
      // missing-frame error.
      if (r.Result != null) Save(r.Result);
    } catch (Exception ex) {
      r.Error = ex.Message;
    } finally {
      r.Done = true; r.Session = null;
    }
  }

  /// <summary>Hangi API'si baskınsa onu kullan.</summary>
  static List<double> Best(Run r) {
    // Locks are taken in one fixed order, and the chosen list is copied so callers can sort and
    // count it without holding them. DXGI wins, then D3D9, each only with more than 10 events;
    // otherwise the kernel list is used, even if empty.
    lock (r.Dxgi) lock (r.D3d9) lock (r.Krnl)
      return (r.Dxgi.Count > 10 ? r.Dxgi : r.D3d9.Count > 10 ? r.D3d9 : r.Krnl).ToList();
  }

  static JsonObject? Compute(Run r) {
    var ts = Best(r);
    // Fewer than 20 timestamps gives null, which Status turns into an error.
    if (ts.Count < 20) return null;
    ts.Sort();
    var ft = new List<double>();
    // Intervals of 0.05 ms or less and of 1000 ms or more are dropped, so duplicate events and
    // long pauses don't count as frames.
    for (int i = 1; i < ts.Count; i++) { double d = ts[i] - ts[i - 1]; if (d > 0.05 && d < 1000) ft.Add(d); }
    if (ft.Count < 10) return null;
    double secs = (ts[^1] - ts[0]) / 1000.0;
    // For example, 600 kept intervals over a 10 s span gives 60.0; dropped pauses lower it because
    // the span still includes them.
    double fps = ft.Count / secs;
    // %1 / %0.1 düşük (1% low / 0.1% low): kare sürelerinin 99. / 99.9. yüzdeliğinden
    var sorted = ft.OrderBy(x => x).ToList();
    // Nearest-rank percentile: with 200 values, P(0.99) takes index ceil(198)-1 = 197, and a 20 ms
    // value there gives low1 = 1000/20 = 50.0.
    double P(double q) => sorted[Math.Clamp((int)Math.Ceiling(q * sorted.Count) - 1, 0, sorted.Count - 1)];
    // Takılma: kare süresi, oynanan tempoya göre (medyana göre 2.5x) ve mutlak 25 ms'in üstündeyse.
    int stutters = ft.Count(x => x > 2.5 * sorted[sorted.Count / 2] && x > 25);
    // Uses the same thresholds as Best, so the label names the list that was actually used.
    var api = r.Dxgi.Count > 10 ? "DirectX 10/11/12" : r.D3d9.Count > 10 ? "DirectX 9" : "Vulkan/OpenGL/diğer";
    // Grafik: her saniyedeki kare sayısı
    var series = new JsonArray();
    double first = ts[0];
    int b = 0, cnt = 0;
    // Counts timestamps per whole second from the first one, adding 0 for empty seconds.
    // Timestamps at 0, 400 and 1200 ms give [2], because the last, unfinished second is never
    // appended.
    foreach (var t in ts) {
      int sec = (int)((t - first) / 1000);
      for (; b < sec; b++) { series.Add(cnt); cnt = 0; }
      cnt++;
    }
    // frames is kept intervals plus one, which equals the timestamp count only when no interval
    // was dropped.
    return new JsonObject {
      ["name"] = r.Name, ["exe"] = r.Exe, ["date"] = DateTime.Now.ToString("s"),
      ["seconds"] = Math.Round(secs, 1), ["frames"] = ft.Count + 1,
      ["api"] = api,
      ["avg"] = Math.Round(fps, 1),
      ["low1"] = Math.Round(1000 / P(0.99), 1),
      ["low01"] = Math.Round(1000 / P(0.999), 1),
      ["frametimeAvg"] = Math.Round(ft.Average(), 2), ["frametimeMax"] = Math.Round(sorted[^1], 1),
      ["stutters"] = stutters, ["optimized"] = Tweaks.HasBackup(), ["series"] = series
    };
  }

  public static JsonNode Status() {
    var r = cur;
    if (r == null) return new JsonObject { ["state"] = "idle" };
    // Error is checked before result, and a finished run with neither gets a message that depends
    // on Cancelled. Result is cloned because it gains a new parent while the run keeps its own
    // copy.
    if (r.Done) return r.Error != null ? new JsonObject { ["state"] = "error", ["error"] = r.Error }
      : r.Result != null ? new JsonObject { ["state"] = "done", ["result"] = r.Result.DeepClone() }
      : new JsonObject { ["state"] = "error", ["error"] = r.Cancelled ? "Ölçüm iptal edildi." :
          "Oyundan kare bilgisi alınamadı. Oyun penceresinin açık ve oyunun gerçekten oynanıyor olduğundan emin ol (menüde değil, maçta/haritada)." };
    // Remaining time rounds up, so 2.3 s shows 3.
    if (DateTime.Now < r.Started) return new JsonObject { ["state"] = "waiting", ["name"] = r.Name, ["remaining"] = Math.Ceiling((r.Started - DateTime.Now).TotalSeconds) };
    var ts = Best(r);
    double el = (DateTime.Now - r.Started).TotalSeconds;
    // Canlı FPS: son 1 sn'deki kare sayısı
    double live = 0;
    // Counts timestamps within 1000 ms of the newest one, not of the current time, so the value
    // holds if frames stop.
    if (ts.Count > 2) { double last = ts[^1]; live = ts.Count(t => t > last - 1000); }
    return new JsonObject { ["state"] = "running", ["name"] = r.Name, ["elapsed"] = Math.Round(el),
      ["total"] = r.Seconds, ["live"] = live, ["frames"] = ts.Count };
  }

  public static JsonNode Cancel() {
    var r = cur;
    // During the countdown Session is null and the flag alone ends the wait loop; during capture,
    // Stop makes Process return.
    if (r != null && !r.Done) { r.Cancelled = true; try { r.Session?.Stop(false); } catch { } }
    return new JsonObject { ["ok"] = true };
  }

  // ---- Geçmiş ----
  static void Save(JsonObject res) {
    try {
      Directory.CreateDirectory(Tweaks.Dir);
      // A missing or non-array file starts a new list; any read, parse or write error is swallowed
      // and the result is lost.
      JsonArray a = File.Exists(HistFile) ? JsonNode.Parse(File.ReadAllText(HistFile)) as JsonArray ?? [] : [];
      // Only the newest 60 entries are kept, by removing from the front.
      a.Add((JsonObject)res.DeepClone());
      while (a.Count > 60) a.RemoveAt(0);
      File.WriteAllText(HistFile, a.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    } catch { }
  }
  public static JsonNode History() {
    // A missing, empty or malformed file yields an empty array.
    try { return File.Exists(HistFile) ? JsonNode.Parse(File.ReadAllText(HistFile))! : new JsonArray(); }
    catch { return new JsonArray(); }
  }
}
