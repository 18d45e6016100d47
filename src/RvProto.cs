using System.Net;
using System.Net.Sockets;
using System.Text;

namespace memo_terminal;

/// <summary>Same format as the peer: after the magic, length-prefixed frames. 16MB leaves room for an image frame.</summary>
static class RvProto {
  // Lets a development build run beside the installed one (kept in line with kRvPortEnv).
  public static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("MEMO_TERMINAL_RVPORT"), out var p) && p is > 1024 and < 65536 ? p : 47831;
  public const int MaxFrame = 16 * 1024 * 1024;
  public const string Magic = "memo-rv2\n";
  public const byte List = 76, Attach = 65, Input = 105, Size = 114, Take = 84, Image = 80, Command = 75, ListResult = 108, Attached = 97, Error = 101, Output = 111, State = 115, CommandResult = 107, PtySize = 122, NotifyAsk = 78, NotifyCfg = 110, Ping = 112;
  /// <summary>The session's kind (kRvKindTag), answered from the GUI's records without opening the session.</summary>
  public const byte Kind = 103;
  /// <summary>Carries the URL of the browser that asked for the permission — xdotool only sees the focus.</summary>
  public const byte RcUrl = 117;

  /// <summary>
  /// Layout is one type byte, a 4-byte big-endian length, then the body. A 3-byte body gives an
  /// 8-byte frame with length bytes 00 00 00 03.
  /// </summary>
  public static byte[] Frame(byte type, ReadOnlySpan<byte> body) {
    var f = new byte[5 + body.Length];
    f[0] = type;
    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(f.AsSpan(1), body.Length);
    body.CopyTo(f.AsSpan(5));
    return f;
  }
  public static byte[] Frame(byte type, string text) => Frame(type, Encoding.UTF8.GetBytes(text));

  public static async Task<(byte type, byte[] body)> ReadFrame(Stream s, int max, CancellationToken ct) {
    var head = new byte[5];
    await s.ReadExactlyAsync(head, ct);
    int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(1));
    // The length is rejected before allocation, so a hostile header cannot force a large buffer.
    if (len < 0 || len > max) throw new InvalidDataException("frame too big");
    var b = new byte[len];
    // Zero-length frames are valid and skip the body read.
    if (len > 0) await s.ReadExactlyAsync(b, ct);
    return (head[0], b);
  }

  /// <summary>100.64/10 — only hosts on the tailnet count as ours.</summary>
  public static bool IsTailscale(IPAddress a) {
    // Mapped addresses must be unwrapped first, or the IPv4 family test would reject them.
    if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
    if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
    var b = a.GetAddressBytes();
    return b[0] == 100 && (b[1] & 0xC0) == 64;
  }

  /// <summary>This PC's Tailscale address (100.64/10).</summary>
  public static IPAddress LocalTailscaleIp() {
    try {
      foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
        if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
        foreach (var ua in nic.GetIPProperties().UnicastAddresses)
          if (IsTailscale(ua.Address)) return ua.Address;
      }
    } catch { }
    // Null when no up interface has a 100.64/10 address or enumeration throws.
    return null;
  }

  public static async Task<TcpClient> Connect(string host, int timeoutMs, CancellationToken ct) {
    // Connects only to machines of this PC's own account.
    if (!await RvIdentity.IsMine(host)) throw new UnauthorizedAccessException();
    var c = new TcpClient { NoDelay = true };
    // On any failure the client is disposed before rethrowing; on success the caller owns it.
    try {
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      cts.CancelAfter(timeoutMs);                                    // The timeout covers both the connect and the greeting.
      await c.ConnectAsync(host, Port, cts.Token);
      var ns = c.GetStream();
      var hello = new byte[Magic.Length];
      try { await ns.ReadExactlyAsync(hello, cts.Token); }
      // A stale address or some other program answering — both count as a refusal.
      catch (EndOfStreamException) { throw new UnauthorizedAccessException(); }
      catch (IOException) { throw new UnauthorizedAccessException(); }
      // A wrong greeting means the peer is not this protocol, which is distinct from the refusal
      // cases above.
      if (Encoding.ASCII.GetString(hello) != Magic) throw new InvalidDataException();
      return c;
    } catch { c.Dispose(); throw; }
  }
}
