using System.Text.Json.Nodes;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace DortaNex;

// CPU sıcaklığı: LibreHardwareMonitor (CPU sensörleri için PawnIO sürücüsü gerekir), yoksa ACPI termal bölgesi.
internal static class Temp
{
    private static readonly object L = new();
    private static Computer? pc;
    private static DateTime at;
    private static (int, string?) last = (-1, null);

    public static (int temp, string? src) Cpu()
    {
        lock (L)
        {
            // Live asks every second; a real read happens at most every 2 s.
            if ((DateTime.Now - at).TotalSeconds < 2) return last;
            at = DateTime.Now;
            return last = Lhm() ?? Acpi() ?? (-1, null);
        }
    }

    private static (int, string?)? Lhm()
    {
        try
        {
            if (pc == null) { var c = new Computer { IsCpuEnabled = true }; c.Open(); pc = c; }
            float max = 0;
            foreach (var hw in pc.Hardware)
            {
                hw.Update();
                // Package, Tctl/Tdie and per-core sensors; "Distance to TjMax" is a margin, not a temperature.
                foreach (var s in hw.Sensors)
                    if (s.SensorType == SensorType.Temperature && s.Value > max && !s.Name.Contains("Distance")
                        && new[] { "Package", "Tctl", "Tdie", "Core" }.Any(s.Name.Contains)) max = s.Value.Value;
            }
            return max > 0 ? ((int)Math.Round(max), "LHM") : null;
        }
        catch { return null; }
    }

    private static (int, string?)? Acpi()
    {
        try
        {
            // Tenths of a kelvin.
            var t = Sys.Wmi("SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", @"root\WMI")
                .Select(o => Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15).DefaultIfEmpty(-1).Max();
            return t > 0 ? ((int)Math.Round(t), "ACPI") : null;
        }
        catch { return null; }
    }

    private static bool Driver()
    {
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"); return k != null; }
        catch { return false; }
    }

    public static JsonNode Status()
    {
        var (t, s) = Cpu();
        return new JsonObject { ["temp"] = t, ["src"] = s, ["driver"] = Driver(), ["winget"] = Format.Winget() != null };
    }

    public static JsonNode Install()
    {
        var wg = Format.Winget() ?? throw new Exception("Bu Windows'ta winget (Uygulama Yükleyicisi) yok. Microsoft Store'dan \"Uygulama Yükleyicisi\"ni kurup tekrar dene.");
        if (!Bridge.IsAdmin()) throw new Exception("Sıcaklık sürücüsünü kurmak için FPS GARAJI'yi yönetici olarak çalıştır.");
        var (c, _) = Sys.Run(wg, "install --id namazso.PawnIO --exact --source winget --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", 5 * 60_000);
        // winget also fails when the driver is already there, so the service key decides.
        bool ok = c == 0 || Driver();
        Tweaks.Log(ok ? "PawnIO sıcaklık sürücüsü kuruldu" : $"PawnIO sıcaklık sürücüsü kurulamadı (kod {c})");
        // The next Cpu() opens the sensors again, now with the driver.
        lock (L) { try { pc?.Close(); } catch { } pc = null; at = default; }
        return new JsonObject { ["ok"] = ok, ["msg"] = ok ? "Sürücü kuruldu, CPU sıcaklığı okunuyor." : $"Sürücü kurulamadı (kod {c})." };
    }
}
