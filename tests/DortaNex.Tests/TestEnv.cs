/*
 * Prepares one isolated environment for the whole test assembly and offers helpers that drive
 * commands through Bridge.Handle. The static fields create the temporary HOME and start the local
 * licence server when the class is first touched. The module initializer then points environment
 * variables at them before any test runs. Test parallelization is turned off for the whole
 * assembly, since all tests share these variables and files.
 */
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DortaNex.Tests;

/// <summary>
/// Runs before any project code: a temporary HOME (data folder, Desktop, TMPDIR), the licence
/// server stand-in on 127.0.0.1 as FPSG_LIC_URL, and stubs/bin first on PATH.
/// </summary>
internal static class TestEnv
{
    /// <summary>
    /// The repo root comes from an assembly metadata entry keyed Repo; First throws if that entry
    /// is absent.
    /// </summary>
    public static readonly string Repo = typeof(TestEnv).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Repo").Value!;
    public static readonly string Home = Directory.CreateTempSubdirectory("dnx_test_").FullName;
    public static readonly string ShellLog = Path.Combine(Home, "shell.log");
    public static readonly string Duyuru = Path.Combine(Home, "duyuru.json");
    public static readonly string Tickets = Path.Combine(Home, "talepler");
    public static readonly string ServerUrl = StartServer();

    [ModuleInitializer]
    internal static void Init()
    {
        // The XDG variables are cleared so that path lookups fall back to the temporary HOME.
        foreach (var v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_DESKTOP_DIR" }) Environment.SetEnvironmentVariable(v, null);
        Environment.SetEnvironmentVariable("HOME", Home);
        foreach (var d in new[] { "Desktop", ".local/share", "tmp" }) Directory.CreateDirectory(Path.Combine(Home, d));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Home, "tmp"));
        Environment.SetEnvironmentVariable("FPSG_LIC_URL", ServerUrl);
        Environment.SetEnvironmentVariable("FPSG_SHELL_LOG", ShellLog);
        // The stubs folder is put at the front of PATH, so its executables are found before others
        // of the same name; ':' is the Unix path separator.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, which is read back and then released for
    /// the server to use.
    /// </summary>
    public static int FreePort() { var t = new TcpListener(System.Net.IPAddress.Loopback, 0); t.Start(); int p = ((System.Net.IPEndPoint)t.LocalEndpoint).Port; t.Stop(); return p; }

    /// <summary>
    /// This runs during static field setup, so the server is already listening when Init publishes
    /// its URL.
    /// </summary>
    static string StartServer()
    {
        int port = FreePort();
        DortaNex.Stubs.LicServer.Start(port, Duyuru, Tickets);
        return "http://127.0.0.1:" + port;
    }

    /// <summary>Runs a command the way the page does.</summary>
    public static JsonNode? Call(string cmd, string args = "{}") => Bridge.Handle(cmd, JsonNode.Parse(args));

    /// <summary>The error text a command answers (it must throw).</summary>
    public static string Error(string cmd, string args = "{}") => Assert.ThrowsAny<Exception>(() => Call(cmd, args)).Message;
}
