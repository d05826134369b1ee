using System.Text.Json;
using System.Text.Json.Nodes;

namespace DortaNex;

// Sürüm kapısı: /duyuru'nun minSurum'una göre Premium (sunucu uçları) kapısı.
internal static class Surum
{
    private static readonly Version Cur = typeof(Surum).Assembly.GetName().Version ?? new Version(2, 0, 0);
    private static string min = "";
    private static int state;        // 0 bilinmiyor · 1 güncel · 2 desteklenmiyor
    private static readonly object L = new();

    public static bool Blocked => state == 2;

    // minSurum ("2.1.0") → Version.Parse ister "major.minor[.build[.revision]]"; yarım değeri yamayalım
    private static string Pad(string v)
    {
        v = (v ?? "").Trim();
        // A bare major such as "2" becomes "2.0", since Version.TryParse rejects a single
        // component.
        return v.Contains('.') ? v : v + ".0";
    }

    public static void Refresh()
    {
        try
        {
            (int st, string resp) = LicNet.Send("/duyuru", null, 8);
            // A non-200 answer leaves state untouched; it starts at 0, so Premium stays open until
            // a valid answer blocks it.
            if (st != 200) return;                    // API'ye ulaşılamıyor → önceki karar sürer
            var n = JsonNode.Parse(resp);
            string def = n?["minSurum"]?.ToString();
            lock (L)
            {
                if (string.IsNullOrWhiteSpace(def)) { state = 1; min = ""; return; }
                // A malformed minSurum clears the block but keeps the previous min text.
                if (!Version.TryParse(Pad(def), out var mn)) { state = 1; return; }   // bozuk alan → kilitlemeyelim
                min = def;
                int st2 = Cur < mn ? 2 : 1;
                // Logs only on the change into unsupported, not on every refresh.
                if (st2 == 2 && state != 2)
                    Tweaks.Log($"Sürüm {Cur.ToString(3)} artık desteklenmiyor (en az {def}); Premium güncellemeye kadar kapalı.");
                state = st2;
            }
        }
        catch { }                                     // ağ hatası sessiz: kapı olduğu gibi kalsın
    }

    public static JsonNode State() => new JsonObject { ["outdated"] = Blocked, ["min"] = min, ["current"] = Cur.ToString(3) };
}
