/*
 * Builds a JSON health report for every disk the machine exposes. Health opens a
 * LibreHardwareMonitor Computer with only storage enabled and turns each StorageDevice into one
 * object through One. If that yields nothing, it falls back to WMI's MSFT_PhysicalDisk. One reads
 * SMART data, derives a drive kind, gathers warning reasons from thresholds and raw counters, and
 * lists ready partitions through DriveInfo. Trim and Optimize call fsutil and defrag through
 * Sys.Run, and the shared lock lets only one Health call run at a time.
 */
using System.Management;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Storage;

namespace DortaNex;

/// <summary>
/// Disk sağlığı — gerçek sürücü verisinden. Sıcaklık, yazılan/okunan
/// veri, çalışma saati, kalan ömür yüzdesi, SMART özellikleri ve uyarı
/// sebepleri. LibreHardwareMonitor storage API'si üzerinden.
/// </summary>
internal static class Disk
{
    /// <summary>
    /// Held for the whole of Health, so a second caller waits until the previous Computer has been
    /// opened, read and closed.
    /// </summary>
    private static readonly object L = new();

    private static double? D(object? v)
    {
        try { return v == null ? null : Convert.ToDouble(v); }
        catch { return null; }
    }

    public static JsonNode Health()
    {
        lock (L)
        {
            // A failing device is logged and skipped, so the other disks are still reported. If
            // opening Computer itself throws, arr stays empty and the WMI fallback below fills it.
            var arr = new JsonArray();
            Computer? computer = null;
            try
            {
                computer = new Computer { IsStorageEnabled = true };
                computer.Open();
                foreach (var hw in computer.Hardware.OfType<StorageDevice>())
                {
                    try { arr.Add(One(hw)); }
                    catch (Exception ex) { Tweaks.Log($"Disk okunamadı ({hw.Name}): {ex.Message}"); }
                }
            }
            catch (Exception ex)
            {
                Tweaks.Log($"Disk sağlığı okunamadı: {ex.Message}");
            }
            finally { try { computer?.Close(); } catch { /* ignore */ } }

            // LHM hiç disk bulamazsa WMI'dan temel durum.
            if (arr.Count == 0)
                foreach (var o in WmiDisks()) arr.Add(o);

            // "at" is the local time as hours and minutes only, with no date.
            return new JsonObject
            {
                ["disks"] = arr,
                ["trim"]  = Trim(),
                ["at"]    = DateTime.Now.ToString("HH:mm"),
            };
        }
    }

    private static JsonObject One(StorageDevice hw)
    {
        // Refreshes the device before Storage and Smart are read, so the values below come from
        // this call.
        hw.Update();
        var s = hw.Storage;
        var sm = s.Smart;
        // Finds a SMART attribute by ID and returns its raw value. Missing SMART data or a missing
        // attribute gives 0, which every check below treats as no problem.
        ulong Raw(byte id)
            => sm?.SmartAttributes?.FirstOrDefault(a => a.Info.ID == id)?.Attribute.RawValueULong ?? 0;

        // USB wins over the other kinds, so a USB-bridged NVMe drive is labelled "USB SSD" or "USB
        // disk" depending only on IsSSD.
        bool isUsb = s.BusType.ToString().Contains("Usb", StringComparison.OrdinalIgnoreCase);
        string kind = s.IsNVMe ? "NVMe SSD" : s.IsSSD ? "SATA SSD" : "HDD";
        if (isUsb) kind = "USB " + (s.IsSSD ? "SSD" : "disk");

        double? temp = D(sm?.Temperature);
        double? warn = D(sm?.TemperatureWarning);
        double? life = D(sm?.Life);
        double? written = D(sm?.HostWrites), read = D(sm?.HostReads);

        // LHM sıcaklığı okuyamadıysa (sıkça USB köprülerinde), sensör ağacından
        // gerçek sensörü al.
        if (temp is null or <= 0)
            temp = hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Value > 0)?.Value;

        // Measured power-on hours are preferred; when they are 0 the detected value is used, and a
        // drive without SMART reports 0.
        ulong hours = sm is null ? 0
            : sm.MeasuredPowerOnHours > 0 ? sm.MeasuredPowerOnHours : sm.DetectedPowerOnHours;
        string status = sm?.DiskStatus.ToString() ?? "Unknown";

