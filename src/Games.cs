/*
 * Builds a cached list of installed games from the Steam helpers, launcher manifest files under
 * ProgramData and two fixed titles found by Steam.FindGameExes, and gives each a short unique Id.
 * ListJson, Launch and ByExe all read that cache, which only the first call or List(true)
 * rebuilds. Launch opens a game's URI, else its launcher with arguments, else the game exe itself.
 * SteamCover serves cover images from Steam's cache, a local copy, or a download saved locally.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DortaNex;

/// <summary>Kurulu oyunlar kütüphanesi (Steam, Epic, Riot), kapaklar ve başlatma</summary>
internal static class Games
{
    /// <summary>
    /// Null until the first List call; every reader shares this one list.
    /// </summary>
    static List<GameEntry>? cache;

    /// <summary>Cached until a refresh is asked for.</summary>
    public static List<GameEntry> List(bool refresh)
    {
        if (cache != null && !refresh) return cache;
        var list = new List<GameEntry>();
        // Maps a name to a found exe path; used below for Steam folders and the fixed titles.
        var exes = Steam.FindGameExes();
        foreach (var a in Steam.InstalledApps().Where(x => !Steam.IsTool(x.Name)))
            Add(new GameEntry
            {
                Name = a.Name, Launcher = "steam", Dir = a.Dir, SteamAppId = a.AppId, LaunchUri = "steam://rungameid/" + a.AppId,
                // FindGameExes is keyed by its own names, so the exe is matched by the folder it lies in.
                Exe = exes.Values.FirstOrDefault(p => p.StartsWith(a.Dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))!
            }, "steam" + a.AppId);
        var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Each *.item file there is a JSON manifest for one installed game.
        var epic = Path.Combine(data, "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (Directory.Exists(epic))
            foreach (var f in Directory.GetFiles(epic, "*.item"))
                try
                {
                    // A missing field or bad JSON throws, and only that manifest is skipped.
                    var j = JsonNode.Parse(File.ReadAllText(f))!;
                    var dir = j["InstallLocation"]!.ToString();
                    Add(new GameEntry
                    {
                        Name = j["DisplayName"]!.ToString(), Launcher = "epic", Dir = dir, Exe = Path.Combine(dir, j["LaunchExecutable"]!.ToString()),
                        LaunchUri = $"com.epicgames.launcher://apps/{j["CatalogNamespace"]}%3A{j["CatalogItemId"]}%3A{j["AppName"]}?action=launch&silent=true"
                    }, j["DisplayName"]!.ToString());
                }
                catch { }
        // rc is the client from rc_default, else rc_live, and is dropped if that file no longer
        // exists.
        string? rc = null;
        try
        {
            var j = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "Riot Games", "RiotClientInstalls.json")))!;
            rc = (j["rc_default"] ?? j["rc_live"])?.ToString();
            if (rc != null && !File.Exists(rc)) rc = null;
        }
        catch { }
        // A title is listed only when FindGameExes returned an exe under exactly this name.
        foreach (var (name, product, id) in new[] { ("VALORANT", "valorant", "valorant"), ("League of Legends", "league_of_legends", "lol") })
            if (exes.TryGetValue(name, out var exe))
                Add(new GameEntry
                {
                    // FindGameExes looks under <drive>\Riot Games\<name>.
                    Name = name, Launcher = "riot", Dir = Path.Combine(Path.GetPathRoot(exe)!, "Riot Games", name), Exe = exe, ProfileId = product,
                    LaunchExe = rc!, LaunchArgs = $"--launch-product={product} --launch-patchline=live"
                }, id);
        // The new list replaces the cache even when some sources failed.
        return cache = list;

        // Id: lowercase letters and digits, 2-20 characters, unique (Capture uses it as a file name).
        void Add(GameEntry g, string id)
        {
            // "Fortnite!" becomes "fortnite"; "A" becomes "a", too short, so "oyuna"; an empty
            // result becomes "oyun".
            id = Regex.Replace(id.ToLowerInvariant(), "[^a-z0-9]", "");
            if (id.Length < 2) id = "oyun" + id;
            // Cutting to 18 before any suffix leaves room for a two-digit number within 20
            // characters.
            id = id[..Math.Min(id.Length, 18)];
            g.Id = id;
            // A clash tries id2, id3 and so on, so a second "fortnite" becomes "fortnite2".
            for (var n = 2; list.Any(x => x.Id == g.Id); n++) g.Id = id + n;
            list.Add(g);
        }
    }

    /// <summary>
    /// The first game in list order wins, matched by exact exe path or by the exe lying under the
    /// game's folder.
    /// </summary>
    public static GameEntry? ByExe(string? exe) => exe == null ? null : List(false).FirstOrDefault(g =>
        string.Equals(g.Exe, exe, StringComparison.OrdinalIgnoreCase) ||
        (g.Dir != null && exe.StartsWith(g.Dir, StringComparison.OrdinalIgnoreCase)));

    public static JsonNode ListJson(bool refresh)
    {
        var arr = new JsonArray();
        foreach (var g in List(refresh))
            arr.Add(new JsonObject
            {
                ["id"] = g.Id, ["name"] = g.Name, ["launcher"] = g.Launcher, ["dir"] = g.Dir, ["exe"] = g.Exe, ["appid"] = g.SteamAppId,
                // The values Tweaks.SetGpuPref / SetExtraPower write.
                ["gpuPref"] = g.Exe != null && Reg(false, Tweaks.GpuPrefKey, g.Exe) as string == "GpuPreference=2;",
                ["extra"] = g.Exe != null && Reg(true, Tweaks.PerfKey(g.Exe), "CpuPriorityClass") is 3
            });
        // steam tells the UI whether a Steam install folder was found at all.
        return new JsonObject { ["steam"] = Steam.InstallDir() != null, ["games"] = arr };
    }

    /// <summary>
    /// Any registry error is returned as null, which both flags read as false.
    /// </summary>
    static object? Reg(bool lm, string sub, string name)
    {
        try
        {
            using var k = (lm ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(sub);
            return k?.GetValue(name);
        }
        catch { return null; }
    }

    public static JsonNode Launch(string id)
    {
        // An unknown id throws; the cached list is used, so a game installed since needs a refresh
        // first.
        var g = List(false).FirstOrDefault(x => x.Id == id) ?? throw new Exception("Bu oyun listede yok.");
        // Shell execution lets the OS open the launcher's protocol URI.
        if (g.LaunchUri != null) Process.Start(new ProcessStartInfo(g.LaunchUri) { UseShellExecute = true });
        else if (g.LaunchExe != null) Process.Start(new ProcessStartInfo(g.LaunchExe, g.LaunchArgs ?? "") { UseShellExecute = true });
        else Process.Start(new ProcessStartInfo(g.Exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(g.Exe) });
        Tweaks.Log("Oyun başlatıldı: " + g.Name);
        return new JsonObject { ["ok"] = true, ["name"] = g.Name };
    }

    /// <summary>Steam's own cache, then ours in Tweaks.Dir, then the CDN (saved to ours).</summary>
    public static byte[]? SteamCover(string? appid, string kind)
    {
        // Only these three kinds map to a file; any other kind returns null.
        var file = kind switch { "portrait" => "library_600x900.jpg", "header" => "header.jpg", "hero" => "library_hero.jpg", _ => null };
        // The appid must be 1 to 10 digits, so it can only form a plain file name and URL segment.
        if (file == null || !Regex.IsMatch(appid ?? "", @"^\d{1,10}$")) return null;
        var root = Steam.InstallDir();
        var own = root == null ? null : Path.Combine(root, "appcache", "librarycache", appid + "_" + file);
        if (own != null && File.Exists(own)) return File.ReadAllBytes(own);
        var mine = Path.Combine(Tweaks.Dir, "kapaklar", appid + "_" + file);
        // A copy downloaded earlier is reused before going to the network.
        if (File.Exists(mine)) return File.ReadAllBytes(mine);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            // The download has 6 seconds; a failed or non-success response throws, returns null
            // and saves nothing.
            var b = http.GetByteArrayAsync($"https://cdn.cloudflare.steamstatic.com/steam/apps/{appid}/{file}").GetAwaiter().GetResult();
            Directory.CreateDirectory(Path.GetDirectoryName(mine)!);
            File.WriteAllBytes(mine, b);
            return b;
        }
        catch { return null; }
    }
}
