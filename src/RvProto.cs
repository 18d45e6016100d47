using System.Net;
using System.Net.Sockets;
using System.Text;

namespace memo_terminal;

/// <summary>中継先と 同じ形 — magic の 後に 長さ付きの 枠。 16MB = 画像 枠。</summary>
static class RvProto {
  // 開発機を 本番と 同居させるため (kRvPortEnv と 揃える)。
  public static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("MEMO_TERMINAL_RVPORT"), out var p) && p is > 1024 and < 65536 ? p : 47831;
  public const int MaxFrame = 16 * 1024 * 1024;
  public const string Magic = "memo-rv2\n";
  public const byte List = 76, Attach = 65, Input = 105, Size = 114, Take = 84, Image = 80, Command = 75, ListResult = 108, Attached = 97, Error = 101, Output = 111, State = 115, CommandResult = 107, PtySize = 122, NotifyAsk = 78, NotifyCfg = 110, Ping = 112;
  /// <summary>id の 末尾 kind (kRvKindTag) — GUI 台帳を・セッションを 開かずに 返す。</summary>
  public const byte Kind = 103;
  /// <summary>ブラウザ(=許可の発信元)の URL を 詰める — xdotool は フォーカスしか 見ない。</summary>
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

  /// <summary>100.64/10 — tailnet に居る者 だけを 自分の ものと 数える。</summary>
  public static bool IsTailscale(IPAddress a) {
    // Mapped addresses must be unwrapped first, or the IPv4 family test would reject them.
    if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
    if (a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
    var b = a.GetAddressBytes();
    return b[0] == 100 && (b[1] & 0xC0) == 64;
  }

  /// <summary>こちらの Tailscale 側 IP (100.64/10)。</summary>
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
    // 自分の マシンでなければ 繋がない。
    if (!await RvIdentity.IsMine(host)) throw new UnauthorizedAccessException();
    var c = new TcpClient { NoDelay = true };
    // On any failure the client is disposed before rethrowing; on success the caller owns it.
    try {
      using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
      cts.CancelAfter(timeoutMs);                                    // 繋ぎと 挨拶の 両方に 時間切れを 効かせる。
      await c.ConnectAsync(host, Port, cts.Token);
      var ns = c.GetStream();
      var hello = new byte[Magic.Length];
      try { await ns.ReadExactlyAsync(hello, cts.Token); }
      // 枯れた記録を 引く / 別物が返した — どちらも 拒まれた ものと して 扱う。
      catch (EndOfStreamException) { throw new UnauthorizedAccessException(); }
      catch (IOException) { throw new UnauthorizedAccessException(); }
      // A wrong greeting means the peer is not this protocol, which is distinct from the refusal
      // cases above.
      if (Encoding.ASCII.GetString(hello) != Magic) throw new InvalidDataException();
      return c;
    } catch { c.Dispose(); throw; }
  }
}
