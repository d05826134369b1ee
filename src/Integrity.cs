namespace DortaNex;

/// <summary>
/// True only when the running program file carries the vendor's Authenticode signature. Computed
/// once per process.
/// </summary>
internal static class Integrity
{
    private static readonly Lazy<bool> Ok = new(() => Environment.ProcessPath is { } p && Sig.SignedBy(p, "DortaNex"));
    public static bool Genuine() => Ok.Value;
}
