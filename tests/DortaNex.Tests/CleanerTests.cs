/*
 * Checks temp cleaning, refused kinds and session settings by calling Cleaner and Session
 * directly, since their commands need premium here. The temp test builds a folder under
 * TestEnv.Home and points TMPDIR at it, which the .NET temp path follows on Unix. It then puts the
 * old value back.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace DortaNex.Tests;

public class CleanerTests
{
    [Fact]
    public void TempIsCountedThenDeletedWithoutFollowingLinks()
    {
        // The folder holds a 1 MiB file and a hidden 0.5 MiB file in a subfolder, plus a symbolic
        // link to a folder outside it whose 100-byte file must survive.
        string tmp = Path.Combine(TestEnv.Home, "dolu"), outside = Path.Combine(TestEnv.Home, "disari"), old = Environment.GetEnvironmentVariable("TMPDIR")!;
        Directory.CreateDirectory(Path.Combine(tmp, "alt")); Directory.CreateDirectory(outside);
        File.WriteAllBytes(Path.Combine(tmp, "a.tmp"), new byte[1048576]);
        File.WriteAllBytes(Path.Combine(tmp, "alt", ".gizli"), new byte[524288]);
        File.WriteAllBytes(Path.Combine(outside, "kalsin"), new byte[100]);
        Directory.CreateSymbolicLink(Path.Combine(tmp, "baglanti"), outside);
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
        try
        {
            var t = Cleaner.Sizes()["items"]!.AsArray().Single(i => i!["kind"]!.ToString() == "temp")!;
            // 1,048,576 + 524,288 = 1,572,864 bytes, which is 1.5 MB in two files. The linked
            // folder's file is not counted.
            Assert.Equal((1.5, 2), ((double)t["mb"]!, (int)t["files"]!));
            var r = Cleaner.Run("temp");
            // Cleaning frees the same 1.5 MB and two files with none skipped, so the counts come
            // from the same walk that skips the link.
            Assert.Equal(("temp", 1.5, 2, 0), (r["kind"]!.ToString(), (double)r["freedMB"]!, (int)r["deleted"]!, (int)r["skipped"]!));
            Assert.False(File.Exists(Path.Combine(tmp, "a.tmp")) || File.Exists(Path.Combine(tmp, "alt", ".gizli")));
            Assert.True(File.Exists(Path.Combine(outside, "kalsin")));
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", old); Directory.Delete(tmp, true); Directory.Delete(outside, true); }
    }

    [Fact]
    public void UnknownKindsAndKeysErrorBeforeAnyChange()
    {
        // The command is refused for premium, which is why the rest of this test calls Cleaner
        // directly.
        Assert.StartsWith("PREMIUM_GEREKLI", TestEnv.Error("clean.run", "{\"kind\":\"temp\"}"));
        Assert.Equal("Bilinmeyen temizlik türü: yok", Assert.ThrowsAny<Exception>(() => Cleaner.Run("yok")).Message);
        Assert.Equal("Bilinmeyen onarım türü: yok", Assert.ThrowsAny<Exception>(() => Cleaner.Repair("yok")).Message);
        // No restore point, no undo record.
        Assert.StartsWith("Seçilen başlangıç programı bulunamadı", Assert.ThrowsAny<Exception>(() => Cleaner.StartupDisable(new() { "HKCU|Run|yok" }, false)).Message);
        // No backup exists after the failed StartupDisable, so the unknown entry is rejected
        // before anything is written.
        Assert.False(Tweaks.HasBackup());
    }

    [Fact]
    public void SessionSavesSettingsAndInitReadsThem()
    {
        // The session settings file in Tweaks.Dir. It must not exist after the refused
        // session.set.
        var f = Path.Combine(Tweaks.Dir, "oturum.json");
        (bool, bool, bool, bool) Read(JsonNode s) => ((bool)s["on"]!, (bool)s["power"]!, (bool)s["priority"]!, (bool)s["purge"]!);
        try
        {
            Assert.StartsWith("PREMIUM_GEREKLI", TestEnv.Error("session.set", "{\"on\":true}"));
            Assert.False(File.Exists(f));
            // Set is given only power and purge. The result has on false and priority true, and
            // the file written matches it.
            Assert.Equal((false, false, true, false), Read(Session.Set(JsonNode.Parse("{\"power\":false,\"purge\":false}")!)));
            Assert.Equal((false, false, true, false), Read(JsonNode.Parse(File.ReadAllText(f))!));
            // The file is overwritten with only on and priority. Init then gives power and purge
            // true, not the false values the earlier Set left.
            File.WriteAllText(f, "{\"on\":true,\"priority\":false}");
            Session.Init();
            var s = Session.Status();
            Assert.Equal((true, true, false, true), Read(s));
            Assert.Null(s["game"]);
        }
        finally { Session.Set(JsonNode.Parse("{\"on\":false,\"power\":true,\"priority\":true,\"purge\":true}")!); File.Delete(f); }
    }
}
