/*
 * Lists the programs that start at sign-in from three Run registry keys and two startup folders,
 * reads whether each is enabled from its StartupApproved binary value, and disables chosen ones by
 * writing that value. It also measures and deletes files under fixed cache folders and runs sfc or
 * DISM. Read rebuilds the list on every call, so StartupJson and StartupDisable both see the
 * current state and match entries by their composite Key. StartupDisable backs up each value and
 * brackets its writes with Tweaks.Begin and Commit. Sizes and Run share Files, which enumerates
 * the folders of a kind afresh on each call.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace DortaNex;

// Başlangıç programları, gereksiz dosya temizliği ve sistem onarımı.
internal static class Cleaner
{
    // ---------------- başlangıç programları ----------------

    const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>Güvenlik, ses, giriş aygıtı ve ekran kartı yazılımları — kapatılması önerilmez.</summary>
    static readonly string[] Important = { "SecurityHealth", "Defender", "Kaspersky", "ESET", "Avast", "AVG", "Bitdefender",
        "Norton", "McAfee", "Malwarebytes", "Realtek", "RtkAud", "Dolby", "Nahimic", "Waves", "Synaptics", "ELAN",
        "Logitech", "Razer", "Corsair", "SteelSeries", "NVIDIA", "AMD", "Radeon", "Intel", "igfx" };

    /// <summary>Val is the value name under StartupApproved\Sub (the Run value name, or the file name for folders).</summary>
    record Item(string Key, string Name, string Command, bool Lm, string Sub, string Val, bool Enabled);

    /// <summary>
    /// Each Key is tag|Run|value or tag|Folder|file, and the tags differ per source, so the same
    /// name under HKLM and HKLM32 gives two distinct keys.
    /// </summary>
    static List<Item> Read()
    {
        var list = new List<Item>();
        // Registry sources carry a run path and a zero folder; folder sources carry a null run
        // path, and that null picks the folder branch below.
        foreach (var (tag, lm, run, sub, folder) in new (string, bool, string?, string, Environment.SpecialFolder)[]
        {
            ("HKCU", false, @"Software\Microsoft\Windows\CurrentVersion\Run", "Run", 0),
            ("HKLM", true, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Run", 0),
            ("HKLM32", true, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", 0),
            ("HKCU", false, null, "StartupFolder", Environment.SpecialFolder.Startup),
            ("HKLM", true, null, "StartupFolder", Environment.SpecialFolder.CommonStartup),
        })
        {
            // A source that cannot be read is skipped; the others are still listed.
            try
            {
                var hive = lm ? Registry.LocalMachine : Registry.CurrentUser;
                // With no StartupApproved key, ak is null and En reports every entry of this
                // source as enabled.
                using var ak = hive.OpenSubKey(Approved + sub);
                // Task Manager writes 03 00 00 00 + the time to disable and 02 00 00 00 … to enable.
                bool En(string v) => !(ak?.GetValue(v) is byte[] b && b.Length > 0 && b[0] == 3);
                // En treats a value as disabled only when its first byte is 3; 03 00 00 00… is
                // off, 02 00 00 00… or a missing value is on.
                if (run != null)
                {
                    using var k = hive.OpenSubKey(run);
                    // A missing Run key only skips this source.
                    if (k == null) continue;
                    // The unnamed default value is left out.
                    foreach (var n in k.GetValueNames().Where(n => n != ""))
                        list.Add(new(tag + "|Run|" + n, n, k.GetValue(n)?.ToString() ?? "", lm, sub, n, En(n)));
                }
                else
                    foreach (var f in Directory.GetFiles(Environment.GetFolderPath(folder)))
                    {
                        // For folder entries Val keeps the extension, because StartupApproved
                        // names them by full file name, while Name drops it for display.
                        var fn = Path.GetFileName(f);
                        if (!fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                            list.Add(new(tag + "|Folder|" + fn, Path.GetFileNameWithoutExtension(f), f, lm, sub, fn, En(fn)));
                    }
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Matches any listed word, case-insensitively, anywhere in the name or command, so a command
    /// path that contains one also counts; the flag only goes to the JSON and StartupDisable does
    /// not check it.
    /// </summary>
    static bool IsImportant(Item i) => Important.Any(x => (i.Name + " " + i.Command).Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each entry's key is what StartupDisable expects back.
    /// </summary>
    public static JsonNode StartupJson() => new JsonObject
    {
        ["items"] = new JsonArray(Read().Select(i => (JsonNode)new JsonObject
        { ["key"] = i.Key, ["name"] = i.Name, ["command"] = i.Command, ["enabled"] = i.Enabled, ["important"] = IsImportant(i) }).ToArray())
    };

    public static JsonNode StartupDisable(List<string> keys, bool rpDone)
    {
        // Keys are matched against a fresh Read, so an entry that has gone since the list was
        // shown is just not chosen; if none remain, nothing is written.
        var chosen = Read().Where(i => keys.Contains(i.Key)).ToList();
        if (chosen.Count == 0) throw new Exception("Seçilen başlangıç programı bulunamadı, listeyi yenile.");
        // rpDone true means the caller already made a restore point for this batch.
        if (!rpDone) Tweaks.RestorePoint("FPS GARAJI - Başlangıç programları");
        Tweaks.Begin();
        var done = new JsonArray(); int fail = 0;
        foreach (var i in chosen)
        {
            Tweaks.SetTag("startup:" + i.Name);
            try
            {
                var hive = i.Lm ? Registry.LocalMachine : Registry.CurrentUser;
                // The old value is backed up before it is overwritten.
                Tweaks.BackupReg(hive, Approved + i.Sub, i.Val);
                // CreateSubKey also makes the StartupApproved key when it does not exist yet.
                using var k = hive.CreateSubKey(Approved + i.Sub, true);
                // Writes 12 bytes: 03 00 00 00 followed by the current time as an 8-byte FILETIME,
                // the same form En reads as disabled.
                k.SetValue(i.Val, new byte[] { 3, 0, 0, 0 }.Concat(BitConverter.GetBytes(DateTime.Now.ToFileTime())).ToArray(), RegistryValueKind.Binary);
                done.Add(i.Name);
                Tweaks.Log("Başlangıçta açılması kapatıldı: " + i.Name);
            }
            catch (Exception e) { fail++; Tweaks.Log("Başlangıç programı kapatılamadı: " + i.Name + " -> " + e.Message); }
        }
        // Commit runs even when some items failed; ok is then false and failed gives the count.
        Tweaks.Commit();
        return new JsonObject { ["ok"] = fail == 0, ["disabled"] = done, ["failed"] = fail };
    }

    // ---------------- gereksiz dosyalar ----------------

    static string Win(string p) => Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), p);
    /// <summary>
    /// Local("NVIDIA", "DXCache") gives &lt;LocalApplicationData&gt;\NVIDIA\DXCache.
    /// </summary>
    static string Local(params string[] p) => Path.Combine(p.Prepend(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).ToArray());

    /// <summary>
    /// Each kind maps to a display name and a factory, so its folders are resolved when they are
    /// scanned rather than once at start.
    /// </summary>
    static readonly Dictionary<string, (string name, Func<string[]> dirs)> Kinds = new()
    {
        ["temp"] = ("Geçici dosyalar", () => new[] { Path.GetTempPath(), Win("Temp") }),
        ["wu"] = ("Windows Update indirmeleri", () => new[] { Win(@"SoftwareDistribution\Download") }),
        ["shader"] = ("Gölgelendirici önbelleği", () => new[] { Local("NVIDIA", "DXCache"), Local("NVIDIA", "GLCache"), Local("AMD", "DxCache"), Local("D3DSCache") }),
        ["dumps"] = ("Çökme dökümleri", () => new[] { Local("CrashDumps"), Win("Minidump") }),
    };

    /// <summary>Hidden files count too; links are not followed, so nothing outside the folders is touched.</summary>
    static readonly EnumerationOptions Opt = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };

    /// <summary>
    /// Distinct only drops folders whose strings are exactly equal; missing folders are dropped,
    /// and an unknown kind throws here.
    /// </summary>
    static List<FileInfo> Files(string kind) =>
        Kinds[kind].dirs().Distinct().Where(Directory.Exists).SelectMany(d => new DirectoryInfo(d).EnumerateFiles("*", Opt)).ToList();

    /// <summary>
    /// Bytes to MB at one decimal: 5,242,880 bytes is 5.0 and 1,572,864 is 1.5.
    /// </summary>
    static double Mb(long b) => Math.Round(b / 1048576.0, 1);

    /// <summary>
    /// Enumerates every kind in full on each call and reports the total size and file count.
    /// </summary>
    public static JsonNode Sizes() => new JsonObject
    {
        ["items"] = new JsonArray(Kinds.Select(k => { var f = Files(k.Key); return (JsonNode)new JsonObject
            { ["kind"] = k.Key, ["name"] = k.Value.name, ["mb"] = Mb(f.Sum(x => x.Length)), ["files"] = f.Count }; }).ToArray())
    };

    /// <summary>
    /// The kind is checked first because Files would throw an unclear key error on an unknown one.
    /// </summary>
    public static JsonNode Run(string kind)
    {
        if (!Kinds.ContainsKey(kind)) throw new Exception("Bilinmeyen temizlik türü: " + kind);
        // A file that cannot be deleted adds to skipped only, so freed counts just the bytes
        // actually removed.
        long freed = 0; int deleted = 0, skipped = 0;
        foreach (var f in Files(kind))
            // A file in use (or read-only) fails to delete and is skipped.
            try { long n = f.Length; f.Delete(); freed += n; deleted++; }
            catch { skipped++; }
        Tweaks.Log($"Temizlik ({Kinds[kind].name}): {Mb(freed)} MB boşaltıldı, {deleted} dosya silindi, {skipped} dosya kullanımda olduğu için atlandı");
        return new JsonObject { ["kind"] = kind, ["freedMB"] = Mb(freed), ["deleted"] = deleted, ["skipped"] = skipped };
    }

    // ---------------- sistem onarımı ----------------

    public static JsonNode Repair(string kind)
    {
        // Only sfc and dism are accepted; any other kind throws before the admin check.
        var (file, args) = kind switch
        {
            "sfc" => ("sfc.exe", "/scannow"),
            "dism" => ("DISM.exe", "/Online /Cleanup-Image /RestoreHealth"),
            _ => throw new Exception("Bilinmeyen onarım türü: " + kind)
        };
        if (!Bridge.IsAdmin()) throw new Exception("Sistem onarımı için programı yönetici olarak çalıştır.");
        Tweaks.Log("Sistem onarımı başladı: " + file + " " + args);
        // The timeout is 2 × 3600 × 1000 = 7,200,000 ms, two hours; a timeout or failed start
        // gives code -1, so ok comes back false.
        var (code, output) = Sys.Run(file, args, 2 * 3600 * 1000);
        // sfc writes UTF-16 when redirected, which reads as text with NULs between the letters.
        var tail = string.Join("\n", output.Replace("\0", "").Split('\n').Select(l => l.Trim()).Where(l => l != "").TakeLast(12));
        Tweaks.Log($"Sistem onarımı bitti ({file}): çıkış kodu {code}");
        return new JsonObject { ["kind"] = kind, ["ok"] = code == 0, ["exit"] = code, ["output"] = tail };
    }
}
