/*
 * Shows a small always-on-top, click-through window over a chosen process. The window reports
 * frames per second, a 1% low figure, the average frame time and CPU/GPU load. Start launches two
 * background threads that share static state. An ETW worker records present timestamps for the
 * target process into the locked frames list. An STA UI thread turns that list into three text
 * lines on a 500 ms timer and repaints. Stop, a watchdog that sees the game exit, or the window
 * closing each clear running, which the other thread then acts on.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace DortaNex;

/// <summary>
/// Oyun üstü FPS + ham kare süresi göstergesi. Kareleri ETW sağlayıcılarından dinler.
/// </summary>
internal static class Overlay
{
    // ---- Win32 ----
    private const int WS_POPUP = unchecked((int)0x80000000);
    /// <summary>
    /// Extended styles for the overlay: layered plus transparent lets mouse input pass through to
    /// the game, topmost keeps it above, toolwindow keeps it off the taskbar and noactivate stops
    /// it from taking focus.
    /// </summary>
    private const int WS_EX_LAYERED = 0x80000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOPMOST = 0x8,
        WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x8000000;
    private const uint WM_PAINT = 0x000F, WM_TIMER = 0x0113, WM_CLOSE = 0x0010, WM_DESTROY = 0x0002;
    private const uint LWA_ALPHA = 0x2;

    /// <summary>
    /// Sequential layout with Unicode strings matches the native window class structure; cbSize
    /// must hold its marshalled size before RegisterClassEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszMenuName;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpszClassName;
        public nint hIconSm;
    }
    [StructLayout(LayoutKind.Sequential)] private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int px, py; }
    [StructLayout(LayoutKind.Sequential)] private struct PAINTSTRUCT { public nint hdc; public bool fErase; public RECT rc; public bool fRestore, fIncUpdate; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] r; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }

    private delegate nint WndProcD(nint h, uint m, nint w, nint l);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateWindowEx(int ex, string cls, string title, int style, int x, int y, int w, int h, nint parent, nint menu, nint inst, nint param);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint h, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int c);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG m, nint h, uint a, uint b);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG m);
    [DllImport("user32.dll")] private static extern nint DefWindowProc(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int c);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint h, uint m, nint w, nint l);
    [DllImport("user32.dll")] private static extern nint SetTimer(nint h, nint id, uint ms, nint f);
    [DllImport("user32.dll")] private static extern bool InvalidateRect(nint h, nint r, bool erase);
    [DllImport("user32.dll")] private static extern nint BeginPaint(nint h, out PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool EndPaint(nint h, ref PAINTSTRUCT ps);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint f);
    [DllImport("user32.dll")] private static extern int FillRect(nint dc, ref RECT r, nint br);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int DrawText(nint dc, string s, int n, ref RECT r, uint f);
    [DllImport("user32.dll")] private static extern uint GetDpiForSystem();
    [DllImport("gdi32.dll")] private static extern nint CreateSolidBrush(int c);
    [DllImport("gdi32.dll")] private static extern int SetTextColor(nint dc, int c);
    [DllImport("gdi32.dll")] private static extern int SetBkMode(nint dc, int m);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint o);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateFont(int h, int w, int e, int o, int weight, uint i, uint u, uint so, uint cs, uint op, uint cp, uint q, uint pf, string face);
    [DllImport("kernel32.dll")] private static extern nint GetModuleHandle(string n);

    // ---- durum ----
    private static bool registered;
    /// <summary>
    /// hwnd names the current overlay window; bg and the two fonts are created once and reused by
    /// every later window.
    /// </summary>
    private static nint hwnd, bg, fontBig, fontSmall;
    private static int pid;
    private static string gameName;
    private static TraceEventSession etw;
    /// <summary>
    /// Volatile because the caller, the ETW watchdog and the UI thread all read and clear it from
    /// different threads.
    /// </summary>
    private static volatile bool running;
    /// <summary>
    /// Held in a static field so the delegate stays alive for the whole process; the window class
    /// stores only a raw function pointer to it, which would dangle if the delegate were collected.
    /// </summary>
    private static readonly WndProcD proc = WndProc;
    /// <summary>
    /// Timestamps are appended in arrival order, so the last element is the newest frame.
    /// </summary>
    private static readonly List<double> frames = new(); // göreli ms
    /// <summary>
    /// Guards frames, which the ETW thread writes and the UI thread reads through Compute.
    /// </summary>
    private static readonly object FL = new();
    /// <summary>
    /// Written only by Compute on the UI thread and read by WM_PAINT on that same thread.
    /// </summary>
    private static string line1 = "--", line2 = "", line3 = "";

    // ---- ETW sağlayıcıları ----
    private static readonly Guid DXGI = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3D9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    private static readonly Guid DXGKRNL = new("802EC45A-1E99-4B83-9920-87C98277BA9D");

    // ---- oturum ----
    public static JsonNode Start(int targetPid)
    {
        // A second Start tears down the previous session first, so one overlay follows one
        // process.
        if (running) Stop();
        // IsElevated returns a nullable result; null counts as not elevated.
        if (!(TraceEventSession.IsElevated() ?? false))
            throw new Exception("Gösterge için uygulama yönetici olarak çalışmalı.");
        // Throws if no process has this id, before the new session's state is set.
        using var p = Process.GetProcessById(targetPid);
        string path = null;
        // Reading the main module can fail for some processes; the path then stays null.
        try { path = p.MainModule?.FileName; } catch { }
        pid = targetPid;
        gameName = Games.ByExe(path)?.Name ?? p.ProcessName;
        // Set before the threads start, because the watchdog and the UI timer treat false as the
        // signal to shut down.
        running = true;
        lock (FL) frames.Clear();

        var t = new Thread(EtwWorker) { IsBackground = true, Name = "overlay-etw" };
        t.Start();
        var u = new Thread(UiThread) { IsBackground = true, Name = "overlay-ui" };
        // The window and its message loop live on this thread, since a Win32 window is driven by
        // the thread that created it.
        u.SetApartmentState(ApartmentState.STA);
        u.Start();
        Tweaks.Log("Oyun üstü gösterge açıldı: " + gameName);
        return Status();
    }

    public static JsonNode Stop()
    {
        running = false;
        try { etw?.Stop(false); } catch { }
        // Only the window's own thread can destroy it, so Stop posts WM_CLOSE for the UI thread to
        // handle. Stopping the session lets Process return in the worker.
        if (hwnd != 0) PostMessage(hwnd, WM_CLOSE, 0, 0);
        // The closing window is no longer the current one, so its thread's finally leaves a new
        // Start's window and flag alone.
        hwnd = 0;
        return new JsonObject { ["running"] = false };
    }

    /// <summary>
    /// Name and pid are reported only while a session is running.
    /// </summary>
    public static JsonNode Status() => new JsonObject
    {
        ["running"] = running,
        ["name"] = running ? gameName : null,
        ["pid"] = running ? pid : 0,
    };

    private static void EtwWorker()
    {
        // Remembers which session this worker made, so its cleanup can tell whether a newer worker
        // has replaced etw.
        TraceEventSession own = null;
        try
        {
            // varsa eski oturumu temizle
            try { TraceEventSession.GetActiveSession("DortaNex_Overlay")?.Stop(true); } catch { }
            // StopOnDispose ends the kernel session when the using scope exits, even if Process
            // throws.
            using var s = new TraceEventSession("DortaNex_Overlay", TraceEventSessionOptions.Create)
            { StopOnDispose = true };
            etw = own = s;
            // The filter asks ETW to deliver only the target process's events; the handler checks
            // ProcessID again.
            var opt = new TraceEventProviderOptions { ProcessIDFilter = new List<int> { pid } };
            // sıra = güvenilirlik önceliği
            s.EnableProvider(DXGI, TraceEventLevel.Informational, ulong.MaxValue, opt);
            s.EnableProvider(D3D9, TraceEventLevel.Informational, ulong.MaxValue, opt);
            s.EnableProvider(DXGKRNL, TraceEventLevel.Informational, 0x08000001, opt);

            int src = -1; // -1 seçilmedi, 0 DXGI, 1 D3D9, 2 DxgKrnl
            s.Source.AllEvents += e =>
            {
                if (e.ProcessID != pid) return;
                // Only the listed provider and event-id pairs count as frames; rank orders the
                // providers, 0 being preferred. Example: if D3D9 events arrive first, src becomes
                // 1. Once a DXGI event arrives, src drops to 0 and the list is cleared. Later D3D9
                // events are then ignored, so frames from two sources are never mixed.
                int n = (int)e.ID, rank = -1;
                if (e.ProviderGuid == DXGI && (n == 42 || n == 55)) rank = 0;
                else if (e.ProviderGuid == D3D9 && n == 1) rank = 1;
                else if (e.ProviderGuid == DXGKRNL && n == 184) rank = 2;
                if (rank < 0) return;
                if (src < 0 || rank < src)
                {
                    src = rank;
                    lock (FL) frames.Clear(); // daha güvenilir kaynak geldi, eskisini düşür
                }
                if (rank != src) return;
                lock (FL)
                {
                    frames.Add(e.TimeStampRelativeMSec);
                    // Dropping the oldest 1000 at once keeps the list between 5001 and 6000
                    // entries instead of shifting it on every frame.
                    if (frames.Count > 6000) frames.RemoveRange(0, 1000);
                }
            };

            // Checks once a second, after a one-second delay, whether the session should end:
            // running was cleared by Stop or by the window closing, or the game has exited.
            var watchdog = new Timer(_ =>
            {
                try
                {
                    // GetProcessById throws once the process is gone; the catch then ends the
                    // session the same way.
                    using var game = Process.GetProcessById(pid);
                    if (!running || game.HasExited)
                    {
                        // Stopping the session makes Process below return so the worker can
                        // finish.
                        running = false; s.Stop(false);
                        if (hwnd != 0) PostMessage(hwnd, WM_CLOSE, 0, 0);
                    }
                }
                catch { running = false; try { s.Stop(false); } catch { } }
            }, null, 1000, 1000);

            s.Source.Process(); // bloklar; Stop(false) çağrılınca çıkar
            // Disposed only after Process returns, so the watchdog runs for the whole session.
            watchdog.Dispose();
        }
        catch (Exception e) { Tweaks.Log("Gösterge ETW hatası: " + e.Message); }
        // A worker that outlives a restart leaves the new worker's session in place for Stop.
        finally { if (etw == own) etw = null; }
    }

    /// <summary>
    /// Rebuilds the three overlay lines from a snapshot of frames on each UI timer tick.
    /// </summary>
    private static void Compute()
    {
        // Copies under the lock so the ETW thread waits only for the copy, not the whole
        // calculation.
        double[] f; lock (FL) f = frames.ToArray();
        if (f.Length < 3) { line1 = "--"; line2 = "Kare bekleniyor"; }
        else
        {
            double last = f[^1];
            // FPS counts frames in the second ending at the newest frame, not at the current time.
            // Example: frames every 16.7 ms give about 60.
            int last1 = f.Count(x => x > last - 1000);
            var w10 = f.Where(x => x > last - 10000).ToArray();
            var ft = new List<double>();
            // Intervals come from the last ten seconds; gaps at or below 0.05 ms or at or above
            // one second are dropped.
            for (int i = 1; i < w10.Length; i++) { var d = w10[i] - w10[i - 1]; if (d > 0.05 && d < 1000) ft.Add(d); }
            ft.Sort();
            // The 99th percentile interval is the ceil(0.99·n)-th smallest and needs more than 10
            // intervals. Example: with 200 intervals the index is ceil(198)-1 = 197, the second
            // largest.
            double p99 = ft.Count > 10 ? ft[Math.Clamp((int)Math.Ceiling(0.99 * ft.Count) - 1, 0, ft.Count - 1)] : 0;
            line1 = last1.ToString();
            // The 1% low is the frame rate of that slow interval, so a p99 of 25 ms shows 40,
            // followed by the mean interval to one decimal.
            line2 = p99 > 0 ? $"%1 düşük {Math.Round(1000.0 / p99)}  ·  {Math.Round(ft.Average(), 1)} ms" : "";
        }
        try
        {
            var live = Live.Get();
            // Missing readings become -1; CPU is read as a double and truncated.
            int cpu = (int)(live["cpu"]?.GetValue<double>() ?? -1), gpu = live["gpu"]?.GetValue<int>() ?? -1, gt = live["gpuTemp"]?.GetValue<int>() ?? -1;
            // GPU load appears only when present and temperature only when above zero; any failure
            // from Live.Get blanks the line.
            line3 = $"CPU {cpu}%" + (gpu >= 0 ? $"   GPU {gpu}%" : "") + (gt > 0 ? $" {gt}°C" : "");
        }
        catch { line3 = ""; }
    }

    // ---- pencere ----
    private static void UiThread()
    {
        // Records this thread's own window, so the finally clears shared state only if no newer
        // Start has replaced hwnd.
        nint me = 0;
        try
        {
            nint hi = GetModuleHandle(null);
            // Scale factor against 96 DPI; at 144 DPI it is 1.5, so the 230×92 window becomes
            // 345×138.
            float s = GetDpiForSystem() / 96f;
            // The class, brush and fonts are made only once per process, so a second Start does
            // not try to register the same class name again nor leak three GDI handles.
            if (!registered)
            {
                var c = new WNDCLASSEX { cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(), lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc), hInstance = hi, lpszClassName = "DortaNexOverlay" };
                RegisterClassEx(ref c);
                registered = true;
                bg = CreateSolidBrush(0x140F0B); // RGB(11,15,20)
                // A negative height asks for character height in logical units; 30 × 1.5 gives 45.
                fontBig = CreateFont(-(int)(30 * s), 0, 0, 0, 700, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
                fontSmall = CreateFont(-(int)(13 * s), 0, 0, 0, 600, 0, 0, 0, 1, 0, 0, 5, 0, "Segoe UI");
            }
            // Placed 14 units from the screen origin, scaled by DPI.
            hwnd = me = CreateWindowEx(WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE,
                "DortaNexOverlay", "FPS GARAJI", WS_POPUP,
                (int)(14 * s), (int)(14 * s), (int)(230 * s), (int)(92 * s), 0, 0, hi, 0);
            // Alpha 215 of 255 makes the whole window about 84% opaque.
            SetLayeredWindowAttributes(hwnd, 0, 215, LWA_ALPHA);
            ShowWindow(hwnd, 4); // SW_SHOWNOACTIVATE
            // Timer id 1 fires every 500 ms, driving both Compute and the repaint.
            SetTimer(hwnd, 1, 500, 0);
            // GetMessage returns 0 after PostQuitMessage and -1 on error, so either ends the loop.
            while (GetMessage(out var m, 0, 0, 0) > 0) { TranslateMessage(ref m); DispatchMessage(ref m); }
        }
        catch (Exception e) { Tweaks.Log("Gösterge penceresi hatası: " + e.Message); }
        finally { if (hwnd == me) { hwnd = 0; running = false; } }
    }

    /// <summary>
    /// All windows of this class share the static lines, brush and fonts.
    /// </summary>
    private static nint WndProc(nint h, uint m, nint w, nint l)
    {
        switch (m)
        {
            case WM_TIMER:
                // Stop clears the flag and posts WM_CLOSE, so this check makes the window
                // destroy itself on the next tick as well.
                if (!running) { DestroyWindow(h); return 0; }
                Compute();
                // Re-asserts topmost on each tick without moving, sizing or activating the window,
                // so it is raised again if another window went above it.
                SetWindowPos(h, unchecked((nint)(-1)), 0, 0, 0, 0, 0x0010 | 0x0003); // HWND_TOPMOST
                // Repaints without erasing; WM_PAINT fills the whole area itself.
                InvalidateRect(h, 0, false);
                return 0;
            case WM_PAINT:
            {
                nint dc = BeginPaint(h, out var ps);
                float s = GetDpiForSystem() / 96f;
                // Uses the same scaled size as the window, so the fill covers it entirely.
                var rc = new RECT { L = 0, T = 0, R = (int)(230 * s), B = (int)(92 * s) };
                FillRect(dc, ref rc, bg);
                // Transparent background mode draws text over the filled brush without its own
                // box.
                SetBkMode(dc, 1);
                // Three stacked rows share the same left and right margins: large FPS, detail
                // line, then system load.
                var r1 = new RECT { L = (int)(12 * s), T = (int)(4 * s), R = rc.R - (int)(10 * s), B = (int)(40 * s) };
                SelectObject(dc, fontBig); SetTextColor(dc, 0x7AE022); // teal
                DrawText(dc, line1 + " FPS", -1, ref r1, 0x20);
                SelectObject(dc, fontSmall); SetTextColor(dc, 0xF2EBE8);
                var r2 = new RECT { L = r1.L, T = (int)(42 * s), R = r1.R, B = (int)(60 * s) };
                DrawText(dc, line2, -1, ref r2, 0x20);
                SetTextColor(dc, 0xA39088); // muted
                var r3 = new RECT { L = r1.L, T = (int)(62 * s), R = r1.R, B = (int)(82 * s) };
                DrawText(dc, line3, -1, ref r3, 0x20);
                EndPaint(h, ref ps);
                return 0;
            }
            // WM_CLOSE posted by Stop or the watchdog arrives here on the UI thread, the thread
            // that owns the window.
            case WM_CLOSE: DestroyWindow(h); return 0;
            // Posting quit ends the message loop in UiThread, whose finally then clears hwnd and
            // running.
            case WM_DESTROY: PostQuitMessage(0); Tweaks.Log("Oyun üstü gösterge kapandı"); return 0;
        }
        // Remaining messages get default handling.
        return DefWindowProc(h, m, w, l);
    }
}
