/*
 * Keeps the premium license state. A key is normalized and format-checked, then sent with a hashed
 * machine id to the license server, or entered with a manually obtained code, and it is accepted
 * only when the returned signature verifies against the public key in the embedded config. The
 * key, machine id and signature are saved to lisans.dat, encrypted with DPAPI at machine scope.
 * IsActive reads and checks that file once and caches the result in ok, which Save and Remove
 * reset; Verify repeats the same checks without the cache. Failed activation attempts share a
 * counter that makes later attempts wait.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using H = DortaNex.Bridge;

namespace DortaNex;

// Premium lisans. Sunucu aktivasyonda makineye özel imza üretir;
// yerel kayıt DPAPI ile bu cihaza bağlanır.
internal static class License
{
    private const string Salt = "DORTANEX-v1-7c41e9b2";
    /// <summary>
    /// ok is null until IsActive runs and then holds its answer. fails and lastFail drive the wait
    /// between activation attempts and are shared by Activate and ActivateManual.
    /// </summary>
    private static JsonNode? cfg; private static bool? ok; private static string? keyMasked; private static int fails; private static DateTime lastFail = DateTime.MinValue;

    private static string FilePath => Path.Combine(Tweaks.Dir, "lisans.dat");

    private static JsonNode Cfg()
    {
        // Parses the embedded config once. Without the resource the config is an empty object, so
        // every lookup in it yields null.
        return cfg ??= JsonNode.Parse(
            Encoding.UTF8.GetString(H.Res("data/lisans_sunucu.json") ?? Encoding.UTF8.GetBytes("{}"))
        )!;
    }

    public static JsonNode Config() => Cfg();

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FPSG-lisans-2026");

    /// <summary>
    /// FPSG_LIC_URL takes precedence over the config's url; with neither set the result is an empty
    /// string.
    /// </summary>
    public static string ServerUrl =>
        (Environment.GetEnvironmentVariable("FPSG_LIC_URL") ?? Cfg()["url"]?.ToString() ?? "").TrimEnd('/');

    private static bool Fmt(string n) => Regex.IsMatch(n ?? "", "^FPSG[2-9A-HJ-NP-Z]{15}$");

    /// <summary>
    /// Uppercases, keeps only digits and letters, cuts any text before the first FPSG and keeps at
    /// most 19 characters. For example, "key: fpsg-23456-789ab-cdefg" becomes
    /// KEYFPSG23456789ABCDEFG and then FPSG23456789ABCDEFG.
    /// </summary>
    private static string Norm(string k)
    {
        string n = Regex.Replace((k ?? "").ToUpperInvariant(), "[^0-9A-Z]", "");
        int i = n.IndexOf("FPSG", StringComparison.Ordinal);
        if (i > 0) n = n[i..];
        return n.Length > 19 && n.StartsWith("FPSG") ? n[..19] : n;
    }
    /// <summary>
    /// The signature covers this salted hash of the normalized key, not the key itself.
    /// </summary>
    private static string Hash(string k) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + Norm(k)))).ToLowerInvariant();

    /// <summary>
    /// Hashes the MachineGuid from the 64-bit registry view, or the machine name when it cannot be
    /// read, into 64 lowercase hex characters. This id must match both the saved file and the
    /// signed message.
    /// </summary>
    public static string MachineId()
    {
        string? g = null;
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            g = k?.GetValue("MachineGuid") as string;
        }
        catch { }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("FPSG|" + (g ?? Environment.MachineName)))).ToLowerInvariant();
    }

    /// <summary>
    /// For FPSG23456789ABCDEFG this shows FPSG-23•••-•••••-•••FG, keeping characters 4-5 and 17-18.
    /// </summary>
    private static string Mask(string n) => n.Length >= 19 ? $"FPSG-{n.Substring(4, 2)}•••-•••••-•••{n.Substring(17, 2)}" : "FPSG-•••";

    // -- İmza doğrulama, yapılandırmadaki açık anahtarla -------------
    private static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Maps base64url back to base64 and restores the padding: a length of 43 gets one '=', a
        // length of 44 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>
    /// Checks the signature over "FPSG1|keyHash|machine" against the curve point x, y from the
    /// config. A missing config value or bad base64 counts as a failed check.
    /// </summary>
    private static bool VerifySig(string keyHash, string machine, string sigB64)
    {
        try
        {
            return EcVerify.Verify(
                B64Url(Cfg()["x"]!.ToString()), B64Url(Cfg()["y"]!.ToString()),
                Encoding.UTF8.GetBytes("FPSG1|" + keyHash + "|" + machine),
                Convert.FromBase64String(sigB64)
            );
        }
        catch { return false; }
    }

    /// <summary>
    /// keyFull is set only by a successful IsActive, so this returns null whenever the license is
    /// not active.
    /// </summary>
    public static string? CurrentKey() => IsActive() ? keyFull : null;
    private static string? keyFull;

    public static bool LooksValid(string key) => Fmt(Norm(key ?? ""));
    public static string Normalize(string key) => Norm(key ?? "");

    public static bool IsActive()
    {
        if (ok != null) return ok.Value;
        // Setting false before reading means a missing, unreadable or undecryptable file stays
        // cached as inactive until Save or Remove clears ok.
        ok = false;
        try
        {
            if (!File.Exists(FilePath)) return false;
            var o = JsonNode.Parse(Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.LocalMachine)))!;
            string? k = o["key"]?.ToString();
            string m = MachineId();
            if (k != null && o["machine"]?.ToString() == m && Fmt(Norm(k)) &&
                VerifySig(Hash(k), m, o["sig"]?.ToString() ?? "")) { ok = true; keyMasked = Mask(Norm(k)); keyFull = Norm(k); }
        }
        catch { }
        // A valid signature is still rejected when Integrity.Genuine reports false.
        if (ok == true && !Integrity.Genuine()) ok = false;
        return ok.Value;
    }

    /// <summary>
    /// The second IsActive call hits the cache, so the file is read at most once.
    /// </summary>
    public static JsonNode Status() => new JsonObject { ["active"] = IsActive(), ["key"] = IsActive() ? keyMasked : null };

    // Önbelleği kullanmadan lisansı diskten yeniden doğrular
    public static bool Verify()
    {
        try
        {
            if (!File.Exists(FilePath)) return false;
            var o = JsonNode.Parse(Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.LocalMachine)))!;
            string? k = o["key"]?.ToString();
            string m = MachineId();
            return k != null && o["machine"]?.ToString() == m && Fmt(Norm(k)) &&
                   VerifySig(Hash(k), m, o["sig"]?.ToString() ?? "") && Integrity.Genuine();
        }
        catch { return false; }
    }
    /// <summary>
    /// Each call re-reads the file through Verify and throws a message starting with
    /// PREMIUM_GEREKLI.
    /// </summary>
    public static void Require() { if (!Verify()) throw new Exception("PREMIUM_GEREKLI: Bu özellik Premium key ile açılır."); }

    // Online activation: the server returns a machine-specific signature.
    // DPAPI binds the local file to this device.
    public static JsonNode Activate(string key)
    {
        // Backoff after failures: 2 seconds per failed attempt, at most 30
        if ((DateTime.Now - lastFail).TotalSeconds < Math.Min(30, fails * 2))
            throw new Exception("Çok fazla deneme yapıldı. Birkaç saniye bekleyip tekrar dene.");
        string n = Norm(key);
        // Fail counts the attempt toward the wait, logs the message and throws, so code after a
        // Fail call runs only when the check passed.
        void Fail(string msg) { fails++; lastFail = DateTime.Now; Tweaks.Log("Key etkinleştirilemedi: " + msg); throw new Exception(msg); }
        if (!Fmt(n)) Fail("Bu key geçersiz. FPSG-XXXXX-XXXXX-XXXXX biçiminde, tirelerle birlikte gir.");

        string m = MachineId();
        JsonNode? res = null;
        int st = 0;
        // A body that is not JSON leaves res null, which ends in the generic failure showing the
        // HTTP status.
        try { (st, var body) = LicNet.Send("/activate", new JsonObject { ["key"] = n, ["machine"] = m }.ToJsonString()); try { res = JsonNode.Parse(body); } catch { } }
        catch (Exception ex)
        {
            Tweaks.Log("Lisans sunucusu hatası: " + ex.Message);
            // Unreachable-server errors carry the NOSERVER prefix and do not add to fails.
            throw new Exception("NOSERVER: Lisans sunucusuna ulaşılamadı. İnternet sağlayıcın bağlantıyı engelliyor olabilir; aşağıdaki \"İnternetsiz etkinleştir\" ile birkaç dakikada açabilirsin.");
        }

        string? err = res?["error"]?.ToString();
        if (err == "used") Fail("Bu key daha önce başka bir bilgisayarda kullanılmış. Her key yalnızca bir bilgisayarda kullanılabilir.");
        if (err == "invalid") Fail("Bu key geçersiz.");
        string? sig = res?["sig"]?.ToString();
        // The signature is verified locally before saving, so an ok reply alone is not enough.
        if (res == null || res["ok"]?.GetValue<bool>() != true || sig == null || !VerifySig(Hash(n), m, sig))
            Fail("Lisans sunucusundan geçerli bir onay alınamadı (" + st + ").");

        Save(n, m, sig, res["date"]?.ToString(), "");
        return Status();
    }

    private static void Save(string n, string m, string sig, string? date, string how)
    {
        Directory.CreateDirectory(Tweaks.Dir);
        string json = new JsonObject { ["key"] = n, ["machine"] = m, ["sig"] = sig, ["date"] = date }.ToJsonString();
        File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine));
        // Clearing ok makes the following IsActive read the file just written. If that check
        // fails, an error is raised even though the file was written.
        ok = null; fails = 0; // Bayat bellek önbelleğini atla; disk yeniden okunur
        Tweaks.Log("Premium etkinleştirildi" + how + ": " + Mask(n));
        if (!IsActive()) throw new Exception("Lisans kaydedilemedi. Uygulamayı yönetici olarak çalıştırıp tekrar dene.");
    }

    // İnternet yoksa: bilgisayar kodu gösterilir, alınan onay kodu ActivateManual ile uygulanır.
    public static JsonNode ManualInfo() => new JsonObject { ["machine"] = MachineId() };

    internal static void fp(string msg) { fails++; lastFail = DateTime.Now; Tweaks.Log("Key etkinleştirilemedi: " + msg); throw new Exception(msg); }

    public static JsonNode ActivateManual(string key, string code)
    {
        void Fail(string msg) { fails++; lastFail = DateTime.Now; Tweaks.Log("İnternetsiz etkinleştirme başarısız: " + msg); throw new Exception(msg); }
        // Uses the same wait as Activate: after three failures, attempts within 6 seconds are
        // refused, and from 15 failures on the wait stays at 30 seconds.
        if ((DateTime.Now - lastFail).TotalSeconds < Math.Min(30, fails * 2))
            throw new Exception("Çok fazla deneme yapıldı. Birkaç saniye bekleyip tekrar dene.");
        string n = Norm(key), m = MachineId();
        // Keeps only base64 characters, so spaces or line breaks pasted with the code are dropped
        // before the length and signature checks.
        string sig = Regex.Replace(code ?? "", "[^A-Za-z0-9+/=]", "");
        if (!Fmt(n)) Fail("Önce key'ini gir: FPSG-XXXXX-XXXXX-XXXXX.");
        if (sig.Length < 40) Fail("Onay kodu eksik. Sana gönderilen kodun tamamını yapıştır.");
        if (!VerifySig(Hash(n), m, sig))
            Fail("Onay kodu bu key ve bu bilgisayar için geçerli değil. Key'i ve bilgisayar kodunu doğru gönderdiğinden emin ol.");
        Save(n, m, sig, DateTime.UtcNow.ToString("o"), " (internetsiz)");
        return Status();
    }

    public static JsonNode Remove()
    {
        // A missing file or a delete error is ignored. Resetting ok makes the next status check
        // read the disk again.
        try { File.Delete(FilePath); } catch { }
        ok = null;
        Tweaks.Log("Lisans bu bilgisayardan kaldırıldı");
        return Status();
    }
}