        // attrs gets one entry per attribute. For NVMe, cur and thr are written as null, and the
        // raw value is sent as a string.
        var attrs = new JsonArray();
        var reasons = new JsonArray();
        if (sm?.SmartAttributes != null)
        {
            foreach (var a in sm.SmartAttributes)
            {
                var at = a.Attribute;
                attrs.Add(new JsonObject
                {
                    ["id"]   = a.Info.ID,
                    ["name"] = a.Info.Name,
                    ["cur"]  = s.IsNVMe ? null : (JsonNode)at.CurrentValue,
                    ["thr"]  = s.IsNVMe ? null : (JsonNode)at.Threshold,
                    ["raw"]  = at.RawValueULong.ToString()!,
                });
                // Eşik değeri aşılmışsa (normalize değer threshold'un altına
                // düşmüşse) SSD/HDD uyarır.
                if (!s.IsNVMe && at.Threshold > 0 && at.CurrentValue > 0 && at.CurrentValue <= at.Threshold)
                    reasons.Add($"{a.Info.Name} eşik değerin altına düştü ({at.CurrentValue}/{at.Threshold})");
            }

            // NVMe checks read the raw values at IDs 1, 3, 4 and 14. For example, spare 8 with
            // spMax 10 adds "%8, eşik %10". When spMax is 0, the spare check is skipped.
            if (s.IsNVMe)
            {
                // NVMe critical warning, yedek alan ve veri bütünlüğü hatası alanları.
                ulong crit = Raw(1);
                if (crit != 0) reasons.Add($"Diskin kendisi kritik uyarı veriyor (kod {crit})");
                ulong spare = Raw(3), spMax = Raw(4);
                if (spMax > 0 && spare < spMax)
                    reasons.Add($"Yedek alan eşiğin altında (%{spare}, eşik %{spMax})");
                ulong mediaErr = Raw(14);
                if (mediaErr > 0) reasons.Add($"{mediaErr} veri bütünlüğü hatası kaydedilmiş");
            }
            else
            {
                // For non-NVMe drives, any nonzero raw count at IDs 5, 197 or 198 adds a reason
                // quoting that count.
                ulong realloc = Raw(5);
                if (realloc > 0) reasons.Add($"{realloc} bozuk sektör yedek alana taşınmış (yeniden atanmış)");
                ulong pend = Raw(197);
                if (pend > 0) reasons.Add($"{pend} sektör okunamıyor, bekliyor");
                ulong offline = Raw(198);
                if (offline > 0) reasons.Add($"{offline} düzeltilemeyen sektör");
            }
        }

        // ---- Uyarı ölçütleri (sağlık yorumu) ----
        if (life is > 0 and <= 10) reasons.Add($"Kalan ömür %{life} — yedeklerini al, değişim planla");
        // The drive's own warning temperature is used only when it is above 40. Otherwise the
        // limit is 70 for NVMe, 65 for SATA SSD and 55 for everything else. For example, an SSD
        // with warn 0 and temp 66 gets a reason.
        double tempLimit = warn is > 40 ? warn.Value
            : s.IsNVMe ? 70 : s.IsSSD ? 65 : 55;
        // If temp is still null, the comparison is false and no temperature reason is added.
        if (temp >= tempLimit)
            reasons.Add($"Sıcaklık yüksek ({temp:0}°C) — kasa hava akışını kontrol et");

        var parts = new JsonArray();
        // A null partition list is treated as empty.
        foreach (var p in s.Partitions ?? new List<DiskInfoToolkit.Partition>())
        {
            // DiskInfoToolkit DriveLetter char döndürür (nullable); boşsa atla.
            char? dlp = p.DriveLetter;
            string? letter = dlp.HasValue ? dlp.Value.ToString() : null;
            if (string.IsNullOrEmpty(letter)) continue;
            try
            {
                // Building DriveInfo or reading its properties can throw for an odd letter or a
                // vanished volume; the catch below skips that partition. Sizes use 2^30-byte
                // units, e.g. 500107862016 bytes gives 465.8.
                var di = new DriveInfo(letter + ":\\");
                if (!di.IsReady) continue;
                parts.Add(new JsonObject
                {
                    ["letter"]   = letter.ToUpperInvariant(),
                    ["label"]    = di.VolumeLabel,
                    ["fs"]       = di.DriveFormat,
                    ["totalGB"]  = Math.Round(di.TotalSize / 1.073741824e9, 1),
                    ["freeGB"]   = Math.Round(di.AvailableFreeSpace / 1.073741824e9, 1),
                });
            }
            catch { /* sürücü hazır değil — atla */ }
        }

