/*
 * Exercises the DPI and temperature commands through TestEnv.Call, the same dispatcher the page
 * uses, and checks both the returned JSON and the effects on disk. Engine launches are seen by
 * reading the shell log that FPSG_SHELL_LOG points at, and saved state lives in dpi.json under
 * Tweaks.Dir. Tests that can start the engine or write state clean up in finally blocks, because
 * every test shares one HOME and runs one after another.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace DortaNex.Tests;

public class TempDpiTests
{
    static string State => Path.Combine(Tweaks.Dir, "dpi.json");
    /// <summary>
    /// Only lines that begin with the engine executable count, so other logged commands don't
    /// change the before and after counts; a missing log gives an empty array.
    /// </summary>
    static string[] EngineLines() => File.Exists(TestEnv.ShellLog) ? File.ReadAllLines(TestEnv.ShellLog).Where(l => l.StartsWith("goodbyedpi.exe")).ToArray() : [];

    [Fact]
    public void StatusWithoutState()
    {
        var s = TestEnv.Call("dpi.status")!;
        // With no dpi.json, status reports off and not running, while engine is still expected to
        // be true.
        Assert.Equal((false, false, true), ((bool)s["on"]!, (bool)s["running"]!, (bool)s["engine"]!));
    }

    [Fact]
    public void UnknownMethodOrModeStartsNothing()
    {
        // The count is taken first because the log is shared with other tests; the check at the
        // end proves neither rejected call added a launch.
        int n = EngineLines().Length;
        Assert.StartsWith("Bilinmeyen DPI yöntemi", TestEnv.Error("dpi.on", """{"method":"7"}"""));
        Assert.StartsWith("Bilinmeyen kapsam", TestEnv.Error("dpi.on", """{"mode":"hepsi"}"""));
        Assert.Equal(n, EngineLines().Length);
        // Rejected input must also leave no saved state behind.
        Assert.False(File.Exists(State));
    }

    [Fact]
    public void OnStartsEngineAndOffEndsIt()
    {
        try
        {
            var s = TestEnv.Call("dpi.on", """{"method":"5","mode":"discord","dns":true}""")!;
            Assert.Equal((true, true, "5", "discord", true), ((bool)s["on"]!, (bool)s["running"]!, s["method"]!.ToString(), s["mode"]!.ToString(), (bool)s["dns"]!));
            var bl = Path.Combine(AppContext.BaseDirectory, "dpi", "discord.txt");
            Assert.Contains("discord.com", File.ReadAllLines(bl));
            // The launch line turns the method into a flag and passes the absolute path of the
            // mode's list file, e.g. method 5 gives -5.
            Assert.Equal("goodbyedpi.exe -5 --blacklist " + bl, EngineLines().Last());
            var saved = JsonNode.Parse(File.ReadAllText(State))!;
            // With dns set to true, the saved state holds a secureDns.adapters entry.
            Assert.NotNull(saved["secureDns"]?["adapters"]);
            int pid = (int)saved["pid"]!;
            s = TestEnv.Call("dpi.off")!;
            Assert.Equal((false, false), ((bool)s["on"]!, (bool)s["running"]!));
            Assert.False(File.Exists(State));
            // GetProcessById throws ArgumentException when no process has that id, which proves
            // that off ended the saved process.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        }
        finally { Dpi.Off(); }
    }

    [Fact]
    public void SavedPidGoneOrReusedIsNotRunning()
    {
        // Starting and waiting for a short-lived process yields a pid that no longer belongs to a
        // running program.
        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        try
        {
            // A pid now held by another program (this one) is not the engine either.
            foreach (var pid in new[] { gone.Id, Environment.ProcessId })
            {
                Directory.CreateDirectory(Tweaks.Dir);
                File.WriteAllText(State, $$"""{"pid":{{pid}},"method":"9","mode":"tum","dns":false}""");
                var s = TestEnv.Call("dpi.status")!;
                // In both cases status still reports on from the saved file, but running is false,
                // and the mode is read back from that state.
                Assert.Equal((true, false, "tum"), ((bool)s["on"]!, (bool)s["running"]!, s["mode"]!.ToString()));
            }
        }
        finally { File.Delete(State); }
    }

    [Fact]
    public void TempHasNoSourceAndInstallNeedsWinget()
    {
        // This machine has neither a CPU sensor in /sys (the LHM stand-in) nor WMI.
        var s = TestEnv.Call("temp.status")!;
        // A temp of -1 and a null src mean no temperature source was found.
        Assert.Equal((-1, null, false, false), ((int)s["temp"]!, s["src"]?.ToString(), (bool)s["driver"]!, (bool)s["winget"]!));
        Assert.StartsWith("Bu Windows'ta winget", TestEnv.Error("temp.install"));
    }
}
