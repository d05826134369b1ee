/*
 * Starts and stops the bundled GoodbyeDPI engine from the dpi folder beside the program, keeping
 * its pid, method, scope and DNS choice in dpi.json under Tweaks.Dir. The state file's presence
 * means "on", while Engine separately checks whether the saved pid is still the engine. On stops
 * any earlier run, starts the engine, waits two seconds for it to stay up, then saves state and,
 * if asked, turns on SecureDns, storing what SecureDns.On returns so Off can hand it back. Test
 * checks whether Discord's gateway answers, and RestartDiscord relaunches the client.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DortaNex;

// Discord DPI engelini aşma: GoodbyeDPI motoru (program klasöründeki dpi\), isteğe bağlı güvenli DNS ile.
internal static class Dpi
{
    private static string Folder => Path.Combine(AppContext.BaseDirectory, "dpi");
    private static string Exe => Path.Combine(Folder, "goodbyedpi.exe");
    private static string StateFile => Path.Combine(Tweaks.Dir, "dpi.json");
    // GoodbyeDPI'ın numaralı modları.
    private static readonly Dictionary<string, string> Methods = new() { ["9"] = "-9", ["5"] = "-5", ["1"] = "-1" };
    /// <summary>
    /// Written as the engine's blacklist in discord mode, so only traffic for these domains is
    /// altered.
    /// </summary>
    private static readonly string[] Domains = { "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discord.media", "discordcdn.com", "discord.gift", "discord.dev", "discordstatus.com", "dis.gd" };

    /// <summary>
    /// A missing or unreadable state file yields null, which every caller treats as off.
    /// </summary>
    private static JsonObject? Load()
    {
        try { return JsonNode.Parse(File.ReadAllText(StateFile)) as JsonObject; }
        catch { return null; }
    }

    /// <summary>
    /// The directory is created first, as On may run before anything else has written to
    /// Tweaks.Dir.
    /// </summary>
    private static void Save(JsonObject s) { Directory.CreateDirectory(Tweaks.Dir); File.WriteAllText(StateFile, s.ToJsonString()); }

    /// <summary>The saved pid counts only while it is alive under the engine's name (pids get reused).</summary>
    private static Process? Engine(JsonObject? s)
    {
        // A null state or a missing pid throws inside the try and yields null, as does a pid with
        // no live process.
        try
        {
            var p = Process.GetProcessById(s!["pid"]!.GetValue<int>());
            // ProcessName usually has no extension; stripping one anyway lets the comparison hold
            // either way.
            if (!p.HasExited && Path.GetFileNameWithoutExtension(p.ProcessName).Equals("goodbyedpi", StringComparison.OrdinalIgnoreCase)) return p;
            // A live process under another name is disposed here, as only a matching one is handed
            // to the caller.
            p.Dispose();
        }
        catch { }
        return null;
    }

    public static JsonNode Status()
    {
        var s = Load();
        using var p = Engine(s);
        // "on" comes from the saved state and "running" from the live process, so after the engine
        // dies unexpectedly on is true and running false; since is deep-cloned because a JSON node
        // can belong to only one parent.
        return new JsonObject
        {
            ["on"] = s != null, ["running"] = p != null, ["method"] = s?["method"]?.ToString(), ["mode"] = s?["mode"]?.ToString(),
            ["dns"] = s?["dns"]?.GetValue<bool>() ?? false, ["since"] = s?["since"]?.DeepClone(), ["engine"] = File.Exists(Exe),
        };
    }

    public static JsonNode On(string? method, string? mode, bool dns)
    {
        // Defaults are method 9 and discord scope.
        method ??= "9"; mode ??= "discord";
        if (!Methods.TryGetValue(method, out var args)) throw new Exception($"Bilinmeyen DPI yöntemi: {method}");
        if (mode is not ("discord" or "tum")) throw new Exception($"Bilinmeyen kapsam: {mode} (discord ya da tum olmalı)");
        if (!File.Exists(Exe)) throw new Exception("DPI motoru bulunamadı: program klasöründeki dpi klasörüne goodbyedpi.exe, WinDivert.dll ve WinDivert64.sys konmalı.");
        // A running engine (and the DNS it changed) is put back first, so the saved DNS stays the user's own.
        if (Load() != null) Off();
        // In "tum" scope no blacklist is passed, so the engine applies to all traffic.
        if (mode == "discord")
        {
            var bl = Path.Combine(Folder, "discord.txt");
            // The blacklist file is rewritten on every start.
            File.WriteAllLines(bl, Domains);
            args += $" --blacklist \"{bl}\"";
        }
        using var p = Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Folder })!;
        // WinDivert refuses to load without admin rights and the engine quits at once.
        if (p.WaitForExit(2000)) throw new Exception("DPI motoru hemen kapandı: FPS GARAJI'yi yönetici olarak çalıştır (WinDivert yönetici izni ister).");
        var s = new JsonObject { ["pid"] = p.Id, ["method"] = method, ["mode"] = mode, ["dns"] = dns, ["since"] = DateTimeOffset.Now.ToUnixTimeMilliseconds() };
        Save(s);
        // State is saved once before the DNS change, so if SecureDns.On throws, the pid is already
        // on disk and Off can still stop the engine.
        if (dns) { s["secureDns"] = SecureDns.On(); Save(s); }
        Tweaks.Log($"Discord DPI aşma açıldı (yöntem {method}, kapsam {mode}{(dns ? ", güvenli DNS" : "")})");
        return Status();
    }

    /// <summary>
    /// Stops the engine's process tree, restores DNS only when a secureDns result was stored, and
    /// deletes the state file; errors from killing are ignored.
    /// </summary>
    public static JsonNode Off()
    {
        var s = Load();
        if (s != null)
        {
            using (var p = Engine(s)) try { p?.Kill(true); p?.WaitForExit(5000); } catch { }
            if (s["secureDns"] is JsonNode d) SecureDns.Off(d);
            File.Delete(StateFile);
            Tweaks.Log("Discord DPI aşma kapatıldı");
        }
        return Status();
    }

    /// <summary>
    /// The request has 8 seconds; a timeout shows up as TaskCanceledException, and status 0 means
    /// no response arrived.
    /// </summary>
    public static JsonNode Test()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            using var h = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var r = h.GetAsync("https://discord.com/api/v9/gateway").GetAwaiter().GetResult();
            return new JsonObject { ["ok"] = r.IsSuccessStatusCode, ["ms"] = sw.ElapsedMilliseconds, ["status"] = (int)r.StatusCode };
        }
        catch (Exception e)
        {
            return new JsonObject { ["ok"] = false, ["ms"] = sw.ElapsedMilliseconds, ["status"] = 0,
                ["error"] = e is TaskCanceledException ? "Discord 8 saniyede yanıt vermedi" : "Discord'a bağlanılamadı: " + e.Message };
        }
    }

    public static JsonNode RestartDiscord()
    {
        // Every process named Discord is killed, each failure ignored.
        foreach (var p in Process.GetProcessesByName("Discord")) using (p) try { p.Kill(true); } catch { }
        var up = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Discord", "Update.exe");
        // ok is always true in the result; restarted tells whether Update.exe was found and
        // started.
        bool ok = File.Exists(up);
        if (ok) Process.Start(new ProcessStartInfo(up, "--processStart Discord.exe") { UseShellExecute = false })?.Dispose();
        Tweaks.Log(ok ? "Discord yeniden başlatıldı" : "Discord kapatıldı (Update.exe bulunamadı)");
        return new JsonObject { ["ok"] = true, ["restarted"] = ok };
    }
}
