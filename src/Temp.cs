// PLACEHOLDER
using System.Text.Json.Nodes;
namespace DortaNex;
internal static class Temp
{
    public static (int temp, string? src) Cpu() => (-1, null);
    public static JsonNode Status() => throw new NotImplementedException();
    public static JsonNode Install() => throw new NotImplementedException();
}
