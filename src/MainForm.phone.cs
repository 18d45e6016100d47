/*
 * Serves the phone-facing requests. BossMsgHandle runs BossMsgRun and always completes the
 * caller's TaskCompletionSource, turning any exception into an ok=false JSON reply. BossMsgRun
 * parses the body and dispatches on its "k" field to list updates, the log, a direct send, a
 * commander order fanned out to several sessions, or a session detail lookup on this PC or another
 * host. The remaining helpers read a log revision stamp, the chat file, list files and mood data,
 * and fall back to 0 or empty lists when a file is missing or unreadable.
 */
using System.Text.Json;

namespace memo_terminal;

// === 휴대폰 창구(RemoteInputServer) 의 처리 — /send·/boss/room·/boss/msg ===
internal sealed partial class MainForm
{
    // JSON 의 글 값 하나 — 없거나 글이 아니면 ""(숫자·참거짓은 그 글자 그대로)
    static string JsonText(JsonElement e, string key)
    {
        // For example, {"n":3} read with key "n" gives "3", {"n":null} gives "", and a non-object
        // element gives "".
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out var v)) return "";
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => "",
        };
    }

    // /send 가 보내지 못한 까닭 — state: no-tab·stopped·busy
    static string SendRefusal(string state, string text, string tab) =>
        JsonSerializer.Serialize(new { ok = false, state, error = state, tab, reply = text });

    // /send 의 대상 탭 — 고유 ID·이름으로 찾는다
    TabInfo? SendTargetTab(string key) => FindRemoteTab(key);

    // GET /boss/room — 대장실 지도(이 PC·다른 PC 세션, 기기, 결정)
    Task<string> BossRoomJson() => RvPeersJson(RvProto.LocalTailscaleIp()?.ToString() ?? "", true);

    // POST /boss/msg — 대장실 화면의 말. k = send·order·seen·stale·sleep·detail·log. 답은 tcs 로.
    async void BossMsgHandle(string body, TaskCompletionSource<string> tcs)
    {
        // Parse errors and handler failures are both caught here, so the awaiting side always gets
        // a JSON answer. TrySetResult ignores a second completion.
        try { tcs.TrySetResult(await BossMsgRun(body)); }
        catch (Exception e) { tcs.TrySetResult(Json(new { ok = false, error = e.Message })); }
    }

    async Task<string> BossMsgRun(string body)
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        var k = JsonText(r, "k");
        // Photos runs only in the cases that call it, so seen, stale, sleep, log and detail never
        // save photos. A missing or non-array photos field gives an empty list.
        List<string> Photos() => r.TryGetProperty("photos", out var p) && p.ValueKind == JsonValueKind.Array
            ? BossSavePhotos(p.EnumerateArray().Select(x => x.GetString() ?? "").ToList()) : new List<string>();
        // An unknown or missing k falls through to default and returns error "k".
        switch (k)
        {
            case "seen":
            case "stale":
            case "sleep":
                return BossListMsg(r);
            case "log":
                return BossLogJson(150);
            case "send":
                {
                    string host = JsonText(r, "host"), sid = JsonText(r, "sid"), name = JsonText(r, "name"), text = JsonText(r, "text");
                    var photos = Photos();
                    // An empty host means a session on this PC and is passed as null.
                    var (ok, msg) = await BossSendToWorkerAsync(sid, name, text, photos, host.Length > 0 ? host : null);
                    // The log stores the cleaned text, while the raw text is what was sent. For a
                    // remote host, Pc is its device name if that is non-empty and otherwise the
                    // host string. For this PC, Pc is PcNick().
                    BossLogAdd(new BossLogItem { Kind = "send", Text = CleanRemoteText(text), Photos = photos, Thumbs = new(), To = name,
                        Pc = host.Length > 0 ? (RvIdentity.DeviceName(host) is { Length: > 0 } dn ? dn : host) : PcNick(),
                        Host = host.Length > 0 ? host : null, Sid = sid, Marker = BossMarkerOf(CleanRemoteText(text)), Ok = ok, Msg = msg });
                    return Json(new { type = "send", ok, msg });
                }
            case "order":
                {
                    var text = JsonText(r, "text");
                    var photos = Photos();
                    var res = await BossOrder(text, false, photos, null);
                    using var od = JsonDocument.Parse(res);
                    var o = od.RootElement;
                    // The order counts as ok only when "ok" is the literal true. Any other value
                    // leaves sent empty.
                    bool ok = o.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                    var say = JsonText(o, "say");
                    var sent = new List<object>();
                    // 사령관이 고른 세션마다 그 말을 넣는다
                    if (ok && o.TryGetProperty("targets", out var ts) && ts.ValueKind == JsonValueKind.Array)
                        foreach (var t in ts.EnumerateArray())
                        {
                            // Targets are sent one after another, each awaited before the next. An
                            // empty per-target text falls back to the order's text. Every target
                            // is logged and reported in sent, whether or not it succeeded, and the
                            // log takes Pc from the target's own "pc".
                            string th = JsonText(t, "host"), tsid = JsonText(t, "sid"), tname = JsonText(t, "name"), ttext = JsonText(t, "text");
                            var (sok, smsg) = await BossSendToWorkerAsync(tsid, tname, ttext.Length > 0 ? ttext : text, photos, th.Length > 0 ? th : null);
                            BossLogAdd(new BossLogItem { Kind = "send", Text = ttext.Length > 0 ? ttext : text, Photos = photos, Thumbs = new(), To = tname,
                                Pc = JsonText(t, "pc"), Host = th.Length > 0 ? th : null, Sid = tsid,
                                Marker = BossMarkerOf(CleanRemoteText(ttext.Length > 0 ? ttext : text)), Ok = sok, Msg = smsg });
                            sent.Add(new { name = tname, ok = sok, msg = smsg });
                        }
                    return Json(new { type = "order", ok, say, ask = JsonText(o, "ask"), sent });
                }
            case "detail":
                {
                    string host = JsonText(r, "host"), sid = JsonText(r, "sid"), name = JsonText(r, "name");
                    // With no host, the session is looked up on this PC and its transcript tail is
                    // read on the thread pool.
                    if (host.Length == 0)
                    {
                        var t = RvFindSession(sid, name);
                        if (t == null) return Json(new { type = "detail", ok = false, error = "'" + name + "' 세션이 없어요" });
                        var sessionId = t.SessionId;
                        var (said, did) = await Task.Run(() => TranscriptTail(sessionId));
                        return Json(new { type = "detail", ok = true, name = t.Name, pc = PcNick(), state = RemoteState(t), ask = said, reply = did });
                    }
                    // A remote session is matched by sid first and then by name, ignoring case. A
                    // null list means the host did not answer. A non-null list without a match
                    // means there is no such session.
                    var list = await RemoteConnectDialog.Ask(host, true);
                    var s = list?.FirstOrDefault(x => x.sid == sid) ?? list?.FirstOrDefault(x => x.name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (s == null) return Json(new { type = "detail", ok = false, error = list == null ? "그 PC 가 대답이 없어요" : "'" + name + "' 세션이 없어요" });
                    // State code 3 maps to needs-approval. Otherwise the busy flag picks busy or
                    // idle.
                    return Json(new { type = "detail", ok = true, name = s.name, pc = host, state = s.state == 3 ? "needs-approval" : s.busy ? "busy" : "idle", ask = s.ask ?? "", reply = s.reply ?? "" });
                }
            default:
                return Json(new { ok = false, error = "k" });
        }
    }

    // 대장실 지도의 data 칸(RvPeersJson) — 기록이 바뀌면 화면이 /boss/log 를 다시 읽게 하는 판 번호
    static long BossLogRevision => File.Exists(BossLogPath) ? File.GetLastWriteTimeUtc(BossLogPath).Ticks : 0;

    // 대장실 대화 — 대장실 폴더의 chat.jsonl 마지막 50줄(없으면 빈 목록)
    static List<string> ReadChat()
    {
        // ReadLines still enumerates the whole file to take the last 50 lines. Any I/O error gives
        // an empty list.
        try { var f = Path.Combine(CmdRoot, "chat.jsonl"); return File.Exists(f) ? File.ReadLines(f).TakeLast(50).ToList() : new List<string>(); }
        catch { return new List<string>(); }
    }
}

// 대장실 화면이 두는 목록 파일(대장실 폴더의 <이름>) — 글 배열, 없거나 못 읽으면 빈 목록
static class UserStore
{
    public static List<string> OpenList(string name)
    {
        try
        {
            // GetFileName drops any directory part of name, so the file is always looked up
            // directly in the 대장실 folder.
            var f = Path.Combine(Program.LocalDir, "대장실", Path.GetFileName(name));
            // A JSON null gives an empty list. Malformed JSON throws and is caught below.
            return File.Exists(f) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(f)) ?? new() : new();
        }
        catch { return new(); }
    }
}

// 세션 기분 표시(대장실 폴더의 mood.json) — 안 읽은 수만 대장실 지도에 싣는다
sealed class MoodItem
{
    public int Unread { get; set; }
}

static class Mood
{
    public static async Task<List<MoodItem>> LoadAll()
    {
        var f = Path.Combine(Program.LocalDir, "대장실", "mood.json");
        // The file is read on the thread pool. A missing file, JSON null or any failure gives an
        // empty list.
        try { return File.Exists(f) ? JsonSerializer.Deserialize<List<MoodItem>>(await Task.Run(() => File.ReadAllText(f))) ?? new() : new(); }
        catch { return new(); }
    }
}
