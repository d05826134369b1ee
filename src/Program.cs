/*
 * Runs a single-instance Win32 window that hosts a WebView2 page and passes the page's JSON
 * commands to Bridge.Handle. Main claims a named mutex, installs a custom SynchronizationContext,
 * registers and shows a captionless DPI-scaled window, starts InitWebView and then pumps messages.
 * WndProc drains the Ctx queue on WM_APP, so awaits in InitWebView and OnMessage resume on the
 * window thread. InitWebView checks for the WebView2 runtime, installs it once from an embedded
 * setup if it is missing, then creates the controller, sizes it and loads Bridge.LoadPage. Page
 * messages come back through OnMessage and are answered through Reply, and startup failures end in
 * FatalWebView, which quits the loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace DortaNex;

internal static partial class Program
{
    private const int WM_DESTROY = 0x0002, WM_SIZE = 0x0005, WM_CLOSE = 0x0010, WM_APP = 0x8000, WM_GETMINMAXINFO = 0x0024;
    private const int WS_OVERLAPPEDWINDOW = 0x00CF0000, SW_SHOW = 5, CW_USEDEFAULT = unchecked((int)0x80000000);
    private const int WS_POPUP = unchecked((int)0x80000000), WS_CAPTION = 0x00C00000, WS_SYSMENU = 0x00080000, WS_MINIMIZEBOX = 0x00020000, WS_CLIPCHILDREN = 0x02000000;
    private const int WM_NCCALCSIZE = 0x0083, WM_NCLBUTTONDOWN = 0x00A1;
    /// <summary>
    /// Handle of the temporary STATIC child shown while the runtime installs; zero means none
    /// exists, which ShowStatus and HideStatus both test.
    /// </summary>
    private static IntPtr statusWnd;
    private static IntPtr hwnd;
    private static CoreWebView2Controller? ctl;
    private static CoreWebView2? web;
    /// <summary>
    /// One brush serves as the class background and as the WM_CTLCOLORSTATIC return value; it is
    /// created once at type initialization and kept for the life of the process.
    /// </summary>
    private static readonly IntPtr bgBrush = CreateSolidBrush(0x120D0B);
    /// <summary>
    /// Keeps InstallRuntime to a single attempt per process even if InitWebView ran again.
    /// </summary>
    private static bool triedInstall;
    private const string Wv2Page = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
    /// <summary>
    /// Queues callbacks on q and wakes the window with WM_APP, so async code that captured this
    /// context resumes inside WndProc on the message-loop thread. If hwnd is still zero, the item
    /// waits in q until a later WM_APP drains it.
    /// </summary>
    private sealed class Ctx : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? s)
        {
            q.Enqueue((d, s));
            if (hwnd != IntPtr.Zero) PostMessage(hwnd, WM_APP, IntPtr.Zero, IntPtr.Zero);
        }
        /// <summary>
        /// Send runs the callback at once on the calling thread instead of marshalling it to the
        /// window thread.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? s) => d(s);
    }

    // ---------- entry ----------
    [STAThread]
    private static void Main(string[] args)
    {
        // initialOwner true together with createdNew tells whether this process made the mutex;
        // the Global prefix makes the name visible across sessions, and the using disposes it when
        // Main exits.
        using var mutex = new System.Threading.Mutex(true, @"Global\DortaNex_Optimizer_Single", out var createdNew);
        try
        {
            if (!createdNew) return; // zaten çalışıyor
            if (args.Any(a => a.Equals("--bakim", StringComparison.OrdinalIgnoreCase)))
                Bridge.LaunchReason = "bakim";
            // Must be set before InitWebView runs, so its awaits capture Ctx instead of resuming
            // on thread-pool threads that must not touch the window or WebView2.
            SynchronizationContext.SetSynchronizationContext(new Ctx());
            // Migration and session setup run in the background so window creation is not delayed;
            // their failures are swallowed or only logged.
            Task.Run(() => {
                try { Tweaks.MigrateLegacy(); } catch { }
                try { Session.Init(); } catch (Exception ex) { Tweaks.Log("Oturum başlatılamadı: " + ex.Message); }
            });

            var hInst = GetModuleHandle(null!);
            // lpfnWndProc comes from the static wndProc field, so the delegate outlives the native
            // class registration.
            var wc = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
                hInstance = hInst,
                hCursor = LoadCursor(IntPtr.Zero, 32512),
                hIcon = LoadIcon(hInst, (IntPtr)32512),
                hbrBackground = bgBrush,
                lpszClassName = "DortaNexWnd",
            };
            wc.hIconSm = wc.hIcon;
            wc.style = 0x20000; // CS_DROPSHADOW
            RegisterClassEx(ref wc);

            // scale is system DPI over 96, so 144 DPI gives 1.5 and asks for a 1920x1200 window.
            float scale = GetDpiForSystem() / 96f;
            int reqW = (int)(1280 * scale), reqH = (int)(800 * scale);
            int scrW = GetSystemMetrics(0), scrH = GetSystemMetrics(1);
            // Clamps to 95% of screen width and 92% of height; for example 1366x768 at 96 DPI
            // keeps 1280 wide but cuts 800 to 706, and the window is then placed at 43,31.
            if (reqW > scrW * 0.95) reqW = (int)(scrW * 0.95);
            if (reqH > scrH * 0.92) reqH = (int)(scrH * 0.92);
            // Math.Max and Math.Min keep the rectangle on screen; the caption bits stay in the
            // style, while WM_NCCALCSIZE below removes the visible frame.
            hwnd = CreateWindowEx(0, "DortaNexWnd", "FPS GARAJI", WS_POPUP | WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX | WS_CLIPCHILDREN,
                Math.Max(0, (scrW - reqW) / 2), Math.Max(0, (scrH - reqH) / 2), Math.Min(reqW, scrW), Math.Min(reqH, scrH), IntPtr.Zero, IntPtr.Zero, hInst, IntPtr.Zero);

            // DWM: gölge, yuvarlak köşeler ve koyu tema
            try
            {
                var margins = new MARGINS { l = 0, r = 0, t = 0, b = 1 };
                // A one-pixel bottom margin lets DWM treat the frameless window as framed, for the
                // shadow named above; the surrounding try keeps startup going if these DWM calls
                // fail.
                DwmExtendFrameIntoClientArea(hwnd, ref margins);
                int corner = 2; DwmSetWindowAttribute(hwnd, 33, ref corner, 4); // yuvarlak köşe
                int dark = 1; DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
            }
            catch { }
            // FRAMECHANGED forces a new WM_NCCALCSIZE, so the custom client area is in place
            // before the window is first shown.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x27); // NOSIZE|NOMOVE|NOZORDER|FRAMECHANGED
            ShowWindow(hwnd, SW_SHOW); UpdateWindow(hwnd);
            // Not awaited: InitWebView reports its own errors through FatalWebView, and its
            // continuations run only once the loop below starts dispatching WM_APP.
            _ = InitWebView();

            // GetMessage returns 0 after PostQuitMessage (from WM_DESTROY or FatalWebView) and -1
            // on error; both end the loop and Main.
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
        finally { }
    }

    // ---------- windows ----------
    private static readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback d, object? s)> q = new();
    /// <summary>
    /// Holding the delegate in a static field stops the garbage collector from freeing it while
    /// Windows still calls the function pointer taken from it.
    /// </summary>
    private static WndProcDelegate wndProc = WndProc;                 // field delegate keeps alive
    private static IntPtr WndProc(IntPtr h, uint m, IntPtr w, IntPtr l)
    {
        switch (m)
        {
            // Runs every queued continuation in FIFO order; a single WM_APP may drain items from
            // several Post calls.
            case WM_APP:
                while (q.TryDequeue(out var x)) x.d(x.s);
                return IntPtr.Zero;
            case WM_NCCALCSIZE:
                // İstemci alanı tüm pencereyi kaplar
                if (w != IntPtr.Zero) return IntPtr.Zero;
                break;
            case WM_SIZE:
                Resize();
                return IntPtr.Zero;
            // Colours the install-status STATIC child with light text on the window background and
            // returns the shared brush for its background.
            case 0x0138: // WM_CTLCOLORSTATIC
                SetTextColor(w, 0x00F2EBE8);
                SetBkColor(w, 0x00120D0B);
                return bgBrush;
            // Raises the minimum drag size to 1000x660 scaled by DPI, e.g. 1500x990 at 144 DPI;
            // the structure is read, edited and written back in place.
            case WM_GETMINMAXINFO:
                var info = Marshal.PtrToStructure<MINMAXINFO>(l);
                float s = GetDpiForSystem() / 96f;
                info.minTrack.X = (int)(1000 * s); info.minTrack.Y = (int)(660 * s);
                Marshal.StructureToPtr(info, l, false);
                return IntPtr.Zero;
            case WM_DESTROY:
                // Overlay.Stop failures are ignored so shutdown always reaches PostQuitMessage.
                try { Overlay.Stop(); } catch { }
                PostQuitMessage(0);
                return IntPtr.Zero;
        }
        return DefWindowProc(h, m, w, l);
    }

    /// <summary>
    /// Sizes the WebView controller to the full client area; it does nothing until InitWebView sets
    /// ctl, which is why InitWebView calls it once itself.
    /// </summary>
    private static void Resize()
    {
        if (ctl == null) return;
        GetClientRect(hwnd, out var rc);
        ctl.Bounds = new System.Drawing.Rectangle(0, 0, rc.R - rc.L, rc.B - rc.T);
    }

    // ---------- webview init ----------
    private static bool RuntimeOk()
    {
        // Any non-empty version string counts as an installed runtime; an empty result or an
        // exception both read as false.
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString() is { Length: > 0 }; }
        catch { return false; }
    }

    /// <summary>
    /// Awaits resume through Ctx on the window thread, so the controller, its handler and the
    /// status window are touched only there.
    /// </summary>
    private static async Task InitWebView()
    {
        try
        {
            if (!RuntimeOk())
            {
                bool installed = false;
                // InstallRuntime runs on the thread pool so the window keeps processing messages
                // while the installer runs, for up to 15 minutes.
                if (!triedInstall) { triedInstall = true; ShowStatus("Microsoft WebView2 bileşeni kuruluyor, lütfen bekle..."); installed = await Task.Run(InstallRuntime); }
                if (!installed) { FatalWebView("WebView2 Runtime bulunamadı"); return; }
            }
            // The user data folder lives under Tweaks.Dir; a null first argument lets the
            // environment pick the installed runtime.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Tweaks.Dir, "WebView2"));
            ctl = await env.CreateCoreWebView2ControllerAsync(hwnd);
            web = ctl.CoreWebView2;
            web.WebMessageReceived += OnMessage;
            // Needed here because the WM_SIZE sent during window creation arrived while ctl was
            // still null.
            Resize();
            web.NavigateToString(Bridge.LoadPage());
            // The status label is removed only after the controller exists and navigation has
            // started.
            HideStatus();
        }
        catch (Exception ex) { FatalWebView(ex.Message); }
    }

    /// <summary>
    /// Creates the label on the first call, vertically centred with 40-pixel side margins and 140
    /// pixels high, with a DPI-scaled font; later calls only change its text.
    /// </summary>
    private static void ShowStatus(string text)
    {
        GetClientRect(hwnd, out var rc);
        if (statusWnd == IntPtr.Zero)
        {
            statusWnd = CreateWindowEx(0, "STATIC", text, 0x50000001,
                40, (rc.B - rc.T) / 2 - 60, rc.R - rc.L - 80, 140, hwnd, IntPtr.Zero, GetModuleHandle(null!), IntPtr.Zero);
            // The negative height requests a character height of 20 pixels at 96 DPI, or 30 at 144
            // DPI.
            IntPtr f = CreateFont(-(int)(20 * GetDpiForSystem() / 96f), 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
            SendMessage(statusWnd, 0x0030, f, (IntPtr)1);
        }
        else SetWindowText(statusWnd, text);
    }
    private static void HideStatus()
    {
        if (statusWnd != IntPtr.Zero) { DestroyWindow(statusWnd); statusWnd = IntPtr.Zero; }
    }
    /// <summary>
    /// Writes the setup program from Bridge resources to a temp folder and runs it silently;
    /// returns false when the resource is missing, the run passes 15 minutes, or any step throws.
    /// </summary>
    private static bool InstallRuntime()
    {
        try
        {
            byte[]? data = Bridge.Res("setup/MicrosoftEdgeWebview2Setup.exe");
            if (data == null) return false;
            string dir = Path.Combine(Path.GetTempPath(), "DortaNex");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");
            File.WriteAllBytes(exe, data);
            Tweaks.Log("WebView2 bulunamadı, Microsoft kurulum aracı çalıştırılıyor");
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "/silent /install")
            {
                UseShellExecute = false, CreateNoWindow = true
            })!;
            try
            {
                // On timeout the process is killed and the installer file is left in the temp
                // folder.
                if (!p.WaitForExit(15 * 60 * 1000)) { try { p.Kill(); } catch { } return false; }
                Tweaks.Log("WebView2 kurulum çıkış kodu: " + p.ExitCode);
                try { File.Delete(exe); } catch { }
                // Counts as success when the runtime is now detectable or the exit code is 0, so a
                // nonzero exit still passes if the runtime shows up.
                return RuntimeOk() || p.ExitCode == 0;
            }
            finally { p.Dispose(); }
        }
        catch (Exception ex) { Tweaks.Log("WebView2 kurulamadı: " + ex.Message); return false; }
    }

    /// <summary>
    /// Chooses one of three texts: Windows older than 10, runtime still missing, or runtime present
    /// but startup failed; the latter two include the detail and offer the download page.
    /// </summary>
    private static void FatalWebView(string detail)
    {
        bool oldOs = Environment.OSVersion.Version.Major < 10;
        string message = oldOs
            ? "FPS GARAJI Windows 10 veya Windows 11 gerektirir.\n\nBu bilgisayardaki Windows sürümü desteklenmiyor."
            : !RuntimeOk()
                ? "Uygulamanın arayüzü için gereken Microsoft WebView2 bileşeni kurulamadı.\n\nİnternet bağlantını kontrol edip uygulamayı tekrar aç; bileşen otomatik kurulur.\n\nYa da bileşeni Microsoft'un sayfasından elle kurabilirsin. Sayfa açılsın mı?\n\n(Detay: " + detail + ")"
                : "Uygulamanın arayüzü başlatılamadı. Bilgisayardaki Microsoft WebView2 bileşeni bozulmuş olabilir.\n\nMicrosoft'un sayfasından bileşeni yeniden kurmak sorunu çözer (oyunlarına ve ayarlarına dokunmaz). Sayfa açılsın mı?\n\n(Detay: " + detail + ")";
        // Evet seçilirse Microsoft'un WebView2 sayfası tarayıcıda açılır
        if (MessageBox(hwnd, message, "FPS GARAJI", (uint)(oldOs ? 0x10 : 0x34)) == 6)
        {
            // Shell execute hands the address to the default browser; any error is ignored because
            // the app is about to quit.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Wv2Page) { UseShellExecute = true }); }
            catch { }
        }
        // Ends the message loop in Main with exit code 1, whatever the user chose.
        PostQuitMessage(1);
    }

    /// <summary>
    /// An async void event handler: window commands run inline on the UI thread, and anything else
    /// runs Bridge.Handle on the thread pool and replies after resuming through Ctx. Messages whose
    /// source starts with http or file: are dropped with no reply.
    /// </summary>
    private static async void OnMessage(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? id = null;
        try
        {
            string src = e.Source ?? "";
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase) || src.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return;
            // Expects an object with id, cmd and args; a missing args becomes an empty object, and
            // a parse failure leads to an error reply with a null id.
            var msg = JsonNode.Parse(e.WebMessageAsJson)!;
            id = msg["id"]?.ToString();
            string? cmd = msg["cmd"]?.ToString();
            var args = msg["args"] ?? new JsonObject();
            // Releasing mouse capture and then sending a non-client button-down hands the drag
            // from the page's own title bar over to Windows.
            if (cmd == "win.drag") { ReleaseCapture(); SendMessage(hwnd, WM_NCLBUTTONDOWN, 2, IntPtr.Zero); Reply(id, true, new JsonObject()); return; }
            if (cmd == "win.min") { ShowWindow(hwnd, 6); Reply(id, true, new JsonObject()); return; }
            // WM_CLOSE is posted rather than sent, so this reply goes out before default handling
            // destroys the window and WM_DESTROY quits the loop.
            if (cmd == "win.close") { PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); Reply(id, true, new JsonObject()); return; }
            var data = await Task.Run(() => Bridge.Handle(cmd, args));
            Reply(id, true, data);
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message, so wrapped exceptions report their underlying
            // cause.
            Reply(id, false, new JsonObject { ["error"] = ex.InnerException?.Message ?? ex.Message });
        }
    }

    /// <summary>
    /// Sends an object with id, ok and data as a JSON string that the page must parse itself;
    /// relaxed escaping leaves Turkish letters unescaped. If web is null or posting throws, the
    /// reply is dropped.
    /// </summary>
    private static void Reply(string? id, bool ok, JsonNode data)
    {
        var obj = new JsonObject { ["id"] = id, ["ok"] = ok, ["data"] = data };
        try { web?.PostWebMessageAsString(obj.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })); }
        catch { }
    }

    // ---------- Win32 interop ----------
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowEx(int ex, string cls, string title, int style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] static extern bool UpdateWindow(IntPtr h);
    [DllImport("user32.dll")] static extern int GetMessage(out MSG m, IntPtr h, uint a, uint b);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] static extern IntPtr DispatchMessage(ref MSG m);
    [DllImport("user32.dll")] static extern void PostQuitMessage(int c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr DefWindowProc(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll", EntryPoint = "LoadCursor")] static extern IntPtr LoadCursor(IntPtr i, int id);
    [DllImport("user32.dll", EntryPoint = "LoadIcon")] static extern IntPtr LoadIcon(IntPtr i, IntPtr id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int MessageBox(IntPtr h, string t, string c, uint f);
    [DllImport("user32.dll")] static extern uint GetDpiForSystem();
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int i);
    [DllImport("kernel32.dll")] static extern IntPtr GetModuleHandle(string n);
    [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(int c);
    [DllImport("gdi32.dll")] static extern int SetTextColor(IntPtr dc, int c);
    [DllImport("gdi32.dll")] static extern int SetBkColor(IntPtr dc, int c);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateFont(int h, int w, int e, int o, int weight, uint i, uint u, uint so, uint cs, uint op, uint cp, uint q, uint pf, string face);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr h, string t);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr a, int x, int y, int cx, int cy, uint f);
    [DllImport("Dwmapi.dll")]
    static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);
    [DllImport("Dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int s);

    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS { public int l, r, t, b; }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    /// <summary>
    /// Field order must match the native MINMAXINFO; minTrack is the fourth point, the one
    /// WM_GETMINMAXINFO edits.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO { public POINT r, maxSize, maxPos, minTrack, maxTrack; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public int px, py; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int L, T, R, B; }

    /// <summary>
    /// Sequential layout with LPWStr strings mirrors the native class record; cbSize is filled from
    /// Marshal.SizeOf so it matches this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public IntPtr hInstance, hIcon, hCursor, hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszClassName;
        public IntPtr hIconSm;
    }
    private delegate IntPtr WndProcDelegate(IntPtr h, uint m, IntPtr w, IntPtr l);
}
