// PLACEHOLDER
using System.Text.Json.Nodes;
namespace DortaNex;
internal static class Cleaner
{
    public static JsonNode StartupJson() => throw new NotImplementedException();
    public static JsonNode StartupDisable(List<string> keys, bool rpDone) => throw new NotImplementedException();
    public static JsonNode Sizes() => throw new NotImplementedException();
    public static JsonNode Run(string kind) => throw new NotImplementedException();
    public static JsonNode Repair(string kind) => throw new NotImplementedException();
}
