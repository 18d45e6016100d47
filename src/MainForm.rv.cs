/*
 * Hosts remote viewing of this PC's terminal sessions for other PCs on the same Tailscale account.
 * RvInit finds this machine's own Tailscale address in the background and starts a one-second UI
 * timer. That timer pushes states, retries opening the listener while it is down, and pings every
 * tenth tick. RvListenSync binds a TcpListener on RvProto.Port, and RvAcceptLoop hands each client
 * to RvServe, which checks the peer, sends the greeting, registers the connection in _rvConns and
 * feeds each frame to RvFrame. Work that touches tabs is moved onto the UI thread with BeginInvoke
 * or OnUiAsync, while _rvConns and each tab's viewer list are guarded by their own locks.
 * RvCommand routes command frames either to tab operations or to RvDeliver, which queues text as
 * mail or types it straight in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace memo_terminal;

// === 원격 보기(리모트) 호스트 쪽 — 다른 PC 가 이 PC 의 세션을 보고·조작하게 받는다 ===
// RvProto.Port 에서 내 Tailscale 계정의 PC 만 받는다. 인사(memo-rv2) 뒤 프레임:
// L 목록 → l, A 붙기 → a|e 뒤 i 입력·r 크기·T 크기 가져가기·P 이미지·p 핑, K 명령 → k|e, N 알림 설정 → n.
internal sealed partial class MainForm
{
    // 원격 기록 — remote.log
    internal static void RvLog(string m)
    {
        // Failures are swallowed so that logging can never throw into the network or timer code;
        // the "s" format writes a sortable local timestamp.
        try { File.AppendAllText(Path.Combine(Program.LocalDir, "remote.log"), $"{DateTime.Now:s} {m}" + Environment.NewLine); } catch { }
    }

    // 이 PC 의 Tailscale 주소 — tailscale status 의 Self 가 말하는 주소(한 기계에 100.64 주소가 여럿이어도 내 것을 고른다)
    IPAddress? _rvSelfIp;
    /// <summary>
    /// Volatile because the background lookup writes it and the UI timer reads it. It is set even
    /// when the lookup fails, so the listener can still open on the network card's address.
    /// </summary>
    volatile bool _rvSelfDone;

    // 생성자에서 — 저장된 설정을 읽고, 켜져 있으면 받기 시작한다. 1초마다 상태·크기, 10초마다 핑과 다시 열기.
    private void RvInit()
    {
        // The saved settings are loaded before the timer starts, since every tick reads _rvCfg.
        _rvCfg = RvHostConfig.Load();
        // 내 주소를 알아낸 뒤 첫 틱에 연다(tailscale 이 없으면 NIC 의 100.64 주소로)
        _ = Task.Run(async () =>
        {
            try
            {
                // Takes the first address under Self.TailscaleIPs that RvProto.IsTailscale
                // accepts. Any failure, such as no tailscale or JSON without these properties,
                // leaves _rvSelfIp null.
                using var d = JsonDocument.Parse(await RvIdentity.Run("status --json"));
                foreach (var a in d.RootElement.GetProperty("Self").GetProperty("TailscaleIPs").EnumerateArray())
                    if (IPAddress.TryParse(a.GetString(), out var ip) && RvProto.IsTailscale(ip)) { _rvSelfIp = ip; break; }
            }
            catch { }
            _rvSelfDone = true;
        });
        _rvTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // n counts every tick and drives the ping. wait only advances on ticks where the retry
        // condition holds, because && short-circuits. As a result the first eligible tick tries at
        // once (wait 0), and later tries come on the 10th, 20th and so on eligible ticks.
        int n = 0, wait = 0;
        _rvTimer.Tick += (_, _) =>
        {
            RvPushStates();
            RvReclaimTick();
            // Tailscale 이 늦게 켜졌거나 포트가 막혔던 경우 — 10초마다 다시 연다
            if (_rvSrv == null && _rvSelfDone && _rvCfg?.Enabled == true && wait++ % 10 == 0) RvListenSync();
            // Pre-increment, so the first ping goes out on the tenth tick, not the first.
            if (++n % 10 == 0) RvPing();
        };
        _rvTimer.Start();
    }

    // 설정에 맞춰 받기를 켜고 끈다 — 켜짐이면 Tailscale 주소의 RvProto.Port 에 연다.
    private void RvListenSync()
    {
        // Turning sharing off stops the listener and resets the bound address and the _rvOn flag.
        // The log line is written only if a listener was actually open.
        if (_rvCfg?.Enabled != true)
        {
            if (_rvSrv != null) RvLog("세션 내주기 끔");
            try { _rvSrv?.Stop(); } catch { }
            _rvSrv = null; _rvBound = ""; _rvOn = false;
            return;
        }
        if (_rvSrv != null) return;
        var nic = RvProto.LocalTailscaleIp();
        bool selfHere = false;
        try
        {
            // The address that status reports is used only if a local interface really carries it;
            // otherwise, or on any exception, the NIC's address is used.
            selfHere = _rvSelfIp != null && System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Any(x => x.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(_rvSelfIp)));
        }
        catch { }
        var ip = selfHere ? _rvSelfIp : nic;
        // With no address the listener stays closed, and the timer tries again later.
        if (ip == null) { _rvBound = ""; return; }
        try
        {
            var l = new TcpListener(ip, RvProto.Port);
            l.Start();
            _rvSrv = l; _rvBound = ip.ToString(); _rvOn = true;
            RvLog($"세션 내주기 켬: {ip}:{RvProto.Port}");
            // Fire-and-forget: the loop runs until this listener is stopped.
            _ = RvAcceptLoop(l);
        }
        catch (Exception e) { _rvBound = ""; RvLog($"포트 {RvProto.Port} 열기 실패: {e.Message}"); }
    }

    // 붙어 있는 모든 연결을 끊는다
    private void RvDropAll()
    {
        List<RvConn> conns;
        // The list is copied and cleared under the lock, and the sockets are torn down outside it,
        // so Detach and Close never run while _rvConns is held.
        lock (_rvConns) { conns = _rvConns.ToList(); _rvConns.Clear(); }
        foreach (var conn in conns)
        {
            // Detaching comes first so the tab drops this viewer before its token is cancelled and
            // its socket closed.
            RvDetach(conn);
            try { conn.Cts.Cancel(); } catch { }
            try { conn.Client.Close(); } catch { }
        }
        if (conns.Count > 0) RvLog($"연결 {conns.Count}개 끊음");
    }

    private async Task RvAcceptLoop(TcpListener l)
    {
        while (true)
        {
            TcpClient c;
            // Stopping the listener makes the accept throw, which is the only way this loop ends.
            try { c = await l.AcceptTcpClientAsync(); } catch { break; }   // Stop 하면 여기서 끝난다
            // Clients are not awaited, so each one is served on its own while the next accept
            // begins.
            _ = RvServe(c);
        }
    }

    private async Task RvServe(TcpClient c)
    {
        var addr = (c.Client.RemoteEndPoint as IPEndPoint)?.Address;
        // IPv4-mapped IPv6 addresses are turned back into plain IPv4 so that IsMine and the logs
        // see the dotted form.
        var peer = addr == null ? "" : (addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr).ToString();
        var conn = new RvConn { Client = c, Peer = peer };
        try
        {
            c.NoDelay = true;
            var s = c.GetStream();
            // 내 계정의 PC 가 아니면 인사 없이 끊는다 — 상대(RvProto.Connect)는 거절로 본다.
            if (!_rvOn || !await RvIdentity.IsMine(peer)) { RvLog(peer + " 거절 — 내 Tailscale 계정의 PC 가 아님"); return; }
            await s.WriteAsync(Encoding.ASCII.GetBytes(RvProto.Magic));
            // A connection joins _rvConns only after the greeting, so rejected peers never show up
            // in RvDropAll.
            lock (_rvConns) _rvConns.Add(conn);
            _ = conn.WriteLoop(s);
            while (!conn.Cts.IsCancellationRequested)
            {
                // 붙은 뷰어는 10초마다 핑을 보낸다 — 60초 동안 아무것도 없으면 죽은 연결
                using var to = CancellationTokenSource.CreateLinkedTokenSource(conn.Cts.Token);
                // Each frame gets a fresh 60-second limit linked to the connection's token. Any
                // frame, pings included, resets the clock, while cancelling the connection ends
                // the wait at once.
                to.CancelAfter(60_000);
                var (ft, body) = await RvProto.ReadFrame(s, RvProto.MaxFrame, to.Token);
                // Frames are awaited one by one, so a connection's frames are handled strictly in
                // the order they arrived.
                await RvFrame(conn, ft, body);
            }
        }
        catch { }
        finally
        {
            // Cancelling stops the write loop too. The tab is detached on the UI thread, and if
            // the form is already gone that BeginInvoke failure is ignored.
            try { conn.Cts.Cancel(); } catch { }
            lock (_rvConns) _rvConns.Remove(conn);
            if (conn.Tab != null) try { BeginInvoke(new Action(() => RvDetach(conn))); } catch { }
            try { c.Close(); } catch { }
        }
    }

    private async Task RvFrame(RvConn conn, byte ft, byte[] body)
    {
        switch (ft)
        {
            case RvProto.List:
                {
                    // A body of exactly "d" asks for the detailed snapshot with recent mails; any
                    // other body gets the short one.
                    bool detail = Encoding.UTF8.GetString(body) == "d";
                    var list = await OnUiAsync(() => Task.FromResult(RvSnapshot(detail)));
                    conn.Send(RvProto.Frame(RvProto.ListResult, JsonSerializer.SerializeToUtf8Bytes(list)));
                    break;
                }
            case RvProto.Attach:
                {
                    // Without c or r the size stays 0, and a body that is not valid JSON is
                    // answered with an error frame.
                    string sid = "", name = ""; int c = 0, r = 0;
                    try
                    {
                        using var d = JsonDocument.Parse(body);
                        var e = d.RootElement;
                        sid = JsonText(e, "sid"); name = JsonText(e, "name");
                        if (e.TryGetProperty("c", out var ce)) ce.TryGetInt32(out c);
                        if (e.TryGetProperty("r", out var re)) re.TryGetInt32(out r);
                    }
                    catch { conn.Send(RvProto.Frame(RvProto.Error, "잘못된 요청")); break; }
                    // RvAttach reads _tabs, so it runs on the UI thread; a null result means it
                    // attached.
                    var why = await OnUiAsync(() => Task.FromResult(RvAttach(conn, sid, name, c, r)));
                    if (why != null) conn.Send(RvProto.Frame(RvProto.Error, why));
                    break;
                }
            case RvProto.Input:
                {
                    var t = conn.Tab;
                    // Input is dropped while no tab is attached, and so is a body that only
                    // reports window focus.
                    if (t == null || RvOnlyFocus(Encoding.UTF8.GetString(body))) break;   // 창 포커스 보고는 세션에 넣지 않는다
                    BeginInvoke(new Action(() =>
                    {
                        // Checked again on the UI thread, because the viewer may have detached or
                        // moved to another tab between the queueing and the run.
                        if (!ReferenceEquals(conn.Tab, t) || t.Pty == null) return;
                        t.LastInputTick = Environment.TickCount64;
                        try { t.Pty.Write(body); } catch { }
                    }));
                    break;
                }
            case RvProto.Size:
                {
                    int c, r;
                    // Both c and r must be present as integers, or the frame is ignored.
                    try { using var d = JsonDocument.Parse(body); c = d.RootElement.GetProperty("c").GetInt32(); r = d.RootElement.GetProperty("r").GetInt32(); }
                    catch { break; }
                    // The size is stored even for a viewer that doesn't own the session; only the
                    // owner's size reaches the terminal.
                    conn.Cols = c; conn.Rows = r;
                    BeginInvoke(new Action(() =>
                    {
                        // 크기를 가져간 뷰어의 크기만 세션에 적용한다
                        if (conn.Tab is { } t && ReferenceEquals(t.RvOwner, conn)) RvApplySize(t, c, r);
                    }));
                    break;
                }
            case RvProto.Take:
                BeginInvoke(new Action(() => { if (conn.Tab is { } t) RvTake(t, conn); }));
                break;
            case RvProto.Image:
                BeginInvoke(new Action(() =>
                {
                    // This needs an attached tab with a live terminal and a non-empty image.
                    if (conn.Tab is not { Pty: not null } t || body.Length == 0) return;
                    try
                    {
                        // 붙여 넣은 그림은 파일로 두고 그 경로를 세션 입력줄에 넣는다
                        var path = BossSavePhotoBytes(body, "png", 1);
                        t.LastInputTick = Environment.TickCount64;
                        // The path is quoted only when it contains a space, and a trailing space
                        // separates it from whatever is typed next.
                        t.Pty.Write(Encoding.UTF8.GetBytes((path.Contains(' ') ? "\"" + path + "\"" : path) + " "));   // 이 PC 의 경로 붙여넣기(PastePaths)와 같은 꼴
                        RvLog($"{conn.Peer} 그림 붙여넣기: {t.Name} ← {path}");
                    }
                    catch (Exception e) { RvNote(t, "\r\n[그림을 넣지 못했어요: " + e.Message + "]\r\n"); }
                }));
                break;
            // A ping does nothing itself; its arrival is enough to reset the 60-second read limit.
            case RvProto.Ping:
                break;
            case RvProto.Command:
                {
                    (bool ok, string msg) res;
                    // Any exception from RvCommand, bad JSON included, becomes an error frame, and
                    // the connection stays open.
                    try { res = await RvCommand(conn.Peer, body); }
                    catch (Exception e) { conn.Send(RvProto.Frame(RvProto.Error, e.Message)); break; }
                    conn.Send(RvProto.Frame(RvProto.CommandResult, JsonSerializer.SerializeToUtf8Bytes(new { ok = res.ok, msg = res.msg })));
                    break;
                }
            case RvProto.NotifyAsk:
                conn.Send(NotifySettings.Answer());
                break;
        }
    }

    // 뷰어를 세션에 붙인다 — 못 붙이면 그 이유. 화면을 한 번 그려 보내고 그 뒤 출력을 이어 보낸다.
    private string? RvAttach(RvConn conn, string sid, string name, int c, int r)
    {
        // Matches on SessionId or tab Id first and falls back to the exact tab name; only hostable
        // tabs count.
        var t = (sid.Length > 0 ? _tabs.FirstOrDefault(x => RvHostable(x) && (x.SessionId == sid || x.Id == sid)) : null)
                ?? _tabs.FirstOrDefault(x => RvHostable(x) && x.Name == name);
        if (t == null) return "'" + name + "' 세션이 이 PC 에 없어요";
        if (t.Pty == null) return "'" + t.Name + "' 세션이 꺼져 있어요";
        // A viewer follows one session at a time, so any earlier attachment is released first.
        RvDetach(conn);                                   // 다른 세션에 붙어 있었으면 뗀다
        conn.Cols = c; conn.Rows = r;
        conn.Tab = t;
        conn.Send(RvProto.Frame(RvProto.Attached, ReadOnlySpan<byte>.Empty));
        // The viewer's Hold list starts empty and the viewer joins the tab's viewers inside
        // RvLock; the kind, state, address, size and snapshot follow after that.
        lock (t.RvLock) { conn.Hold = new List<byte[]>(); t.RvViewers.Add(conn); }
        conn.Send(RvProto.Frame(RvProto.Kind, JsonSerializer.Serialize(new { a = t.Agent, pc = t.Item?.PcIcon ?? "" })));
        conn.Send(RvProto.Frame(RvProto.State, new[] { (byte)t.HookState }));
        if (t.RcUrl.Length > 0) conn.Send(RvProto.Frame(RvProto.RcUrl, t.RcUrl));
        RvSendSize(t, conn);
        RvSnapAsk(t, conn);
        RvLog($"{conn.Peer} 붙음: {t.Name} ({c}x{r})");
        return null;
    }

    // 다른 PC 에 내줄 수 있는 세션 탭 — 원격·미리보기·웹·대장실 탭은 아니다
    private static bool RvHostable(TabInfo t) => t.Agent is not ("remote" or "preview" or "web" or "boss");

    // 이 PC 의 세션 목록 — 목록 프레임(l)과 대장실이 쓴다. 마지막 질문·답을 싣고, detail 이면 최근에 보낸 편지까지.
    private List<RvSessionInfo> RvSnapshot(bool detail = true)
    {
        // age is whole seconds since the last output, for example 12 for 12,900 ms, and null if
        // the tab has never printed anything.
        long now = Environment.TickCount64;
        var list = new List<RvSessionInfo>();
        foreach (var t in _tabs.Where(RvHostable).ToList())
        {
            string? ask = null, reply = null;
            // A tab without a SessionId has no transcript, so its ask and reply stay null.
            if (t.SessionId.Length > 0)
            {
                (ask, reply) = TranscriptTail(t.SessionId);
            }
            // Recent mails are read only for the detailed list.
            var mails = detail ? RecentMails(t.Name) : null;
            var last = mails?.LastOrDefault();
            // A tab without a SessionId is listed under its tab Id, and RvFindSession accepts that
            // Id too.
            list.Add(new RvSessionInfo(t.SessionId.Length > 0 ? t.SessionId : t.Id, t.Name, t.Agent,
                string.IsNullOrWhiteSpace(t.WorkDir) ? Program.WorkDir : t.WorkDir,
                t.HookState, RemoteState(t) == "busy",
                age: t.LastOutputTick > 0 ? (int)Math.Max(0, (now - t.LastOutputTick) / 1000) : null,
                ask: ask, reply: reply, off: t.Pty == null,
                sentTo: last?.to, sentText: last?.text, sentAgo: last?.ago,
                mails: mails, ver: AppVer));
        }
        return list;
    }

    // 대장실·pv.sh peers 에 싣는 세션 한 줄 — host 가 있으면 다른 PC 세션
    private object RvSessionJson(RvSessionInfo s, string? host = null) => new
    {
        sid = s.sid, name = s.name, agent = s.agent, cwd = s.cwd,
        pc = host == null ? PcNick() : RvIdentity.DeviceName(host) is { Length: > 0 } dn ? dn : host,
        host,
        state = s.off == true ? "꺼짐" : s.state == 3 ? "허락 대기" : s.busy ? "일하는 중" : "입력 대기",
        busy = s.busy, off = s.off == true, ageSec = s.age,
        lastRequest = s.ask ?? "", lastReply = s.reply ?? "",
        sentTo = s.sentTo, sentAgo = s.sentAgo,
        mails = s.mails?.Select(m => new { to = m.to, ago = m.ago, id = m.id, text = m.text }).ToArray(),
        ver = s.ver,
    };

    // 다른 PC 가 보낸 명령(K) — 편지 넣기(op 없음)·close·rename·new·update·commander-pc·turn·report·decision
    private async Task<(bool ok, string msg)> RvCommand(string peer, byte[] body)
    {
        // Malformed JSON throws here and becomes an error frame in RvFrame.
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        string sid = JsonText(r, "sid"), name = JsonText(r, "name"), text = JsonText(r, "text"), op = JsonText(r, "op"), arg = JsonText(r, "arg");
        // Only a literal JSON true turns on queue or direct; strings and numbers count as false.
        bool queue = r.TryGetProperty("queue", out var q) && q.ValueKind == JsonValueKind.True;
        bool direct = r.TryGetProperty("direct", out var dr) && dr.ValueKind == JsonValueKind.True;
        // Cloned because doc is disposed when this method returns, and the clone stays readable
        // after that.
        var images = r.TryGetProperty("images", out var im) && im.ValueKind == JsonValueKind.Array ? im.Clone() : (JsonElement?)null;
        RvLog($"{peer} 명령 {(op.Length > 0 ? op : "편지")}: {name}");
        switch (op)
        {
            case "close":
                return await OnUiAsync(() => RvCloseTabAsync(name, arg));
            case "rename":
                return await OnUiAsync(() => Task.FromResult(CmdRename(name, arg)));
            case "new":
                {
                    // For new, arg holds its own JSON object with name and dir; an empty arg is
                    // read as {}.
                    using var a = JsonDocument.Parse(arg.Length > 0 ? arg : "{}");
                    var nm = JsonText(a.RootElement, "name"); var dir = JsonText(a.RootElement, "dir");
                    return await OnUiAsync(() => Task.FromResult(CmdNewSession(nm, dir)));
                }
            case "update":
                return (true, await OnUiAsync(() => BossUpdate(arg == "1")));
            case "commander-pc":
                return await OnUiAsync(() => Task.FromResult(SetCommanderPc(arg)));
            case "turn":
                {
                    // The tab lookup and its state are read on the UI thread, while the transcript
                    // is read on a pool thread.
                    var (t, st) = await OnUiAsync(() =>
                    {
                        var tab = RvFindSession(sid, name);
                        return Task.FromResult((tab, tab == null ? "" : RemoteState(tab)));
                    });
                    // A missing session is still a successful reply, carrying found=false.
                    if (t == null) return (true, Json(new { found = false, reply = "", busy = false }));
                    var sessionId = t.SessionId;
                    var (found, _, last) = await Task.Run(() => TranscriptTurn(sessionId, arg.Length > 0 ? arg : null));
                    // Waiting for approval counts as busy for the caller.
                    return (true, Json(new { found, reply = last, busy = st is "busy" or "needs-approval" }));
                }
            case "report":
            case "decision":
                {
                    using var a = JsonDocument.Parse(arg);
                    string key = JsonText(a.RootElement, "key"), txt = JsonText(a.RootElement, "text"), from = JsonText(a.RootElement, "from");
                    // report and decision both need a non-empty key and text inside arg.
                    if (key.Length == 0 || txt.Length == 0) return (false, "빈 " + op);
                    // A null from NewReport is reported as an already-received report.
                    if (op == "report") return (true, WebPush.NewReport(key, txt, from) != null ? "쌓았어요" : "이미 받은 보고예요");
                    return (true, await OnUiAsync(() => DecisionArrived(key, txt, from, origin: false)) ? "알렸어요" : "이미 받은 결정이에요");
                }
            case "":
                // An empty op is plain delivery of text, with optional images.
                return await OnUiAsync(() => Task.FromResult(RvDeliver(sid, name, text, queue, direct, images)));
            default:
                return (false, "모르는 명령이에요: " + op + " (이 PC 메모 터미널이 옛 버전)");
        }
    }

    /// <summary>
    /// Unlike RvAttach, this lookup ignores case for both the sid and the name.
    /// </summary>
    private TabInfo? RvFindSession(string sid, string name)
        => (sid.Length > 0 ? _tabs.FirstOrDefault(x => RvHostable(x) && (x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase) || x.Id == sid)) : null)
           ?? _tabs.FirstOrDefault(x => RvHostable(x) && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // 다른 PC 가 보낸 글을 세션에 넣는다 — queue 면 일이 끝난 뒤 넣고, 아니면 일하는 중일 땐 거절한다.
    // direct 는 대장실의 직접 지시(바로 입력줄에), 그 밖에는 편지 줄을 탄다.
    private (bool ok, string msg) RvDeliver(string sid, string name, string text, bool queue, bool direct, JsonElement? images)
    {
        var t = RvFindSession(sid, name);
        if (t == null) return (false, "'" + name + "' 세션이 이 PC 에 없어요");
        if (t.Pty == null) return (false, t.Name + " 탭이 꺼져 있어요");
        var photos = images is { } arr ? BossPhotosFromPayload(arr) : null;
        // CleanRemoteText runs both before and after the photo references are added.
        var body = CleanRemoteText(BossWithPhotos(CleanRemoteText(text), photos));
        if (body.Length == 0) return (false, "보낼 글이 비어 있어요");
        var st = RemoteState(t);
        // Without queue, text is refused while the session waits for approval or is busy.
        if (!queue && st == "needs-approval") return (false, t.Name + " 이(가) 허락을 기다리는 중이라 보내지 않았어요");
        if (!queue && st == "busy") return (false, t.Name + " 이(가) 일하는 중이라 보내지 않았어요");
        // Direct typing happens only when idle; a direct message queued while busy goes through
        // the mail queue instead.
        if (direct && st == "idle") return BossTypeInto(t, body);
        MailEnqueue(t, body, null, "");
        return (true, st == "idle" ? t.Name + " 에게 보냈어요" : t.Name + " 이(가) 일하는 중이라 끝나면 넣어요");
    }

    // 웹 보기에서 터미널 화면으로 돌아온다
    private void RvBackToTerminal(string why)
    {
        // The current tab is preferred if it is showing the web view; otherwise the first tab with
        // the web view on is used.
        var t = _cur is { RvWebOn: true } c ? c : _tabs.FirstOrDefault(x => x.RvWebOn);
        if (t == null) return;
        RvWebLog("터미널로 돌아옴(" + why + "): " + t.Name);
        RvWebToggle(t, false);
    }

    // 이 세션의 claude.ai 주소를 기본 브라우저로 연다
    private void RvWebBrowserOpen(TabInfo t)
    {
        // The embedded browser's current page is used if it is on the claude.ai site; otherwise
        // the stored RcUrl is used, and an empty one means nothing opens.
        var url = t.RvWeb?.CoreWebView2?.Source is { Length: > 0 } src && src.StartsWith("https://claude.ai/", StringComparison.OrdinalIgnoreCase) ? src : t.RcUrl;
        if (url.Length == 0) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); RvWebLog("브라우저로 열기: " + url); }
        catch (Exception e) { RvWebLog("브라우저로 열기 실패: " + e.Message); }
    }
}

// 다른 PC 세션 목록 — 세션 전달(⑬)이 쓴다. 대답이 없으면 빈 목록.
static class RvTransport
{
    /// <summary>
    /// A null answer from Ask becomes an empty list, so callers never get null.
    /// </summary>
    public static async Task<List<RvSessionInfo>> ListSessions(string host)
        => await RemoteConnectDialog.Ask(host, false) ?? new List<RvSessionInfo>();
}
