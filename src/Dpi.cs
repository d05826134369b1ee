// PLACEHOLDER
using System.Text.Json.Nodes;
namespace DortaNex;
internal static class Dpi
{
    public static JsonNode Status() => throw new NotImplementedException();
    public static JsonNode On(string? method, string? mode, bool dns) => throw new NotImplementedException();
    public static JsonNode Off() => throw new NotImplementedException();
    public static JsonNode Test() => throw new NotImplementedException();
    public static JsonNode RestartDiscord() => throw new NotImplementedException();
}
