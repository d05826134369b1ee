// PLACEHOLDER (to be replaced): compile-only surface of Microsoft.Web.WebView2.Core used by src/Program.cs.
namespace Microsoft.Web.WebView2.Core;
public class CoreWebView2Environment
{
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null) => throw new NotImplementedException();
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null) => throw new NotImplementedException();
    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) => throw new NotImplementedException();
}
public class CoreWebView2Controller
{
    public System.Drawing.Rectangle Bounds { get; set; }
    public CoreWebView2 CoreWebView2 { get; } = new();
}
public class CoreWebView2
{
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public void NavigateToString(string html) => WebMessageReceived?.Invoke(this, null!);
    public void PostWebMessageAsString(string s) { }
}
public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; init; } = "";
    public string WebMessageAsJson { get; init; } = "";
}
