// PLACEHOLDER
using System.Management;
namespace DortaNex;
internal static class Sys
{
    public class Check { public string id = "", status = "ok", title = "", detail = ""; public string? advice; }
    public static (int code, string output) Run(string file, string args, int timeoutMs) => throw new NotImplementedException();
    public static List<ManagementBaseObject> Wmi(string query, string scope = @"root\cimv2") => new();
    public static SysInfo Get(bool full = false) => new();
    public static List<Check> Scan(bool full) => new();
    public static int Score(List<Check> checks) => 100;
    public static string GpuTier(SysInfo s) => "orta";
    public static (string level, string title, string msg, string? url, int months) Bios(SysInfo s) => ("info", "", "", null, -1);
}
