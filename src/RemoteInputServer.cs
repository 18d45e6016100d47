/*
 * Runs a small HTTP/1.1 server for the phone pages and remote commands, with plain http on
 * loopback and Tailscale addresses and, once a certificate is available, https on the Tailscale
 * addresses only. Start binds the listeners and launches one accept loop per listener; each
 * accepted connection is handled by Serve, which parses one request with ReadRequest, answers
 * static pages and icons without a token, and passes any other request to the injected handler
 * only after the bearer check. Every reply closes the connection. Stop cancels the shared token
 * that all accept loops watch.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace memo_terminal;

/// <summary>
/// Json is the text body; when Bytes is non-null it is sent instead and Json is ignored.
/// </summary>
sealed record RemoteResponse(int Status, string Json, string ContentType = "application/json; charset=utf-8", byte[] Bytes = null);

/// <summary>HTTP endpoint that carries messages to the phone — listens only on loopback and the Tailscale interfaces.</summary>
sealed class RemoteInputServer {
  readonly RemoteInputConfig _cfg;
  /// <summary>
  /// Receives only requests that are not static pages and that passed the bearer-token check, with
  /// Peer filled in.
  /// </summary>
  readonly Func<RemoteRequest, CancellationToken, Task<RemoteResponse>> _handle;
  /// <summary>
  /// Holds both http and https listeners so Stop can close all of them.
  /// </summary>
  readonly List<TcpListener> _listeners = new();
  readonly CancellationTokenSource _cts = new();
  public string Status { get; private set; } = "";

  public RemoteInputServer(RemoteInputConfig cfg, Func<RemoteRequest, CancellationToken, Task<RemoteResponse>> handle) {
    _cfg = cfg;
    _handle = handle;
  }

  public void Start() {
    var ips = new List<IPAddress> { IPAddress.Loopback };
    ips.AddRange(TailscaleAddresses());
    foreach (var ip in ips)
      try {
        var l = new TcpListener(ip, _cfg.Port);
        l.Start();
        _listeners.Add(l);
        _ = AcceptLoop(l);
      } catch { /* an interface that cannot be bound is skipped */ }
    // Lists only the endpoints that actually bound, so it is empty if every bind failed.
    Status = string.Join(", ", _listeners.Select(l => l.LocalEndpoint.ToString()));
    _ = StartTls();                          // Browser notifications work only over https (http is not a secure context).
  }
  public static int HttpsPort { get; private set; }
  async Task StartTls() {
    var cert = await TlsCert.Get();
    // Checked after the certificate wait so a Stop issued meanwhile opens no new listeners.
    if (cert == null || _cts.IsCancellationRequested) return;   // No certificate — runs on http only.
    // The https port is derived from the http port, e.g. 8080 becomes 8124.
    HttpsPort = _cfg.Port + 44;
    foreach (var ip in TailscaleAddresses())                        // Listens only on the tailnet addresses — never on the LAN.
      try {
        var l = new TcpListener(ip, HttpsPort);
        l.Start();
        _listeners.Add(l);
        _ = AcceptLoop(l, cert);
      } catch { }
    // Added even when no tailnet address bound.
    Status += $" · https://{TlsCert.Host}:{HttpsPort}";
  }
  public void Stop() { _cts.Cancel(); foreach (var l in _listeners) try { l.Stop(); } catch { } }

  public static string TailscaleIp() => TailscaleAddresses().FirstOrDefault()?.ToString();
  static IEnumerable<IPAddress> TailscaleAddresses()
    => from nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
       where nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
       from ua in nic.GetIPProperties().UnicastAddresses
       let b = ua.Address.GetAddressBytes()
       where ua.Address.AddressFamily == AddressFamily.InterNetwork && b[0] == 100 && (b[1] & 0xC0) == 64
       select ua.Address;

  async Task AcceptLoop(TcpListener l, System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null) {
    while (!_cts.IsCancellationRequested) {
      TcpClient c;
      // Cancellation or a stopped listener throws here, which ends the loop.
      try { c = await l.AcceptTcpClientAsync(_cts.Token); } catch { break; }
      // Not awaited, so clients are served concurrently.
      _ = Serve(c, cert);
    }
  }

  async Task Serve(TcpClient c, System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null) {
    using var _ = c;
    try {
      var ns = c.GetStream();
      ns.ReadTimeout = 10000;                                    // A client that connects and then sends nothing is not kept open.
      Stream s = ns;
      if (cert != null) {                                       // tailnet — present the certificate and start TLS.
        var ssl = new System.Net.Security.SslStream(ns, false);
        // Bounds the TLS handshake to ten seconds.
        using var hs = new CancellationTokenSource(10000);
        await ssl.AuthenticateAsServerAsync(new System.Net.Security.SslServerAuthenticationOptions { ServerCertificate = cert }, hs.Token);
        s = ssl;
      }
      var req = await ReadRequest(s);
      RemoteResponse res = null;
      // Icons are read as raw bytes and served without a token; a missing file yields 404 with the
      // exception message.
      if (req is { Item1: { Method: "GET", Path: "/boss-icon-180.png" or "/boss-icon-512.png" } icon })
        try { res = new RemoteResponse(200, "", "image/png", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "web", icon.Path.TrimStart('/')))); }
        catch (Exception e) { res = new RemoteResponse(404, Err(e.Message)); }
      // The order matters: the public pages are matched before the token check, so they never need
      // authorization, while any other path without a valid token gets 401, and null leaves the
      // request to the handler. An unparsable request gets 400.
      res ??= req is null ? new RemoteResponse(400, Err("bad request")) :
        req.Value.Item1 is { Method: "GET", Path: "/" } ? PhonePage() :
        req.Value.Item1 is { Method: "GET", Path: "/boss" } ? PhonePage("boss-phone.html", "text/html; charset=utf-8") :
        req.Value.Item1 is { Method: "GET", Path: "/map" } ? PhonePage("boss.html", "text/html; charset=utf-8") :
        req.Value.Item1 is { Method: "GET", Path: "/boss-manifest.json" } ? PhonePage("boss-manifest.json", "application/manifest+json; charset=utf-8") :
        req.Value.Item1 is { Method: "GET", Path: "/boss-sw.js" } ? PhonePage("boss-sw.js", "text/javascript; charset=utf-8") :
        req.Value.Item1 is { Method: "GET", Path: "/bosslog.js" } ? PhonePage("bosslog.js", "text/javascript; charset=utf-8") :
        req.Value.Item1 is { Method: "GET", Path: "/vendor/three.module.js" } ? PhonePage("vendor/three.module.js", "text/javascript; charset=utf-8") :
        !Authorized(req.Value.Item2) ? new RemoteResponse(401, Err("unauthorized")) :
        null;
      if (res == null) {
        var addr = (c.Client.RemoteEndPoint as IPEndPoint)?.Address;
        var peer = addr != null ? (addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr).ToString() : "";
        // Handler exceptions become a 500 with the exception message.
        try { res = await _handle(req.Value.Item1 with { Peer = peer }, _cts.Token); }
        catch (Exception e) { res = new RemoteResponse(500, Err(e.Message)); }
      }
      var body = res.Bytes ?? Encoding.UTF8.GetBytes(res.Json);   // Byte replies — images are not squeezed into the Json field.
      // The reason phrase is "OK" for 200 and "Error" for every other status. Byte replies and
      // JavaScript other than the service worker and bosslog.js are cached for a day; everything
      // else is no-store.
      var head = $"HTTP/1.1 {res.Status} {(res.Status == 200 ? "OK" : "Error")}\r\n" +
                 $"Content-Type: {res.ContentType}\r\nCache-Control: {((res.ContentType.StartsWith("text/javascript") && req?.Item1.Path is not ("/boss-sw.js" or "/bosslog.js")) || res.Bytes != null ? "max-age=86400" : "no-store")}\r\n" +
                 $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
      await s.WriteAsync(Encoding.ASCII.GetBytes(head));
      await s.WriteAsync(body);
    } catch { /* connection dropped */ }
  }

  bool Authorized(string auth) {
    // The scheme match ignores case, and surrounding whitespace around the token is trimmed.
    if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
    var got = Encoding.UTF8.GetBytes(auth["Bearer ".Length..].Trim());
    var want = Encoding.UTF8.GetBytes(_cfg.Token);
    // Comparison time does not depend on where the bytes differ, and byte arrays of different
    // lengths compare unequal.
    return CryptographicOperations.FixedTimeEquals(got, want);
  }

  public static string Err(string msg) => JsonSerializer.Serialize(new { ok = false, error = msg });

  static RemoteResponse PhonePage(string file = "phone.html", string type = "text/html; charset=utf-8") {
    try { return new RemoteResponse(200, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "web", file)), type); }
    catch (Exception e) { return new RemoteResponse(500, Err(e.Message)); }
  }

  /// <summary>
  /// Returns null on a closed stream, an oversized header, a malformed request line, or a
  /// Content-Length that is negative or over the cap. Otherwise it returns the request with its
  /// Authorization value, or an empty string if that header is absent.
  /// </summary>
  static async Task<(RemoteRequest, string)?> ReadRequest(Stream s) {
    var buf = new List<byte>();
    var one = new byte[4096];
    int idx = -1;
    while (idx < 0) {
      int n = await s.ReadAsync(one);
      // The size check runs before appending, so the header buffer stops growing once it has
      // passed 65536 bytes without a blank line.
      if (n <= 0 || buf.Count > 65536) return null;
      buf.AddRange(one.AsSpan(0, n).ToArray());
      idx = IndexOf(buf, "\r\n\r\n"u8.ToArray());
    }
    var head = Encoding.UTF8.GetString(buf.GetRange(0, idx).ToArray()).Split("\r\n");
    var first = head[0].Split(' ');
    if (first.Length < 2) return null;
    string auth = ""; int len = 0;
    foreach (var h in head.Skip(1)) {
      int p = h.IndexOf(':');
      if (p < 0) continue;
      var key = h[..p].Trim(); var val = h[(p + 1)..].Trim();
      if (key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) auth = val;
      else if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) int.TryParse(val, out len);
    }
    // The body is capped at 64KB, except /boss/msg and /boss/decide, which may carry base64 screenshots and get the larger cap.
    var bossPath = first[1].Split('?', 2)[0];
    int maxBody = (bossPath == "/boss/msg" || bossPath == "/boss/decide") ? RvProto.MaxFrame : 64 * 1024;
    if (len < 0 || len > maxBody) return null;
    // Bytes already read past the blank line are the start of the body.
    var body = buf.Skip(idx + 4).ToList();
    while (body.Count < len) { int n = await s.ReadAsync(one); if (n <= 0) return null; body.AddRange(one.AsSpan(0, n).ToArray()); }
    var path = first[1].Split('?', 2);
    var query = Uri.UnescapeDataString(path[0]);
    // Bytes beyond Content-Length are dropped.
    var bodyText = Encoding.UTF8.GetString(body.Take(len).ToArray());
    // The method is upper-cased so "get" matches the GET patterns; query holds the decoded path,
    // and the raw query string follows the body.
    return (new RemoteRequest(first[0].ToUpperInvariant(), query, bodyText, path.Length > 1 ? path[1] : ""), auth);
  }

  /// <summary>
  /// Naive search that returns the offset of the first match of n in h, or -1; it rescans from the
  /// start on each call.
  /// </summary>
  static int IndexOf(List<byte> h, byte[] n) {
    for (int i = 0; i + n.Length <= h.Count; i++) {
      int j = 0; while (j < n.Length && h[i + j] == n[j]) j++;
      if (j == n.Length) return i;
    }
    return -1;
  }
}
