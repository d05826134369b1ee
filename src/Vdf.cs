// PLACEHOLDER
namespace DortaNex;
internal class Vdf
{
    public string Key = "";
    public string? Value;
    public List<Vdf> Kids = new();
    public bool IsNode => Value == null;
    public static Vdf Parse(string text) => throw new NotImplementedException();
    public Vdf? Get(string key) => throw new NotImplementedException();
    public Vdf GetOrAdd(string key) => throw new NotImplementedException();
    public string? Str(string key) => throw new NotImplementedException();
    public string Serialize() => throw new NotImplementedException();
}
