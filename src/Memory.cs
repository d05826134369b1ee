/*
 * Reads the sizes of the standby and modified page lists and empties the standby list, through the
 * memory-list information class of NtQuerySystemInformation and NtSetSystemInformation. Both calls
 * need the profile-single-process privilege, which EnablePriv turns on for the process token and
 * remembers in privOk after the first success. Lists reports -1 for both values when the query or
 * any step before it fails.
 */
using System.Runtime.InteropServices;

namespace DortaNex;

// Bekleme (standby) listesi: boyut sorgusu ve boşaltma.
internal static class Memory
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int cls, nint buf, int len, out int ret);
    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int cls, ref int cmd, int len);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint p, uint access, out nint tok);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? sys, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint tok, bool disableAll, ref TOKEN_PRIV np, int len, nint prev, nint retLen);
    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIV { public int Count; public long Luid; public int Attr; }

    /// <summary>
    /// Set only after a successful enable, so a failed attempt is retried on the next call.
    /// </summary>
    private static bool privOk;
    // Bekleme listesi işlemleri SeProfileSingleProcessPrivilege ister
    private static bool EnablePriv()
    {
        if (privOk) return true;
        // 0x0020 and 0x0008 request adjust and query rights on the token.
        if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out var tok)) return false; // ADJUST|QUERY
        try
        {
            if (!LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out var uid)) return false;
            var tp = new TOKEN_PRIV { Count = 1, Luid = uid, Attr = 2 /*ENABLED*/ };
            // AdjustTokenPrivileges can return true without granting the privilege; a non-zero
            // last error then marks failure, so both conditions must pass.
            return privOk = AdjustTokenPrivileges(tok, false, ref tp, 0, 0, 0) && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(tok); }
    }

    // (standbyMB, modifiedMB) — -1 if resolution not possible
    public static (int standby, int modified) Lists()
    {
        try
        {
            // The result is not checked here; the query's own status decides the outcome.
            EnablePriv();
            // SYSTEM_MEMORY_LIST_INFORMATION: 5 sayaç + 2*8 öncelik dizisi + 1 = 22 nint
            int ptr = IntPtr.Size, len = 22 * ptr;
            var buf = Marshal.AllocHGlobal(len);
            long R(int i) => ptr == 8 ? Marshal.ReadInt64(buf, i * 8) : Marshal.ReadInt32(buf, i * 4);
            try
            {
                if (NtQuerySystemInformation(SystemMemoryListInformation, buf, len, out _) != 0) return (-1, -1);
                long pageSize = Environment.SystemPageSize;
                long modified = R(2) + R(3);        // ModifiedPageCount + ModifiedNoWritePageCount
                long standby = 0; for (int p = 0; p < 8; p++) standby += R(5 + p); // PageCountByPriority[0..7]
                // Page counts are turned into MiB, so 262144 standby pages of 4096 bytes give
                // 1024.
                return ((int)(standby * pageSize / (1024 * 1024)), (int)(modified * pageSize / (1024 * 1024)));
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return (-1, -1); }
    }

    // Bekleme listesini boşalt
    public static bool Purge()
    {
        try
        {
            if (!EnablePriv()) return false;
            int cmd = MemoryPurgeStandbyList;
            // A zero NTSTATUS means the purge was accepted.
            return NtSetSystemInformation(SystemMemoryListInformation, ref cmd, sizeof(int)) == 0;
        }
        catch { return false; }
    }
}
