using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace memo_terminal;

// 원격 연결의 서버 쪽 연결 하나 — 쓰기 큐와 큐 상한을 관리한다.
sealed class RvConn
{
    public required TcpClient Client;
    public required string Peer;
    public TabInfo? Tab;      // 연결이 붙은 탭
    public int Cols, Rows;
    public List<byte[]>? Hold;

    // 출력 큐 상한 — 소비자가 느려 큐가 32MB 를 넘기면 연결을 끊는다.
    private long _pending;
    public void Send(byte[] frame)
    {
        // The check runs after the add, so this frame's bytes already count toward the total. The
        // limit is 32L * 1024 * 1024 = 33,554,432 bytes, and the 32L keeps the product in long.
        if (Interlocked.Add(ref _pending, frame.Length) > 32L * 1024 * 1024)
        {
            // 소비자가 느려서 큐가 상한을 넘었다 — 연결을 끊는다.
            Cts.Cancel();
            // The frame is dropped here; after Cts is cancelled, WriteLoop stops draining the
            // queue.
            return;
        }
        _out.Writer.TryWrite(frame);
    }

    // 쓰기 큐 — 세션 출력을 소켓에 쓰는 동안 보내는 쪽이 막히지 않게 한다
    private readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>();
    public readonly CancellationTokenSource Cts = new();
    public async Task WriteLoop(Stream s)
    {
        try
        {
            await foreach (var f in _out.Reader.ReadAllAsync(Cts.Token))
            {
                // The counter goes down when a frame leaves the queue, before the socket write, so
                // it measures queued bytes only.
                Interlocked.Add(ref _pending, -f.Length);
                await s.WriteAsync(f, Cts.Token);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { MainForm.RvLog("쓰기 오류: " + e.GetType().Name + " " + e.Message); }
        catch { }
        // Every exit path ends here, including a normal end and cancellation, so anyone holding
        // Cts sees the connection as closed.
        Cts.Cancel();
    }
}

// 원격 접속의 클라이언트 쪽 세션 — 원격 PC 의 세션을 ITermPty 로 다룬다. 연결이 끊기면 잠시 뒤 다시 붙고,
// 끊겨 있는 동안의 입력은 버린다.
sealed class RemotePty : ITermPty
{
    public event Action<byte[], int>? Output;
    public event Action? Exited { add { } remove { } }      // 원격 세션은 끝나지 않는다
    public event Action? Reconnected;                       // 재접속 성공
    public event Action<int>? StateChanged;
    public event Action<int, int>? PtySized;
    public event Action<string>? KindKnown;
    public event Action<string>? UrlChanged;
    public int ProcessId => 0;                              // 원격 세션 — 로컬 프로세스 없음

    private readonly string _host, _sid, _name;
    private volatile Channel<byte[]>? _send;   // 쓰기 루프가 입력·크기 프레임을 내보냄 (끊겨 있을 땐 null — 버린다)
    private volatile int _c, _r;
    private volatile CancellationTokenSource? _conn;        // 현재 소켓 하나. Resync 가 이걸 끊어 즉시 다시 붙게 한다
    private volatile bool _resync;                          // 사용자가 요청해서 끊었을 때 — 자동 재접속 대기 시간을 짧게 줌
    private long _lastResync;                               // 연타 방지 — 3초 안의 재요청은 무시한다

    // 현재 소켓을 끊고 곧바로 다시 붙는다
    public void Resync()
    {
        var now = Environment.TickCount64;
        // There is a 3000 ms window: after a Resync at tick 10,000, a call at 12,500 is ignored
        // and one at 13,000 goes through.
        if (now - Interlocked.Read(ref _lastResync) < 3000) return;
        Interlocked.Exchange(ref _lastResync, now);
        _resync = true;
        // The current source may already be disposed by the loop, so a throw from Cancel is
        // swallowed.
        try { _conn?.Cancel(); } catch { }
    }

    private readonly CancellationTokenSource _stop = new();

    public RemotePty(string host, string sid, string name) { _host = host; _sid = sid; _name = name; }

    public void Start(short cols, short rows)
    {
        // The size is stored before the loop starts so that the first hello carries it.
        _c = cols; _r = rows;
        _ = Task.Run(Loop);
    }

    // 연결이 안 붙는 이유를 화면에 알릴 때 쓴다
    public event Action<string>? Notice;
    void Note(string text) => Notice?.Invoke(text);

    async Task Loop()
    {
        var noted = false;
        while (!_stop.IsCancellationRequested)
        {
            var wait = 5000;
            try
            {
                using var c = await RvProto.Connect(_host, 8000, _stop.Token);
                c.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                var s = c.GetStream();
                // 이 소켓의 수명 — Resync 가 Cancel 하면 여기서 풀려 바로 다음 소켓을 맞는다 (소켓당 하나)
                using var conn = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // This is published so Resync can cancel only the current socket. Because it is
                // linked to _stop, Dispose ends it too.
                _conn = conn;
                // 이 소켓 전용 쓰기 큐 — 재접속 때마다 새로 만들어, 끊긴 소켓에 쌓인 프레임은 버린다.
                var send = Channel.CreateUnbounded<byte[]>();
                var hello = JsonSerializer.SerializeToUtf8Bytes(new { sid = _sid, name = _name, c = _c, r = _r });
                await s.WriteAsync(RvProto.Frame(RvProto.Attach, hello), conn.Token);
                // Any reply type other than 'e' or 'a', or no reply within 10 s, throws and is
                // handled by the catch filters below.
                var (ack, reply) = await ReadWithTimeout(s, 10_000, conn.Token);
                if (ack == RvProto.Error)               // PC 쪽이 원격을 거절함 — 사유를 보이고 잠시 뒤 다시 시도
                {
                    Note("⚠ " + Encoding.UTF8.GetString(reply) + " — 잠시 뒤 다시 찾아요.");
                    // Setting noted means a failure right after a refusal is not announced a
                    // second time.
                    noted = true; wait = 15000;
                }
                else
                {
                    if (ack != RvProto.Attached)
                        throw new InvalidDataException();
                    noted = false;                        // 연결됐으니 다음에 끊기면 다시 안내한다
                    // _send is only set after the 'a' ack, so input and resizes sent before
                    // acceptance are dropped.
                    _send = send;
                    Reconnected?.Invoke();
                    _ = Task.Run(async () =>              // 보내기
                    { try { await foreach (var f in send.Reader.ReadAllAsync(conn.Token)) await s.WriteAsync(f, conn.Token); } catch { } conn.Cancel(); });
                    _ = Task.Run(async () =>              // 핑 — 10초 간격
                    { try { while (true) { await Task.Delay(10_000, conn.Token); send.Writer.TryWrite(RvProto.Frame(RvProto.Ping, [])); } } catch { } });
                    try
                    {
                        while (true)
                        {
                            // Each read gets a fresh 35 s limit. If no frame arrives within it,
                            // the read throws and this socket is abandoned.
                            var (t, body) = await ReadWithTimeout(s, 35_000, conn.Token);
                            if (t == RvProto.Output) Output?.Invoke(body, body.Length);
                            else if (t == RvProto.State && body.Length == 1) StateChanged?.Invoke(body[0]);
                            else if (t == RvProto.RcUrl) UrlChanged?.Invoke(Encoding.UTF8.GetString(body));
                            else if (t == RvProto.Kind) KindKnown?.Invoke(Encoding.UTF8.GetString(body));
                            else if (t == RvProto.PtySize) { try { using var d = JsonDocument.Parse(body); PtySized?.Invoke(d.RootElement.GetProperty("c").GetInt32(), d.RootElement.GetProperty("r").GetInt32()); } catch { } }
                        }
                    }
                    finally { _send = null; conn.Cancel(); }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // 내 계정의 PC 가 아님 — 한 번만 알리고 길게 기다린다
                if (!noted) Note("⚠ " + _host + " 는 내 Tailscale 계정의 PC 가 아니거나 확인할 수 없어요 — 연결하지 않았어요.");
                noted = true; wait = 30_000;
            }
            catch when (_stop.IsCancellationRequested) { break; }
            // Resync 로 끊긴 소켓 — 알림 없이 곧장 다시 붙는다
            catch when (_resync) { }
            catch { if (!noted) Note("⚠ " + _host + " 에 연결할 수 없어요 — 그 PC 가 켜지고 [이 PC 세션 내주기] 가 켜져 있으면 저절로 다시 붙어요."); noted = true; }
            // 요청으로 끊겼다면 대기 없이 곧장 붙고(빠른 화면 전환), 그 밖의 끊김은 약간 기다린다
            if (_resync) { _resync = false; wait = 150; }
            try { await Task.Delay(wait, _stop.Token); } catch { break; }
        }
    }

    private static async Task<(byte type, byte[] body)> ReadWithTimeout(Stream s, int ms, CancellationToken ct)
    {
        using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
        t.CancelAfter(ms);
        // Frames are capped at 16 * 1024 * 1024 = 16,777,216 bytes.
        return await RvProto.ReadFrame(s, RvProto.MaxFrame, t.Token);
    }

    /// <summary>
    /// While disconnected, _send is null, so the frame is dropped rather than queued.
    /// </summary>
    void Push(byte type, ReadOnlySpan<byte> body) => _send?.Writer.TryWrite(RvProto.Frame(type, body));

    public void Write(byte[] data) => Push(RvProto.Input, data);
    public void Resize(short cols, short rows)
    {
        _c = cols; _r = rows;
        Push(RvProto.Size, JsonSerializer.SerializeToUtf8Bytes(new { c = (int)cols, r = (int)rows }));
    }
    public void Take() => Push(RvProto.Take, []);
    public void SendImage(byte[] png) => Push(RvProto.Image, png);
    public void Dispose() { try { _stop.Cancel(); } catch { } }
}

// 이 PC 가 원격 접속을 받을지 — remote_host.json 에 저장한다.
sealed class RvHostConfig
{
    static string FilePath => Path.Combine(Program.LocalDir, "remote_host.json");

    public static RvHostConfig Load()
    {
        // A missing or unreadable file, or a JSON null, falls back to the default, which has
        // Enabled true.
        try { return JsonSerializer.Deserialize<RvHostConfig>(File.ReadAllText(FilePath)) ?? new RvHostConfig(); }
        catch { return new RvHostConfig(); }
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); } catch { }
    }

    public bool Enabled { get; set; } = true;
}
