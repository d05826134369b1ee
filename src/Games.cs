// PLACEHOLDER
using System.Text.Json.Nodes;
namespace DortaNex;
internal static class Games
{
    public static List<GameEntry> List(bool refresh) => new();
    public static GameEntry? ByExe(string? exe) => null;
    public static JsonNode ListJson(bool refresh) => throw new NotImplementedException();
    public static JsonNode Launch(string id) => throw new NotImplementedException();
    public static byte[]? SteamCover(string? appid, string kind) => null;
}
