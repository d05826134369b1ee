using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace DortaNex.Tests;

public class ProgramTests
{
    /// <summary>
    /// Runs the built program (Win32 loop, mutex) as a child with a page-less client: a posted
    /// app.init comes back through OnMessage and Reply, and win.close ends the message loop.
    /// </summary>
    [Fact]
    public async Task InitIsAnsweredAndCloseEndsLoop()
    {
        int port = TestEnv.FreePort();
        var psi = new ProcessStartInfo("dotnet", "DortaNex.dll") { WorkingDirectory = AppContext.BaseDirectory };
        psi.Environment["FPSG_LIC_URL"] = TestEnv.ServerUrl;
        psi.Environment["FPSG_UI_PORT"] = port.ToString();
        using var p = Process.Start(psi)!;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            Stream? events = null;
            // Retries for up to about 20 s, 200 ms apart, while the child starts listening.
            for (int i = 0; events == null && i < 100; i++)
                try { events = await http.GetStreamAsync("events"); } catch (HttpRequestException) { await Task.Delay(200); }
            var sse = new StreamReader(events!);
            Assert.Contains("const LOGO=", await http.GetStringAsync("/"));
            await http.PostAsync("msg", new StringContent("{\"id\":\"7\",\"cmd\":\"app.init\",\"args\":{}}"));
            string? line;
            // Skips the ": ok" comment and blank lines until the first data line. Each read gives
            // up after 20 s.
            while ((line = await sse.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20))) is { } && !line.StartsWith("data: ")) { }
            // Drops the six characters of "data: " to get the reply JSON.
            var r = JsonNode.Parse(line![6..])!;
            Assert.Equal("7", r["id"]!.ToString());
            Assert.True((bool)r["ok"]!);
            Assert.Equal("2.0.0", r["data"]!["version"]!.ToString());
            await http.PostAsync("msg", new StringContent("{\"id\":\"8\",\"cmd\":\"win.close\"}"));
            // win.close must end the child within 5 s with exit code 0. Otherwise finally kills
            // it.
            Assert.True(p.WaitForExit(5000));
            Assert.Equal(0, p.ExitCode);
        }
        finally { if (!p.HasExited) p.Kill(); }
    }
}
