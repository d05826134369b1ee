/*
 * Checks a file's Windows Authenticode trust through WinVerifyTrust, and in SignedBy also compares
 * the signing certificate's simple name with an expected subject. Valid copies the file-info
 * struct into unmanaged memory that WINTRUST_DATA points to, and releases it after the call.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DortaNex;

internal static class Sig {
  /// <summary>
  /// Field order and Unicode charset must match the native layout, since Marshal.StructureToPtr
  /// copies this struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct WINTRUST_FILE_INFO {
    public uint cbStruct;
    public string pcwszFilePath;
    public nint hFile;
    public nint pgKnownSubject;
  }

  /// <summary>
  /// Passed by ref to WinVerifyTrust; pFile holds the address of the unmanaged WINTRUST_FILE_INFO
  /// copy.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct WINTRUST_DATA {
    public uint cbStruct;
    public nint pPolicyCallbackData;
    public nint pSIPClientData;
    public uint dwUIChoice;
    public uint fdwRevocationChecks;
    public uint dwUnionChoice;
    public nint pFile;
    public uint dwStateAction;
    public nint hWVTStateData;
    public string pwszURLReference;
    public uint dwProvFlags;
    public uint dwUIContext;
    public nint pSignatureSettings;
  }

  [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
  static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

  /// <summary>Dosyanın imzası Windows tarafından geçerli ve zincir güvenilir mi? (Windows'un kendi dosyaları için)</summary>
  public static bool Valid(string path) {
    var fi = new WINTRUST_FILE_INFO {
      cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
      pcwszFilePath = path
    };
    // Unmanaged buffer because WINTRUST_DATA refers to the file info only by pointer.
    nint fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
    try {
      Marshal.StructureToPtr(fi, fiPtr, false);
      var d = new WINTRUST_DATA {
        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
        dwUIChoice = 2, // WTD_UI_NONE
        fdwRevocationChecks = 0, // WTD_REVOKE_NONE
        dwUnionChoice = 1, // WTD_CHOICE_FILE
        pFile = fiPtr,
        dwStateAction = 0, // WTD_STATEACTION_IGNORE
        dwProvFlags = 0x00000010, // WTD_REVOCATION_CHECK_NONE
      };
      // WINTRUST_ACTION_GENERIC_VERIFY_V2
      var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
      // Only a zero return counts as trusted; any nonzero status, such as for an unsigned file,
      // gives false.
      return WinVerifyTrust(IntPtr.Zero, ref action, ref d) == 0;
    } finally {
      // Frees the path string that StructureToPtr marshaled, before the buffer itself is freed.
      Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fiPtr);
      Marshal.FreeHGlobal(fiPtr);
    }
  }

  /// <summary>Dosya bu sertifikayla imzalanmış mı?</summary>
  public static bool SignedBy(string path, string subject) {
    try {
      if (!Valid(path)) return false;
      // Reads the embedded signer certificate; any exception, such as a missing signature, gives
      // false. Only the simple name is compared, ignoring case.
      using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
      return string.Equals(cert.GetNameInfo(X509NameType.SimpleName, false), subject,
        StringComparison.OrdinalIgnoreCase);
    } catch {
      return false;
    }
  }
}
