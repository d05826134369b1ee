/*
 * Lists, removes and restores two kinds of software: AppX packages, which PowerShell enumerates
 * and removes, and Win32 programs, which are read from the registry Uninstall keys and handed to
 * their own uninstaller. Enumerate feeds both ListJson and Remove, so the list shown and the set
 * that may be removed come from the same filter. Remove wraps its work in Tweaks.Begin and
 * Tweaks.Commit, and for each package with an install folder it records an "appx" entry whose JSON
 * (loc, pfn, name) is the input that Reinstall later parses. On the Win32 side, ReadPrograms feeds
 * both ProgramsJson and Uninstall, and Uninstall looks a program up again by the key that
 * ProgramsJson returned.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DortaNex;

/// <summary>
/// <b>Appx/System kurulum listesi ayrı</b>,
/// <b>Kurulu olanlar (Win32) ayrı</b>. UWP paketlerinde WMIC/wmic kullanılmaz
/// (Win11'de güvenilmez) — Get-AppxPackage ile enumerate edilir.
/// </summary>
internal static class Debloat
{
    // ---------------- AppX (tüketici bloatwaresi) ----------------

    /// <summary>Tüketici reklam/bloatware'i — keşif tablosu.</summary>
    private static readonly Dictionary<string, string> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["king.com.CandyCrushSaga"]       = "Candy Crush Saga",
        ["king.com.CandyCrushSodaSaga"]   = "Candy Crush Soda Saga",
        ["king.com.BubbleWitch3Saga"]     = "Bubble Witch 3 Saga",
        ["Microsoft.MicrosoftSolitaireCollection"] = "Microsoft Solitaire Collection",
        ["Microsoft.BingNews"]            = "Haberler (Bing)",
        ["Microsoft.BingWeather"]         = "Hava Durumu (Bing)",
        ["Microsoft.BingFinance"]         = "Finans (Bing)",
        ["Microsoft.BingSports"]          = "Spor (Bing)",
        ["Clipchamp.Clipchamp"]           = "Clipchamp Video Düzenleyici",
        ["Microsoft.Microsoft3DViewer"]   = "3D Viewer",
        ["Microsoft.Print3D"]             = "Print 3D",
        ["Microsoft.3DBuilder"]           = "3D Builder",
        ["Microsoft.MixedReality.Portal"] = "Mixed Reality Portal",
        ["Microsoft.GetHelp"]             = "Yardım Al",
        ["Microsoft.Getstarted"]          = "İpuçları (Get Started)",
        ["Microsoft.WindowsFeedbackHub"]  = "Geri Bildirim Merkezi",
        ["Microsoft.MicrosoftOfficeHub"]  = "Office (tanıtım kısayolu)",
        ["Microsoft.Messaging"]           = "Mesajlar",
        ["Microsoft.OneConnect"]          = "Mobil Plan (OneConnect)",
        ["Microsoft.WindowsMaps"]         = "Haritalar",
        ["Microsoft.People"]              = "Kişiler",
        ["Microsoft.Todos"]               = "Microsoft To Do",
        ["Microsoft.PowerAutomateDesktop"] = "Power Automate",
        ["MicrosoftCorporationII.QuickAssist"] = "Hızlı Yardım (Quick Assist)",
        ["Microsoft.Office.OneNote"]      = "OneNote (UWP)",
        ["Microsoft.MicrosoftStickyNotes"] = "Yapışkan Notlar",
        ["MicrosoftTeams"]                = "Teams (tüketici)",
        ["MSTeams"]                       = "Teams (tüketici)",
    };

    /// <summary>Değiştirilmez — sistemin/oyunun ihtiyacı.</summary>
    private static readonly string[] Protected = {
        "WindowsStore", "StorePurchase", "DesktopAppInstaller", "Winget",
        "SecHealthUI", "Defender", "ShellExperienceHost", "StartMenuExperienceHost",
        "Windows.Client.", "CloudExperienceHost", "AAD.BrokerPlugin", "AccountsControl",
        "Windows.Search", "UI.Xaml", "VCLibs", "NET.Native", "DirectXRuntime",
        "WindowsAppRuntime", "WinAppRuntime", "WindowsTerminal", "Paint", "Notepad",
        "ScreenSketch", "WindowsCalculator", "WindowsCamera", "Windows.Photos",
        "WindowsSoundRecorder", "SecureAssessmentBrowser", "Xbox", "GamingApp",
        "GamingServices", "VideoExtension", "ImageExtension", "WebMediaExtensions",
        "LanguageExperiencePack", "InputApp", "LockApp", "PeopleExperienceHost",
        "CapturePicker", "ParentalControls", "AsyncTextService", "CredDialogHost",
        "ECApp", "PinningConfirmationDialog", "Win32WebViewHost", "XGpuEjectDialog",
        "YourPhone", "PhoneLink", "Advertising.Xaml", "Services.Store",
        "WidgetsPlatformRuntime", "NVIDIA", "RealtekSemiconductor", "AdvancedMicroDevices",
        "Intel", "Dolby", "DTS", "WinRAR", "Claude", "MicrosoftEdge", "Microsoft.UI.",
        "OneDriveSync", "HEIF", "HEVC", "AV1", "VP9", "RawImage", "Webp"
    };

    /// <summary>
    /// The whole command sits inside one double-quoted -Command argument, so every double quote is
    /// stripped from it; the scripts here quote their values with single quotes instead. For
    /// example, PS("a \"b\"") yields ... -Command "a b".
    /// </summary>
    private static string PS(string c) => "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + c.Replace("\"", "") + "\"";

    /// <summary>
    /// This is a case-insensitive substring test, so "Microsoft.XboxGamingOverlay" is protected by
    /// "Xbox", and "Microsoft.Windows.Photos" by "Windows.Photos".
    /// </summary>
    private static bool IsProtected(string n) => Protected.Any(p => n.Contains(p, StringComparison.OrdinalIgnoreCase));
    private static string Pretty(string n)
    {
        // This drops the publisher prefix up to the first dot: "Microsoft.BingNews" becomes
        // "BingNews" and "Microsoft.Windows.Photos" becomes "Windows.Photos". A name with no dot,
        // such as "MicrosoftTeams", or with a dot only at the start or end, is returned unchanged.
        int dot = n.IndexOf('.');
        return dot > 0 && dot < n.Length - 1 ? n[(dot + 1)..] : n;
    }

    /// <summary>Kurulu AppX paketleri. advanced=false yalnız keşif listesi.</summary>
    private static Dictionary<string, (string pfn, string loc)> Enumerate(bool advanced = false)
    {
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        // PowerShell already drops framework, non-removable and System-signed packages. @()
        // together with -InputObject keeps the JSON an array even when only one package matches.
        var (c, o) = Sys.Run("powershell.exe",
            PS("$r=@(Get-AppxPackage | Where-Object { -not $_.IsFramework -and -not $_.NonRemovable -and $_.SignatureKind -ne 'System' } " +
               "| Select-Object Name,PackageFullName,InstallLocation); ConvertTo-Json -InputObject $r -Compress"),
            timeoutMs: 60000);
        // A nonzero exit code or empty output yields an empty map, so callers see no installed
        // apps instead of an error.
        if (c != 0 || string.IsNullOrWhiteSpace(o)) return map;
        try
        {
            var root = JsonNode.Parse(o);
            // A bare object is still handled by wrapping a copy of it in a one-element array.
            // Parse failures are swallowed below, leaving whatever was mapped so far.
            foreach (var it in root as JsonArray ?? new JsonArray { root!.DeepClone() })
            {
                string? n = it?["Name"]?.ToString();
                if (string.IsNullOrEmpty(n)) continue;
                // A catalog package is always kept, whether or not it matches the protected list.
                // Any other package is kept only in advanced mode and only when it is not
                // protected.
                if (!Catalog.ContainsKey(n) && !(advanced && !IsProtected(n))) continue;
                // Entries with the same Name overwrite earlier ones, so the last package reported
                // for a name supplies its full name and folder.
                map[n] = (it?["PackageFullName"]?.ToString()!, it?["InstallLocation"]?.ToString()!);
            }
        }
        catch { }
        return map;
    }

    public static JsonNode ListJson(bool advanced = false)
    {
        var pkgs = Enumerate(advanced);
        var arr = new JsonArray();
        // Catalog entries come first, in catalog order, and are marked safe. They appear only if
        // they are installed.
        foreach (var (key, name) in Catalog)
            if (pkgs.ContainsKey(key))
                arr.Add(new JsonObject { ["key"] = key, ["name"] = name, ["safe"] = true });
        // Advanced extras follow, sorted by their Pretty name, carrying the raw package name as
        // key and marked not safe.
        if (advanced)
            foreach (var k in pkgs.Keys.Where(k => !Catalog.ContainsKey(k)).OrderBy(Pretty, StringComparer.OrdinalIgnoreCase))
                arr.Add(new JsonObject { ["key"] = k, ["name"] = Pretty(k), ["safe"] = false });
        return new JsonObject { ["apps"] = arr };
    }

    /// <summary>Seçilenleri sil — geri alınabilir kayıtla.</summary>
    public static JsonNode Remove(IEnumerable<string> names, bool rpDone = false)
    {
        // A null list becomes an empty set, which leads to the "nothing selected" exception below.
        var want = new HashSet<string>(names ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // This always enumerates in advanced mode, so any installed, non-protected package may be
        // removed, not only catalog entries. Requested names that are not installed are silently
        // ignored.
        var map = Enumerate(advanced: true);
        var chosen = map.Where(x => want.Contains(x.Key)).ToList();
        if (chosen.Count == 0) throw new Exception("Kaldırılacak uygulama seçilmedi.");
        // A restore point is created unless the caller says one was already made, for example
        // before a larger batch.
        if (!rpDone) Tweaks.RestorePoint("FPS GARAJI - Gereksiz uygulamalar");
        Tweaks.Begin();
        var res = new JsonArray();
        int ok = 0, fail = 0;
        foreach (var (key, v) in chosen)
        {
            Catalog.TryGetValue(key, out string? disp);
            disp ??= Pretty(key);
            // The tag "debloat:" plus the package name is set before any record is added for that
            // package.
            Tweaks.SetTag("debloat:" + key);
            try
            {
                var (c, o) = Sys.Run("powershell.exe",
                    PS($"Remove-AppxPackage -Package '{(v.pfn ?? "").Replace("'", "''")}' -ErrorAction Stop"),
                    timeoutMs: 120000);
                // The PowerShell output becomes the error message; the generic text is used only
                // when the output is blank.
                if (c != 0) throw new Exception(string.IsNullOrWhiteSpace(o) ? "kaldırılamadı" : o.Trim());
                // Only a package with a known install folder gets an undo record, since Reinstall
                // needs that folder. The "restorable" flag in the result mirrors this.
                if (!string.IsNullOrEmpty(v.loc))
                    Tweaks.AddCmd("appx",
                        new JsonObject { ["loc"] = v.loc, ["pfn"] = v.pfn, ["name"] = disp }.ToJsonString(),
                        "Uygulama: " + disp);
                ok++; res.Add(new JsonObject { ["name"] = disp, ["ok"] = true, ["restorable"] = !string.IsNullOrEmpty(v.loc) });
                Tweaks.Log("Uygulama kaldırıldı: " + disp);
            }
            catch (Exception e)
            {
                // A failure is counted and reported per package, and the loop continues. Commit
                // therefore runs after a mix of successes and failures.
                fail++; res.Add(new JsonObject { ["name"] = disp, ["ok"] = false, ["error"] = e.Message });
                Tweaks.Log("Uygulama kaldırılamadı: " + disp + " -> " + e.Message);
            }
        }
        Tweaks.Commit();
        return new JsonObject { ["results"] = res, ["ok"] = ok, ["failed"] = fail };
    }

    /// <summary>Geri al — kaldırılan UWP'yi kurulum klasöründen yeniden kaydet.</summary>
    public static bool Reinstall(string argsJson)
    {
        try
        {
            // argsJson is the JSON written by Remove, and only its "loc" field is used here.
            var a = JsonNode.Parse(argsJson);
            string? loc = a?["loc"]?.ToString();
            if (string.IsNullOrEmpty(loc)) return false;
            string manifest = System.IO.Path.Combine(loc, "AppxManifest.xml");
            // If the folder or its manifest is gone, there is nothing to register, so false is
            // returned without running PowerShell.
            if (!System.IO.File.Exists(manifest)) return false;
            // Registering the manifest from the existing folder brings the app back without
            // downloading it. Any exception, including malformed JSON, also ends in false.
            var (c, _) = Sys.Run("powershell.exe",
                PS($"Add-AppxPackage -DisableDevelopmentMode -Register '{manifest.Replace("'", "''")}' -ErrorAction Stop"),
                timeoutMs: 120000);
            return c == 0;
        }
        catch { return false; }
    }

    // ------------- Win32 – Kurulu Programlar (kaldır) -------------

    /// <summary>Win32 ana bileşenler — kaldırılmaz (Runtime/driver/anticheat).</summary>
    private static readonly string[] ImportantProgs = { "Microsoft Visual C++", ".NET",
        "Windows Desktop Runtime", "DirectX", "NVIDIA Graphics Driver", "NVIDIA PhysX",
        "NVIDIA HD Audio", "NVIDIA FrameView", "AMD Software", "AMD Chipset", "Radeon",
        "Intel(R) Graphics", "Intel Graphics", "Intel(R) Management", "Intel(R) Chipset",
        "Intel(R) Rapid", "Realtek", "Riot Vanguard", "FACEIT", "EasyAntiCheat",
        "Easy Anti-Cheat", "BattlEye", "Windows SDK", "Microsoft Edge WebView2",
        "Microsoft Update Health", "Windows PC Health", "Microsoft Edge", "FPS GARAJI",
        "Dolby", "Synaptics", "ELAN", "Bluetooth", "Wi-Fi", "Wireless", "Driver" };

    /// <summary>
    /// Key joins the hive label and subkey name, for example "HKLM32|{GUID}", so the same subkey
    /// name under two hives yields two distinct keys.
    /// </summary>
    private record Prog(string Key, string Name, string Publisher, string Version, long SizeKB, string Uninstall, bool Important);

    private static IEnumerable<Prog> ReadPrograms()
    {
        // The hives are read in this order, which decides which duplicate ProgramsJson keeps.
        foreach (var (root, hiveName, path) in new[]
        {
            (Registry.LocalMachine, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, "HKLM32", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
        })
        {
            using var key = root.OpenSubKey(path);
            if (key == null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                // C# forbids yield return inside a try that has a catch, so the entry is built
                // into p inside the try and yielded after it. A registry value that fails to
                // convert drops just that entry.
                Prog? p = null;
                try
                {
                    using var sk = key.OpenSubKey(sub);
                    if (sk == null) continue;
                    string? name = (sk.GetValue("DisplayName") as string)?.Trim();
                    string? unin = (sk.GetValue("UninstallString") as string)?.Trim();
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(unin)) continue;
                    // Entries hidden as system components, child entries that name a parent key,
                    // and entries whose ReleaseType contains "Update" are skipped.
                    if (Convert.ToInt32(sk.GetValue("SystemComponent") ?? 0) == 1) continue;
                    if (sk.GetValue("ParentKeyName") != null) continue; // update/hotfix
                    if ((sk.GetValue("ReleaseType") as string) is { } rt && rt.Contains("Update")) continue;
                    long sz = 0;
                    // EstimatedSize is read as kilobytes. An unreadable value leaves 0, which
                    // ProgramsJson shows as unknown.
                    try { sz = Convert.ToInt64(sk.GetValue("EstimatedSize") ?? 0); } catch { }
                    // The match is a case-insensitive substring, so short entries such as "Driver"
                    // or "ELAN" flag any name that contains them.
                    bool important = ImportantProgs.Any(x => name.Contains(x, StringComparison.OrdinalIgnoreCase));
                    p = new Prog(hiveName + "|" + sub, name,
                        (sk.GetValue("Publisher") as string)?.Trim() ?? "",
                        (sk.GetValue("DisplayVersion") as string)?.Trim() ?? "",
                        sz, unin, important);
                }
                catch { }
                if (p != null) yield return p;
            }
        }
    }

    public static JsonNode ProgramsJson()
    {
        var arr = new JsonArray();
        // Entries with the same name and version are merged case-insensitively, and the first one
        // from the hive order wins. The result is then sorted by name.
        foreach (var p in ReadPrograms().GroupBy(x => x.Name + "|" + x.Version, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            arr.Add(new JsonObject
            {
                ["key"] = p.Key, ["name"] = p.Name, ["publisher"] = p.Publisher, ["version"] = p.Version,
                ["mb"] = p.SizeKB > 0 ? Math.Round(p.SizeKB / 1024.0) : null, ["important"] = p.Important
            });
        return new JsonObject { ["programs"] = arr };
    }

    /// <summary>Programın kendi kaldırıcısını açar (UninstallString). Critical programlar reddedilir.</summary>
    public static JsonNode Uninstall(string key)
    {
        // The registry is read again, and the key must match exactly, with an ordinal,
        // case-sensitive comparison. A list that is out of date therefore produces "not found"
        // instead of acting on the wrong entry.
        var p = ReadPrograms().FirstOrDefault(x => x.Key == key) ?? throw new Exception("Program bulunamadı, listeyi yenile.");
        if (p.Important) throw new Exception("Bu bileşen sistem/oyun için önemli olduğu için buradan kaldırılmaz.");
        // Variables such as %ProgramFiles% are expanded before the command is split into file and
        // arguments.
        string raw = Environment.ExpandEnvironmentVariables(p.Uninstall);
        // MSI → msiexec /X; EXE → doğrudan
        string file; string args;
        // An MSI command with /I or /X and a product GUID is always turned into an uninstall. For
        // example, "MsiExec.exe /I{AB12-...}" becomes msiexec.exe /X{AB12-...}, and any other
        // switches in the original command are dropped.
        var m = System.Text.RegularExpressions.Regex.Match(raw, @"(?i)msiexec(\.exe)?\s+/[IX]\s*(\{[0-9A-F-]+\})");
        if (m.Success) { file = "msiexec.exe"; args = "/X" + m.Groups[2].Value; }
        else
        {
            // For a quoted command, the text between the first pair of quotes is the file, and
            // whatever follows is the arguments.
            if (raw.StartsWith("\"")) { int q = raw.IndexOf('"', 1); file = raw[1..q]; args = raw[(q + 1)..].Trim(); }
            else
            {
                int i = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (i < 0) throw new Exception("Kaldırma komutu anlaşılamadı.");
                file = raw[..(i + 4)]; args = raw[(i + 4)..].Trim();
            }
        }
        // A bare name such as msiexec.exe or rundll32.exe is found through PATH, so the file check is
        // skipped for it.
        if (Path.GetFileName(file) != file && !System.IO.File.Exists(file))
            throw new Exception("Programın kaldırıcısı bulunamadı (dosya silinmiş olabilir).");
        // The uninstaller is launched through the shell and not awaited, so the result reports
        // only that it was opened, not that the removal finished.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = true });
        Tweaks.Log("Program kaldırıcısı açıldı: " + p.Name);
        return new JsonObject { ["ok"] = true, ["name"] = p.Name };
    }
}
