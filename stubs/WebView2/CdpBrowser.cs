// Stand-in for Microsoft's WebView2 control on machines without it (Linux/Mono): hands on to
// headless Chromium over the Chrome DevTools protocol. This file: one headless Chromium per user-data
// folder and the one browser websocket that all its pages share (flattened target sessions).
#nullable disable
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Starts one headless Chromium per data folder through a shell watchdog and reads the DevTools
/// port that Chromium writes into that folder. It then keeps a single websocket: Call numbers each
/// command, and ReceiveLoop matches replies to commands by id and sends session events on to the
/// registered CoreWebView2. No WebView2 runtime process is involved.
/// </summary>
internal sealed class CdpBrowser
{
    static readonly Dictionary<string, Task<CdpBrowser>> Running = new();
    // A shell sits between us and Chromium: it prints Chromium's pid and ends Chromium once this
    // process is gone, so no browser outlives the program even when it is killed.
    const string Watchdog = "p=$1; log=$2; shift 2; \"$@\" >\"$log\" 2>&1 & c=$!; echo $c; "
        + "while kill -0 $p 2>/dev/null && kill -0 $c 2>/dev/null; do sleep 1; done; kill $c 2>/dev/null";

    readonly ClientWebSocket _ws = new();
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _calls = new();
    readonly ConcurrentDictionary<string, CoreWebView2> _bySession = new();
    internal readonly ConcurrentDictionary<string, CoreWebView2> ByTarget = new();
    readonly object _sendLock = new();
    Task _sendChain = Task.CompletedTask;
    int _id, _pid;

    internal static Task<CdpBrowser> Get(string exeFolder, string dataDir)
    {
        lock (Running)
        {
            // A browser whose start failed, or whose socket has closed, is started anew for the
            // same folder on the next Get.
            if (!Running.TryGetValue(dataDir, out var t) || t.IsFaulted || t.IsCanceled || t.IsCompleted && !t.Result.Alive)
                Running[dataDir] = t = Task.Run(() => StartAsync(exeFolder, dataDir));
            return t;
        }
    }

    internal bool Alive => _ws.State == WebSocketState.Open;

