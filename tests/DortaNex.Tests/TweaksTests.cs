/*
 * Tests the change log, backup grouping and undo, the tweak list and the premium gate, mostly
 * through TestEnv.Call, with direct Tweaks calls to set up state. Changes recorded between
 * Tweaks.Begin and Commit are kept in yedek.json under Tweaks.Dir, which the undo test deletes
 * afterwards.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace DortaNex.Tests;

public class TweaksTests
{
    static string Backup => Path.Combine(Tweaks.Dir, "yedek.json");

    [Fact]
    public void LogTailIsNewestFirst()
    {
        // The embedded newline should come back as a space, and the tail lists the newest entry
        // first, each one prefixed by a dotted date, a time and two spaces.
        Tweaks.Log("ilk satır");
        Tweaks.Log("ikinci\nsatır");
        var t = TestEnv.Call("log.tail")!.AsArray();
        Assert.Matches(new Regex(@"^\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d  ikinci satır$"), t[0]!.ToString());
        Assert.EndsWith("  ilk satır", t[1]!.ToString());
    }

    [Fact]
    public void BatchShowsAndFailedUndoKeepsIt()
    {
        // loc points at a path that doesn't exist under the temporary HOME, so undoing this appx
        // entry is expected to fail.
        var args = "{\"loc\":\"" + Path.Combine(TestEnv.Home, "yok") + "\"}";
        try
        {
            // Two commits with the same tag and command collapse into a single group with count 1.
            for (int i = 0; i < 2; i++) { Tweaks.Begin(); Tweaks.SetTag("debloat:x"); Tweaks.AddCmd("appx", args, "Uygulama: X"); Tweaks.Commit(); }
            var g = TestEnv.Call("tweaks.groups")!["groups"]!.AsArray().Single()!;
            Assert.Equal(("debloat:x", "Uygulama: X", 1), (g["tag"]!.ToString(), g["label"]!.ToString(), (int)g["count"]!));
            var st = TestEnv.Call("boost.state")!;
            Assert.True((bool)st["active"]!); Assert.Equal(1, (int)st["count"]!);
            // Both single-tag undo and full undo report one failure and nothing reverted, and the
            // backup survives so the change can still be undone.
            foreach (var r in new[] { TestEnv.Call("tweaks.undoone", "{\"tag\":\"debloat:x\"}")!, TestEnv.Call("tweaks.undo")! })
                Assert.Equal((false, 0, 1), ((bool)r["ok"]!, (int)r["reverted"]!, (int)r["failed"]!));
            Assert.True(Tweaks.HasBackup());
            Assert.Equal("Bu değişiklik bulunamadı.", TestEnv.Error("tweaks.undoone", "{\"tag\":\"yok\"}"));
        }
        finally { File.Delete(Backup); }
    }

    [Fact]
    public void ListMarksDesktopOnlyByDevice()
    {
        // Looks up one tweak's suits flag in the list built for the given device type.
        bool Suits(string device, string id) => (bool)TestEnv.Call("tweaks.list", "{\"device\":\"" + device + "\"}")!["tweaks"]!.AsArray().First(t => t!["id"]!.ToString() == id)!["suits"]!;
        Assert.False(Suits("laptop", "power")); Assert.False(Suits("laptop", "powerthrottle"));
        Assert.True(Suits("laptop", "gamemode")); Assert.True(Suits("desktop", "power"));
        Assert.True((bool)TestEnv.Call("tweaks.list", "{\"device\":\"laptop\"}")!["laptop"]!);
    }

    [Fact]
    public void ApplyNeedsPremiumAndRejectsUnknownFirst()
    {
        Assert.StartsWith("PREMIUM_GEREKLI", TestEnv.Error("tweaks.apply", "{\"ids\":[\"gamemode\"]}"));
        // Calling Apply directly skips the premium check, so the unknown id is rejected before
        // anything runs, and no once-file or backup may be written.
        Assert.Contains("yok", Assert.ThrowsAny<Exception>(() => Tweaks.Apply(new() { "gamemode", "yok" }, "Test", false, null)).Message);
        Assert.False(File.Exists(Tweaks.OnceFile)); Assert.False(File.Exists(Backup));
    }
}
