using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Reads the string "text" from the body: a malformed body gets 400 json, and a missing or
    /// non-string text becomes empty and gets 400 empty. BossOrder's JSON answer then picks one of
    /// three outcomes: ok with no targets (the commander handled it), no targets (ask the user
    /// again, listing choices), or targets to deliver to.
    /// </summary>
    private async Task<RemoteResponse> RemoteOrder(string body, CancellationToken ct)
    {
        string text = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                text = t.GetString() ?? "";
        }
        catch { return new RemoteResponse(400, RemoteInputServer.Err("json"), "application/json; charset=utf-8"); }
        text = CleanRemoteText(text);
        if (text.Length == 0)
            return new RemoteResponse(400, Fail("empty", "무슨 명령인지 못 들었어."), "application/json; charset=utf-8");

        using var jd = JsonDocument.Parse(await BossOrder(text));
        var r = jd.RootElement;
        var ok = r.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        var say = JsonText(r, "say");
        var ask = JsonText(r, "ask");
        var targets = new List<(string sid, string? host, string name, string text)>();
        // Targets are read only when ok is true, so a non-ok answer always lands in one of the two
        // no-target branches below.
        if (ok && r.TryGetProperty("targets", out var arr))
            foreach (var e in arr.EnumerateArray())
            {
                var h = JsonText(e, "host");
                // An empty host is stored as null, which Deliver treats as a local tab; a
                // non-empty host sends the command to another PC.
                targets.Add((JsonText(e, "sid"), h is { Length: > 0 } ? h : null, JsonText(e, "name"), JsonText(e, "text")));
            }

        if (ok && targets.Count == 0)
        {
            // Fire-and-forget: the HTTP reply does not wait for the notification.
            _ = Notify(CommanderName, say.Length > 0 ? say : "사령관에게 전했어.", CommanderName, ct);
            return new RemoteResponse(200, JsonSerializer.Serialize(new { ok = true, reply = say }), "application/json; charset=utf-8");
        }
        if (targets.Count == 0)
        {
            var choices = r.TryGetProperty("choices", out var ch)
                ? ch.EnumerateArray().Select(c => JsonText(c, "name")).Where(n => n.Length > 0).ToList() : new List<string>();
            // For example, with no ask or say and choices A and B, the reply is the default line
            // plus " 후보: A, B." and a request to name the session.
            var reply = (ask.Length > 0 ? ask : say.Length > 0 ? say : "어느 세션인지 모르겠어.")
                        + (choices.Count > 0 ? " 후보: " + string.Join(", ", choices) + ". 세션 이름을 넣어서 다시 말해줘." : "");
            _ = Notify(CommanderName, reply, "", ct);
            return new RemoteResponse(200, JsonSerializer.Serialize(new { ok = false, reply }),
                                      "application/json; charset=utf-8");
        }

        // The notification links to a tab only when there is exactly one target and it is local;
        // otherwise the click target is empty.
        var who = targets.Count == 1 && targets[0].host == null ? targets[0].name : "";
        _ = Notify(CommanderName, say.Length > 0 ? say : string.Join(", ", targets.Select(x => x.name)) + "에게 맡겼어.", who, ct);
        // Each delivery runs unawaited, so the response returns at once with the tab names while
        // deliveries continue. A target's own text replaces the whole order text when non-empty.
        foreach (var (sid, host, name, subText) in targets)
            _ = Deliver(sid, host, name, subText.Length > 0 ? subText : text, ct);
        return new RemoteResponse(200, JsonSerializer.Serialize(new { ok = true, reply = say, tabs = targets.Select(x => x.name) }),
                                  "application/json; charset=utf-8");
    }

    /// <summary>
    /// Loops until the text is delivered, is refused for a non-busy reason, or one hour has passed.
    /// It polls every 2 s for a local tab and every 10 s for a remote host. held means the user was
    /// already told the command is queued, so that notice and the later "delivered" notice go out
    /// at most once. Any exception, including cancellation, ends the loop silently.
    /// </summary>
    private async Task Deliver(string sid, string? host, string name, string text, CancellationToken ct)
    {
        try
        {
            var until = DateTime.UtcNow.AddHours(1);
            var held = false;
            while (true)
            {
                if (host == null)
                {
                    // Matches by session id (case-insensitive) first, then by name, both among
                    // RvHostable tabs. The lookup is repeated on every pass, so a tab closed while
                    // waiting is noticed.
                    var t = OnUi(() => _tabs.FirstOrDefault(x => RvHostable(x) && x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase))
                                                ?? _tabs.FirstOrDefault(x => RvHostable(x) && x.Name == name));
                    if (t == null) { await Notify(CommanderName, name + " 탭이 없어져서 못 전했어.", "", ct); return; }
                    var state = OnUi(() => RemoteState(t));
                    if (state == "stopped") { await Notify(CommanderName, t.Name + " 탭이 꺼져 있어서 못 전했어.", "", ct); return; }
                    // Any other state, such as busy, falls through to the hold-and-retry tail
                    // below.
                    if (state == "idle")
                    {
                        var sent = DateTime.UtcNow;
                        // The tick count marks the send moment for WaitIdle, while the UTC time
                        // bounds which log lines ReadReply accepts.
                        var tick = Environment.TickCount64;
                        var (done, why) = OnUi(() => BossTypeInto(t, text));
                        if (!done) { await Notify(CommanderName, why, t.Name, ct); return; }
                        if (held) await Notify(CommanderName, t.Name + " 일이 끝나서 명령을 전했어.", t.Name, ct);
                        // The reply is looked up under the tab's current session id, which may
                        // differ from the sid argument when the tab was matched by name.
                        var sidNow = OnUi(() => t.SessionId);
                        // Waits up to 3600 s. A "timeout" result replaces the reply with a notice,
                        // and "needs-approval" prefixes it.
                        var w = await WaitIdle(t, tick, 3600, ct);
                        var reply = w == "timeout" ? "1시간이 지나도 안 끝났어. 화면에서 확인해줘." : await ReadReply(sidNow, sent, ct);
                        if (w == "needs-approval") reply = "허락이 필요해서 멈춰 있어. " + reply;
                        await Notify(t.Name, string.IsNullOrWhiteSpace(reply) ? "끝났어." : reply, t.Name, ct);
                        return;
                    }
                }
                else
                {
                    // For a remote host, the command call reports busyness itself. Only reasons
                    // containing the working or awaiting-approval phrases are retried; any other
                    // failure is reported and ends delivery.
                    var (done, why) = await RemoteConnectDialog.Command(host, sid, name, text);
                    if (done)
                    {
                        if (held) await Notify(CommanderName, name + " 일이 끝나서 명령을 전했어.", "", ct);
                        return;
                    }
                    if (!why.Contains("일하는 중") && !why.Contains("허락을 기다리는"))
                    {
                        await Notify(CommanderName, name + ": " + why, "", ct);
                        return;
                    }
                }
                if (!held) { held = true; await Notify(CommanderName, name + " 이(가) 일하는 중이라 끝나면 전할게.", host == null ? name : "", ct); }
                // The deadline is checked only after a busy pass. A command whose session stays
                // busy past one hour from the first attempt is dropped, and its text is echoed in
                // the notice.
                if (DateTime.UtcNow > until) { await Notify(CommanderName, name + " 이(가) 1시간 넘게 바빠서 명령을 버렸어: " + text, "", ct); return; }
                // A cancelled ct throws here and is swallowed by the outer catch.
                await Task.Delay(host == null ? 2000 : 10000, ct);
            }
        }
        catch { }
    }

    /// <summary>
    /// Does nothing when no config loads, leaving _remote unset. The handler captures this cfg as
    /// the fallback for later config reloads.
    /// </summary>
    private void StartRemoteInput()
    {
        var cfg = RemoteInputConfig.Load();
        if (cfg == null) return;
        _remote = new RemoteInputServer(cfg, (req, ct) => HandleRemote(cfg, req, ct));
        _remote.Start();
    }

    private void StopRemoteInput()
    {
        try { _remote?.Stop(); } catch { }
    }

    /// <summary>
    /// From another thread it runs f through a synchronous Invoke, so the caller blocks until the
    /// UI thread finishes it; on the UI thread it runs inline.
    /// </summary>
    private T OnUi<T>(Func<T> f) => InvokeRequired ? (T)Invoke(f)! : f();

    /// <summary>
    /// Order matters: /tabs is answered before the owner gate, so any peer can list tabs. The gate
    /// then runs before any other route executes. /screen, /log, /boss/room, /boss/log and
    /// /boss/push/key are never gated.
    /// </summary>
    private async Task<RemoteResponse> HandleRemote(RemoteInputConfig cfg, RemoteRequest req, CancellationToken ct)
    {
        if (req.Method == "GET" && req.Path == "/tabs")
            return new RemoteResponse(200, JsonSerializer.Serialize(new { ok = true, tabs = OnUi(TabsSnapshot) }), "application/json; charset=utf-8");
        // /boss/msg is gated only when its k changes state, so "detail" and "log" pass ungated.
        // GET /boss/decision is gated even though it only reads.
        bool needOwner = (req.Method == "POST" && (req.Path is "/order" or "/send" or "/key"
                          or "/boss/update" or "/boss/push/sub" or "/boss/decide"
                          || req.Path == "/boss/msg" && BossMsgWrites(req.Body)))
                         || (req.Method == "GET" && req.Path is "/boss/decision");
        if (needOwner)
        {
            var gate = await OwnerOnly(req);
            if (gate != null) return gate;
        }
        if (req.Method == "GET" && req.Path == "/boss/push/key") return PushKey();
        if (req.Method == "POST" && req.Path == "/boss/push/sub") return PushSubscribe(req);
        if (req.Method == "GET" && req.Path == "/boss/decision") return DecisionGet(req);
        if (req.Method == "POST" && req.Path == "/boss/decide") return await DecisionAnswer(req);
        if (req.Method == "POST" && req.Path == "/boss/update") return await RemoteUpdate(req.Body);
        if (req.Method == "POST" && req.Path == "/order") return await RemoteOrder(req.Body, ct);
        if (req.Method == "GET" && req.Path == "/boss/room")
            return new RemoteResponse(200, await OnUiAsync(BossRoomJson), "application/json; charset=utf-8");
        if (req.Method == "GET" && req.Path == "/boss/log")
            return new RemoteResponse(200, BossLogJson(150), "application/json; charset=utf-8");
        if (req.Method == "POST" && req.Path == "/boss/msg")
        {
            try
            {
                // k must be one of seven kinds. A missing or non-string k, or an unparsable body,
                // gives 400 json; a JSON null or an unknown string gives 400 k.
                using var mdoc = JsonDocument.Parse(req.Body);
                var k = mdoc.RootElement.GetProperty("k").GetString();
                if (k is not ("send" or "seen" or "order" or "stale" or "sleep" or "detail" or "log"))
                    return new RemoteResponse(400, RemoteInputServer.Err("k"), "application/json; charset=utf-8");
            }
            catch { return new RemoteResponse(400, RemoteInputServer.Err("json"), "application/json; charset=utf-8"); }
            // BossMsgHandle completes tcsM, possibly later. RunContinuationsAsynchronously keeps
            // the await below from resuming on the completing thread.
            var tcsM = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            OnUi(() => { BossMsgHandle(req.Body, tcsM); return 0; });
            // Waits at most 90 s. On timeout or cancellation the result is 504, though the handler
            // may still complete the source afterwards.
            return await Task.WhenAny(tcsM.Task, Task.Delay(90000, ct)) == tcsM.Task
                ? new RemoteResponse(200, tcsM.Task.Result, "application/json; charset=utf-8")
                : new RemoteResponse(504, RemoteInputServer.Err("timeout"), "application/json; charset=utf-8");
        }
        {
            if (req.Method == "GET" && req.Path == "/screen")
                return await RemoteScreen(req.Q("tab"));
            if (req.Method == "GET" && req.Path == "/log")
                return RemoteLog(req.Q("tab"), req.Q("v"));
            if (req.Method == "POST" && req.Path == "/key")
                return RemoteKey(req.Body);
        }
        // Body fields are tab, text, wait, force (only true counts) and timeout. timeout is
        // clamped to 5..1800 s and defaults to 600: 3 becomes 5 and 5000 becomes 1800, while a
        // non-integer keeps 600.
        if (req.Method == "POST" && req.Path == "/send")
        {
            string tabKey = "", text = "";
            bool wait = false;
            bool force = false;
            int timeout = 600;
            try
            {
                using var d = JsonDocument.Parse(req.Body);
                var r = d.RootElement;
                if (r.TryGetProperty("tab", out var v) && v.ValueKind == JsonValueKind.String) tabKey = v.GetString() ?? "";
                if (r.TryGetProperty("text", out v) && v.ValueKind == JsonValueKind.String) text = v.GetString() ?? "";
                if (r.TryGetProperty("wait", out v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    wait = v.GetBoolean();
                if (r.TryGetProperty("force", out v) && v.ValueKind == JsonValueKind.True) force = true;
                if (r.TryGetProperty("timeout", out v) && v.TryGetInt32(out var tm)) timeout = Math.Clamp(tm, 5, 1800);
            }
            catch { return new RemoteResponse(400, RemoteInputServer.Err("json"), "application/json; charset=utf-8"); }
            text = CleanRemoteText(text);
            if (text.Length == 0) return new RemoteResponse(400, RemoteInputServer.Err("text 비어 있음"), "application/json; charset=utf-8");
            // An empty tab falls back to VoiceTab from a fresh config load, or from the startup
            // cfg when the reload returns null.
            if (string.IsNullOrWhiteSpace(tabKey)) tabKey = (RemoteInputConfig.Load() ?? cfg).VoiceTab;
            var t = OnUi(() => SendTargetTab(tabKey));
            if (t == null)
                return new RemoteResponse(404, SendRefusal("no-tab", $"{tabKey} 탭을 못 찾았어.", ""),
                                          "application/json; charset=utf-8");
            if (OnUi(() => t.TermHost.IsDisposed))
                return new RemoteResponse(409, SendRefusal("stopped", $"{t.Name} 탭이 꺼져 있어.", t.Name),
                                          "application/json; charset=utf-8");
            // force skips only the busy check; missing and stopped tabs are still refused.
            if (!force && OnUi(() => RemoteState(t)) is "busy" or "needs-approval")
            {
                return new RemoteResponse(409,
                    SendRefusal("busy", $"{t.Name} 탭이 아직 다른 일 하는 중이야. 조금 있다 다시 말해줘.", t.Name),
                    "application/json; charset=utf-8");
            }

            DateTime sent = DateTime.UtcNow;
            var sentTick = Environment.TickCount64;
            OnUi(() =>
            {
                // The trailing carriage return makes the console submit the text as if Enter were
                // pressed.
                SendToConPty(t, text + "\r");
                t.LastUserAt = DateTime.Now;
                t.RecordMacroSend(text);
                UpdateStateLabel(t);
                return 0;
            });
            await Task.Delay(400, ct);
            OnUi(() => { _ = Notify(t.Name, "보냈어요.", t.Name, ct); return 0; });
            if (!wait)
                return new RemoteResponse(200, JsonSerializer.Serialize(new { ok = true, tab = t.Name }),
                                          "application/json; charset=utf-8");

            // The idle wait is measured from sentTick and limited to the clamped timeout in
            // seconds.
            var state = await WaitIdle(t, sentTick, timeout, ct);
            var sidNow = OnUi(() => t.SessionId);
            if (state == "timeout")
            {
                // Config is reloaded so a NotifyUrl added after startup is honoured. With a URL,
                // FollowUp keeps waiting up to an hour in the background and notifies later;
                // without one, the response just says to check the screen.
                var fresh = RemoteInputConfig.Load() ?? cfg;
                if (!string.IsNullOrWhiteSpace(fresh.NotifyUrl))
                {
                    _ = Notify(t.Name, "아직 하는 중이야. 끝나면 알림으로 보내줄게.", t.Name, ct);
                    _ = FollowUp(t, sidNow, sentTick, sent, ct);
                }
                return new RemoteResponse(200, JsonSerializer.Serialize(new {
                        ok = true, tab = t.Name, state,
                        note = string.IsNullOrWhiteSpace(fresh.NotifyUrl) ? "아직 하는 중이야. 끝나면 화면에서 확인해줘." : "아직 하는 중이야. 끝나면 알림으로 보내줄게." }),
                        "application/json; charset=utf-8");
            }

            var reply = await ReadReply(sidNow, sent, ct);
            if (state == "needs-approval") reply = "허락이 필요해서 멈춰 있어. " + reply;
            _ = Notify(t.Name, string.IsNullOrWhiteSpace(reply) ? "끝났어." : reply, t.Name, ct);
            return new RemoteResponse(200, JsonSerializer.Serialize(new { ok = true, tab = t.Name, state, reply }),
                                      "application/json; charset=utf-8");
        }
        // Any method and path combination not matched above ends here.
        return new RemoteResponse(404, RemoteInputServer.Err("없는 경로"), "application/json; charset=utf-8");
    }
}

// ---------------- 원격 음성 전송 ----------------
sealed partial class MainForm
{
    private static string Fail(string error, string reply, string tab = "") =>
        JsonSerializer.Serialize(new { ok = false, error, tab, reply });

    /// <summary>답장은 assistant 로그 줄이 늦게/여러 줄로 붙을 수 있어 0.5초 간격으로 최대 8번 묻는다.</summary>
    private static async Task<string> ReadReply(string sid, DateTime since, CancellationToken ct)
    {
        var s = "";
        // Stops at the first non-empty reply, so the worst case is 8 × 0.5 s = 4 s. Returns empty
        // when nothing arrived.
        for (int i = 0; i < 8 && s.Length == 0; i++) { await Task.Delay(500, ct); s = LastAssistantReply(sid, since); }
        return s;
    }

    /// <summary>타임아웃으로 /send 만 가고 알림이 없던 요청을 1시간까지 기다렸다가 알린다(백그라운드).</summary>
    private async Task FollowUp(TabInfo t, string sid, long sentTick, DateTime sent, CancellationToken ct)
    {
        try
        {
            // Starts a fresh 3600 s wait from the original sentTick. Errors and cancellation are
            // swallowed, since nobody awaits this task.
            string state = await WaitIdle(t, sentTick, 3600, ct);
            var reply = state == "timeout" ? "1시간이 지나도 안 끝났어. 화면에서 확인해줘." : await ReadReply(sid, sent, ct);
            if (state == "needs-approval") reply = "허락이 필요해서 멈춰 있어. " + reply;
            await Notify(t.Name, string.IsNullOrWhiteSpace(reply) ? "끝났어." : reply, t.Name, ct);
        }
        catch { }
    }

    /// <returns>못 보냈으면 그 사실 한 줄, 보냈으면 null.</returns>
    private static async Task<string?> Notify(string title, string message, string tab, CancellationToken ct,
                                              bool high = false, string? clickPath = null)
    {
        // Returns null on success, or a one-line reason when settings are missing, the server
        // refuses, or sending throws.
        var cfg = await NotifySettings.Get();
        if (cfg == null) return "알림 주소 없음";

        // Cuts the message to at most 3900 UTF-8 bytes. hi starts at min(length, 3900) characters
        // and drops 50 per step until the prefix fits, then backs off one more character rather
        // than split a surrogate pair, and " …" is appended. E.g. 2000 three-byte characters (6000
        // bytes): hi goes 2000, 1950, … 1300, where 3900 bytes fits.
        if (Encoding.UTF8.GetByteCount(message) > 3900)
        {
            int hi = Math.Min(message.Length, 3900);
            for (; hi > 0 && Encoding.UTF8.GetByteCount(message.AsSpan(0, hi)) > 3900; hi -= 50) ;
            if (hi > 0 && char.IsHighSurrogate(message[hi - 1])) hi--;
            message = message[..hi] + " …";
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, cfg.Url) {
            Content = new StringContent(message, Encoding.UTF8),
        };
        // The title is sent as an RFC 2047 encoded word (UTF-8, Base64) so non-ASCII text survives
        // the header.
        req.Headers.TryAddWithoutValidation("Title",
            "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(title)) + "?=");
        // A Click link needs both LocalPort and a found address. clickPath takes precedence over
        // tab, and the tab form opens the page at #tab=<escaped name>.
        var myip = cfg.LocalPort != null ? RemoteInputServer.TailscaleIp() : null;
        if (myip != null && clickPath != null)
            req.Headers.TryAddWithoutValidation("Click", $"http://{myip}:{cfg.LocalPort}{clickPath}");
        else if (myip != null && tab.Length > 0)
            req.Headers.TryAddWithoutValidation("Click", $"http://{myip}:{cfg.LocalPort}/#tab={Uri.EscapeDataString(tab)}");
        if (!string.IsNullOrWhiteSpace(cfg.Token))
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cfg.Token);
        if (high) req.Headers.TryAddWithoutValidation("Priority", "high");
        try
        {
            using var resp = await _notifyHttp.SendAsync(req, ct);
            // A 401 or 403 adds a hint that notifyToken is missing or wrong.
            return resp.IsSuccessStatusCode ? null
                : $"알림 서버가 거절했어요 (HTTP {(int)resp.StatusCode})"
                  + (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? " — notifyToken 이 없거나 틀림" : "");
        }
        catch (Exception ex) { return "알림 서버에 못 보냈어요: " + ex.Message; }
    }

    /// <summary>/boss/msg 의 k 가 상태를 바꾸는 종류인지 — 바꾸면 사령관 전용, 아니면 허용.</summary>
    private static bool BossMsgWrites(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // "detail", "log" and any other string, or a JSON null, count as read-only. A missing
            // or non-string k throws and falls to the catch.
            return doc.RootElement.GetProperty("k").GetString() is "send" or "order" or "seen" or "stale" or "sleep";
        }
        catch { return true; }   // 본문을 못 읽으면 막아둔다
    }

    /// <summary>소유자 휴대폰만 통과. null 이면 통과, 아니면 403 응답.</summary>
    private async Task<RemoteResponse?> OwnerOnly(RemoteRequest req)
    {
        // Loopback is accepted only while _directLoopback is on; otherwise the peer must pass
        // RvIdentity.IsMyPhone. Every decision is logged with the target from WriteTarget.
        if (_directLoopback && req.Peer == "127.0.0.1")
        {
            RvLog($"원격 입력 창구 허용(시험 127.0.0.1): {req.Path} → {WriteTarget(req)}");
            return null;
        }
        if (await RvIdentity.IsMyPhone(req.Peer))
        {
            RvLog($"원격 입력 창구 허용: {req.Peer} {RvIdentity.DeviceName(req.Peer)} {req.Path} → {WriteTarget(req)}");
            return null;
        }
        RvLog($"원격 입력 창구: {req.Peer} {RvIdentity.DeviceName(req.Peer)} 의 {req.Path} 거절 — 내 휴대폰이 아님");
        return new RemoteResponse(403,
            Fail("owner-only", "이 기능은 사장님 휴대폰에서만 돼요. PC·세션에서는 부를 수 없어요."),
            "application/json; charset=utf-8");
    }

    /// <summary>거절 로그에 어느 세션에 무엇을 보내려 했는지 남기기 위한 대상 이름.</summary>
    private static string WriteTarget(RemoteRequest req)
    {
        // Builds the target text for OwnerOnly's log lines; any parse failure yields "?". The
        // default arm covers /boss/msg: an order k names the commander, and otherwise it gives the
        // session name, with the host when one is given.
        try
        {
            using var doc = JsonDocument.Parse(req.Body);
            var r = doc.RootElement;
            string S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            return req.Path switch
            {
                "/send" => (S("tab") is { Length: > 0 } tab ? tab : "(음성 탭)"),
                "/key" => S("tab") + " 키 " + S("key"),
                "/order" => CommanderName,
                "/boss/push/sub" => "알림 구독",
                "/boss/decide" => "사령관(결정 답 " + S("act") + ")",
                "/boss/decision" => "결정 보기",
                "/boss/update" => "업데이트 " + (S("host") is { Length: > 0 } h ? "다른 PC " + h : "이 PC")
                                 + (r.TryGetProperty("force", out var f) && f.ValueKind == System.Text.Json.JsonValueKind.True ? " (그래도)" : ""),
                _ => (S("k") == "order" ? CommanderName
                                         : S("host") is { Length: > 0 } t ? S("name") + "(다른 PC " + t + ")" : S("name")),
            };
        }
        catch { return "?"; }
    }

    /// <summary>
    /// Each control character (below 32, and 127) becomes a space before trimming. Text sent to a
    /// console therefore carries only the one carriage return /send adds; "a\r\nb" becomes "a  b".
    /// </summary>
    private static string CleanRemoteText(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var n = 0; n < s.Length; n++) sb.Append(s[n] < 32 || s[n] == 127 ? ' ' : s[n]);
        return sb.ToString().Trim();
    }
}