        // sizeGB uses decimal gigabytes (500107862016 bytes gives 500), unlike the binary units
        // used for partitions. The model falls back to hw.Name, and the serial is masked.
        return new JsonObject
        {
            ["model"]    = (s.Model ?? hw.Name)?.Trim(),
            ["kind"]     = kind,
            ["nvme"]     = s.IsNVMe,
            ["ssd"]      = s.IsSSD,
            ["usb"]      = isUsb,
            ["sizeGB"]   = Math.Round(s.TotalSize / 1e9),
            ["firmware"] = s.Firmware?.Trim(),
            ["serial"]   = Mask(s.SerialNumber),
            ["status"]   = status,
            ["temp"]     = temp,
            ["tempWarn"] = warn,
            ["life"]     = life,
            ["writtenGB"] = written,
            ["readGB"]   = read,
            ["powerOnHours"] = hours,
            ["powerCount"]   = sm?.PowerOnCount ?? 0,
            ["unsafe"]   = s.IsNVMe ? (JsonNode)Raw(13) : null,
            ["trim"]     = s.IsSSD ? (JsonNode)s.IsTrimSupported : null,
            ["smart"]    = sm?.SmartAttributes?.Count > 0,
            ["reasons"]  = reasons,
            ["attrs"]    = attrs,
            ["parts"]    = parts,
        };
    }

    /// <summary>
    /// Keeps only the last four characters behind an ellipsis, e.g. "ABCD123456" becomes "…3456".
    /// Four characters or fewer are returned unchanged, and null becomes "".
    /// </summary>
    private static string Mask(string? s)
    {
        s = (s ?? "").Trim();
        return s.Length > 4 ? "…" + s[^4..] : s;
    }

    /// <summary>LHM'in göremediği diskler (bazı USB köprüleri/RAID) için
    /// WMI'dan temel bilgi: SMART attribüt tablosu vermez, yalnızca
    /// Windows'un sağlık durumu.</summary>
    private static IEnumerable<JsonObject> WmiDisks()
    {
        // Any WMI failure ends the loop quietly, and the disks already collected are returned.
        var list = new List<JsonObject>();
        try
        {
            using var ms = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName,MediaType,BusType,HealthStatus,Size FROM MSFT_PhysicalDisk");
            foreach (var d in ms.Get())
            {
                // A missing MediaType or BusType counts as 0. A missing HealthStatus counts as 5,
                // which maps to "Unknown". Bus 17 marks NVMe, bus 7 marks USB, media 4 marks SSD
                // and media 3 marks HDD.
                int mt = Convert.ToInt32(d["MediaType"] ?? 0), bus = Convert.ToInt32(d["BusType"] ?? 0);
                int hs = Convert.ToInt32(d["HealthStatus"] ?? 5);
                list.Add(new JsonObject
                {
                    ["model"]  = d["FriendlyName"]?.ToString(),
                    ["kind"]   = bus == 17 ? "NVMe SSD" : mt == 4 ? "SSD" : mt == 3 ? "HDD" : "Disk",
                    ["nvme"]   = bus == 17,
                    ["ssd"]    = bus == 17 || mt == 4,
                    ["usb"]    = bus == 7,
                    ["sizeGB"] = Math.Round(Convert.ToDouble(d["Size"] ?? 0) / 1e9),
                    ["status"] = hs == 0 ? "Good" : hs == 1 ? "Caution" : hs == 2 ? "Bad" : "Unknown",
                    ["smart"]  = false,
                    ["reasons"] = new JsonArray(),
                    ["attrs"]  = new JsonArray(),
                    ["parts"]  = new JsonArray(),
                });
            }
        }
        catch { /* ignore */ }
        return list;
    }

    /// <summary>Sistem genelinde TRIM açık mı (NTFS DisableDeleteNotify).</summary>
    private static JsonNode? Trim()
    {
        // Waits up to 10000 ms. Returns true when the captured digit is 0, false for any other
        // digit, and null when the output is empty or doesn't match.
        var (_, o) = Sys.Run("fsutil.exe", "behavior query DisableDeleteNotify", 10000);
        var m = Regex.Match(o ?? "", @"NTFS DisableDeleteNotify\s*=\s*(\d)");
        return m.Success ? (JsonNode)(m.Groups[1].Value == "0") : null;
    }

    /// <summary>Sürücü iyileştirme (defrag /O): SSD'de TRIM, HDD'de
    /// birleştirme. Belirli bir sürücü için, sonuç loga yazılır.
    /// Yönetici gerekli.</summary>
    public static JsonNode Optimize(string letter)
    {
        // Only a single ASCII letter is accepted, so the command line below gets exactly one drive
        // letter.
        if (letter == null || !Regex.IsMatch(letter, "^[A-Za-z]$"))
            throw new Exception("Geçersiz sürücü harfi.");
        if (!Bridge.IsAdmin()) throw new Exception("Bu işlem için FPS GARAJI'yi yönetici olarak çalıştır.");
        // The timeout is 7200000 ms, which is two hours. Exit code 0 is reported as ok, and the
        // raw code is both logged and returned.
        var (code, _) = Sys.Run("defrag.exe", letter.ToUpperInvariant() + ": /O /H", 7200000);
        Tweaks.Log($"Sürücü iyileştirme {letter.ToUpperInvariant()}: çıkış {code}");
        return new JsonObject { ["ok"] = code == 0, ["exit"] = code };
    }
}
