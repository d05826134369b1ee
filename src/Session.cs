// PLACEHOLDER
using System.Text.Json.Nodes;
namespace DortaNex;
internal static class Session
{
    public static void Init() { }
    public static JsonNode Status() => throw new NotImplementedException();
    public static JsonNode Set(JsonNode a) => throw new NotImplementedException();
}
