/*
 * Helpers to run external programs, query WMI and build a cached SysInfo snapshot from WMI, the
 * registry and nvidia-smi. Rules turns a snapshot into Check items with ok, info, warn or bad
 * status, Score maps them to 0–100, and GpuTier and Bios grade the graphics card and BIOS age. Get
 * fills each group of fields inside its own try, so a failed query leaves those fields at their
 * defaults and the rest still fill. A quick snapshot is reused until a full one is requested, and
 * after that both kinds of call get the full one.
 */
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DortaNex;

/// <summary>Süreç çalıştırma, WMI, sistem görüntüsü, tarama ve puan.</summary>
internal static class Sys
{
    /// <summary>
    /// status starts as "ok"; advice is optional and may hold a settings URI instead of text.
    /// </summary>
    public class Check { public string id = "", status = "ok", title = "", detail = ""; public string? advice; }

    /// <summary>Output is stdout and stderr interleaved; -1 when the program can't start or runs past timeoutMs (its tree is killed).</summary>
    public static (int code, string output) Run(string file, string args, int timeoutMs)
    {
        try
        {
            using var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            var sb = new StringBuilder();
            // Output events arrive on other threads, so both streams append under a lock on sb in
            // arrival order.
            DataReceivedEventHandler h = (_, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
            p.OutputDataReceived += h; p.ErrorDataReceived += h;
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // On timeout the whole tree is killed and the output so far is returned with -1.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } lock (sb) return (-1, sb.ToString()); }
            // The second wait, with no timeout, lets the asynchronous stream reads finish so no
            // trailing lines are lost.
            p.WaitForExit();
            lock (sb) return (p.ExitCode, sb.ToString());
        }
        catch (Exception e) { return (-1, e.Message); }
    }

    /// <summary>
    /// Any failure gives an empty list; callers that index [0] then throw inside T and leave those
    /// fields unset.
    /// </summary>
    public static List<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2")
    {
        try { using var q = new ManagementObjectSearcher(scope, query); return q.Get().Cast<ManagementBaseObject>().ToList(); }
        catch { return new(); }
    }

    static string S(ManagementBaseObject o, string k) => o[k]?.ToString()?.Trim() ?? "";
    static int I(object? v) => v == null ? 0 : Convert.ToInt32(v);
    /// <summary>
    /// Turns a WMI datetime string into yyyy-MM-dd; a null value throws and is caught by the
    /// caller's T.
    /// </summary>
    static string Date(object? v) => ManagementDateTimeConverter.ToDateTime(v!.ToString()!).ToString("yyyy-MM-dd");
    static object? Reg(string key, string name) => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null);
    const string Store = @"root\Microsoft\Windows\Storage";

    static SysInfo? cache;
    static bool cacheFull;

