// Stand-in for Microsoft's WebView2 control on machines without it (Linux/Mono): hands on to
// headless Chromium over the Chrome DevTools protocol. This file: CoreWebView2, one page target of
// the environment's browser, attached as one flattened session. Events are raised on the thread
// that called EnsureCoreWebView2Async (the UI thread), as WebView2 does.
#nullable disable
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Wraps one Chromium page reached over the shared CdpBrowser socket. Public calls become DevTools
/// commands on the page's session, and OnEvent turns that session's events into WebView2's events,
/// posting each one to the UI context. _navOpen makes NavigationCompleted fire at most once per
/// navigation. Fetch interception serves both WebResourceRequested handlers and the virtual-host
/// folders.
/// </summary>
public class CoreWebView2
{
    const string Binding = "__webview2StandinPost";
    // window.chrome.webview: postMessage goes to the binding (Runtime.bindingCalled); PostWebMessage*
    // calls __r, which hands {data} to the 'message' listeners. __f maps dropped file names to paths.
    const string Shim = @"(()=>{const W=window;if(W.chrome&&W.chrome.webview)return;const L=[];
const send=(m,f)=>{const b=W['" + Binding + @"'];if(!b)throw new Error('chrome.webview is not available');
b(JSON.stringify({m:m===undefined?'null':JSON.stringify(m),f:f||[]}))};
const wv={postMessage:m=>send(m),
postMessageWithAdditionalObjects:(m,o)=>send(m,Array.from(o||[]).map(x=>x&&((wv.__f||{})[x.name]||x.path||x.name)||'')),
addEventListener:(t,f)=>{if(t==='message'&&f&&!L.includes(f))L.push(f)},
removeEventListener:(t,f)=>{const i=L.indexOf(f);if(i>=0)L.splice(i,1)},
__r:d=>{const e={data:d,source:wv};for(const f of L.slice())try{f.handleEvent?f.handleEvent(e):f.call(wv,e)}catch(x){setTimeout(()=>{throw x})}}};
W.chrome=W.chrome||{};W.chrome.webview=wv;})()";

    static readonly Dictionary<string, string> Mime = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html", [".htm"] = "text/html", [".js"] = "text/javascript", [".mjs"] = "text/javascript",
        [".css"] = "text/css", [".json"] = "application/json", [".map"] = "application/json", [".txt"] = "text/plain",
        [".md"] = "text/plain", [".xml"] = "text/xml", [".svg"] = "image/svg+xml", [".png"] = "image/png",
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".webp"] = "image/webp",
        [".ico"] = "image/x-icon", [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf",
        [".otf"] = "font/otf", [".wasm"] = "application/wasm", [".pdf"] = "application/pdf", [".mp3"] = "audio/mpeg",
        [".wav"] = "audio/wav", [".mp4"] = "video/mp4", [".webm"] = "video/webm",
    };

    readonly CdpBrowser _b;
    readonly Microsoft.Web.WebView2.WinForms.WebView2 _view;
    readonly SynchronizationContext _ui;
    internal readonly string TargetId, Session;
    readonly List<(Regex re, string pattern, CoreWebView2WebResourceContext ctx)> _filters = new();
    readonly Dictionary<string, (string dir, CoreWebView2HostResourceAccessKind kind)> _hosts = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, CoreWebView2DevToolsProtocolEventReceiver> _receivers = new();
    volatile Tuple<int, int[]> _history = Tuple.Create(0, new int[0]);
    volatile bool _failed;
    bool _navOpen;       // a navigation started and its NavigationCompleted is not raised yet (UI thread)
    CoreWebView2MemoryUsageTargetLevel _memory;

    CoreWebView2(CdpBrowser b, Microsoft.Web.WebView2.WinForms.WebView2 view, SynchronizationContext ui, string target, string session)
    { _b = b; _view = view; _ui = ui; TargetId = target; Session = session; }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment env, Microsoft.Web.WebView2.WinForms.WebView2 view, SynchronizationContext ui)
    {
        var b = env.Browser;
        var t = await b.Call("Target.createTarget", "{\"url\":\"about:blank\",\"newWindow\":true}");
        string target = t.GetProperty("targetId").GetString();
        var a = await b.Call("Target.attachToTarget", J(new { targetId = target, flatten = true }));
        var core = new CoreWebView2(b, view, ui, target, a.GetProperty("sessionId").GetString());
        b.Register(core.Session, core);
        await Task.WhenAll(core.Cdp("Page.enable"), core.Cdp("Runtime.addBinding", J(new { name = Binding })),
            core.Cdp("Page.addScriptToEvaluateOnNewDocument", J(new { source = Shim, runImmediately = true })),
            core.Cdp("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}"));
        return core;
    }

    static string J(object o) => JsonSerializer.Serialize(o);
    Task<JsonElement> Cdp(string method, string prms = "{}") => _b.Call(method, prms, Session);
    void Post(Action a) { if (_ui != null) _ui.Post(_ => a(), null); else ThreadPool.QueueUserWorkItem(_ => a()); }

    public CoreWebView2Settings Settings { get; } = new();
    /// The document's address (updated when a navigation commits).
    public string Source { get; private set; } = "about:blank";
    public bool CanGoBack => _history.Item1 > 0;
    public bool CanGoForward => _history.Item1 < _history.Item2.Length - 1;
    /// Low stops painting the page into the control (no screencast) until Normal again.
    public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel
    {
        get => _memory;
        set { _memory = value; _view.UpdateCast(); }
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

    public void Navigate(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out _)) throw new ArgumentException("Invalid URI: " + uri, nameof(uri));
        _navOpen = true;
        Cdp("Page.navigate", J(new { url = uri })).ContinueWith(r =>
        {
            string err = r.IsFaulted ? "net::ERR_INVALID_URL" : r.Result.TryGetProperty("errorText", out var e) ? e.GetString() : null;
            if (err != null) Post(() => Completed(false, Status(err)));
        }, TaskScheduler.Default);
    }

    /// The page is shown as a data: URL (WebView2 also limits it to 2 MB).
    public void NavigateToString(string htmlContent)
        => Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent ?? "")));

    public void Reload() { _navOpen = true; _ = Cdp("Page.reload"); }
    public void GoBack() => GoTo(-1);
    public void GoForward() => GoTo(1);

    async void GoTo(int step)
    {
        _navOpen = true;
        try
        {
            await History();       // the index is read fresh, so a step never lands on a stale entry
            var h = _history;
            int i = h.Item1 + step;
            if (i >= 0 && i < h.Item2.Length) await Cdp("Page.navigateToHistoryEntry", J(new { entryId = h.Item2[i] }));
        }
        catch { }
    }

    /// Runtime.evaluate in the page; the result as JSON text, "null" for undefined or what JSON cannot hold.
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        JsonElement r;
        try { r = await Cdp("Runtime.evaluate", J(new { expression = javaScript, returnByValue = true, awaitPromise = false, userGesture = true })); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("reference chain") || ex.Message.Contains("by value")) { return "null"; }  // e.g. a Window
        if (r.TryGetProperty("exceptionDetails", out _)) return "null";
        return r.TryGetProperty("result", out var v) && v.TryGetProperty("value", out var value) ? value.GetRawText() : "null";
    }

    /// Runs on every new document from now on, and at once on the current one.
    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        => (await Cdp("Page.addScriptToEvaluateOnNewDocument", J(new { source = javaScript, runImmediately = true }))).GetProperty("identifier").GetString();

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        using (JsonDocument.Parse(webMessageAsJson)) { }   // throws on text that is not JSON, as WebView2 does
        _ = Cdp("Runtime.evaluate", J(new { expression = "window.chrome&&chrome.webview&&chrome.webview.__r&&chrome.webview.__r(" + webMessageAsJson + ")" }));
    }

    public void PostWebMessageAsString(string webMessageAsString) => PostWebMessageAsJson(J(webMessageAsString));

    /// Requests matching uri (with * wildcards) raise WebResourceRequested (Fetch interception).
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext ResourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds = CoreWebView2WebResourceRequestSourceKinds.Document)
    {
        // In this stub, requestSourceKinds is ignored, whereas WebView2 uses it to choose which
        // request sources (the document or its workers) the filter covers.
        var re = new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        lock (_filters) _filters.Add((re, uri, ResourceContext));
        UpdateFetch();
    }

    /// https://hostName/path (and http) is answered from folderPath/path.
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        lock (_filters) _hosts[hostName] = (Path.GetFullPath(folderPath), accessKind);
        UpdateFetch();
    }

    void UpdateFetch()
    {
        List<Dictionary<string, string>> patterns;
        lock (_filters)
            patterns = _filters.Select(f => f.ctx == CoreWebView2WebResourceContext.All
                    ? new Dictionary<string, string> { ["urlPattern"] = f.pattern }
                    : new Dictionary<string, string> { ["urlPattern"] = f.pattern, ["resourceType"] = CdpType(f.ctx) })
                .Concat(_hosts.Keys.Select(h => new Dictionary<string, string> { ["urlPattern"] = "*://" + h + "/*" })).ToList();
        _ = Cdp("Fetch.enable", J(new { patterns }));
    }

    static string CdpType(CoreWebView2WebResourceContext c) => c switch
    {
        CoreWebView2WebResourceContext.XmlHttpRequest => "XHR",
        CoreWebView2WebResourceContext.Websocket => "WebSocket",
        CoreWebView2WebResourceContext.CspViolationReport => "CSPViolationReport",
        _ => c.ToString(),
    };

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        var r = await Cdp(methodName, parametersAsJson);
        // The control's own size override comes back when a caller clears theirs.
        if (methodName == "Emulation.clearDeviceMetricsOverride") _view.SendSize();
        return r.ValueKind == JsonValueKind.Undefined ? "{}" : r.GetRawText();
    }

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        => _receivers.GetOrAdd(eventName, _ => new CoreWebView2DevToolsProtocolEventReceiver());

    // ---- to the control ----
    internal void SetSize(int w, int h)
        => _ = Cdp("Emulation.setDeviceMetricsOverride", J(new { width = Math.Max(w, 1), height = Math.Max(h, 1), deviceScaleFactor = 1, mobile = false }));
    internal void SetBackground(Color c)
        => _ = Cdp("Emulation.setDefaultBackgroundColorOverride", J(new { color = new { r = c.R, g = c.G, b = c.B, a = c.A / 255.0 } }));
    /// <summary>
    /// The control is painted from JPEG screencast frames here, not drawn by the browser itself as
    /// in WebView2.
    /// </summary>
    internal void Cast(bool on) => _ = on ? Cdp("Page.startScreencast", "{\"format\":\"jpeg\",\"quality\":85}") : Cdp("Page.stopScreencast");
    internal void Input(string method, object prms) => _ = Cdp(method, J(prms));

    internal async Task DropFiles(string[] files, int x, int y)
    {
        var names = files.GroupBy(Path.GetFileName).ToDictionary(g => g.Key, g => g.First());
        await Cdp("Runtime.evaluate", J(new { expression = "window.chrome&&chrome.webview&&(chrome.webview.__f=" + J(names) + ")" }));
        var data = new { items = new object[0], files, dragOperationsMask = 1 };
        foreach (var type in new[] { "dragEnter", "dragOver", "drop" })
            await Cdp("Input.dispatchDragEvent", J(new { type, x, y, data }));
    }

    internal void Close()
    {
        _b.Unregister(this);
        _ = _b.Call("Target.closeTarget", J(new { targetId = TargetId }));
    }

    // ---- from the browser (socket thread) ----
    bool Main(JsonElement p) => p.TryGetProperty("frameId", out var f) && f.GetString() == TargetId;

    internal void OnEvent(string method, JsonElement p)
    {
        switch (method)
        {
            case "Page.frameStartedNavigating" when Main(p):
                CoreWebView2NavigationKind? kind = p.GetProperty("navigationType").GetString() switch
                {
                    "reload" or "reloadBypassingCache" => CoreWebView2NavigationKind.Reload,
                    "historyDifferentDocument" or "restore" or "restoreWithPost" => CoreWebView2NavigationKind.BackOrForward,
                    "differentDocument" => CoreWebView2NavigationKind.NewDocument,
                    _ => null,      // same-document moves raise no NavigationStarting in WebView2 either
                };
                string url = p.GetProperty("url").GetString();
                if (kind is { } k) Post(() => Starting(url, k));
                break;
            case "Page.frameNavigated":
                var f = p.GetProperty("frame");
                if (f.TryGetProperty("parentId", out _)) break;
                _ = Cdp("Runtime.addBinding", J(new { name = Binding }));   // a page in a new renderer process needs it again
                _failed = f.TryGetProperty("unreachableUrl", out var unreachable);
                Source = _failed ? unreachable.GetString() : f.GetProperty("url").GetString() + (f.TryGetProperty("urlFragment", out var frag) ? frag.GetString() : "");
                var history = History();
                // A page taken back from the back/forward cache fires no load event.
                if (p.TryGetProperty("type", out var how) && how.GetString() == "BackForwardCacheRestore")
                    history.ContinueWith(_ => Post(() => Completed(true, CoreWebView2WebErrorStatus.Unknown)), TaskScheduler.Default);
                break;
            case "Page.navigatedWithinDocument" when Main(p):
                Source = p.GetProperty("url").GetString();
                _ = History();
                break;
            case "Page.loadEventFired":
                // Here, any unreachable page is reported as CannotConnect, whatever Chromium's
                // error was, where WebView2 reports the failure's own status.
                bool ok = !_failed;
                // CanGoBack/CanGoForward are current by the time NavigationCompleted is raised.
                History().ContinueWith(_ => Post(() => Completed(ok, ok ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect)), TaskScheduler.Default);
                break;
            case "Page.windowOpen":
                var nw = new CoreWebView2NewWindowRequestedEventArgs(p.GetProperty("url").GetString());
                Post(() => NewWindowRequested?.Invoke(this, nw));
                break;
            case "Page.javascriptDialogOpening":
                string type = p.GetProperty("type").GetString(), text = p.GetProperty("message").GetString();
                string promptText = p.TryGetProperty("defaultPrompt", out var dp) ? dp.GetString() : "";
                Post(() =>
                {
                    // Only alert and confirm show a box. A prompt is accepted with its default
                    // text, and any other dialog is accepted without asking, where WebView2 shows
                    // its own dialog for each.
                    bool accept = true;
                    if (type == "alert") MessageBox.Show(_view, text, Source);
                    else if (type == "confirm") accept = MessageBox.Show(_view, text, Source, MessageBoxButtons.OKCancel) == DialogResult.OK;
                    _ = Cdp("Page.handleJavaScriptDialog", J(new { accept, promptText }));
                });
                break;
            case "Page.screencastFrame":
                _ = Cdp("Page.screencastFrameAck", J(new { sessionId = p.GetProperty("sessionId").GetInt32() }));
                _view.OnFrame(Convert.FromBase64String(p.GetProperty("data").GetString()));
                break;
            case "Runtime.bindingCalled" when p.GetProperty("name").GetString() == Binding:
                var m = JsonSerializer.Deserialize<JsonElement>(p.GetProperty("payload").GetString());
                var files = m.GetProperty("f").EnumerateArray().Select(x => (object)new CoreWebView2File(x.GetString())).ToList();
                var msg = new CoreWebView2WebMessageReceivedEventArgs(m.GetProperty("m").GetString(), files);
                Post(() => WebMessageReceived?.Invoke(this, msg));
                break;
            case "Fetch.requestPaused":
                OnRequest(p);
                break;
        }
        if (_receivers.TryGetValue(method, out var receiver))
        {
            string json = p.ValueKind == JsonValueKind.Undefined ? "{}" : p.GetRawText();
            Post(() => receiver.Raise(this, json));
        }
    }

    void Starting(string url, CoreWebView2NavigationKind kind)
    {
        _navOpen = true;
        var e = new CoreWebView2NavigationStartingEventArgs(url, kind);
        NavigationStarting?.Invoke(this, e);
        if (!e.Cancel) return;
        _ = Cdp("Page.stopLoading");
        Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
    }

    void Completed(bool ok, CoreWebView2WebErrorStatus status)
    {
        if (!_navOpen) return;
        _navOpen = false;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
    }

    static CoreWebView2WebErrorStatus Status(string err) => err switch
    {
        _ when err.Contains("NAME_NOT_RESOLVED") => CoreWebView2WebErrorStatus.HostNameNotResolved,
        _ when err.Contains("TIMED_OUT") => CoreWebView2WebErrorStatus.Timeout,
        _ when err.Contains("ERR_ABORTED") => CoreWebView2WebErrorStatus.OperationCanceled,
        _ when err.Contains("CONNECTION_RESET") => CoreWebView2WebErrorStatus.ConnectionReset,
        _ when err.Contains("CONNECTION_ABORTED") => CoreWebView2WebErrorStatus.ConnectionAborted,
        _ when err.Contains("INTERNET_DISCONNECTED") => CoreWebView2WebErrorStatus.Disconnected,
        _ when err.Contains("UNREACHABLE") => CoreWebView2WebErrorStatus.ServerUnreachable,
        _ when err.Contains("ERR_CERT") => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        _ when err.Contains("CONNECTION") => CoreWebView2WebErrorStatus.CannotConnect,
        _ => CoreWebView2WebErrorStatus.Unknown,
    };

    async Task History()
    {
        try
        {
            var h = await Cdp("Page.getNavigationHistory");
            _history = Tuple.Create(h.GetProperty("currentIndex").GetInt32(),
                h.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("id").GetInt32()).ToArray());
        }
        catch { }
    }

    void OnRequest(JsonElement p)
    {
        string id = p.GetProperty("requestId").GetString();
        var rq = p.GetProperty("request");
        string url = rq.GetProperty("url").GetString(), type = p.GetProperty("resourceType").GetString();
        var ctx = type switch
        {
            "XHR" => CoreWebView2WebResourceContext.XmlHttpRequest,
            "WebSocket" => CoreWebView2WebResourceContext.Websocket,
            "CSPViolationReport" => CoreWebView2WebResourceContext.CspViolationReport,
            _ => Enum.TryParse(type, out CoreWebView2WebResourceContext c) ? c : CoreWebView2WebResourceContext.Other,
        };
        bool filtered;
        lock (_filters) filtered = _filters.Any(f => (f.ctx == CoreWebView2WebResourceContext.All || f.ctx == ctx) && f.re.IsMatch(url));
        if (!filtered) { Answer(id, url, null); return; }
        Post(() =>
        {
            var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(url));
            try { WebResourceRequested?.Invoke(this, e); }
            finally { Answer(id, url, e.Response); }
        });
    }

    void Answer(string id, string url, CoreWebView2WebResourceResponse r) => Task.Run(async () =>
    {
        try
        {
            r ??= FromFolder(url);
            await (r == null ? Cdp("Fetch.continueRequest", J(new { requestId = id })) : Cdp("Fetch.fulfillRequest", r.ToFulfill(id)));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine("WebView2 stand-in: " + url + ": " + ex.Message);
            _ = Cdp("Fetch.failRequest", J(new { requestId = id, errorReason = "Failed" }));
        }
    });

    CoreWebView2WebResourceResponse FromFolder(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        (string dir, CoreWebView2HostResourceAccessKind kind) map;
        lock (_filters) if (!_hosts.TryGetValue(u.Host, out map)) return null;
        string root = map.dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
        // Deny and DenyCors both just leave out this header here, while WebView2 treats the two
        // kinds differently.
        string cors = map.kind == CoreWebView2HostResourceAccessKind.Allow ? "\r\nAccess-Control-Allow-Origin: *" : "";
        if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file))
            return new() { StatusCode = 404, ReasonPhrase = "Not Found", HeaderText = "Content-Type: text/plain" + cors };
        string mime = Mime.TryGetValue(Path.GetExtension(file), out var known) ? known : "application/octet-stream";
        return new() { Content = File.OpenRead(file), StatusCode = 200, ReasonPhrase = "OK", HeaderText = "Content-Type: " + mime + cors };
    }
}
