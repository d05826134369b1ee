using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace DortaNex.Tests;

public class AppTests
{
    /// <summary>Waits for a line of the shell stand-ins' log that contains the text.</summary>
    static bool Opened(string text)
    {
        // Checks up to 50 times. The sleep is in the loop's increment, so the first check runs at
        // once. A miss costs about 5 s in all before false is returned.
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
            if (File.Exists(TestEnv.ShellLog) && File.ReadAllText(TestEnv.ShellLog).Contains(text)) return true;
        return false;
    }

    [Fact]
    public void InitAndBoostState()
    {
        var i = TestEnv.Call("app.init")!;
        Assert.Equal("2.0.0", i["version"]!.ToString());
        Assert.False(i["genuine"]!.GetValue<bool>());
        Assert.False(i["admin"]!.GetValue<bool>());
        var b = TestEnv.Call("boost.state")!;
        // Ties the two fields together: count 0 with active true fails, and so does count 3 with
        // active false.
        Assert.Equal(b["count"]!.GetValue<int>() > 0, b["active"]!.GetValue<bool>());
    }

    [Fact]
    public void LiveReadsThisMachine()
    {
        // The first call's answer is thrown away. Only the second, made 300 ms later, is
        // range-checked.
        TestEnv.Call("sys.live"); Thread.Sleep(300);
        var l = TestEnv.Call("sys.live")!;
        Assert.InRange(l["cpu"]!.GetValue<double>(), 0, 100);
        Assert.True(l["ramTotalGB"]!.GetValue<double>() > 0);
        Assert.True(l["uptimeH"]!.GetValue<double>() >= 0);
    }

    [Fact]
    public void FlagsStoreAndRefuseBadKeys()
    {
        TestEnv.Call("ui.setflag", "{\"key\":\"ilk_acilis\",\"value\":true}");
        Assert.True(TestEnv.Call("ui.flag")!["ilk_acilis"]!.GetValue<bool>());
        // A key with capitals and a hyphen is refused with "geçersiz" instead of being stored.
        Assert.Equal("geçersiz", TestEnv.Error("ui.setflag", "{\"key\":\"Kotu-Anahtar\",\"value\":1}"));
    }

    [Fact]
    public void OpenUrlAndSettingsOnlyAllowListed()
    {
        TestEnv.Call("open.url", "{\"url\":\"https://www.nvidia.com/tr-tr/drivers/\"}");
        Assert.True(Opened("xdg-open https://www.nvidia.com/tr-tr/drivers/"));
        // Three URLs are refused: plain http, a host that is not allowed, and a host that only
        // begins with an allowed domain. The check must therefore match the whole host, not a
        // prefix.
        foreach (var u in new[] { "http://nvidia.com/", "https://evil.example/", "https://nvidia.com.evil.example/" })
            Assert.Equal("Bu bağlantıya izin verilmiyor.", TestEnv.Error("open.url", $"{{\"url\":\"{u}\"}}"));
        TestEnv.Call("open.settings", "{\"uri\":\"ms-settings:display\"}");
        Assert.True(Opened("xdg-open ms-settings:display"));
        // A file URI is refused, even through the settings command.
        Assert.Equal("izin yok", TestEnv.Error("open.settings", "{\"uri\":\"file:///etc/passwd\"}"));
    }