    /// <summary>Cached; a full call adds TPM, VBS, BAR1 and RAM modules and replaces a cached quick one.</summary>
    public static SysInfo Get(bool full = false)
    {
        // Get() then Get(true) rebuilds; Get(true) then Get() returns the full snapshot.
        if (cache != null && (cacheFull || !full)) return cache;
        var s = new SysInfo();
        static void T(Action a) { try { a(); } catch { } }
        // Build 22000 or higher is counted as Windows 11.
        T(() => { var o = Wmi("SELECT Caption,BuildNumber FROM Win32_OperatingSystem")[0]; s.Os = S(o, "Caption"); s.Build = int.Parse(S(o, "BuildNumber")); s.Win11 = s.Build >= 22000; });
        T(() =>
        {
            var o = Wmi("SELECT Name,NumberOfCores,NumberOfLogicalProcessors,VirtualizationFirmwareEnabled FROM Win32_Processor")[0];
            s.Cpu = S(o, "Name"); s.Cores = I(o["NumberOfCores"]); s.Threads = I(o["NumberOfLogicalProcessors"]); s.VirtFw = o["VirtualizationFirmwareEnabled"] is true;
            // X3DDual matches 7900X3D, 7950X3D, 9900X3D and 9950X3D; Hybrid matches names like
            // i7-13700K or Core Ultra.
            s.X3D = s.Cpu.Contains("X3D"); s.X3DDual = Regex.IsMatch(s.Cpu, "(79|99)[05]0X3D");
            s.Hybrid = Regex.IsMatch(s.Cpu, @"i[3579]-1[2-4]\d{2,3}|Core(\(TM\))? Ultra");
        });
        // The revision is the high DWORD of the 8-byte value.
        T(() => { var b = (byte[])Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Update Revision")!; s.Microcode = BitConverter.ToUInt32(b, b.Length >= 8 ? 4 : 0); });
        T(() =>
        {
            var v = Wmi("SELECT Name,DriverVersion,DriverDate,AdapterRAM,CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate,MaxRefreshRate FROM Win32_VideoController");
            var names = v.Select(o => S(o, "Name")).ToList();
            // NVIDIA first, then a discrete Radeon or Arc, then the rest (integrated).
            var g = v.OrderBy(o => S(o, "Name") is var n && n.Contains("NVIDIA") ? 0 : Regex.IsMatch(n, @"Radeon (RX|Pro)|Arc") ? 1 : 2).First();
            // DualGpu means more than one video controller was reported, integrated ones included.
            s.Gpu = S(g, "Name"); s.GpuList = string.Join(", ", names); s.DualGpu = names.Count > 1;
            s.Nvidia = s.Gpu.Contains("NVIDIA"); s.AmdGpu = Regex.IsMatch(s.Gpu, "AMD|Radeon"); s.IntelOnly = names.All(n => n.Contains("Intel"));
            // Resolution and refresh come from the first adapter with a nonzero refresh rate,
            // likely the one driving a display, else from the chosen GPU.
            var d = v.FirstOrDefault(o => I(o["CurrentRefreshRate"]) > 0) ?? g;
            s.Resolution = $"{d["CurrentHorizontalResolution"]}x{d["CurrentVerticalResolution"]}"; s.RefreshNow = I(d["CurrentRefreshRate"]); s.RefreshMax = I(d["MaxRefreshRate"]);
            // Bytes shifted right by 20 give MB: 4,293,918,720 becomes 4095.
            s.VramMB = (int)(Convert.ToInt64(g["AdapterRAM"] ?? 0L) >> 20);
            s.GpuDriverVersion = S(g, "DriverVersion");
            var p = s.GpuDriverVersion.Split('.');
            // Wddm is the first version part, 32 for 32.0.15.6094.
            int.TryParse(p[0], out s.Wddm);
            // NVIDIA 32.0.15.6094 → 560.94: the last five digits of the last two parts.
            var f = p.Length == 4 ? (p[2] + p[3].PadLeft(4, '0')) : "";
            // Other vendors, or versions not in four parts, keep the raw version string.
            s.GpuDriverFriendly = s.Nvidia && f.Length >= 5 ? f[^5..^2] + "." + f[^2..] : s.GpuDriverVersion;
            s.GpuDriverDate = Date(g["DriverDate"]);
        });
        // AdapterRAM stops at 4 GB; the driver's own figure is exact.
        T(() =>
        {
            // The subkeys named only by digits (0000, 0001…) are the display adapters; one is
            // matched to the chosen GPU by DriverDesc.
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")!;
            foreach (var n in k.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
            {
                using var c = k.OpenSubKey(n);
                if (c?.GetValue("DriverDesc") as string == s.Gpu && c.GetValue("HardwareInformation.qwMemorySize") is long m) s.VramMB = (int)(m >> 20);
            }
        });
        if (full && s.Nvidia) T(() =>
        {
            // Reads BAR1 Total from nvidia-smi's memory report, allowing it 8 seconds.
            var m = Regex.Match(Run("nvidia-smi", "-q -d MEMORY", 8000).output, @"BAR1[^\n]*\n\s*Total\s*:\s*(\d+)");
            int b = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            // A value of 256 or less counts as 0, which Rules reads as Resizable BAR off; 16384 is
            // kept.
            s.Bar1MB = b > 256 ? b : 0;
        });
        // HwSchMode 2 means on; capable means the value exists and the driver's first version part
        // is 27 or more.
        T(() => { var h = Reg(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode"); s.HagsOn = h is 2; s.HagsCapable = h != null && s.Wddm >= 27; });
        T(() => { var o = Wmi("SELECT Product,Manufacturer FROM Win32_BaseBoard")[0]; s.Board = S(o, "Product"); s.BoardVendor = S(o, "Manufacturer"); });
        T(() => { var o = Wmi("SELECT SMBIOSBIOSVersion,Manufacturer,ReleaseDate FROM Win32_BIOS")[0]; s.BiosVersion = S(o, "SMBIOSBIOSVersion"); s.BiosVendor = S(o, "Manufacturer"); s.BiosDate = Date(o["ReleaseDate"]); });
        // Bytes over 2^30, rounded: 17,094,000,000 bytes gives 16 GB.
        T(() => { var o = Wmi("SELECT Manufacturer,Model,TotalPhysicalMemory FROM Win32_ComputerSystem")[0]; s.SysVendor = S(o, "Manufacturer"); s.SysModel = S(o, "Model"); s.RamGB = (int)Math.Round(Convert.ToDouble(o["TotalPhysicalMemory"]) / (1L << 30)); });
        if (full) T(() =>
        {
            var m = Wmi("SELECT ConfiguredClockSpeed,Speed,SMBIOSMemoryType FROM Win32_PhysicalMemory");
            s.RamModules = m.Count;
            // SMBIOS type codes 24, 26 and 34 map to DDR3, DDR4 and DDR5, read from the first
            // module only; other codes keep the current value.
            s.Ddr = I(m[0]["SMBIOSMemoryType"]) switch { 24 => "DDR3", 26 => "DDR4", 34 => "DDR5", _ => s.Ddr };
            // The lowest configured speed and highest rated speed across modules feed the XMP
            // rule.
            s.RamSpeedConfigured = m.Min(o => I(o["ConfiguredClockSpeed"])); s.RamSpeedRated = m.Max(o => I(o["Speed"]));
        });
        T(() =>
        {
            var bat = Wmi("SELECT BatteryStatus FROM Win32_Battery");
            s.OnBattery = bat.Any(o => I(o["BatteryStatus"]) == 1);
            // Battery status 1 means discharging; a battery, or one of the portable chassis codes,
            // marks a laptop.
            s.Laptop = bat.Count > 0 || Wmi("SELECT ChassisTypes FROM Win32_SystemEnclosure").Any(o => o["ChassisTypes"] is ushort[] t && t.Any(x => x is 8 or 9 or 10 or 14 or 31 or 32));
        });
        // PEFirmwareType 2 means the system booted through UEFI.
        T(() => s.Uefi = Reg(@"SYSTEM\CurrentControlSet\Control", "PEFirmwareType") is 2);
        // A missing value leaves SecureBootKnown false rather than reporting Secure Boot off.
        T(() => { var v = Reg(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State", "UEFISecureBootEnabled"); s.SecureBootKnown = v != null; s.SecureBoot = v is 1; });
        if (full)
        {
            T(() => { var t = Wmi("SELECT SpecVersion FROM Win32_Tpm", @"root\cimv2\Security\MicrosoftTpm"); s.TpmPresent = t.Count > 0; s.Tpm2 = t.Any(o => S(o, "SpecVersion").StartsWith("2.")); });
            T(() =>
            {
                var o = Wmi("SELECT VirtualizationBasedSecurityStatus,SecurityServicesRunning FROM Win32_DeviceGuard", @"root\Microsoft\Windows\DeviceGuard")[0];
                // VBS status 2 means running; service 2 in the running list means HVCI.
                s.VbsKnown = true; s.VbsRunning = I(o["VirtualizationBasedSecurityStatus"]) == 2;
                s.HvciRunning = o["SecurityServicesRunning"] is uint[] r && r.Contains(2u);
            });
        }
        // InstallState 1 means the feature is installed.
        T(() => s.VmpEnabled = Wmi("SELECT InstallState FROM Win32_OptionalFeature WHERE Name='VirtualMachinePlatform'").Any(o => I(o["InstallState"]) == 1));
        T(() =>
        {
            var d = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
            // Integer percentage: 50 GB free of 500 GB gives 10.
            s.SystemDisk = d.Name.TrimEnd('\\'); s.DiskFreePct = (int)(d.AvailableFreeSpace * 100 / d.TotalSize);
            // Drive letter gives partition, partition gives disk number, disk number gives the
            // physical disk.
            var part = Wmi($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='{s.SystemDisk[0]}'", Store)[0];
            var o = Wmi($"SELECT MediaType,BusType,Size FROM MSFT_PhysicalDisk WHERE DeviceId='{part["DiskNumber"]}'", Store)[0];
            int mt = I(o["MediaType"]), bus = I(o["BusType"]);
            // Bus type 17 is NVMe; media type 4 is SSD and 3 is HDD; size is in decimal gigabytes.
            s.SystemDisk += " " + (bus == 17 ? "NVMe SSD" : mt == 4 ? "SSD" : mt == 3 ? "HDD" : "Disk") + $" · {Math.Round(Convert.ToDouble(o["Size"]) / 1e9)} GB";
        });
        // The snapshot is cached even when some queries failed.
        cache = s; cacheFull = full;
        return s;
    }

    public static List<Check> Scan(bool full) => Rules(Get(full), full);

    static Check C(string id, string status, string title, string detail, string? advice = null) => new() { id = id, status = status, title = title, detail = detail, advice = advice };

    /// <summary>The scan rules over one snapshot; full adds the rules that need the full snapshot.</summary>
    internal static List<Check> Rules(SysInfo s, bool full)
    {
        var l = new List<Check>();
        // 60 Hz running on a 144 Hz monitor gives a bad check.
        if (s.RefreshNow > 0 && s.RefreshMax > s.RefreshNow)
            l.Add(C("refresh", "bad", "Monitör en yüksek yenileme hızında değil", $"{s.RefreshNow} Hz çalışıyor, monitör {s.RefreshMax} Hz destekliyor.", $"Ayarlar > Ekran > Gelişmiş ekran'dan {s.RefreshMax} Hz seç."));
        if (s.RamSpeedConfigured > 0 && s.RamSpeedRated > s.RamSpeedConfigured)
            l.Add(C("xmp", "warn", "RAM hızının altında çalışıyor (XMP/EXPO kapalı)", $"{s.RamSpeedConfigured} MT/s çalışıyor, modüller {s.RamSpeedRated} MT/s destekliyor.", "BIOS'ta XMP/EXPO profilini aç."));
        if (s.RamModules == 1)
            l.Add(C("ram_single", "warn", "Tek RAM modülü", "Tek kanal bellek, oyunlarda FPS kaybına yol açar.", "İkinci bir eş modül takarak çift kanala geç."));
        if (s.RamGB is > 0 and < 16)
            l.Add(C("ram_low", "warn", "RAM 16 GB'ın altında", $"{s.RamGB} GB RAM var; güncel oyunlar en az 16 GB ister.", "RAM'i 16 GB veya üzerine çıkar."));
        if (s.HagsCapable && !s.HagsOn)
            l.Add(C("hags", "warn", "Donanım hızlandırmalı GPU zamanlaması kapalı", "Ekran kartın destekliyor ama kapalı.", "Ayarlar > Ekran > Grafik'ten aç."));
        if (s.HvciRunning)
            l.Add(C("hvci", "warn", "Bellek bütünlüğü (HVCI) açık", "Oyunlarda birkaç yüzde FPS kaybettirebilir.", "windowsdefender://coreisolation"));
        if (full && s.Nvidia && s.Bar1MB == 0)
            l.Add(C("rebar", "info", "Resizable BAR kapalı", "Destekleyen oyunlarda ek performans sağlar.", "BIOS'ta Above 4G Decoding ve Re-Size BAR'ı aç."));
        // 6 × 30.4 gives a limit of 182.4 days since the driver date.
        if (DateTime.TryParse(s.GpuDriverDate, out var gd) && (DateTime.Now - gd).TotalDays > 6 * 30.4)
            l.Add(C("driver", "warn", "Ekran kartı sürücüsü eski", $"Sürücü tarihi {s.GpuDriverDate}; 6 aydan eski.", "Üreticinin sitesinden güncel sürücüyü kur."));
        var b = Bios(s);
        // The BIOS check is always added, whatever its level.
        l.Add(C("bios", b.level, b.title, b.msg, b.url));
        // Applies only to names like i9-13900K or i7-14700K with a known microcode below 0x12B.
        if (Regex.IsMatch(s.Cpu ?? "", @"i[3579]-1[34]\d{3}") && s.Microcode is > 0 and < 0x12B)
            l.Add(C("microcode", "bad", "İşlemci mikrokodu eski (13./14. nesil Intel)", $"Mikrokod 0x{s.Microcode:X}; 0x12B altı işlemciye kalıcı zarar verebilir.", "BIOS'u hemen güncelle."));
        if (s.X3DDual)
            l.Add(C("x3d", "info", "Çift CCD X3D işlemci", "Oyunlar V-Cache çekirdeklerinde çalışmalı.", "Xbox Game Bar'ı ve AMD yonga seti sürücüsünü güncel tut."));
        if (s.SystemDisk.Contains("HDD"))
            l.Add(C("disk_hdd", "warn", "Sistem diski HDD", "Windows mekanik diskte; yüklemeler yavaş.", "Windows'u bir SSD'ye taşı."));
        if (s.SystemDisk != "?" && s.DiskFreePct < 10)
            l.Add(C("disk_free", "warn", "Sistem diskinde yer az", $"Boş alan %{s.DiskFreePct}.", "Temizlik ile yer aç."));
        if (s.Laptop && s.OnBattery)
            l.Add(C("battery", "info", "Dizüstü pilde çalışıyor", "Pilde işlemci ve ekran kartı yavaşlar.", "Oyun için şarj aletini tak."));
        // Only on full scans of Windows 11, and only when Secure Boot or TPM 2.0 is not confirmed.
        if (full && s.Win11 && !(s.SecureBoot && s.Tpm2))
            l.Add(C("anticheat", "warn", "Secure Boot veya TPM 2.0 kapalı", "Bazı hile önleyiciler (Vanguard, FACEIT) bunları ister.", "BIOS'ta Secure Boot ve TPM'i (fTPM/PTT) aç."));
        return l;
    }

    /// <summary>
    /// Each bad costs 12 and each warn 5, floored at 0: one bad and three warns give 100 − 12 − 15
    /// = 73.
    /// </summary>
    public static int Score(List<Check> checks) => Math.Max(0, 100 - 12 * checks.Count(c => c.status == "bad") - 5 * checks.Count(c => c.status == "warn"));

    public static string GpuTier(SysInfo s)
    {
        var n = s.Gpu ?? "";
        // Low is tested first, so a name matching GTX stays low whatever its VRAM; an unknown VRAM
        // of 0 does not count as low.
        if ((s.IntelOnly && !n.Contains("Arc")) || Regex.IsMatch(n, @"GTX|GT \d|MX\d|Radeon\(TM\)|Vega|UHD|Iris") || s.VramMB is > 0 and < 6000) return "dusuk";
        // 16000 MB or more, or a name matching these patterns, gives high; the rest is middle.
        if (s.VramMB >= 16000 || Regex.IsMatch(n, @"RTX \d0[789]0|RX [67]9\d0|RX 9070")) return "yuksek";
        return "orta";
    }

    public static (string level, string title, string msg, string? url, int months) Bios(SysInfo s)
    {
        var v = (s.BoardVendor ?? "").ToUpperInvariant();
        // The support link is chosen by board vendor, case-insensitively; unknown vendors get
        // none.
        string? url = v.Contains("ASUS") ? "https://www.asus.com/support/" : v.Contains("MICRO-STAR") || v.Contains("MSI") ? "https://www.msi.com/support"
            : v.Contains("GIGABYTE") ? "https://www.gigabyte.com/Support" : v.Contains("ASROCK") ? "https://www.asrock.com/support/index.asp" : null;
        // An unparseable date gives info with months −1.
        if (!DateTime.TryParseExact(s.BiosDate, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d))
            return ("info", "BIOS tarihi okunamadı", "BIOS sürümünü anakart üreticisinin sitesinden kontrol et.", url, -1);
        // Months are days over 30.4, truncated; 25 months gives warn, while 24 is still ok.
        int m = (int)((DateTime.Now - d).TotalDays / 30.4);
        return m > 24 ? ("warn", $"BIOS {m} aylık", "Yeni BIOS kararlılık, güvenlik ve performans düzeltmeleri getirir; üreticinin sitesinden güncelle.", url, m)
            : ("ok", "BIOS güncel", $"BIOS {m} aylık.", url, m);
    }
}
