// Stand-in for the vendor's licence and support server (LicNet's /activate, /duyuru, /destek),
// listening on 127.0.0.1 only. Usage: LicServer --port N [--duyuru file.json] [--dir ticket-folder]
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace DortaNex.Stubs;

public static class LicServer
{
    public static void Main(string[] args)
    {
        string? Arg(string n) { int i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
        Start(int.Parse(Arg("--port") ?? "8787"), Arg("--duyuru"), Arg("--dir") ?? Path.Combine(Path.GetTempPath(), "licserver"));
        Console.WriteLine("Lisans sunucusu yerine geçen sunucu: http://127.0.0.1:" + (Arg("--port") ?? "8787"));
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Serves on a background thread; /duyuru re-reads its file on every request.</summary>
    public static HttpListener Start(int port, string? duyuruFile, string ticketDir)
    {
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        Directory.CreateDirectory(ticketDir);
        new Thread(() => { while (l.IsListening) { try { Serve(l.GetContext(), duyuruFile, ticketDir); } catch { } } }) { IsBackground = true }.Start();
        return l;
    }

    static readonly object L = new();

    static void Serve(HttpListenerContext c, string? duyuruFile, string dir)
    {
        string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
        string path = c.Request.Url!.AbsolutePath.TrimEnd('/');
        (int st, string resp) = (c.Request.HttpMethod, path) switch
        {
            ("POST", "/activate") => (403, "{\"ok\":false,\"error\":\"invalid\"}"),
            ("GET", "/duyuru") => (200, duyuruFile != null && File.Exists(duyuruFile) ? File.ReadAllText(duyuruFile) : "{\"ok\":true,\"minSurum\":\"\",\"duyurular\":[]}"),
            ("POST", "/destek") => Ticket(body, dir),
            _ => (404, "{\"ok\":false,\"error\":\"bulunamadı\"}"),
        };
        var b = Encoding.UTF8.GetBytes(resp);
        c.Response.StatusCode = st;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.OutputStream.Write(b);
        c.Response.Close();
    }

    static (int, string) Ticket(string body, string dir)
    {
        JsonNode? t;
        try { t = JsonNode.Parse(body); } catch { t = null; }
        if (t == null) return (400, "{\"ok\":false,\"error\":\"Talep okunamadı.\"}");
        if (t["kind"]?.ToString() == "sorun" && string.IsNullOrWhiteSpace(t["note"]?.ToString()))
            return (400, "{\"ok\":false,\"error\":\"Sorunu kısaca yaz; boş bildirim gönderilemez.\"}");
        lock (L)
        {
            int id = Directory.GetFiles(dir, "talep_*.json").Length + 1;
            File.WriteAllText(Path.Combine(dir, $"talep_{id}.json"), body);
            return (200, "{\"ok\":true,\"id\":" + id + "}");
        }
    }
}
