// Part of the WebView2 stand-in (see README): the WinForms control. It starts Debian's Chromium as
// an app window over the control's place on screen and drives its page over the DevTools Protocol.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Opens Chromium as its own top-level window, placed once over the control's screen rectangle,
/// where the real control hosts the browser inside itself and follows its moves and resizes.
/// </summary>
public class WebView2 : Control
{
    private Process? browser;
    private DevToolsConnection? connection;
    private Uri? source;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri? Source
    {
        get => source;
        set
        {
            source = value;
            // A Source set before EnsureCoreWebView2Async is only stored and never loaded in this
            // stub, whereas the real control starts initialization when Source is set and then
            // navigates to it.
            if (value != null) _ = CoreWebView2?.Navigate(value.AbsoluteUri);
        }
    }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        string userDataFolder = (environment?.UserDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2")).Replace('\\', '/');
        Directory.CreateDirectory(userDataFolder);
        // With port 0 Chromium picks a free port and writes it, and the browser's WebSocket path,
        // into DevToolsActivePort; a stale file from an earlier run would give a dead port.
        string portFile = Path.Combine(userDataFolder, "DevToolsActivePort");
        File.Delete(portFile);
        var place = RectangleToScreen(ClientRectangle);
        browser = Process.Start(new ProcessStartInfo("chromium", string.Join(" ",
            "--app=data:text/html,", "--user-data-dir=\"" + userDataFolder + "\"",
            "--remote-debugging-address=127.0.0.1", "--remote-debugging-port=0",
            $"--window-position={place.X},{place.Y}", $"--window-size={place.Width},{place.Height}",
            "--no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync",
            "--test-type"))
        { UseShellExecute = false })!;

        string[] port = Array.Empty<string>();
        for (int attempt = 0; port.Length < 2; attempt++)
        {
            if (browser.HasExited || attempt == 300) throw new InvalidOperationException("Chromium no ha abierto su puerto de depuración.");
            await Task.Delay(100);
            try { port = File.ReadAllLines(portFile); } catch (IOException) { }
        }
        connection = new DevToolsConnection();
        await connection.ConnectAsync(new Uri($"ws://127.0.0.1:{port[0]}{port[1]}"));

        string? targetId = null;
        for (int attempt = 0; targetId == null; attempt++)
        {
            if (attempt == 300) throw new InvalidOperationException("Chromium no ha abierto su página.");
            var targets = await connection.SendAsync("Target.getTargets");
            targetId = targets.GetProperty("targetInfos").EnumerateArray().Where(target => target.GetProperty("type").GetString() == "page")
                .Select(target => target.GetProperty("targetId").GetString()).FirstOrDefault();
            if (targetId == null) await Task.Delay(100);
        }
        var attached = await connection.SendAsync("Target.attachToTarget", new { targetId, flatten = true });
        CoreWebView2 = await CoreWebView2.AttachAsync(connection, attached.GetProperty("sessionId").GetString()!, SynchronizationContext.Current!);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            connection?.Dispose();
            if (browser is { HasExited: false }) browser.Kill();
            browser?.Dispose();
        }
        base.Dispose(disposing);
    }
}
