using System.Reflection;
using Xunit;

namespace DortaNex.Tests;

public class LicenseTests
{
    /// <summary>
    /// A well-formed key, so refusals come from the server or the back-off, not from the format
    /// check.
    /// </summary>
    const string Key = "FPSG-ABCDE-FGHJK-LMNPQ";

    static void ResetBackoff()
    {
        typeof(License).GetField("fails", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
        typeof(License).GetField("lastFail", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);
    }

    [Fact]
    public void StatusIsInactiveAndRemoveNeedsPremium()
    {
        Assert.False(TestEnv.Call("lic.status")!["active"]!.GetValue<bool>());
        Assert.StartsWith("PREMIUM_GEREKLI", TestEnv.Error("lic.remove"));
    }

    [Fact]
    public void ActivateIsRefusedAndBacksOff()
    {
        ResetBackoff();
        Assert.Contains("FPSG-XXXXX", TestEnv.Error("lic.activate", "{\"key\":\"abc\"}"));
        // Right after one failed attempt, even a well-formed key is refused with "Çok fazla
        // deneme" before reaching the server.
        Assert.StartsWith("Çok fazla deneme", TestEnv.Error("lic.activate", $"{{\"key\":\"{Key}\"}}"));
        ResetBackoff();
        Assert.Equal("Bu key geçersiz.", TestEnv.Error("lic.activate", $"{{\"key\":\"{Key}\"}}"));
        ResetBackoff();
        Assert.StartsWith("Onay kodu bu key", TestEnv.Error("lic.manual", $"{{\"key\":\"{Key}\",\"code\":\"{new string('A', 88)}\"}}"));
        ResetBackoff();
    }

    [Fact]
    public void VersionGateBlocksPremiumOnly()
    {
        try
        {
            // A minimum version of 9.1 is above 2.0.0, so the gate reports outdated.
            File.WriteAllText(TestEnv.Duyuru, "{\"ok\":true,\"minSurum\":\"9.1\",\"duyurular\":[{\"baslik\":\"Yeni sürüm\",\"metin\":\"Güncelle\",\"tarih\":\"2026-12-01\"}]}");
            Assert.True(TestEnv.Call("gate.state")!["outdated"]!.GetValue<bool>());
            // gpu.tier is blocked with GUNCELLE_GEREKLI, while ui.flag and duyuru.list still
            // answer.
            Assert.StartsWith("GUNCELLE_GEREKLI", TestEnv.Error("gpu.tier"));
            Assert.NotNull(TestEnv.Call("ui.flag"));
            Assert.Equal("Yeni sürüm", TestEnv.Call("duyuru.list")!["duyurular"]![0]!["baslik"]!.ToString());
        }
        finally { File.Delete(TestEnv.Duyuru); TestEnv.Call("gate.state"); }
        Assert.False(Surum.Blocked);
    }

    [Fact]
    public void SupportTicketGetsIdOrServerError()
    {
        Assert.NotNull(TestEnv.Call("support.send", "{\"kind\":\"sorun\",\"note\":\"Oyun donuyor\",\"sys\":false}")!["id"]);
        // A note of only whitespace is refused with the server's own "Sorunu kısaca yaz" message.
        Assert.StartsWith("Sorunu kısaca yaz", TestEnv.Error("support.send", "{\"kind\":\"sorun\",\"note\":\" \",\"sys\":false}"));
    }

    [Fact]
    public void LicNetFallsThroughToNextUrl()
    {
        try
        {
            // The first URL is a free port with nothing listening, so Send must try the next URL
            // after the semicolon.
            Environment.SetEnvironmentVariable("FPSG_LIC_URL", $"http://127.0.0.1:{TestEnv.FreePort()};{TestEnv.ServerUrl}");
            Assert.Equal(200, LicNet.Send("/duyuru").status);
        }
        finally { Environment.SetEnvironmentVariable("FPSG_LIC_URL", TestEnv.ServerUrl); }
    }
}
