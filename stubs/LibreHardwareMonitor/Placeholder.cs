// PLACEHOLDER (to be replaced): compile-only surface of LibreHardwareMonitorLib used by src/Disk.cs.
namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Temperature, Load, Clock }
    public interface ISensor { SensorType SensorType { get; } float? Value { get; } string Name { get; } }
    public interface IHardware { string Name { get; } ISensor[] Sensors { get; } void Update(); }
    public class Computer
    {
        public bool IsStorageEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();
        public void Open() { }
        public void Close() { }
    }
}
namespace LibreHardwareMonitor.Hardware.Storage
{
    using LibreHardwareMonitor.Hardware;
    public class SmartAttributeInfo { public byte ID; public string Name = ""; }
    public class SmartAttributeValue { public ulong RawValueULong; public byte CurrentValue; public byte Threshold; }
    public class SmartAttributeEntry { public SmartAttributeInfo Info = new(); public SmartAttributeValue Attribute = new(); }
    public enum DiskStatus { Unknown, Good, Caution, Bad }
    public class Smart
    {
        public List<SmartAttributeEntry>? SmartAttributes;
        public double? Temperature, TemperatureWarning, Life, HostWrites, HostReads;
        public ulong MeasuredPowerOnHours, DetectedPowerOnHours, PowerOnCount;
        public DiskStatus DiskStatus;
    }
    public enum BusType { Unknown, Sata, Nvme, Usb }
    public class StorageInfo
    {
        public Smart? Smart; public BusType BusType; public bool IsNVMe, IsSSD, IsTrimSupported;
        public string? Model, Firmware, SerialNumber; public ulong TotalSize;
        public List<DiskInfoToolkit.Partition>? Partitions;
    }
    public class StorageDevice : IHardware
    {
        public string Name { get; set; } = "";
        public ISensor[] Sensors { get; set; } = Array.Empty<ISensor>();
        public StorageInfo Storage { get; set; } = new();
        public void Update() { }
    }
}
namespace DiskInfoToolkit { public class Partition { public char? DriveLetter { get; set; } } }
