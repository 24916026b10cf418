// Part of the WebView2 stand-in (see README): a Chrome DevTools Protocol client over the browser's
// WebSocket, through which the stand-in drives Debian's Chromium in place of the WebView2 runtime.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Has no counterpart in the public WebView2 API, which offers CallDevToolsProtocolMethodAsync on
/// CoreWebView2 instead; that method takes and returns JSON strings, while this SendAsync takes an
/// object to serialize and returns a parsed JsonElement.
/// </summary>
internal sealed class DevToolsConnection : IDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private int lastId;

    /// <summary>Raised on the receiving thread with each event's method, params and session id.</summary>
    public event Action<string, JsonElement, string?>? EventReceived;

    public async Task ConnectAsync(Uri endpoint)
    {
        await socket.ConnectAsync(endpoint, CancellationToken.None);
        _ = Task.Run(ReceiveLoopAsync);
    }

    /// <summary>Sends a command and returns its result, or throws with the protocol's error.</summary>
    public async Task<JsonElement> SendAsync(string method, object? parameters = null, string? sessionId = null)
    {
        int id = Interlocked.Increment(ref lastId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        byte[] message = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { }, sessionId }, Options);
        await sendLock.WaitAsync();
        try { await socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { sendLock.Release(); }
        return await reply.Task;
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                using (var document = JsonDocument.Parse(message.ToArray()))
                    Dispatch(document.RootElement.Clone());
                message.SetLength(0);
            }
        }
        catch (Exception) { }
        foreach (var reply in pending.Values) reply.TrySetException(new IOException("Chromium ha cerrado la conexión."));
    }

    private void Dispatch(JsonElement root)
    {
        if (root.TryGetProperty("id", out var id))
        {
            if (!pending.TryRemove(id.GetInt32(), out var reply)) return;
            if (root.TryGetProperty("error", out var error)) reply.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            else reply.TrySetResult(root.GetProperty("result"));
        }
        else
            EventReceived?.Invoke(root.GetProperty("method").GetString()!, root.TryGetProperty("params", out var parameters) ? parameters : default,
                root.TryGetProperty("sessionId", out var session) ? session.GetString() : null);
    }

    public void Dispose() => socket.Dispose();
}
