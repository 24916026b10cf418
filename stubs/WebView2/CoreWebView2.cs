// Part of the WebView2 stand-in (see README): one Chromium page driven over the DevTools Protocol.
// Events are raised on the window's UI thread, as WebView2 raises them.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Stands in for WebView2's page object by driving one Chromium tab over a DevTools Protocol
/// session; unlike the real class, it is made only through AttachAsync, and its message bridge,
/// host mapping and events all come from protocol calls.
/// </summary>
public sealed class CoreWebView2
{
    private const string BindingName = "__webView2PostMessage";
    // The page's window.chrome.webview.postMessage, handed on to the host through a CDP binding.
    private const string BridgeScript = "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: function (message) { window." + BindingName + "(JSON.stringify(message)); } };";
    private readonly DevToolsConnection connection;
    private readonly string sessionId;
    private readonly SynchronizationContext uiContext;
    private readonly ConcurrentDictionary<string, string> hostFolders = new(StringComparer.OrdinalIgnoreCase);

    private CoreWebView2(DevToolsConnection connection, string sessionId, SynchronizationContext uiContext)
    {
        this.connection = connection;
        this.sessionId = sessionId;
        this.uiContext = uiContext;
    }

    internal static async Task<CoreWebView2> AttachAsync(DevToolsConnection connection, string sessionId, SynchronizationContext uiContext)
    {
        var view = new CoreWebView2(connection, sessionId, uiContext);
        connection.EventReceived += view.OnEvent;
        await view.SendAsync("Page.enable");
        await view.SendAsync("Runtime.enable");
        await view.SendAsync("Runtime.addBinding", new { name = BindingName });
        await view.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = BridgeScript });
        return view;
    }

    /// <summary>
    /// None of these settings reach the page in this stub, so menus, dev tools, zoom and status bar
    /// keep Chromium's own behaviour, unlike WebView2, which applies them.
    /// </summary>
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    /// <summary>Serves https://hostName/x from folderPath/x, by intercepting the page's requests.</summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        // accessKind is ignored here, unlike WebView2, which uses it to govern access to the
        // mapped host from other origins.
        hostFolders[hostName] = folderPath;
        _ = SendAsync("Fetch.enable", new { patterns = hostFolders.Keys.Select(host => new { urlPattern = "https://" + host + "/*" }).ToArray() });
    }

    /// <summary>Runs the script in the page and returns its result as JSON.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var result = await SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        return result.GetProperty("result").TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    internal Task Navigate(string uri) => SendAsync("Page.navigate", new { url = uri });

    private Task<JsonElement> SendAsync(string method, object? parameters = null) => connection.SendAsync(method, parameters, sessionId);

    private void OnEvent(string method, JsonElement parameters, string? eventSessionId)
    {
        if (eventSessionId != sessionId) return;
        switch (method)
        {
            case "Runtime.bindingCalled" when parameters.GetProperty("name").GetString() == BindingName:
                var message = new CoreWebView2WebMessageReceivedEventArgs(parameters.GetProperty("payload").GetString()!);
                uiContext.Post(_ => WebMessageReceived?.Invoke(this, message), null);
                break;
            case "Page.loadEventFired":
                // These arguments carry no IsSuccess, HttpStatusCode or NavigationId in this stub,
                // unlike WebView2's.
                uiContext.Post(_ => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()), null);
                break;
            case "Fetch.requestPaused":
                _ = ServeAsync(parameters.GetProperty("requestId").GetString()!, new Uri(parameters.GetProperty("request").GetProperty("url").GetString()!));
                break;
        }
    }

    private Task ServeAsync(string requestId, Uri url)
    {
        string file = Path.Combine(hostFolders[url.Host], Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
        if (!File.Exists(file))
            return SendAsync("Fetch.fulfillRequest", new { requestId, responseCode = 404 });
        string contentType = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript",
            ".css" => "text/css",
            _ => "application/octet-stream"
        };
        return SendAsync("Fetch.fulfillRequest", new
        {
            requestId,
            responseCode = 200,
            responseHeaders = new[] { new { name = "Content-Type", value = contentType } },
            body = Convert.ToBase64String(File.ReadAllBytes(file))
        });
    }
}
