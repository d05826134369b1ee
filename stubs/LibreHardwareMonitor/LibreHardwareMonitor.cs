// Stand-in for LibreHardwareMonitorLib (not served here), used on every OS: only the members
// src/Disk.cs and src/Temp.cs use, read from Linux's /sys. Storage: the disks of /sys/block;
// CPU: one hardware with the temperatures of /sys/class/hwmon (or /sys/class/thermal), named as
// LibreHardwareMonitor names them. No SMART: Smart stays null.
namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Temperature }
    public interface ISensor { SensorType SensorType { get; } float? Value { get; } string Name { get; } }
    public interface IHardware { string Name { get; } ISensor[] Sensors { get; } void Update(); }

    public class Sensor(string name, string file) : ISensor
    {
        public SensorType SensorType => SensorType.Temperature;
        public string Name => name;
        public float? Value { get; private set; }
        public void Read() => Value = float.TryParse(Computer.Text(file), out var v) ? v / 1000 : null;
    }

    public class Hardware : IHardware
    {
        public string Name { get; set; } = "";
        public ISensor[] Sensors { get; set; } = [];
        public void Update() { foreach (Sensor s in Sensors) s.Read(); }
    }

    public class Computer
    {
        public bool IsStorageEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();

        internal static string? Text(string f) => File.Exists(f) ? File.ReadAllText(f).Trim() : null;
        static string[] Dirs(string d, string p) => Directory.Exists(d) ? Directory.GetDirectories(d, p) : [];

        public void Open()
        {
            if (IsStorageEnabled)
                foreach (var d in Dirs("/sys/block", "*"))
                {
                    string n = Path.GetFileName(d), dev = d + "/device";
                    if (n.StartsWith("loop") || n.StartsWith("ram") || n.StartsWith("zram")) continue;
                    var model = Text(dev + "/model");
                    bool nvme = n.StartsWith("nvme");
                    // NVMe: the controller's hwmonN; SATA (drivetemp): device/hwmon/hwmonN.
                    var t = Dirs(dev, "hwmon*").Concat(Dirs(dev + "/hwmon", "hwmon*")).Select(h => h + "/temp1_input").Where(File.Exists);
                    Hardware.Add(new Storage.StorageDevice
                    {
                        Name = model ?? n,
                        Sensors = t.Take(1).Select(f => new Sensor("Temperature", f)).ToArray(),
                        Storage = new()
                        {
                            Model = model, IsNVMe = nvme, BusType = nvme ? Storage.BusType.Nvme : Storage.BusType.Unknown,
                            IsSSD = Text(d + "/queue/rotational") == "0", TotalSize = ulong.Parse(Text(d + "/size") ?? "0") * 512,
                            SerialNumber = Text(dev + "/serial") ?? Text(d + "/serial"), Firmware = Text(dev + "/firmware_rev") ?? Text(dev + "/rev"),
                        },
                    });
                }
            if (IsCpuEnabled)
            {
                string[] mons = ["coretemp", "k10temp", "zenpower", "cpu_thermal", "cpu-thermal", "soc_thermal"];
                var f = Dirs("/sys/class/hwmon", "hwmon*").Where(h => mons.Contains(Text(h + "/name")))
                    .SelectMany(h => Directory.GetFiles(h, "temp*_input").Select(i => (i, Text(i.Replace("_input", "_label")))));
                if (!f.Any())
                    f = Dirs("/sys/class/thermal", "thermal_zone*").Select(z => (z + "/temp", Text(z + "/type")))
                        .Where(z => z.Item2 is { } y && (y.Contains("cpu") || y.Contains("soc") || y.Contains("x86_pkg")));
                Hardware.Add(new Hardware
                {
                    Name = "CPU",
                    Sensors = f.Select((x, i) => new Sensor(x.Item2 is { } l && (l.Contains("Package") || l.Contains("x86_pkg")) ? "CPU Package"
                        : x.Item2 is "Tctl" or "Tdie" ? "Core (Tctl/Tdie)" : $"CPU Core #{i + 1}", x.Item1)).ToArray(),
                });
            }
        }

        public void Close() => Hardware.Clear();
    }
}

namespace LibreHardwareMonitor.Hardware.Storage
{
    public class SmartAttributeInfo { public byte ID; public string Name = ""; }
    public class SmartAttributeValue { public ulong RawValueULong; public byte CurrentValue, Threshold; }
    public class SmartAttributeEntry { public SmartAttributeInfo Info = new(); public SmartAttributeValue Attribute = new(); }
    public enum DiskStatus { Unknown, Good, Caution, Bad }
    public class Smart
    {
        public List<SmartAttributeEntry>? SmartAttributes;
        public double? Temperature, TemperatureWarning, Life, HostWrites, HostReads;
        public ulong MeasuredPowerOnHours, DetectedPowerOnHours, PowerOnCount;
        public DiskStatus DiskStatus;
    }
    public enum BusType { Unknown, Nvme }
    public class StorageInfo
    {
        public Smart? Smart; public BusType BusType; public bool IsNVMe, IsSSD, IsTrimSupported;
        public string? Model, Firmware, SerialNumber; public ulong TotalSize;
        public List<DiskInfoToolkit.Partition>? Partitions;
    }
    public class StorageDevice : Hardware { public StorageInfo Storage { get; set; } = new(); }
}

namespace DiskInfoToolkit { public class Partition { public char? DriveLetter { get; set; } } }
