using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Management;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DortaNex;

// Sistem ve donanım bilgisi
public class SysInfo
{
    /// <summary>
    /// Read once per instance at construction, so a clone from With keeps the source's name.
    /// </summary>
    public string MachineName = Environment.MachineName;        // Yerel makine adı
    public string Os, Cpu, Gpu, GpuDriverDate, Board, BoardVendor, BiosVersion, BiosVendor;
    public int Build, Cores, Threads, RamGB, RamSpeedConfigured, RamSpeedRated, RamModules;
    public bool Win11, Laptop, Nvidia, AmdGpu, IntelOnly;
    public bool Uefi, SecureBoot, SecureBootKnown, TpmPresent, Tpm2, VirtFw, OnBattery, DualGpu;
    /// <summary>
    /// "DDR" and "?" stay as they are when nothing later fills these fields.
    /// </summary>
    public string Ddr = "DDR", SystemDisk = "?";
    public int DiskFreePct, RefreshNow, RefreshMax;
    public string Resolution;
    public int Bar1MB;                                              // 0 = kapalı; değer = Yeniden Boyutlanabilir BAR vRAM penceresi
    public int VramMB;                                              // GPU belleği (MB)
    public string GpuList;
    public bool X3D, X3DDual;                                       // 3D V‑Cache işlemci (çift CCD)
    public bool Hybrid;                                             // P/E çekirdek
    public bool HagsCapable, HagsOn;                                // GPU zamanlayıcısı destekli / açık
    public bool VbsRunning, HvciRunning, VmpEnabled, VbsKnown;      // VBS/HVCI/Memory Integrity
    /// <summary>
    /// Example: WDDM 3.1 is stored as 31.
    /// </summary>
    public int Wddm;                                                // WDDM sürümü ×10
    public string GpuDriverVersion, GpuDriverFriendly;
    public string BiosDate, SysVendor, SysModel;
    public uint Microcode;
    /// <summary>
    /// All fields are value types or strings, so this shallow copy shares nothing mutable, and the
    /// source keeps its own Laptop value.
    /// </summary>
    public SysInfo With(bool laptop) { var c = (SysInfo)MemberwiseClone(); c.Laptop = laptop; return c; }
}
