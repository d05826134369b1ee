/*
 * Checks the system scan's rules and score on a hand-built healthy SysInfo, changing one field at
 * a time. It also calls sys.info and scan.run for their fields and ranges, and tests Sys.Run's
 * exit code, merged output and timeout.
 */
using System.Diagnostics;
using Xunit;

namespace DortaNex.Tests;

public class SysTests
{
    /// <summary>
    /// A profile with no problems, which the rules must score as 100.
    /// </summary>
    static SysInfo Healthy() => new()
    {
        Cpu = "13th Gen Intel(R) Core(TM) i9-13900K", Microcode = 0x12B, RefreshNow = 144, RefreshMax = 144,
        RamSpeedConfigured = 6000, RamSpeedRated = 6000, RamModules = 2, RamGB = 32, HagsCapable = true, HagsOn = true,
        Nvidia = true, Bar1MB = 16384, GpuDriverDate = DateTime.Now.AddDays(-20).ToString("yyyy-MM-dd"),
        BiosDate = DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd"), SystemDisk = "C: NVMe SSD · 1000 GB", DiskFreePct = 50,
        Win11 = true, SecureBoot = true, Tpm2 = true,
    };

    /// <summary>
    /// Gives the status of the check with that id, or null when the rules produce no such check.
    /// </summary>
    static string? St(SysInfo s, string id) => Sys.Rules(s, true).FirstOrDefault(c => c.id == id)?.status;

    [Fact]
    public void InfoAndScanAnswer()
    {
        var i = TestEnv.Call("sys.info")!;
        foreach (var k in new[] { "Os", "Gpu", "RamGB", "Ddr", "SystemDisk", "Microcode", "Tpm2" }) Assert.True(i.AsObject().ContainsKey(k), k);
        var r = TestEnv.Call("scan.run")!;
        Assert.InRange((int)r["score"]!, 0, 100);
        Assert.All(r["checks"]!.AsArray(), c => Assert.Contains(c!["status"]!.ToString(), new[] { "ok", "warn", "bad", "info" }));
    }

    [Fact]
    public void Rules()
    {
        var h = Healthy();
        Assert.Equal(100, Sys.Score(Sys.Rules(h, true)));
        Assert.Equal("ok", St(h, "bios"));
        // With this microcode no microcode check appears at all, so St gives null.
        Assert.Null(St(h, "microcode"));
        // Edits a copy made by With(false), so every case starts from the same healthy profile.
        SysInfo W(Action<SysInfo> f) { var x = h.With(false); f(x); return x; }
        Assert.Equal("bad", St(W(x => x.RefreshNow = 60), "refresh"));
        Assert.Equal("warn", St(W(x => x.RamSpeedConfigured = 4800), "xmp"));
        Assert.Equal("warn", St(W(x => x.RamModules = 1), "ram_single"));
        var hv = Sys.Rules(W(x => x.HvciRunning = true), true).Single(c => c.id == "hvci");
        Assert.Equal(("warn", "windowsdefender://coreisolation"), (hv.status, hv.advice));
        // The lower microcode value now produces a microcode check with status bad.
        Assert.Equal("bad", St(W(x => x.Microcode = 0x129), "microcode"));
    }

    [Fact]
    public void ScoreAndBios()
    {
        var bad = Enumerable.Range(0, 9).Select(_ => new Sys.Check { status = "bad" }).ToList();
        // Nine bad checks score 0.
        Assert.Equal(0, Sys.Score(bad));
        // One bad, one warn and one info check together score 83.
        Assert.Equal(83, Sys.Score(new() { bad[0], new Sys.Check { status = "warn" }, new Sys.Check { status = "info" } }));
        var b = Sys.Bios(new SysInfo { BoardVendor = "ASUSTeK COMPUTER INC.", BiosDate = DateTime.Now.AddMonths(-30).ToString("yyyy-MM-dd") });
        // A 30-month-old BIOS on this board vendor gives warn with 30 months and a link containing
        // asus.com.
        Assert.Equal(("warn", 30), (b.level, b.months));
        Assert.Contains("asus.com", b.url);
        // A BIOS date that cannot be parsed gives -1 months.
        Assert.Equal(-1, Sys.Bios(new SysInfo { BiosDate = "bozuk" }).months);
    }

    [Fact]
    public void GpuTiers()
    {
        Assert.Equal("dusuk", Sys.GpuTier(new SysInfo { Gpu = "Intel(R) UHD Graphics 770", IntelOnly = true }));
        Assert.Equal("orta", Sys.GpuTier(new SysInfo { Gpu = "NVIDIA GeForce RTX 4060", VramMB = 8188 }));
        Assert.Equal("yuksek", Sys.GpuTier(new SysInfo { Gpu = "NVIDIA GeForce RTX 4080", VramMB = 16376 }));
    }

    [Fact]
    public void RunCapturesBothStreamsAndFailsSoftly()
    {
        // Exit code 3 is passed through, and stdout and stderr both end up in output.
        var r = Sys.Run("sh", "-c \"echo bir; echo iki >&2; exit 3\"", 5000);
        Assert.Equal(3, r.code);
        Assert.Contains("bir", r.output); Assert.Contains("iki", r.output);
        // A program that does not exist gives -1 and a message, not an exception.
        var m = Sys.Run("yok-boyle-program.exe", "", 5000);
        Assert.Equal(-1, m.code); Assert.NotEmpty(m.output);
        var sw = Stopwatch.StartNew();
        // The 300 ms timeout stops the 30 s sleep; -1 marks the timeout, and the call returns well
        // under 5 s.
        Assert.Equal(-1, Sys.Run("sleep", "30", 300).code);
        Assert.True(sw.ElapsedMilliseconds < 5000);
    }
}
