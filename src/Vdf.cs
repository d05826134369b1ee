using System.Text;
using System.Text.RegularExpressions;
namespace DortaNex;

/// <summary>Valve KeyValues metni (libraryfolders.vdf, appmanifest, localconfig.vdf)</summary>
internal class Vdf
{
    public string Key = "";
    public string? Value;
    public List<Vdf> Kids = new();
    public bool IsNode => Value == null;

    /// <summary>
    /// Returns a keyless root whose kids are the top-level entries. Quoted and bare tokens are read,
    /// `//` comments skipped; only \\ and \" are unescaped, other backslashes stay as written.
    /// </summary>
    public static Vdf Parse(string text)
    {
        var stack = new Stack<Vdf>();
        stack.Push(new Vdf());
        string? key = null;
        foreach (Match m in Regex.Matches(text, @"""((?:\\.|[^""\\])*)""|//[^\n]*|[{}]|[^\s{}""]+"))
        {
            var t = m.Value;
            if (t.StartsWith("//")) continue;
            if (!m.Groups[1].Success && t == "{") { var n = new Vdf { Key = key ?? "" }; stack.Peek().Kids.Add(n); stack.Push(n); key = null; }
            else if (!m.Groups[1].Success && t == "}") { if (stack.Count > 1) stack.Pop(); }
            else
            {
                if (m.Groups[1].Success) t = Regex.Replace(m.Groups[1].Value, @"\\([\\""])", "$1");
                if (key == null) key = t;
                else { stack.Peek().Kids.Add(new Vdf { Key = key, Value = t }); key = null; }
            }
        }
        return stack.Last();
    }

    public Vdf? Get(string key) => Kids.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));

    public Vdf GetOrAdd(string key)
    {
        var n = Get(key);
        if (n == null) Kids.Add(n = new Vdf { Key = key });
        return n;
    }

    public string? Str(string key) => Get(key)?.Value;

    /// <summary>Writes the kids (the root itself has no key), Steam's layout: tab indent, two tabs before a value.</summary>
    public string Serialize()
    {
        var b = new StringBuilder();
        Write(b, 0);
        return b.ToString();
    }

    void Write(StringBuilder b, int depth)
    {
        var t = new string('\t', depth);
        foreach (var k in Kids)
            if (k.IsNode) { b.Append(t).Append(Q(k.Key)).Append('\n').Append(t).Append("{\n"); k.Write(b, depth + 1); b.Append(t).Append("}\n"); }
            else b.Append(t).Append(Q(k.Key)).Append("\t\t").Append(Q(k.Value!)).Append('\n');
    }

    static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
