// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core) off Windows, with only the members
// the program calls. Instead of drawing the page in the window it serves the navigated page on
// http://127.0.0.1:<FPSG_UI_PORT, default 8765>/ to any browser. An injected script gives the page
// window.chrome.webview: postMessage is an HTTP POST to /msg, and 'message' listeners get each
// PostWebMessageAsString string as event.data through server-sent events on /events.
using System.Drawing;
using System.Net;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => "1.0.0.0-stub";
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) => Task.FromResult(new CoreWebView2Environment());
    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow) => Task.FromResult(new CoreWebView2Controller());
}

public class CoreWebView2Controller
{
    public Rectangle Bounds { get; set; }
    /// <summary>Messages from the page are raised on the context that created the controller.</summary>
    public CoreWebView2 CoreWebView2 { get; } = new(SynchronizationContext.Current ?? new());
}

public class CoreWebView2
{
    const string Script = "<script>(()=>{const es=new EventSource('/events');let ok;const ready=new Promise(r=>ok=r);es.onopen=()=>ok();"
        + "(window.chrome??={}).webview={postMessage:m=>ready.then(()=>fetch('/msg',{method:'POST',body:JSON.stringify(m)})),"
        + "addEventListener:(t,f)=>es.addEventListener(t,f)};})();</script>";
    readonly SynchronizationContext ctx;
    readonly List<Stream> streams = new();
    string page = "";
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    internal CoreWebView2(SynchronizationContext ctx)
    {
        this.ctx = ctx;
        string url = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("FPSG_UI_PORT") ?? "8765"}/";
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        new Thread(() => { while (true) { try { Serve(l.GetContext()); } catch { } } }) { IsBackground = true }.Start();
        Console.WriteLine("Arayüz adresi (tarayıcıda aç): " + url);
    }

    void Serve(HttpListenerContext c)
    {
        var r = c.Response;
        if (c.Request.HttpMethod == "POST")
        {
            string json = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            ctx.Post(_ => WebMessageReceived?.Invoke(this, new() { Source = "about:blank", WebMessageAsJson = json }), null);
            r.StatusCode = 204; r.Close();
        }
        else if (c.Request.Url!.AbsolutePath == "/events")
        {
            // The stream stays open; the comment line sends the headers so the page's EventSource opens.
            r.ContentType = "text/event-stream"; r.SendChunked = true;
            lock (streams) { Write(r.OutputStream, ": ok\n\n"); streams.Add(r.OutputStream); }
        }
        else
        {
            var b = Encoding.UTF8.GetBytes(page);
            r.ContentType = "text/html; charset=utf-8";
            r.OutputStream.Write(b); r.Close();
        }
    }

    static void Write(Stream s, string text) { s.Write(Encoding.UTF8.GetBytes(text)); s.Flush(); }

    public void NavigateToString(string htmlContent)
    {
        int i = htmlContent.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
        page = htmlContent.Insert(i < 0 ? 0 : i + 6, Script);
    }

    /// <summary>Sends to every open page; a page that has gone is dropped.</summary>
    public void PostWebMessageAsString(string webMessageAsString)
    {
        string ev = "data: " + webMessageAsString.Replace("\n", "\ndata: ") + "\n\n";
        lock (streams) streams.RemoveAll(s => { try { Write(s, ev); return false; } catch { return true; } });
    }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; init; } = "";
    public string WebMessageAsJson { get; init; } = "";
}
