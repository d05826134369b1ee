/*
 * Checks game listing and Steam data on a machine without Steam, and the VDF parser through a full
 * round trip. Private statics of Games and Steam are read or replaced by reflection so their logic
 * can run on hand-made data.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;

namespace DortaNex.Tests;

public class GamesTests
{
    [Fact]
    public void ListIsEmptyWithoutSteam()
    {
        // The exact JSON is compared, so no other fields may appear when Steam is absent.
        Assert.Equal("{\"steam\":false,\"games\":[]}", TestEnv.Call("games.list", "{\"refresh\":true}")!.ToJsonString());
        Assert.Equal("Bu oyun listede yok.", TestEnv.Error("games.launch", "{\"id\":\"steam730\"}"));
        // An appid containing "../" gives a null uri instead of a path.
        Assert.Null(TestEnv.Call("games.cover", "{\"appid\":\"730/../1\",\"kind\":\"header\"}")!["uri"]);
    }

    [Fact]
    public void ByExeMatchesExeOrDir()
    {
        var cache = typeof(Games).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Replaces the private game cache with two entries, one matched by Exe and one by Dir.
        // Setting it to null in finally leaves the cache to be rebuilt.
        cache.SetValue(null, new List<GameEntry> {
            new() { Id = "valorant", Name = "VALORANT", Exe = @"C:\Riot\VALORANT\v.exe" },
            new() { Id = "steam730", Name = "Counter-Strike 2", Dir = @"D:\Steam\common\CS2" } });
        try
        {
            Assert.Equal("VALORANT", Games.ByExe(@"C:\Riot\VALORANT\v.exe")?.Name);
            // A Dir entry matches any exe below that folder, with case ignored.
            Assert.Equal("Counter-Strike 2", Games.ByExe(@"d:\steam\COMMON\cs2\game\bin\cs2.exe")?.Name);
            Assert.Null(Games.ByExe(@"C:\Windows\notepad.exe"));
            Assert.Null(Games.ByExe(null));
        }
        finally { cache.SetValue(null, null); }
    }

    [Fact]
    public void PresetsCoverKnownGamesAndPassApplyRule()
    {
        var presets = JsonNode.Parse(Bridge.Res("data/steam_presets.json")!)!.AsArray();
        var known = ((string Name, string AppId, string Exe)[])typeof(Steam).GetField("KnownExes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Both sorted lists are compared, so each known appid needs exactly one preset and no
        // extras.
        Assert.Equal(known.Select(k => k.AppId).Order(), presets.Select(p => p!["appid"]!.ToString()).Order());
        // Launch options must not contain CR, LF, double quote, &, |, <, >, ^, %, backtick or
        // semicolon.
        Assert.All(presets, p => Assert.DoesNotMatch(@"[\r\n""&|<>^%`;]", p!["options"]!.ToString()));
        var games = Steam.ListJson(presets)["games"]!.AsArray();
        Assert.Equal(presets.Count, games.Count);
        Assert.All(games, g => Assert.False((bool)g!["installed"]!));
    }

    [Fact]
    public void VdfRoundTripKeepsKeysValuesNesting()
    {
        // The input has a comment line, escaped backslashes and quotes in a value, and an unquoted
        // block.
        var v = Vdf.Parse("// yorum\n\"UserLocalConfigStore\"\n{\n\t\"apps\"\n\t{\n\t\t\"730\"\n\t\t{\n\t\t\t\"LaunchOptions\"\t\t\"-high\"\n\t\t}\n\t}\n\t\"path\"\t\t\"C:\\\\Steam \\\"x\\\"\"\n\tbare { k v }\n}\n");
        // Lookups ignore case, so "userlocalconfigstore" finds "UserLocalConfigStore".
        var u = v.Get("userlocalconfigstore")!;
        Assert.Equal("C:\\Steam \"x\"", u.Str("PATH"));
        u.Get("apps")!.Get("730")!.Get("LaunchOptions")!.Value = "-novid";
        u.GetOrAdd("apps").GetOrAdd("570").Kids.Add(new Vdf { Key = "LaunchOptions", Value = "+fps_max 0" });
        var w = Vdf.Parse(v.Serialize());
        // Serialize, parse and serialize again must give identical text, including the escapes and
        // the added 570 block.
        Assert.Equal(v.Serialize(), w.Serialize());
        var apps = w.Get("UserLocalConfigStore")!.Get("apps")!;
        Assert.Equal(("-novid", "+fps_max 0"), (apps.Get("730")!.Str("LaunchOptions"), apps.Get("570")!.Str("LaunchOptions")));
        Assert.Equal("C:\\Steam \"x\"", w.Get("UserLocalConfigStore")!.Str("path"));
        Assert.Equal("v", w.Get("UserLocalConfigStore")!.Get("bare")!.Str("k"));
        Assert.True(apps.IsNode);
        Assert.Null(w.Get("yok"));
    }
}