    [Fact]
    public void ScreenshotsListSaveShareDelete()
    {
        // Capture must be idle before the test writes files, so no running capture can add to the
        // list.
        Assert.Equal("idle", Capture.Status()["state"]!.ToString());
        Directory.CreateDirectory(Capture.Dir);
        var name = "cs2_20260101_120000.png";
        File.WriteAllBytes(Path.Combine(Capture.Dir, name), new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // The "user:" prefix picks the file from Capture.Dir. The same name with "disk:" is
        // refused with "Geçersiz görüntü".
        var id = "user:" + name;
        try
        {
            Assert.Equal(id, Capture.List("cs2")[0]!["id"]!.ToString());
            Capture.Save(id, JsonNode.Parse("{\"marks\":[{\"x\":0.5,\"y\":0.5,\"t\":\"Gölge\"}]}")!);
            var g = Capture.Get(id);
            Assert.StartsWith("data:image/png;base64,", g["uri"]!.ToString());
            Assert.Equal("Gölge", g["data"]!["marks"]![0]!["t"]!.ToString());
            Assert.True(File.Exists(Capture.Share(id)["path"]!.ToString()));
            Assert.True(Opened("explorer.exe"));
            // 200,001 characters is just over the limit Save accepts, and it fails with "Veri çok
            // büyük".
            Assert.Equal("Veri çok büyük", Assert.ThrowsAny<Exception>(() => Capture.Save(id, JsonValue.Create(new string('x', 200_001))!)).Message);
            Assert.Equal("Geçersiz görüntü", Assert.ThrowsAny<Exception>(() => Capture.Get("disk:" + name)).Message);
            Capture.Delete(id);
            Assert.False(File.Exists(Path.Combine(Capture.Dir, name)));
        }
        finally { Directory.Delete(Path.Combine(AppContext.BaseDirectory, "gorseller"), true); }
    }

    [Fact]
    public void FpsHistoryAndReport()
    {
        var hist = Path.Combine(Tweaks.Dir, "fps_gecmisi.json");
        // With no history file, History must give an empty array rather than fail.
        File.Delete(hist);
        Assert.Empty(FpsMeter.History().AsArray());
        Directory.CreateDirectory(Tweaks.Dir);
        File.WriteAllText(hist, "[{\"name\":\"Deneme Oyunu\",\"date\":\"2026-12-01T20:00:00\",\"avg\":144.2,\"low1\":98.5,\"optimized\":false}]");
        try
        {
            Assert.Single(FpsMeter.History().AsArray());
            // The report must include a hardware section, a score element and the game from the
            // history file just written. It is then opened with xdg-open.
            var path = TestEnv.Call("report.export")!["path"]!.ToString();
            var html = File.ReadAllText(path);
            Assert.Contains("<h2>Donanım</h2>", html);
            Assert.Contains("class=score", html);
            Assert.Contains("Deneme Oyunu", html);
            Assert.True(Opened("xdg-open " + path));
            File.Delete(path);
        }
        finally { File.Delete(hist); }
    }

    [Fact]
    public void SupportMailDraft()
    {
        // The "tasi" kind needs a valid key; an unknown key is refused before any draft is made.
        Assert.StartsWith("Geçerli bir key bulunamadı", TestEnv.Error("support.mail", "{\"kind\":\"tasi\",\"key\":\"yok\"}"));
        // A logged line must appear in the mail body next to the user's note.
        Tweaks.Log("Deneme işlemi yapıldı");
        var m = TestEnv.Call("support.mail", "{\"kind\":\"sorun\",\"note\":\"Oyun donuyor\"}")!;
        Assert.Equal(Support.Mail, m["mail"]!.ToString());
        Assert.Contains("2.0.0", m["subject"]!.ToString());
        Assert.Contains("Oyun donuyor", m["body"]!.ToString());
        Assert.Contains("Deneme işlemi yapıldı", m["body"]!.ToString());
        var longNote = TestEnv.Call("support.mail", $"{{\"kind\":\"sorun\",\"note\":\"{new string('a', 2000)}\"}}")!;
        // A 2000-character note gives a body of exactly 1700 characters, so the whole body is cut
        // to that length.
        Assert.Equal(1700, longNote["body"]!.ToString().Length);
        // support.mail leaves .html files on the Desktop under TestEnv.Home, and they are removed
        // here.
        foreach (var f in Directory.GetFiles(Path.Combine(TestEnv.Home, "Desktop"), "*.html")) File.Delete(f);
    }

    [Fact]
    public void UpdateCheckIsCachedOffline()
    {
        var u = TestEnv.Call("update.check")!;
        // No update server answers here, so ok is false and newer stays false, with the current
        // version still reported.
        Assert.False(u["ok"]!.GetValue<bool>());
        Assert.Equal("2.0.0", u["current"]!.ToString());
        Assert.False(u["newer"]!.GetValue<bool>());
        // Each answer is attached to a reply, as Program.Reply does; the second comes from the cache.
        var at = typeof(Support).GetField("updAt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // Reads the private cache time by reflection. If it is unchanged after the second call,
        // that answer came from the cache.
        var first = at.GetValue(null);
        // Attaching u gives it a parent. A JsonNode can have only one parent, so if the cache gave
        // back this same node, attaching it again would throw.
        _ = new JsonObject { ["data"] = u };
        var again = new JsonObject { ["data"] = TestEnv.Call("update.check") };
        Assert.Equal(first, at.GetValue(null));
        Assert.True(JsonNode.DeepEquals(u, again["data"]));
        Assert.Null(TestEnv.Call("update.state")!["state"]);
    }

    [Fact]
    public void EcVerifyChecksSignatures()
    {
        // The signature comes from SignData's default format, the r and s values side by side in
        // 64 bytes for P-256. EcVerify takes the raw X and Y of the public key.
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var p = k.ExportParameters(false);
        var msg = Encoding.UTF8.GetBytes("FPSG1|abc|def");
        var sig = k.SignData(msg, HashAlgorithmName.SHA256);
        Assert.True(EcVerify.Verify(p.Q.X!, p.Q.Y!, msg, sig));
        Assert.False(EcVerify.Verify(p.Q.X!, p.Q.Y!, Encoding.UTF8.GetBytes("FPSG1|abc|deg"), sig));
        // Flipping one bit inside the s half must fail verification.
        var bad = (byte[])sig.Clone(); bad[40] ^= 1;
        Assert.False(EcVerify.Verify(p.Q.X!, p.Q.Y!, msg, bad));
        // Changing Y gives a different point, which must not verify the signature.
        var y = (byte[])p.Q.Y!.Clone(); y[31] ^= 1;
        Assert.False(EcVerify.Verify(p.Q.X!, y, msg, sig));
        // A 63-byte signature is shorter than the fixed 64 and must be refused, not padded.
        Assert.False(EcVerify.Verify(p.Q.X!, p.Q.Y!, msg, sig[..63]));
    }

    [Fact]
    public void DebloatFindsNothingHere()
    {
        Assert.Empty(TestEnv.Call("debloat.list")!["apps"]!.AsArray());
        // An id that debloat.list did not return counts as nothing selected.
        Assert.Equal("Kaldırılacak uygulama seçilmedi.", TestEnv.Error("debloat.remove", "{\"ids\":[\"king.com.CandyCrushSaga\"],\"restorePoint\":true}"));
    }

    [Fact]
    public void PremiumCommandsAreGated()
    {
        // Each command is refused with PREMIUM_GEREKLI without a licence. This includes data.get
        // with a "../" name, so the licence check answers before the name is looked at.
        foreach (var (cmd, args) in new[] { ("fps.start", "{\"pid\":1}"), ("net.start", "{}"), ("disk.health", "{}"), ("drivers.scan", "{}"),
                     ("format.list", "{}"), ("steam.list", "{}"), ("cap.start", "{\"game\":\"cs2\"}"),
                     ("data.get", "{\"name\":\"../x.json\"}"), ("asset.get", "{\"name\":\"yok.png\"}") })
            Assert.StartsWith("PREMIUM_GEREKLI", TestEnv.Error(cmd, args));
        // After the refusals, neither meter nor capture has started, so the gate runs before any
        // work.
        Assert.Equal("idle", FpsMeter.Status()["state"]!.ToString());
        Assert.Equal("idle", Capture.Status()["state"]!.ToString());
    }
}
