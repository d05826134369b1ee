/*
 * Runs a background watcher that every five seconds looks for a windowed process whose exe belongs
 * to a listed game. While one runs, it can switch to the high-performance power plan, raise the
 * game's priority and purge the standby list. Settings persist in oturum.json; Init restores them
 * at startup and Set changes and saves them. Lock L guards starting a watcher and the Begin/End
 * transitions; clearing watcher makes the running loop exit and end any open session.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DortaNex;

// Oyun oturumu modu: listedeki bir oyun çalışırken güç planı, öncelik ve bekleme listesi.
internal static class Session
{
    static string StateFile => Path.Combine(Tweaks.Dir, "oturum.json");
    static readonly object L = new();
    /// <summary>
    /// The three options default to on; the mode itself defaults to off.
    /// </summary>
    static bool on, power = true, priority = true, purge = true;
    /// <summary>The running watcher; a watcher that is no longer this one ends its loop.</summary>
    static volatile Thread? watcher;
    static string? game, plan;
    /// <summary>
    /// pid 0 means no session is open; purges counts purges within the current session only.
    /// </summary>
    static int pid, purges;
    static DateTime? since;

    /// <summary>
    /// A missing or malformed file leaves the defaults; the watcher starts only if the saved state
    /// was on.
    /// </summary>
    public static void Init()
    {
        try
        {
            var j = JsonNode.Parse(File.ReadAllText(StateFile))!;
            // Each flag falls back to its default when absent from the file.
            on = (bool?)j["on"] ?? false; power = (bool?)j["power"] ?? true;
            priority = (bool?)j["priority"] ?? true; purge = (bool?)j["purge"] ?? true;
        }
        catch { }
        if (on) Watch();
    }

    public static JsonNode Status()
    {
        // Memory.Lists gives the standby and modified list sizes shown in the result.
        var (st, mo) = Memory.Lists();
        return new JsonObject { ["on"] = on, ["power"] = power, ["priority"] = priority, ["purge"] = purge, ["game"] = game,
            ["since"] = since?.ToString("o"), ["purges"] = purges, ["standbyMB"] = st, ["modifiedMB"] = mo };
    }

    public static JsonNode Set(JsonNode a)
    {
        // Only flags present in the request change; the rest keep their current values.
        on = (bool?)a["on"] ?? on; power = (bool?)a["power"] ?? power;
        priority = (bool?)a["priority"] ?? priority; purge = (bool?)a["purge"] ?? purge;
        Directory.CreateDirectory(Tweaks.Dir);
        // All four flags are written back, not just the changed ones.
        File.WriteAllText(StateFile, new JsonObject { ["on"] = on, ["power"] = power, ["priority"] = priority, ["purge"] = purge }.ToJsonString());
        // Setting watcher to null does not stop the thread at once; its loop notices on its next
        // pass.
        if (on) Watch(); else watcher = null;
        static string O(bool b) => b ? "açık" : "kapalı";
        Tweaks.Log($"Oyun oturumu modu {O(on)} (güç planı {O(power)}, öncelik {O(priority)}, bellek temizliği {O(purge)})");
        return Status();
    }

    static void Watch()
    {
        lock (L)
        {
            // Under the lock at most one watcher is started; a second call while one runs does
            // nothing.
            if (watcher != null) return;
            watcher = new Thread(Loop) { IsBackground = true, Name = "Oturum" };
            watcher.Start();
        }
    }

    static void Loop()
    {
        var me = Thread.CurrentThread;
        // The loop runs only while this thread is the registered watcher, so replacing or clearing
        // watcher ends it.
        while (watcher == me)
        {
            // A failing tick is ignored so watching goes on.
            try { Tick(); } catch { }
            Thread.Sleep(5000);
        }
        // On exit an open session is ended so the previous power plan is put back.
        lock (L) if (pid != 0) End();
    }

    static void Tick()
    {
        int found = 0; string? name = null;
        // Every process is still visited so each one is disposed, but only the first matching game
        // is kept.
        foreach (var p in Process.GetProcesses())
            using (p)
                // As in FpsMeter, only processes with a window are opened for their path.
                try { if (found == 0 && p.MainWindowHandle != 0 && Games.ByExe(p.MainModule?.FileName) is { } g) { found = p.Id; name = g.Name; } }
                catch { }
        lock (L)
        {
            // A change of game ends the old session before beginning the new one: if pid 100 exits
            // and pid 200 starts within one tick, End runs, then Begin(200).
            if (found != pid) { if (pid != 0) End(); if (found != 0) Begin(found, name!); }
            // The purge runs at most once per tick, only during a session, with purge on and
            // standby above 1024; purges counts only purges that succeed.
            if (pid != 0 && purge && Memory.Lists().standby > 1024 && Memory.Purge())
            { purges++; Tweaks.Log("Oyun oturumu: bekleme listesi boşaltıldı"); }
        }
    }

    /// <summary>
    /// purges resets here, so Status shows the count for this game only.
    /// </summary>
    static void Begin(int id, string name)
    {
        pid = id; game = name; since = DateTime.Now; purges = 0;
        Tweaks.Log("Oyun oturumu başladı: " + name);
        if (power)
        {
            // If the current scheme is already high performance, plan stays null and End restores
            // nothing.
            var cur = Tweaks.ActiveScheme();
            if (cur != Tweaks.HighPerf)
            {
                bool ok = Tweaks.SetScheme(Tweaks.HighPerf).code == 0;
                // plan is set only when the switch succeeded, so End restores only a change this
                // session made.
                if (ok) plan = cur;
                Tweaks.Log(ok ? "Oyun oturumu: yüksek performans güç planı açıldı" : "Oyun oturumu: güç planı değiştirilemedi");
            }
        }
        if (priority)
            try { using var p = Process.GetProcessById(id); p.PriorityClass = ProcessPriorityClass.High; Tweaks.Log("Oyun oturumu: oyunun önceliği Yüksek yapıldı"); }
            catch (Exception e) { Tweaks.Log("Oyun oturumu: öncelik değiştirilemedi -> " + e.Message); }
    }

    /// <summary>
    /// Callers hold L; every session field is reset after the plan is restored.
    /// </summary>
    static void End()
    {
        Tweaks.Log("Oyun oturumu bitti: " + game);
        if (!string.IsNullOrEmpty(plan))
            Tweaks.Log(Tweaks.SetScheme(plan).code == 0 ? "Oyun oturumu: önceki güç planı geri yüklendi" : "Oyun oturumu: önceki güç planı geri yüklenemedi");
        pid = 0; game = null; since = null; plan = null;
    }
}
