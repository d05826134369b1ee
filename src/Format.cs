/*
 * Installs a fixed catalog of runtimes, vendor GPU tools, utilities and game launchers after a
 * fresh Windows setup, and reports each item's progress as JSON. Most items go through winget.
 * .NET Framework 3.5 is enabled through dism. One GPU tool is downloaded and checked for a
 * publisher signature before it runs. Another only opens the vendor's driver page. List reports
 * which items are already installed, judged from a cached winget export, WMI and the registry
 * uninstall keys. Start checks its preconditions under the lock L, then runs a single background
 * job, and Status and Cancel read or flag that shared job under the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DortaNex;

/// <summary>
/// Format sonrası hazırlık: Windows kurulduktan sonra gereken her şeyi tek yerde kurar.
/// Kaynaklar: winget (Microsoft ve üreticilerin resmi kataloğu), Windows özelliği (.NET 3.5), resmi sürücü araçları.
/// Bir kurulum zaten varsa yeniden kurulmaz.
/// </summary>
internal static class Format
{
    // ---------------------------------------------------------------- katalog

    public record Item(string Id, string Name, string Group, string Desc,
        string? Winget = null, string Kind = "winget", string? Gpu = null);

    /// <summary>
    /// The catalog is the only source of installable items: Start keeps just the requested ids that
    /// appear here, in this list's order. Kind picks the install path in Run and the detection in
    /// IsInstalled. Items whose Kind is not "winget" leave Winget null. Gpu only tags an entry so
    /// the client can match it against the GPU kind reported by List.
    /// </summary>
    public static readonly List<Item> Catalog = new()
    {
        //----- aio grubu: çalışma zamanı paketleri, hepsi winget
        new("vc2005x86", "Visual C++ 2005 (x86)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2005.x86"),
        new("vc2005x64", "Visual C++ 2005 (x64)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2005.x64"),
        new("vc2008x86", "Visual C++ 2008 (x86)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2008.x86"),
        new("vc2008x64", "Visual C++ 2008 (x64)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2008.x64"),
        new("vc2010x86", "Visual C++ 2010 (x86)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2010.x86"),
        new("vc2010x64", "Visual C++ 2010 (x64)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2010.x64"),
        new("vc2012x86", "Visual C++ 2012 (x86)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2012.x86"),
        new("vc2012x64", "Visual C++ 2012 (x64)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2012.x64"),
        new("vc2013x86", "Visual C++ 2013 (x86)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2013.x86"),
        new("vc2013x64", "Visual C++ 2013 (x64)", "aio", "Eski oyunlar için", "Microsoft.VCRedist.2013.x64"),
        new("vc2015x86", "Visual C++ 2015-2022 (x86)", "aio", "Güncel oyunların çoğu ister", "Microsoft.VCRedist.2015+.x86"),
        new("vc2015x64", "Visual C++ 2015-2022 (x64)", "aio", "Güncel oyunların çoğu ister", "Microsoft.VCRedist.2015+.x64"),
        new("directx", "DirectX ek dosyaları", "aio", "Eski DirectX 9/10/11 oyunlarının istediği dosyalar", "Microsoft.DirectX"),

        //----- .NET ve eksik Windows parçaları
        new("netfx3", ".NET Framework 3.5", "aio", "Windows özelliği olarak açılır; eski oyun ve araçlar ister", Kind: "netfx3"),
        new("dotnet8", ".NET 8 Masaüstü", "aio", ".NET ile yazılmış uygulamalar için", "Microsoft.DotNet.DesktopRuntime.8"),
        new("dotnet10", ".NET 10 Masaüstü", "aio", ".NET ile yazılmış yeni uygulamalar için", "Microsoft.DotNet.DesktopRuntime.10"),
        new("xna", "XNA Framework 4.0", "aio", "Terraria gibi oyunlar ister", "Microsoft.XNARedist"),
        new("java8", "Java 8", "aio", "Java ile çalışan oyun ve araçlar için", "Oracle.JavaRuntimeEnvironment"),

        //----- ekran kartı araçları
        new("nvidia", "NVIDIA App", "gpu", "Sürücü güncelleme, oyun ayarları, Reflex. nvidia.com'dan iner, imzası doğrulanır.", Kind: "nvidia", Gpu: "nvidia"),
        new("amd", "AMD Software: Adrenalin", "gpu", "AMD sürücü sayfası açılır, oradan indir.", Kind: "amd", Gpu: "amd"),
        new("intel", "Intel Sürücü ve Destek Asistanı", "gpu", "Intel ekran kartı, Wi-Fi ve diğer Intel sürücülerini bulur.", "Intel.IntelDriverAndSupportAssistant", Gpu: "intel"),

        //----- yardımcı
        new("winrar", "WinRAR", "tools", "RAR ve ZIP dosyalarını açar", "RARLab.WinRAR"),
        new("chrome", "Google Chrome", "tools", "Tarayıcı", "Google.Chrome"),
        new("firefox", "Mozilla Firefox", "tools", "Tarayıcı", "Mozilla.Firefox"),
        new("vlc", "VLC", "tools", "Her formatı oynatan video oynatıcı", "VideoLAN.VLC"),
        new("obs", "OBS Studio", "tools", "Yayın ve ekran kaydı", "OBSProject.OBSStudio"),
        new("spotify", "Spotify", "tools", "Müzik", "Spotify.Spotify"),

        //----- oyun platformları
        new("steam", "Steam", "games", "Valve oyun platformu", "Valve.Steam"),
        new("discord", "Discord", "games", "Sesli sohbet", "Discord.Discord"),
        new("epic", "Epic Games", "games", "Fortnite ve ücretsiz haftalık oyunlar", "EpicGames.EpicGamesLauncher"),
        new("ea", "EA App", "games", "EA FC, Battlefield, Apex", "ElectronicArts.EADesktop"),
        new("ubisoft", "Ubisoft Connect", "games", "Rainbow Six, Assassin's Creed", "Ubisoft.Connect"),
        new("battlenet", "Battle.net", "games", "Overwatch, Call of Duty, WoW", "Blizzard.BattleNet"),
        new("riot", "Riot Client (LoL TR)", "games", "League of Legends TR; VALORANT da aynı istemciden kurulur", "RiotGames.LeagueOfLegends.TR"),
    };

    // ---------------------------------------------------------------- iş

    private class Job
    {
        /// <summary>
        /// These are the catalog ids of the job in install order, and the same order is used for
        /// the keys of Status output.
        /// </summary>
        public List<string> Ids = new();
        /// <summary>
        /// This holds the id currently being processed, and it is null before the first item and
        /// after the job ends.
        /// </summary>
        public string Current;
        /// <summary>
        /// Running is true from Start until Run finishes. Cancel is only a request that Run checks
        /// between items. Reboot is set when any step reports that a restart will complete it.
        /// </summary>
        public bool Running, Cancel, Reboot;
        /// <summary>
        /// This is set only by CheckWinRar when another app already holds the user's .zip choice.
        /// </summary>
        public string ZipNote;
        /// <summary>
        /// This maps an id to its latest (state, message) pair, and ids not yet reached have no
        /// entry here.
        /// </summary>
        public Dictionary<string, (string state, string msg)> St = new();
    }

    /// <summary>
    /// Every read or write of job and its fields from the API methods and the worker goes through
    /// this lock.
    /// </summary>
    private static readonly object L = new();
    /// <summary>
    /// Only the most recent job is kept. A finished job stays here so Status can still show its
    /// results until Start replaces it.
    /// </summary>
    private static Job job;

    // winget'ın kurulum çıkış kodları
    private static readonly Dictionary<uint, string> WgErr = new()
    {
        [0x8A150014] = "Paket bulunamadı.",
        [0x8A150011] = "İndirilen dosyanın özeti paket kaydıyla uyuşmadı; güvenlik için kurulmadı. Biraz sonra tekrar dene.",
        [0x8A150008] = "İndirilemedi. İnternet bağlantını kontrol et.",
        [0x8A150010] = "Bu Windows için uygun kurulum dosyası yok.",
        [0x8A150045] = "winget kaynağı açılamadı. İnternet bağlantını kontrol et.",
        [0x8A15004B] = "winget kaynağı açılamadı. İnternet bağlantını kontrol et.",
        [0x8A150101] = "Program şu an açık. Kapatıp tekrar dene.",
        [0x8A150102] = "Başka bir kurulum devam ediyor. Biraz sonra tekrar dene.",
        [0x8A150103] = "Dosya kullanımda. İlgili programı kapatıp tekrar dene.",
        [0x8A150104] = "Gereken başka bir bileşen eksik.",
        [0x8A150105] = "Diskte yeterli yer yok.",
        [0x8A150106] = "Yeterli bellek yok.",
        [0x8A150107] = "İnternet bağlantısı gerekiyor.",
        [0x8A15010A] = "Önce bilgisayarı yeniden başlatman gerekiyor, sonra tekrar dene.",
        [0x8A15010C] = "Kurulum iptal edildi.",
        [0x8A15010F] = "Kurulum bir kuruluş politikası tarafından engellendi.",
        [0x8A150110] = "Gereken bileşenler kurulamadı.",
        [0x8A150113] = "Bu Windows sürümüyle uyumlu değil.",
    };

    // ---------------------------------------------------------------- algılama

    // Kurulu winget paketleri (yalnız winget kaynağı) tek seferde; her kurulum işinin başında yeniden okunur
    private static HashSet<string> installedCache;
    /// <summary>
    /// This is the moment installedCache was last filled, and the three-minute freshness check
    /// measures against it.
    /// </summary>
    private static DateTime installedAt;

    /// <summary>
    /// This is a shell notification, called only when CheckWinRar has written new file
    /// associations.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr i1, IntPtr i2);

    /// <summary>
    /// This caches the resolved winget.exe path, and the cache is rechecked against the disk on
    /// every call.
    /// </summary>
    private static string wingetPath;

    /// <summary>
    /// This resolves winget.exe in three steps: the cached path if it still exists, then the
    /// per-user app alias, then the newest x64 installer package folder under Program Files. It
    /// returns null when none is found.
    /// </summary>
    public static string Winget()
    {
        if (wingetPath != null && File.Exists(wingetPath)) return wingetPath;
        // Uygulama takma adı: paketinin adı her zaman sabit yoldan çalışır, sürüm değişince bozulmaz
        string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\WindowsApps\\winget.exe");
        if (File.Exists(p)) return wingetPath = p;
        // WindowsApps içindeki en yeni paketten bul
        try
        {
            // Folders are ordered by the version parsed from the second underscore-separated part
            // of their name. Any exception here, such as a denied directory listing, falls through
            // to the null result.
            var d = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps"))
                .GetDirectories("Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe")
                .OrderByDescending(x => Version.TryParse(x.Name.Split('_')[1], out var v) ? v : null).FirstOrDefault();
            string w = d == null ? null : Path.Combine(d.FullName, "winget.exe");
            if (w != null && File.Exists(w)) return wingetPath = w;
        }
        catch { }
        // Callers treat null as winget being unavailable: Start refuses winget items, and List
        // reports winget as false.
        return null; // yoksa: bu Windows'un "Uygulama Yükleyicisi" eksik, kullanıcıya söylenir
    }

    /// <summary>
    /// This returns the set of installed winget package ids, with case-insensitive matching. For
    /// example, if the set was filled at 10:00, a call with refresh false at 10:02 reuses it, while
    /// a call at 10:04 runs the export again.
    /// </summary>
    private static HashSet<string> InstalledWinget(bool refresh)
    {
        if (!refresh && installedCache != null && (DateTime.Now - installedAt).TotalMinutes < 3) return installedCache;
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string wg = Winget();
        // Without winget there is nothing to export, so an empty set is cached. Every winget-kind
        // item then counts as not installed.
        if (wg == null) return installedCache = set;
        // A fresh GUID in the file name keeps concurrent or leftover exports from colliding, and
        // the finally block deletes the file.
        string tmp = Path.Combine(Path.GetTempPath(), "fpsg_wg_" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // The export is given two minutes (120000 ms). If it fails or produces no file, the
            // set simply stays empty.
            Sys.Run(wg, "export -o \"" + tmp + "\" --source winget --accept-source-agreements --disable-interactivity", 120000);
            if (File.Exists(tmp))
            {
                // export yalnız winget kaynağındakileri verir, benzer ada rastlama yok
                foreach (var src in JsonNode.Parse(File.ReadAllText(tmp))?["Sources"]?.AsArray() ?? new JsonArray())
                    foreach (var pk in src?["Packages"]?.AsArray() ?? new JsonArray())
                    {
                        // The parse walks Sources[].Packages[].PackageIdentifier, and null nodes
                        // at any level are skipped instead of throwing.
                        var id = pk?["PackageIdentifier"]?.ToString();
                        if (id != null) set.Add(id);
                    }
            }
        }
        catch (Exception e) { Tweaks.Log("Format: kurulu program listesi okunamadı: " + e.Message); }
        finally { try { File.Delete(tmp); } catch { } }
        installedAt = DateTime.Now;
        return installedCache = set;
    }

    /// <summary>Özellik gerçekten AÇIK mı?</summary>
    private static bool NetFx3On()
    {
        // Any WMI failure is treated as the feature being off, so Run will attempt to enable it.
        try
        {
            // Only an InstallState equal to 1 counts as enabled.
            return Sys.Wmi("SELECT InstallState FROM Win32_OptionalFeature WHERE Name='NetFx3'", @"root\cimv2")
                .Any(o => Convert.ToInt32(o["InstallState"]) == 1);
        }
        catch { return false; }
    }

    /// <summary>
    /// Detection compares the start of the uninstall DisplayName with the given prefix, ignoring
    /// case.
    /// </summary>
    private static bool NvidiaAppInstalled()
    {
        return Uninstall().Any(n => n.StartsWith("NVIDIA app", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This lazily yields every non-empty DisplayName from the 64-bit, 32-bit (WOW6432Node) and
    /// per-user uninstall keys. Because it is lazy, an Any() caller stops reading at the first
    /// match.
    /// </summary>
    private static IEnumerable<string> Uninstall()
    {
        foreach (var (h, path) in new[] {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall") })
        using (var k = h.OpenSubKey(path))
        {
            // A hive without this key is skipped, not treated as an error.
            if (k == null) continue;
            foreach (var name in k.GetSubKeyNames())
            {
                string d = null;
                // A subkey that cannot be opened or read is silently skipped, so one broken entry
                // does not stop the scan.
                try { using (var s = k.OpenSubKey(name)) d = s?.GetValue("DisplayName") as string; } catch { }
                if (!string.IsNullOrEmpty(d)) yield return d;
            }
        }
    }

    /// <summary>
    /// The winget set is consulted only for winget-kind items. The other kinds ask WMI or the
    /// uninstall registry afresh on every call.
    /// </summary>
    private static bool IsInstalled(Item it, HashSet<string> wg)
    {
        return it.Kind switch
        {
            "netfx3" => NetFx3On(),
            "nvidia" => NvidiaAppInstalled(),
            "amd" => Uninstall().Any(n => n.StartsWith("AMD Software", StringComparison.OrdinalIgnoreCase)),
            _ => it.Winget != null && wg.Contains(it.Winget)
        };
    }

    // ---------------------------------------------------------------- liste / iş

    public static JsonNode List(bool refresh)
    {
        var s = Sys.Get(false);
        // The GPU kind is "nvidia" when that flag is set, even if the AMD flag is also set. It
        // falls back to "intel" whenever neither flag is set.
        string gpu = s.Nvidia ? "nvidia" : s.AmdGpu ? "amd" : "intel";
        // When refresh is false this can return a cache up to three minutes old, so an install
        // done outside the app may not show yet.
        var wg = InstalledWinget(refresh);
        var a = new JsonArray();
        // Each catalog entry becomes one object. The "installed" field for the non-winget kinds
        // runs a live WMI or registry check.
        foreach (var it in Catalog) a.Add(new JsonObject
        {
            ["id"] = it.Id, ["name"] = it.Name, ["group"] = it.Group, ["desc"] = it.Desc,
            ["kind"] = it.Kind, ["gpu"] = it.Gpu, ["installed"] = IsInstalled(it, wg)
        });
        // The current job status is embedded so one call gives the client both the catalog and any
        // progress. The job field is null when no job has started.
        return new JsonObject { ["items"] = a, ["gpu"] = gpu, ["gpuName"] = s.Gpu, ["winget"] = Winget() != null, ["job"] = Status() };
    }

    public static JsonNode Status()
    {
        lock (L)
        {
            // Returning null tells the client that no job has run since startup.
            if (job == null) return null;
            var states = new JsonObject();
            foreach (var id in job.Ids)
            {
                // An id the worker has not reached yet reports the state "sirada" with a null
                // message.
                var v = job.St.TryGetValue(id, out var x) ? x : ("sirada", null);
                states[id] = new JsonObject { ["state"] = v.state, ["msg"] = v.msg };
            }
            // The snapshot is built inside the lock so running, current and the item states all
            // come from the same moment.
            return new JsonObject
            {
                ["running"] = job.Running, ["current"] = job.Current, ["reboot"] = job.Reboot,
                ["zipNote"] = job.ZipNote, ["items"] = states, ["ids"] = new JsonArray(job.Ids.Select(x => (JsonNode)x).ToArray())
            };
        }
    }

    public static JsonNode Start(JsonArray ids)
    {
        // The license check runs before the lock, so it fails without touching any job state.
        License.Require();
        lock (L)
        {
            // The running check and the creation of the new job happen under one lock, so two
            // concurrent Start calls cannot both launch a worker.
            if (job?.Running == true) throw new Exception("Kurulum zaten devam ediyor.");
            if (!Bridge.IsAdmin()) throw new Exception("Kurulum için FPS GARAJI'yi yönetici olarak çalıştır.");
            // Null entries and unknown ids are dropped, and duplicates collapse in the set. For
            // example, ["steam","steam","x"] yields just the steam item.
            var want = new HashSet<string>(ids?.Select(x => x?.ToString()).Where(x => x != null) ?? Array.Empty<string>());
            var list = Catalog.Where(c => want.Contains(c.Id)).ToList();
            if (list.Count == 0) throw new Exception("Kurulacak program seçilmedi.");
            // Winget availability is required only if at least one selected item uses it. A
            // selection of only netfx3 or the GPU kinds passes without winget.
            if (list.Any(c => c.Kind == "winget") && Winget() == null)
                throw new Exception("Bu Windows'ta winget (Uygulama Yükleyicisi) yok. Microsoft Store'dan \"Uygulama Yükleyicisi\"ni kurup tekrar dene.");
            job = new Job { Ids = list.Select(c => c.Id).ToList(), Running = true };
            // The worker receives this exact Job instance, so its updates always land on the job
            // it was started for.
            var j = job;
            // Run executes on a thread-pool thread, and Start returns the initial snapshot right
            // away with every item in the queued state.
            Task.Run(() => Run(j, list));
            return Status();
        }
    }

    public static JsonNode Cancel()
    {
        // Only a running job is flagged. Cancelling after completion changes nothing and just
        // returns the final status.
        lock (L) { if (job?.Running == true) job.Cancel = true; }
        return Status(); // çalışan adım biter, sonraki adımlar "İptal edildi" olarak atlanır
    }

    private static void Set(Job j, string id, string state, string msg = null)
    {
        // Each update replaces the whole (state, message) pair, so Status never sees a mix of two
        // updates.
        lock (L) j.St[id] = (state, msg);
    }

    /// <summary>
    /// This runs the items one by one on the background thread and records a state for each. An
    /// exception in one item marks only that item "hata" and the loop continues.
    /// </summary>
    private static void Run(Job j, List<Item> list)
    {
        Tweaks.Log("=== Format sonrası kurulum: " + string.Join(", ", list.Select(x => x.Name)) + " ===");
        // A forced refresh makes "already installed" decisions reflect the machine at job start
        // rather than a cached list.
        var wg = InstalledWinget(true);
        foreach (var it in list)
        {
            // After a cancel, every remaining item is marked "atlandi" but still gets a state, so
            // the client sees the whole list resolved.
            if (j.Cancel) { Set(j, it.Id, "atlandi", "İptal edildi"); continue; }
            lock (L) j.Current = it.Id;
            try
            {
                // The amd kind is never skipped as installed, because its step only opens the
                // driver page, which is useful for updating too.
                if (IsInstalled(it, wg) && it.Kind != "amd")
                {
                    Set(j, it.Id, "kurulu", "Zaten kurulu");
                    // Association checks run for WinRAR even when it was already installed, so
                    // existing installs also get their .rar/.zip links.
                    if (it.Id == "winrar") CheckWinRar(j);
                    continue;
                }
                Set(j, it.Id, "calisiyor", it.Kind == "nvidia" ? "İndiriliyor..." : "İndiriliyor ve kuruluyor...");
                // Each installer returns an optional note, shown with the "tamam" state, or throws
                // to produce "hata".
                string msg = it.Kind switch
                {
                    "netfx3" => NetFx3(j),
                    "nvidia" => NvidiaApp(j, it),
                    "amd" => Amd(),
                    _ => WingetInstall(j, it)
                };
                Set(j, it.Id, "tamam", msg);
                Tweaks.Log("Format: OK    " + it.Name + (msg != null ? " (" + msg + ")" : ""));
                if (it.Id == "winrar") CheckWinRar(j);
            }
            catch (Exception e)
            {
                Set(j, it.Id, "hata", e.Message);
                Tweaks.Log("Format: HATA  " + it.Name + " -> " + e.Message);
            }
        }
        // Clearing the cache makes the next List call run a new export that includes whatever this
        // job installed.
        installedCache = null;
        // Running turns false only after every item has a final state, and Start allows a new job
        // only after this point.
        lock (L) { j.Current = null; j.Running = false; }
        Tweaks.Log("=== Format sonrası kurulum bitti ===");
    }

    // ---------------------------------------------------------------- kaynaklar

    /// <summary>winget kaynağından tam-sessiz kurulum (MSStore yok), en fazla 30 dk.</summary>
    private static string WingetInstall(Job j, Item it)
    {
        // The exit code is combined with the output pair, with a 30-minute limit (30 × 60,000 ms),
        // and the output part is not used.
        var (c, o) = Sys.Run(Winget(), "install --id " + it.Winget + " --exact --source winget --silent "
            + "--accept-package-agreements --accept-source-agreements --disable-interactivity", 30 * 60_000);
        // winget reports failures as HRESULT-style values that arrive as negative ints.
        // Reinterpreting the code as uint lets it be matched against the 0x8A15… constants.
        uint u = (uint)c;
        if (c == 0) return null;
        // These codes are treated as success with an "already installed" note, not as failure.
        if (u is 0x8A15002B or 0x8A150061 or 0x8A15010D or 0x8A15010E) return "Zaten kurulu";
        // These codes mean the install succeeded but needs a restart. The job's Reboot flag is
        // raised so the client can prompt for it.
        if (u is 0x8A150109 or 0x8A15010B) { lock (L) j.Reboot = true; return "Yeniden başlatınca tamamlanır"; }
        // An exit code of -1 is reported as the 30-minute limit being exceeded.
        if (c == -1) throw new Exception("30 dakikada bitmedi; iptal edildi.");
        // Codes not listed in WgErr still surface with their hex value, for example "kod
        // 0x8A150999".
        throw new Exception(WgErr.TryGetValue(u, out var h) ? h : $"Kurulum başarısız (kod 0x{u:X8}).");
    }

    private static string NetFx3(Job j)
    {
        // Windows'un kendi özellik uygulayıcısı, indirme WU üzerinden olur. Yönetici gerekir (zaten öyle).
        int c = Sys.Run(Path.Combine(Environment.SystemDirectory, "dism.exe"), "/Online /Enable-Feature /FeatureName:NetFx3 /All /NoRestart /Quiet", 30 * 60_000).code;
        // Exit code 0 means the feature is enabled, and no note is returned.
        if (c == 0) return null;
        // Exit code 3010 counts as success pending a restart and sets the job's Reboot flag. Any
        // other code throws.
        if (c == 3010) { lock (L) j.Reboot = true; return "Yeniden başlatınca tamamlanır"; }
        throw new Exception($"Windows özelliği açılamadı (kod {c}). Windows Update çalışıyor olmalı.");
    }

    /// <summary>AMD sürücü sayfası tarayıcıda açılır; indirme kullanıcıya bırakılır.</summary>
    private static string Amd()
    {
        // No download or install happens here. The shell opens the page, and the returned message
        // becomes the "tamam" note.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.amd.com/tr/support/download/drivers.html") { UseShellExecute = true });
        return "AMD sürücü sayfası tarayıcıda açıldı";
    }

    /// <summary>İmza: kurulumu NVIDIA Corporation imzalamalı; aksi halde çalıştırılmaz.</summary>
    private static string NvidiaApp(Job j, Item it)
    {
        // The 15-minute timeout covers both the page fetch and the installer download.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) DortaNex/" + Bridge.Version);
        // güncel indirme bağlantısı NVIDIA App sayfasından okunur
        var m = Regex.Match(http.GetStringAsync("https://www.nvidia.com/en-us/software/nvidia-app/").GetAwaiter().GetResult(),
            @"https://us\.download\.nvidia\.com/nvapp/client/[0-9.]+/x64/NVIDIA_app_v[0-9.]+_x64\.exe");
        // When the page no longer contains a link matching the pattern, the product page is opened
        // and the item fails with an explanation.
        if (!m.Success)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.nvidia.com/tr-tr/software/nvidia-app/") { UseShellExecute = true });
            throw new Exception("İndirme bağlantısı bulunamadı; NVIDIA App sayfası tarayıcıda açıldı.");
        }
        // The installer is saved under a fixed temp folder using the file name from the link, so a
        // repeated download of the same version overwrites the earlier file.
        string dir = Path.Combine(Path.GetTempPath(), "fpsg_nvapp");
        Directory.CreateDirectory(dir);
        string f = Path.Combine(dir, Path.GetFileName(m.Value));
        // ResponseHeadersRead lets the body stream in chunks instead of being buffered in memory
        // first, which allows the progress updates below.
        using (var resp = http.GetAsync(m.Value, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
        {
            resp.EnsureSuccessStatusCode();
            // With no Content-Length, total stays 0 and percentage updates are skipped. The
            // download still completes.
            long total = resp.Content.Headers.ContentLength ?? 0, read = 0;
            using var src = resp.Content.ReadAsStream();
            using var dst = File.Create(f);
            var buf = new byte[81920];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                read += n;
                // The multiplication is done in long before dividing. For example, 40,000,000 of
                // 160,000,000 bytes gives 4,000,000,000 / 160,000,000 = 25.
                if (total > 0) Set(j, it.Id, "calisiyor", $"İndiriliyor %{read * 100 / total}");
            }
        }
        Set(j, it.Id, "calisiyor", "İmza doğrulanıyor...");
        // The file is launched only if its signature names the expected publisher. Otherwise it is
        // deleted and the item fails.
        if (!Sig.SignedBy(f, "NVIDIA Corporation"))
        {
            try { File.Delete(f); } catch { }
            throw new Exception("Dosyanın NVIDIA imzası doğrulanamadı; güvenlik için çalıştırılmadı.");
        }
        // The installer's own window is started and not waited on, so "tamam" here means launched,
        // not installed.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(f) { UseShellExecute = true, WorkingDirectory = dir });
        return "NVIDIA kurulum penceresi açıldı; oradan tamamla";
    }

    // ---------------------------------------------------------------- WinRAR

    /// <summary>
    /// WinRAR sınıfları kayıtlıysa ve .rar/.zip uzantısı onlara bağlı değilse kullanıcı (HKCU) ilişkisi yazılır.
    /// ZIP için kullanıcı daha önce başka bir uygulama seçtiyse Windows bunun programca değiştirilmesine izin vermez;
    /// o durumda kullanıcıya not düşülür.
    /// </summary>
    private static void CheckWinRar(Job j)
    {
        // Association problems are logged and never rethrown, so they cannot turn a successful
        // install into "hata".
        try
        {
            bool changed = false;
            foreach (var (ext, cls) in new[] { (".rar", "WinRAR"), (".zip", "WinRAR.ZIP") })
            {
                string have;
                // An extension is handled only when its target class key exists, meaning WinRAR
                // has registered that class.
                using (var c = Registry.ClassesRoot.OpenSubKey(cls)) { if (c == null) continue; }
                // The merged HKCR default value shows the current handler. If it already names the
                // class, nothing is written.
                using (var k = Registry.ClassesRoot.OpenSubKey(ext)) have = k?.GetValue("", null) as string;
                if (string.Equals(have, cls, StringComparison.OrdinalIgnoreCase)) continue;
                // The handler is written per user under HKCU, which takes precedence over the
                // machine-wide value in the merged HKCR view.
                using (var w = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext)) { w.SetValue("", cls); changed = true; }
            }
            // The shell is notified once, and only if at least one extension was rewritten.
            if (changed) SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            // .zip için kullanıcı başka bir uygulama seçtiyse yalnız uyarı verilir
            using var u = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.zip\UserChoice");
            // A UserChoice ProgId outranks the HKCU class default and is not changed here. A
            // non-WinRAR value only produces the manual instructions in ZipNote.
            string p = u?.GetValue("ProgId") as string;
            if (p != null && !p.StartsWith("WinRAR", StringComparison.OrdinalIgnoreCase))
                lock (L) j.ZipNote = "ZIP dosyaları için daha önce başka bir uygulama seçilmiş. Windows bunu programların değiştirmesine izin vermiyor: bir ZIP dosyasına sağ tıkla > Birlikte aç > Başka bir uygulama seç > WinRAR > Her zaman.";
        }
        catch (Exception e) { Tweaks.Log("Format: WinRAR ilişkilendirme kontrolü: " + e.Message); }
    }
}