    static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    static async Task<CdpBrowser> StartAsync(string exeFolder, string dir)
    {
        Directory.CreateDirectory(dir);
        string portFile = Path.Combine(dir, "DevToolsActivePort");
        File.Delete(portFile);
        // WEBVIEW2_CHROMIUM names the browser; else a chromium in browserExecutableFolder; else Debian's.
        string exe = Environment.GetEnvironmentVariable("WEBVIEW2_CHROMIUM") is { Length: > 0 } env ? env
            : exeFolder is { Length: > 0 } && File.Exists(Path.Combine(exeFolder, "chromium")) ? Path.Combine(exeFolder, "chromium")
            : "/usr/bin/chromium";
        var args = new List<string>
        {
            "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--no-default-browser-check", "--disable-background-timer-throttling",
            "--disable-renderer-backgrounding", "--disable-backgrounding-occluded-windows",
            "--remote-debugging-port=0", "--user-data-dir=" + dir, "about:blank",
        };

        var all = new[] { "-c", Watchdog, "sh", Process.GetCurrentProcess().Id.ToString(), Path.Combine(dir, "chromium.log"), exe }.Concat(args);
        var psi = new ProcessStartInfo("/bin/sh", string.Join(" ", all.Select(Quote)))
        { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        var sh = Process.Start(psi) ?? throw new InvalidOperationException("cannot start " + exe);
        var b = new CdpBrowser { _pid = int.Parse((await sh.StandardOutput.ReadLineAsync())?.Trim() ?? "0") };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => b.Kill();

        // Chromium writes the port it took (and the browser socket's path) into the data folder.
        string[] lines = null;
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 30000; await Task.Delay(100))
        {
            try { lines = File.ReadAllLines(portFile); } catch { }
            if (lines is { Length: >= 2 }) break;
            if (sh.HasExited) break;
        }
        if (lines is not { Length: >= 2 })
        {
            b.Kill();
            throw new InvalidOperationException("Chromium (" + exe + ") did not open its DevTools port; see " + Path.Combine(dir, "chromium.log"));
        }
        b._ws.Options.KeepAliveInterval = TimeSpan.Zero;
        await b._ws.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim()), CancellationToken.None);
        _ = Task.Run(b.ReceiveLoop);
        await b.Call("Target.setDiscoverTargets", "{\"discover\":true}");
        return b;
    }

    internal void Kill()
    {
        try { if (_pid > 0) Process.GetProcessById(_pid).Kill(); } catch { }
        _pid = 0;
    }

    internal void Register(string session, CoreWebView2 core) { _bySession[session] = core; ByTarget[core.TargetId] = core; }
    internal void Unregister(CoreWebView2 core) { _bySession.TryRemove(core.Session, out _); ByTarget.TryRemove(core.TargetId, out _); }

    /// Sends one command; sends keep the order of the calls. The result is the command's "result" object.
    internal Task<JsonElement> Call(string method, string prms = "{}", string session = null)
    {
        int id = Interlocked.Increment(ref _id);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = tcs;
        var msg = new ArraySegment<byte>(Encoding.UTF8.GetBytes("{\"id\":" + id + ",\"method\":\"" + method + "\",\"params\":"
            + (string.IsNullOrWhiteSpace(prms) ? "{}" : prms) + (session == null ? "" : ",\"sessionId\":\"" + session + "\"") + "}"));
        lock (_sendLock)
            _sendChain = _sendChain.ContinueWith(async prev =>
            {
                try { await _ws.SendAsync(msg, WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception ex) { if (_calls.TryRemove(id, out _)) tcs.TrySetException(ex); }
            }, TaskScheduler.Default).Unwrap();
        return tcs.Task;
    }

    async Task ReceiveLoop()
    {
        var buf = new byte[1 << 16];
        var ms = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var m = JsonSerializer.Deserialize<JsonElement>(new ReadOnlySpan<byte>(ms.GetBuffer(), 0, (int)ms.Length));
                ms.SetLength(0);
                try { Dispatch(m); } catch (Exception ex) { Trace.WriteLine("WebView2 stand-in: " + ex); }
            }
        }
        catch (Exception ex) { Trace.WriteLine("WebView2 stand-in: browser socket closed: " + ex.Message); }
        foreach (var id in _calls.Keys)
            if (_calls.TryRemove(id, out var t)) t.TrySetException(new InvalidOperationException("The browser connection is closed."));
    }

    void Dispatch(JsonElement m)
    {
        if (m.TryGetProperty("id", out var idEl))
        {
            if (!_calls.TryRemove(idEl.GetInt32(), out var tcs)) return;
            if (m.TryGetProperty("error", out var err))
                tcs.TrySetException(new InvalidOperationException(err.TryGetProperty("message", out var msg) ? msg.GetString() + " " + err.GetRawText() : err.GetRawText()));
            else tcs.TrySetResult(m.TryGetProperty("result", out var res) ? res : default);
            return;
        }
        string method = m.GetProperty("method").GetString();
        var p = m.TryGetProperty("params", out var pp) ? pp : default;
        if (m.TryGetProperty("sessionId", out var sid))
        {
            if (_bySession.TryGetValue(sid.GetString(), out var core)) core.OnEvent(method, p);
            return;
        }
        if (method != "Target.targetCreated") return;
        var info = p.GetProperty("targetInfo");
        // A pop-up that one of our pages opened: it has nowhere to show, so it is closed at once
        // (the page's NewWindowRequested has already been raised from Page.windowOpen).
        if (info.TryGetProperty("openerId", out var op) && ByTarget.ContainsKey(op.GetString()))
            _ = Call("Target.closeTarget", "{\"targetId\":\"" + info.GetProperty("targetId").GetString() + "\"}");
    }
}
