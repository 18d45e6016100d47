// Stand-in for Microsoft's WebView2 control on machines without it (Linux/Mono): hands on to
// headless Chromium over the Chrome DevTools protocol. This file: the environment (one browser per
// user-data folder), web resource requests and responses, the event argument classes and enums.
#nullable disable
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2EnvironmentOptions { }

public class CoreWebView2Environment
{
    internal CdpBrowser Browser { get; private set; }

    /// Starts (or joins) the headless Chromium that owns userDataFolder. Chromium is
    /// $WEBVIEW2_CHROMIUM, else browserExecutableFolder/chromium, else /usr/bin/chromium.
    public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
    {
        // WebView2's default data folder is "<exe name>.WebView2" beside the program.
        string dir = Path.GetFullPath(userDataFolder is { Length: > 0 } ? userDataFolder
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "") + ".WebView2"));
        return new CoreWebView2Environment { Browser = await CdpBrowser.Get(browserExecutableFolder, dir) };
    }

    /// headers: "Name: value" lines separated by CRLF, as WebView2 takes them.
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers)
        => new() { Content = Content, StatusCode = StatusCode, ReasonPhrase = ReasonPhrase, HeaderText = Headers ?? "" };
}

public class CoreWebView2WebResourceResponse
{
    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    internal string HeaderText = "";

    /// The response as a Fetch.fulfillRequest parameter object; reads and closes Content.
    internal string ToFulfill(string requestId)
    {
        byte[] body = Array.Empty<byte>();
        if (Content != null)
            using (Content) { var ms = new MemoryStream(); Content.CopyTo(ms); body = ms.ToArray(); }
        var headers = HeaderText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(new[] { ':' }, 2)).Where(kv => kv.Length == 2)
            .Select(kv => new { name = kv[0].Trim(), value = kv[1].Trim() }).ToArray();
        return string.IsNullOrEmpty(ReasonPhrase)
            ? JsonSerializer.Serialize(new { requestId, responseCode = StatusCode, responseHeaders = headers, body = Convert.ToBase64String(body) })
            : JsonSerializer.Serialize(new { requestId, responseCode = StatusCode, responsePhrase = ReasonPhrase, responseHeaders = headers, body = Convert.ToBase64String(body) });
    }
}

public class CoreWebView2WebResourceRequest
{
    internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
    public string Uri { get; }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest r) { Request = r; }
    public CoreWebView2WebResourceRequest Request { get; }
    /// Left null, the request goes on to the network (or to a virtual host folder).
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri, CoreWebView2NavigationKind kind) { Uri = uri; NavigationKind = kind; }
    public string Uri { get; }
    public bool IsRedirected => false;
    public CoreWebView2NavigationKind NavigationKind { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    /// Pop-ups have nowhere to show here, so an unhandled one is dropped.
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json, IReadOnlyList<object> objects)
    { WebMessageAsJson = json; AdditionalObjects = objects; }
    public string WebMessageAsJson { get; }
    /// Files the page passed to chrome.webview.postMessageWithAdditionalObjects (CoreWebView2File).
    public IReadOnlyList<object> AdditionalObjects { get; }

    /// The message if the page posted a string; throws ArgumentException otherwise, as WebView2 does.
    public string TryGetWebMessageAsString()
    {
        var e = JsonSerializer.Deserialize<JsonElement>(WebMessageAsJson);
        return e.ValueKind == JsonValueKind.String ? e.GetString() : throw new ArgumentException("The message posted is not a string.");
    }
}

public class CoreWebView2File
{
    internal CoreWebView2File(string path) { Path = path; }
    public string Path { get; }
}

public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) { ParameterObjectAsJson = json; }
    public string ParameterObjectAsJson { get; }
}

public class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
    internal void Raise(object sender, string json) => DevToolsProtocolEventReceived?.Invoke(sender, new(json));
}

/// Kept as plain values; Chromium has no matching switches for these.
public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
public enum CoreWebView2NavigationKind { Reload, BackOrForward, NewDocument }
public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
public enum CoreWebView2WebResourceContext
{
    All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack,
    EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other,
}
[Flags]
public enum CoreWebView2WebResourceRequestSourceKinds : uint { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = 0xFFFFFFFF }
public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors,
    CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse,
    ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled,
    RedirectFailed, UnexpectedError,
}
