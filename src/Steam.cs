/*
 * Finds the Steam install through the registry, adds every library folder, and reads each
 * library's app manifests to learn which apps are installed and where. Those lists feed executable
 * lookup, the UI listing and the CS2 autoexec writer. Launch options live in the most recent
 * account's localconfig.vdf under UserLocalConfigStore, Software, Valve, Steam and apps;
 * ReadLaunchOptions reads them and Apply rewrites them. Apply must check the licence, validate
 * input, shut Steam down, back up the file, write through a temporary file, and restart Steam only
 * if it had been running.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DortaNex;

/// <summary>
/// Steam kütüphaneleri, kurulu oyunlar başlatma kodu (Steam açıkken yazılan ayarı
/// kapanışta geri yazdığı için önce kapatılır)
/// </summary>
internal static class Steam
{
    // exe aranacak bilinenler: ad -> (appid, göreli yol)
    private static readonly (string Name, string AppId, string Exe)[] KnownExes =
    {
        ("Counter-Strike 2", "730", @"game\bin\win64\cs2.exe"),
        ("Dota 2", "570", @"game\bin\win64\dota2.exe"),
        ("Apex Legends", "1172470", "r5apex.exe"),
        ("PUBG", "578080", @"TslGame\Binaries\Win64\TslGame.exe"),
        ("GTA V", "271590", "GTA5.exe"),
        ("Rust", "252490", "RustClient.exe"),
        ("Rainbow Six Siege", "359550", "RainbowSix.exe"),
        ("Overwatch 2", "2357570", "Overwatch.exe"),
        ("Euro Truck Simulator 2", "227300", @"bin\win_x64\eurotrucks2.exe"),
        ("Call of Duty", "1938090", "cod.exe"),
        ("Marvel Rivals", "2767030", @"Marvel\Binaries\Win64\Marvel-Win64-Shipping.exe"),
    };

    /// <summary>
    /// Tries the current-user SteamPath first, then the WOW6432Node machine key, then the plain
    /// machine key. The first value naming an existing directory wins, with forward slashes turned
    /// into backslashes. A registry error on one candidate is swallowed so the next is tried, and
    /// null means none qualified.
    /// </summary>
    public static string? InstallDir()
    {
        foreach (var (hive, sub, val) in new[]
        {
            (Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath"),
            (Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath")
        })
        {
            try
            {
                using var key = hive.OpenSubKey(sub);
                if (key?.GetValue(val) is string p && !string.IsNullOrEmpty(p) && Directory.Exists(p))
                    return p.Replace('/', '\\');
            }
            catch { }
        }
        return null;
    }

    /// <summary>Tüm Steam kütüphaneleri (libraryfolders.vdf)</summary>
    public static List<string> Libraries()
    {
        // The install root is always the first entry. An empty list means Steam was not found, so
        // InstalledApps and everything built on it then see no apps.
        var libs = new List<string>();
        var root = InstallDir();
        if (root == null) return libs;
        libs.Add(root);
        var lf = System.IO.Path.Combine(root, "steamapps", "libraryfolders.vdf");
        try
        {
            if (File.Exists(lf))
            {
                // A read or parse failure drops only the extra libraries, and the root already
                // added is still returned.
                var v = Vdf.Parse(File.ReadAllText(lf));
                foreach (var kid in v.Get("libraryfolders")?.Kids ?? [])
                {
                    var p = kid.IsNode ? kid.Str("path") : kid.Value;   // eski sürüm: çıplak yol
                    // Paths that no longer exist are skipped, and doubled backslashes in a stored
                    // path are collapsed to single ones.
                    if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                        libs.Add(p.Replace("\\\\", "\\"));
                }
            }
        }
        catch { }
        // Duplicates are compared case-insensitively, so the root listed again in the file, or a
        // path in different casing, appears once in first-seen order.
        return libs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// One installed app: its id and name from the manifest, plus the folder under steamapps\common
    /// named by installdir.
    /// </summary>
    public record Installed(string AppId, string Name, string Dir);

    /// <summary>A name that looks like a tool or runtime rather than a game.</summary>
    public static bool IsTool(string? name) => System.Text.RegularExpressions.Regex.IsMatch(name ?? "", "Steamworks|Proton|Runtime|Redistributable|SDK|Dedicated");

    /// <summary>
    /// Scans every appmanifest_*.acf in each library's steamapps folder. A manifest that fails to
    /// read or parse, or lacks AppState, is skipped, so one damaged file does not hide the rest.
    /// </summary>
    public static List<Installed> InstalledApps()
    {
        var list = new List<Installed>();
        foreach (var lib in Libraries())
        {
            var common = System.IO.Path.Combine(lib, "steamapps");
            if (!Directory.Exists(common)) continue;
            foreach (var acf in Directory.GetFiles(common, "appmanifest_*.acf"))
            {
                try
                {
                    var v = Vdf.Parse(File.ReadAllText(acf)).Get("AppState");
                    if (v == null) continue;
                    // If installdir is missing, Dir becomes steamapps\common itself.
                    list.Add(new Installed(v.Str("appid")!, v.Str("name")!,
                        System.IO.Path.Combine(common, "common", v.Str("installdir") ?? "")));
                }
                catch { }
            }
        }
        return list;
    }

    /// <summary>Oyun exe'lerini bul: Steam + Epic + sık lokalar (tarama için, ad -> yol)</summary>
    public static Dictionary<string, string> FindGameExes()
    {
        // Later sources overwrite earlier ones under the same key, so the result holds one path
        // per display name.
        var found = new Dictionary<string, string>();
        var inst = InstalledApps();
        foreach (var (name, appid, exe) in KnownExes)
        {
            // Only the first installed entry with the appid is checked. A known game counts only
            // when its executable exists at the relative path inside that install folder.
            var a = inst.FirstOrDefault(x => x.AppId == appid);
            if (a == null) continue;
            var path = System.IO.Path.Combine(a.Dir, exe);
            if (File.Exists(path)) found[name] = path;
        }
        // Steam'de olmayan sık oyunlar (Valorant, LoL)
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            // Each ready fixed drive's root is probed at the standard Riot folders. If the file
            // exists on several drives, the last drive checked wins.
            Add("VALORANT", System.IO.Path.Combine(d.Name, @"Riot Games\VALORANT\live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"));
            Add("League of Legends", System.IO.Path.Combine(d.Name, @"Riot Games\League of Legends\Game\League of Legends.exe"));
        }
        // Epic: manifest dosyaları (JSON)
        var epic = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        // One unreadable Epic manifest ends the rest of the Epic scan, but Steam and Riot results
        // already found are kept.
        try
        {
            if (Directory.Exists(epic))
                foreach (var f in Directory.GetFiles(epic, "*.item"))
                {
                    var j = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(f));
                    // Only a manifest whose DisplayName is exactly Fortnite is used.
                    if (j?["DisplayName"]?.ToString() == "Fortnite")
                    {
                        var p = System.IO.Path.Combine(j["InstallLocation"]!.ToString(), @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe");
                        if (File.Exists(p)) found["Fortnite"] = p;
                    }
                }
        }
        catch { }
        return found;

        // Local helper that records the path only when the file exists.
        void Add(string n, string p)
        {
            if (File.Exists(p)) found[n] = p;
        }
    }

    /// <summary>En son giriş yapan Steam hesabının localconfig.vdf'i</summary>
    public static string? LocalConfig()
    {
        // Returns null when Steam or its userdata folder is missing.
        var root = InstallDir();
        if (root == null) return null;
        var ud = System.IO.Path.Combine(root, "userdata");
        if (!Directory.Exists(ud)) return null;
        // MostRecent=1 olan hesabı tercih et
        string? acc = null;
        try
        {
            // loginusers.vdf keys each user by a 64-bit id, and subtracting the fixed base gives
            // the folder name looked up under userdata. If several users are marked MostRecent,
            // the last one in the file wins.
            var li = System.IO.Path.Combine(root, "config", "loginusers.vdf");
            if (File.Exists(li))
            {
                var v = Vdf.Parse(File.ReadAllText(li));
                foreach (var u in v.Get("users")?.Kids ?? [])
                    if (u.Str("MostRecent") == "1" && ulong.TryParse(u.Key, out var id))
                        acc = (id - 76561197960265728UL).ToString();
            }
        }
        catch { }
        if (acc != null)
        {
            var p = System.IO.Path.Combine(ud, acc, "config", "localconfig.vdf");
            if (File.Exists(p)) return p;
        }
        // Fallback when no recent account is known or its file is absent: the localconfig.vdf with
        // the newest write time across all account folders, or null if none exists.
        return Directory.GetDirectories(ud)
            .Select(d => System.IO.Path.Combine(d, "config", "localconfig.vdf"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
    }

    /// <summary>
    /// Walks UserLocalConfigStore, Software, Valve, Steam, apps. With create false it returns null
    /// at the first missing level. With create true, missing levels come from GetOrAdd, and Apply
    /// relies on getting a node back.
    /// </summary>
    private static Vdf? AppsNode(Vdf root, bool create)
    {
        // The top node is looked up first even when creating, so an existing store is reused.
        var u = root.Get("UserLocalConfigStore") ?? (create ? root.GetOrAdd("UserLocalConfigStore") : null);
        if (u == null) return null;
        foreach (var part in new[] { "Software", "Valve", "Steam" })
        {
            u = create ? u.GetOrAdd(part) : u.Get(part);
            if (u == null) return null;
        }
        // Both lowercase apps and capitalised Apps are accepted, but a new node is only ever
        // created as lowercase apps.
        var apps = u.Get("apps");
        if (apps == null)
        {
            apps = u.Get("Apps");
            if (apps == null)
            {
                if (!create) return null;
                apps = u.GetOrAdd("apps");
            }
        }
        return apps;
    }

    /// <summary>
    /// Steam counts as running if any process named steam exists, whatever its user or path.
    /// </summary>
    public static bool IsRunning() => Process.GetProcessesByName("steam").Length > 0;

    public static string? SteamExe()
    {
        var r = InstallDir();
        return r == null ? null : System.IO.Path.Combine(r, "steam.exe");
    }

    /// <summary>Steam'i düzgün kapat (steam.exe -shutdown) ve kapanmasını bekle</summary>
    public static bool Shutdown()
    {
        // Already stopped counts as success.
        if (!IsRunning()) return true;
        var exe = SteamExe();
        if (exe != null)
        {
            // A failed launch of the -shutdown command is ignored; the wait below still decides
            // the result.
            try { Process.Start(new ProcessStartInfo(exe, "-shutdown") { UseShellExecute = false, CreateNoWindow = true }); } catch { }
        }
        // Polls every 500 ms for up to 40 rounds, about 20 seconds. Once the process is gone it
        // waits one more second before returning true, giving Steam time to finish before Apply
        // writes the file.
        for (var i = 0; i < 40; i++)
        {
            Thread.Sleep(500);
            if (!IsRunning()) { Thread.Sleep(1000); return true; }
        }
        // One last check after the loop ends.
        return !IsRunning();
    }

    public static void Start()
    {
        // Does nothing when Steam's exe cannot be found. Shell execute starts it as a normal
        // desktop launch.
        var exe = SteamExe();
        if (exe != null && File.Exists(exe))
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    /// <summary>Tüm oyunların mevcut başlatma kodu</summary>
    public static Dictionary<string, string> ReadLaunchOptions()
    {
        // Maps each appid key to its non-empty LaunchOptions, and apps without options are left
        // out. A missing config or a parse failure gives an empty map rather than an error.
        var map = new Dictionary<string, string>();
        var cfg = LocalConfig();
        if (cfg == null) return map;
        try
        {
            var v = Vdf.Parse(File.ReadAllText(cfg));
            var apps = AppsNode(v, false);
            foreach (var app in apps?.Kids ?? [])
            {
                var lo = app.Str("LaunchOptions");
                if (!string.IsNullOrEmpty(lo)) map[app.Key] = lo;
            }
        }
        catch { }
        return map;
    }

    /// <summary>Profil listesi + kurulu/başlatma durumu (UI için)</summary>
    public static JsonNode ListJson(JsonNode presets)
    {
        // Requires presets to be a JSON array whose items each have an appid. A missing appid
        // throws.
        var root = InstallDir();
        var installed = InstalledApps();
        var current = ReadLaunchOptions();
        var arr = new JsonArray();
        foreach (var p in presets.AsArray())
        {
            var id = p!["appid"]!.ToString();
            var ins = installed.FirstOrDefault(x => x.AppId == id);
            // Each preset is deep-copied through a JSON round trip, so the caller's presets stay
            // unchanged. The copy gains installed, current options and dir, which is null when the
            // app is not installed.
            var o = JsonNode.Parse(p.ToJsonString())!;
            o["installed"] = ins != null;
            o["current"] = current.TryGetValue(id, out var cu) ? cu : "";
            o["dir"] = ins?.Dir;
            arr.Add(o);
        }
        // Profilde olmayan kurulu oyunlar
        var others = new JsonArray();
        // Others are installed apps whose appid matches no preset and whose name does not look
        // like a tool; the presets array is rescanned for each app.
        foreach (var a in installed.Where(x => !presets.AsArray().Any(p => p!["appid"]!.ToString() == x.AppId))
                                   .Where(x => !IsTool(x.Name)))
            others.Add(new JsonObject { ["appid"] = a.AppId, ["name"] = a.Name, ["current"] = current.TryGetValue(a.AppId, out var c3) ? c3 : "" });
        // hasLocalConfig repeats the same lookup Apply will use, so the UI can warn before a write
        // would fail.
        return new JsonObject
        {
            ["found"] = root != null, ["path"] = root,
            ["running"] = IsRunning(), ["games"] = arr, ["others"] = others,
            ["hasLocalConfig"] = LocalConfig() != null
        };
    }

    /// <summary>Steam'i kapat (gerekirse), aç seçeneklerini yaz, Steam'i tekrar aç.</summary>
    public static JsonNode Apply(string appid, string options)
    {
        // The licence check comes before any validation or file access.
        License.Require();
        // The appid must be 1 to 10 digits: 730 passes, while 730a or an empty string fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(appid ?? "", @"^\d{1,10}$"))
            throw new Exception("Geçersiz oyun kimliği");
        options ??= "";
        // Null options are treated as empty, which clears the entry. Anything over 600 characters,
        // or containing a line break, quote, &, |, <, >, ^, %, backtick or semicolon, is rejected
        // before Steam is touched.
        if (options.Length > 600 || System.Text.RegularExpressions.Regex.IsMatch(options, @"[\r\n""&|<>^%`;]"))
            throw new Exception("Başlatma kodunda izin verilmeyen karakter var.");

        var cfg = LocalConfig();
        if (cfg == null) throw new Exception("Steam kullanıcı ayar dosyası bulunamadı. Steam'e en az bir kez giriş yapmış olmalısın.");

        // Records whether Steam was running, so it is restarted only in that case.
        var wasRunning = IsRunning();
        if (wasRunning && !Shutdown())
            throw new Exception("Steam kapanmadı. Steam'i elle kapatıp tekrar dene (sağ alttaki simgeden Çıkış).");

        // Kod yazılmadan önce yedek
        var yedek = System.IO.Path.Combine(Tweaks.Dir, "steam_yedek");
        // A millisecond-timestamped copy goes to the backup folder before any change, so repeated
        // applies do not overwrite each other's backups.
        Directory.CreateDirectory(yedek);
        File.Copy(cfg, System.IO.Path.Combine(yedek, $"localconfig_{DateTime.Now:yyyyMMdd_HHmmss_fff}.vdf"), true);

        var v = Vdf.Parse(File.ReadAllText(cfg));
        // The app node is created if absent, so options can be set for an app the file has never
        // listed.
        var apps = AppsNode(v, true)!.GetOrAdd(appid!);
        var lo = apps.Get("LaunchOptions");
        // Empty options remove the LaunchOptions entry; otherwise the entry is added or updated in
        // place.
        if (string.IsNullOrEmpty(options))
            apps.Kids.Remove(lo ?? new Vdf());   // seçenek yoksa anahtarı sil (Steam varsayılanı)
        else if (lo == null)
            apps.Kids.Add(new Vdf { Key = "LaunchOptions", Value = options });
        else
            lo.Value = options;

        // New text goes to a temporary file beside the config and then replaces it with a move, so
        // a failed write leaves the original intact. UTF-8 is written without a byte-order mark.
        var tmp = cfg + ".fpsg_tmp";
        File.WriteAllText(tmp, v.Serialize(), new UTF8Encoding(false));
        File.Move(tmp, cfg, true);
        Tweaks.Log("Steam başlatma kodu: " + appid + " = " + options);

        // restarted tells the caller whether Steam was relaunched.
        if (wasRunning) Start();
        return new JsonObject { ["ok"] = true, ["restarted"] = wasRunning };
    }

    /// <summary>CS2 autoexec.cfg: seçilen rahatlık komutlarıyla yazılır.
    /// Önceki autoexec yedeklenir.</summary>
    public static JsonNode WriteCs2Cfg(JsonNode o)
    {
        // Uses the first installed app with appid 730. The cfg folder must already exist inside
        // that install.
        var cs2 = InstalledApps().FirstOrDefault(a => a.AppId == "730") ?? throw new Exception("Counter-Strike 2 kurulu görünmüyor.");
        var cfgDir = System.IO.Path.Combine(cs2.Dir, @"game\csgo\cfg");
        if (!Directory.Exists(cfgDir)) throw new Exception("CS2 cfg klasörü bulunamadı: " + cfgDir);

        // Any option missing from the request takes a default: fps, net, nofocus and music are on,
        // and showfps is off. An empty request therefore yields the header, five commands and the
        // echo line. A present option that is not a JSON boolean makes GetValue throw.
        var b = new StringBuilder("// FPS GARAJI tarafından oluşturuldu\n");
        if (o["fps"]?.GetValue<bool>() ?? true)
            b.Append("fps_max 0\nfps_max_menu 120\n");
        if (o["net"]?.GetValue<bool>() ?? true)
            b.Append("rate 786432\n");
        if (o["showfps"]?.GetValue<bool>() ?? false)
            b.Append("cl_showfps 1\n");
        if (o["nofocus"]?.GetValue<bool>() ?? true)
            b.Append("engine_no_focus_sleep 0\n");
        if (o["music"]?.GetValue<bool>() ?? true)
            b.Append("snd_menumusic_volume 0\n");
        b.Append("echo \"FPS GARAJI ayarlari yuklendi\"\n");

        var path = System.IO.Path.Combine(cfgDir, "autoexec.cfg");
        // An existing autoexec is copied to a timestamped backup first. The file is then
        // overwritten whole, so commands not produced here are gone from it.
        if (File.Exists(path))
        {
            var yedek = System.IO.Path.Combine(Tweaks.Dir, "cfg_yedek");
            Directory.CreateDirectory(yedek);
            File.Copy(path, System.IO.Path.Combine(yedek, $"autoexec_{DateTime.Now:yyyyMMdd_HHmmss_fff}.cfg"), true);
        }
        File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
        Tweaks.Log("CS2 autoexec yazıldı: " + path);
        // Returns the written path and the exact text for display.
        return new JsonObject { ["path"] = path, ["content"] = b.ToString() };
    }
}
