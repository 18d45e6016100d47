/*
 * Serves the remote-control HTTP handlers for terminal tabs and reads session transcripts, which
 * are JSONL files under the user's .claude/projects folder. Handlers resolve a tab with
 * FindRemoteTab, read or change tab state on the UI thread through OnUi, and return a
 * RemoteResponse holding a status code and a JSON body. The transcript readers find the file with
 * SessionFile and open it with ReadWrite and Delete sharing, so another process can keep appending
 * while it is read. Most readers look only at the last 1 MB and drop the first line, which may be
 * cut. Lines that fail to parse are swallowed one by one, so a half-written line is skipped
 * instead of failing the whole call.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace memo_terminal;

// 원격 제어(대장실 HTTP) 처리 + 세션 transcript 읽기
internal sealed partial class MainForm
{
    /// <summary>
    /// Lookup order decides ties: exact Id, exact name, case-insensitive name, case-insensitive
    /// PlainName(name), then substring match where the shortest name wins. An empty key matches every
    /// name in the substring step, so it returns the tab with the shortest name. Preview and web
    /// tabs are never matched.
    /// </summary>
    TabInfo? FindRemoteTab(string key)   // 고유 ID·이름(대소문자 무시·정리된 이름·부분 일치)
    {
        // The filtered list is built once, so every fallback step below scans the same snapshot of
        // tabs.
        var list = _tabs.Where(x => x.Agent is not "preview" and not "web").ToList();
        // Example: with tabs "api-server" and "api" and key "AP", nothing matches exactly, so the
        // case-insensitive step returns "api" before the substring step is reached.
        return list.FirstOrDefault(x => x.Id == key)
            ?? list.FirstOrDefault(x => x.Name == key)
            ?? list.FirstOrDefault(x => x.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(x => PlainName(x.Name).Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? list.Where(x => x.Name.Contains(key, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Name.Length).FirstOrDefault();
    }
    /// <summary>
    /// workDir falls back to Program.WorkDir when the tab's own folder is blank, jailgoon is true
    /// while the tab has a PTY, and current marks the active tab.
    /// </summary>
    object[] TabsSnapshot() => _tabs.Where(x => x.Agent is not "preview" and not "web")
        .Select(x => new { id = x.Id, name = x.Name, agent = x.Agent, workDir = string.IsNullOrWhiteSpace(x.WorkDir) ? Program.WorkDir : x.WorkDir, session = x.SessionId,
            jailgoon = x.Pty != null, state = RemoteState(x), current = x == _cur }).ToArray();
    /// <summary>
    /// A tab that has never sent a hook report is judged by output age alone: output 1200 ms ago
    /// gives "busy" and output 4000 ms ago gives "idle". With hooks, state 1 is busy, 3 is
    /// needs-approval, and any other value, including 2, is idle.
    /// </summary>
    static string RemoteState(TabInfo t)
    {
        if (t.Pty == null) return "stopped";
        if (!t.HookSeen) return Environment.TickCount64 - t.LastOutputTick < 3000 ? "busy" : "idle";
        return t.HookState switch { 1 => "busy", 3 => "needs-approval", _ => "idle" };
    }
    /// /send — 전송 뒤 탭이 한가해질 때까지 기다린다. 훅 상태(2·3)나 출력 공백으로 판단하고,
    /// timeoutSec이 지나면 "timeout".
    async Task<string> WaitIdle(TabInfo t, long sentTick, int timeoutSec, CancellationToken ct)
    {
        // The deadline counts from sentTick rather than from entry, so the initial delay uses up
        // part of it. The 1000L keeps the multiplication in long; for example, 600 s gives
        // sentTick + 600000.
        long until = sentTick + timeoutSec * 1000L;
        await Task.Delay(1500, ct);   // 출발직전 남은 출력이 가는 탭을 일찍 완료로 보지 않는다
        while (Environment.TickCount64 < until)
        {
            // All fields are read together in one UI-thread call, so the checks below see one
            // consistent tuple instead of values taken at different moments.
            var s = OnUi(() => (t.HookSeen, t.HookState, t.HookTick, t.LastOutputTick, HasPty: t.Pty != null));
            // A tab whose process ended stops the wait at once.
            if (!s.HasPty) return "stopped";
            // 훅을 보고 '이번 전송 이후' 관측됐을 때만 훅 상태를 믿는다(이전 턴 유물 방지)
            if (s.HookSeen && s.HookTick > sentTick && s.HookState is 2 or 3)
                return s.HookState == 3 ? "needs-approval" : "idle";
            // 훅이 없으면(최근 5초 무출력) 출력 관측 — 훅을 배포 못 받은 레거시 claude 탭
            if (!s.HookSeen && s.LastOutputTick > sentTick && Environment.TickCount64 - s.LastOutputTick > 5000)
                return "idle";
            // Polls every 500 ms, and cancelling ct ends the wait by throwing out of Task.Delay.
            await Task.Delay(500, ct);
        }
        // Reached only when no idle, approval or stopped signal appeared before the deadline.
        return "timeout";
    }

    /// /tabs/{k}/screen — 터미널 최근 300줄을 글자로 돌려준다(JSON).
    async Task<RemoteResponse> RemoteScreen(string key)
    {
        // The tab lookup and the script call both run inside OnUi, and a null script result is
        // turned into the literal "null".
        var json = await OnUi(() =>
        {
            var t = FindRemoteTab(key);
            return t == null ? Task.FromResult("null")
                // 활성 버퍼의 끝(baseY+rows)에서 최근 300줄
                : ExecJs(t, "(function(){if(typeof term==='undefined'||!term)return null;" +
                    "var b=term.buffer.active,o=[],e=b.baseY+term.rows,s=Math.max(0,e-300);" +
                    "for(var i=s;i<e;i++){var l=b.getLine(i);o.push(l?l.translateToString(true):'')}" +
                    "return JSON.stringify({ok:true,cols:term.cols,rows:term.rows,lines:o})})()", 5000);
        }) ?? "null";
        // The script result comes back as a JSON value: the literal null, or a JSON string whose
        // content is the screen JSON, so it is decoded once to get the payload.
        var payload = json is "null" ? null : JsonSerializer.Deserialize<string>(json);
        // An unknown tab and a tab without a terminal both give 409 here, not 404.
        return payload == null
            ? new(409, Fail("no-screen", "아직 화면이 없어요."))
            : new(200, payload);
    }

    /// /tabs/{k}/key {tab,key} — 이름 붙은 키(.esc·.enter 등)를 탭 PTY에 보낸다.
    RemoteResponse RemoteKey(string body)
    {
        string tab = "", key = "";
        try
        {
            // A missing "tab" or "key" property throws and lands in the catch, so the client gets
            // the same 400 "json" error as for malformed JSON.
            using var d = JsonDocument.Parse(body);
            tab = d.RootElement.GetProperty("tab").GetString() ?? "";
            key = d.RootElement.GetProperty("key").GetString() ?? "";
        }
        catch { return new(400, RemoteInputServer.Err("json")); }
        // Key names are checked against RemoteKeys before any tab is touched, so a bad name never
        // reaches the UI thread.
        if (!RemoteKeys.TryGetValue(key, out var seq))
            return new(400, RemoteInputServer.Err("없는 키"));
        return OnUi<RemoteResponse>(() =>
        {
            var t = FindRemoteTab(tab);
            // A tab that exists but whose process has ended is reported the same way as a missing
            // tab.
            if (t?.Pty == null) return new(404, Fail("no-tab", "탭을 찾을 수 없어요."));
            t.LastInputTick = Environment.TickCount64;
            // The mapped control sequence is written to the PTY as raw UTF-8 bytes.
            t.Pty.Write(Encoding.UTF8.GetBytes(seq));
            if (t.HookState == 3) { t.HookState = 1; t.HookTick = t.LastInputTick; }  // 에스(입력줄 비우기)='거절' 과입력 방지
            return new(200, JsonSerializer.Serialize(new { ok = true }));
        });
    }

    /// /tabs/{k}/log?after= — 세션 transcript(JSONL) 꼬리를 읽기 쉬운 줄로 돌려준다.
    /// after = 마지막으로 받은 파일 크기 — 그대로면 본문 없이 prime만 돌려준다.
    RemoteResponse RemoteLog(string key, string v)
    {
        // An unknown tab gives an empty session id, which SessionFile turns into null, so the
        // reply is an empty item list with size "0".
        var sid = OnUi(() => FindRemoteTab(key)?.SessionId ?? "");
        var path = SessionFile(sid);
        if (path == null) return new(200, JsonSerializer.Serialize(new { ok = true, size = "0", items = Array.Empty<object>() }));
        // The transcript is shared for writing and deletion so the running session can keep
        // appending while it is read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var len = fs.Length; var size = len.ToString();
        // v is compared as text with the current byte count. Example: after=52340 with the file
        // still 52340 bytes returns only prime:true and reads nothing.
        if (size == v) return new(200, JsonSerializer.Serialize(new { ok = true, size, prime = true }));
        var items = new List<object>();
        // Example: a 3 MB file yields 25 items from its last 1 MB, so it is read again with 4 MB,
        // which covers the whole file, and the loop stops.
        foreach (int megs in new[] { 1, 4, 16 })   // 줄이 40개 안 되면 창을 넓혀 본다
        {
            items = ReadLogTail(fs, megs * 1024L * 1024);
            if (items.Count >= 40 || fs.Length <= megs * 1024L * 1024) break;
        }
        // Only the newest 120 items are sent, however many the window produced.
        return new(200, JsonSerializer.Serialize(new { ok = true, size, items = items.Skip(Math.Max(0, items.Count - 120)) }));
    }

    /// /log 본문 — 끝 tail바이트를 사람이 읽는 줄로(도구 호출도 한 줄 표식으로)
    static List<object> ReadLogTail(FileStream fs, long tail)
    {
        // When the file is longer than the window, reading starts tail bytes before the end;
        // otherwise it starts at offset 0.
        bool trunc = fs.Length > tail;
        fs.Seek(trunc ? -tail : 0, trunc ? SeekOrigin.End : SeekOrigin.Begin);
        // The reader is not disposed because disposing a StreamReader closes the underlying
        // stream, and RemoteLog reuses fs for the next, wider window.
        var reader = new StreamReader(fs, Encoding.UTF8);
        if (trunc) reader.ReadLine();   // 잘린 첫 줄 버리기
        var items = new List<object>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            try
            {
                // Each line is one JSON object. A line that fails to parse or lacks "message" or
                // "content" is dropped by the empty catch.
                using var d = JsonDocument.Parse(line);
                var r = d.RootElement;
                var type = r.TryGetProperty("type", out var tt) ? tt.GetString() ?? "" : "";
                if (type is not ("user" or "assistant")) continue;
                if (r.TryGetProperty("isSidechain", out var sc) && sc.ValueKind == JsonValueKind.True) continue;     // 하위 에이전트 대화
                if (r.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) continue;      // <local-command-caveat> 등
                var content = r.GetProperty("message").GetProperty("content");
                if (content.ValueKind == JsonValueKind.String)
                { AddLogText(items, type, content.GetString()); continue; }
                // Only text, image and tool_use blocks produce items; any other block type is
                // passed over.
                foreach (var c in content.EnumerateArray())
                {
                    var ct = c.GetProperty("type").GetString() ?? "";
                    if (ct == "text") AddLogText(items, type, c.GetProperty("text").GetString());
                    else if (ct == "image") items.Add(new { role = type, text = "(이미지)" });
                    else if (ct == "tool_use") items.Add(new { role = "tool", text = ToolLine(c) });
                }
            }
            catch { }
        }
        return items;
    }

    /// <summary>
    /// Example: a 25000-character message is stored as its first 20000 characters followed by " …".
    /// </summary>
    const int LogTextMax = 20000;   // 로그 한 글의 글자 수 상한

    /// 로그에 남겨도 될 줄 — system-reminder 블록은 떼어내고, 주입된 커맨드 메시지(<command-name> 등)·빈 줄은 버린다
    static void AddLogText(System.Collections.Generic.List<object> items, string role, string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return;
        // The lazy pattern removes each reminder block on its own, across newlines, so text
        // between two blocks is kept.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"<system-reminder>[\s\S]*?</system-reminder>", "").Trim();
        // The prefix checks run after stripping and trimming, so a message that was only reminders
        // and a command echo is dropped.
        if (s.Length == 0 || s.StartsWith("<command-") || s.StartsWith("<local-command-") || s.StartsWith("<task-notification")) return;
        items.Add(new { role, text = s.Length > LogTextMax ? s[..LogTextMax] + " …" : s });
    }

    /// tool_use 한 줄짜리 표식 — 도구 이름 + 관측용 핵심 인자 하나(짧게 잘라서)
    static string ToolLine(JsonElement c)
    {
        // The label "도구" is used when the block has no name or a null name.
        var name = c.TryGetProperty("name", out var n) ? n.GetString() ?? "도구" : "도구";
        // Keys are tried in this order and the first string value wins. Example: an input with
        // both "description" and "command" shows the description, cut to 120 characters plus "…".
        if (c.TryGetProperty("input", out var inp) && inp.ValueKind == JsonValueKind.Object)
            foreach (var k in new[] { "description", "file_path", "pattern", "query", "command" })
                if (inp.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
                { var s = v.GetString() ?? ""; return name + "  " + (s.Length > 120 ? s[..120] + "…" : s); }
        // The bare tool name is returned when the input has none of the listed string arguments.
        return name;
    }

    /// 세션 transcript 파일 찾기 — ~/.claude/projects/{아무 폴더}/{sessionId}.jsonl
    /// (작업 폴더 이름은 재계산하지 않고 모든 폴더를 훑는다)
    static string? SessionFile(string? sessionId)
    {
        // A blank id returns null without touching the disk.
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        // Folders are scanned in enumeration order, and the first one that holds {sessionId}.jsonl
        // wins.
        foreach (var dir in Directory.EnumerateDirectories(ProjectsDir))
            try { var f = Path.Combine(dir, sessionId + ".jsonl"); if (File.Exists(f)) return f; } catch { }
        return null;
    }

    // 트레이(벨)용 세션 꼬리 — 마지막 사용자 말 + 답한 일
    static (string Said, string Did) TranscriptTail(string? sessionId)
    { var (said, did, _) = TranscriptTailEnded(sessionId); return (said, did); }
    /// <summary>
    /// Walks the last 1 MB backward and stops as soon as both the newest user text and the newest
    /// assistant text are found.
    /// </summary>
    static (string Said, string Did, DateTime? Ended) TranscriptTailEnded(string? sessionId)
    {
        // Splitting with a null separator splits on whitespace, so runs of spaces and newlines
        // collapse. Example: "a\n\n  b" becomes "a b", then it is cut to n characters plus "…".
        static string Clip(string s, int n) { s = string.Join(' ', s.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)); return s.Length <= n ? s : s[..n] + "…"; }
        var said = ""; var did = ""; DateTime? ended = null;
        try
        {
            var p = SessionFile(sessionId);
            if (p == null) return (said, did, ended);
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The start offset is the last 1 MB, or 0 for smaller files.
            long tail = Math.Max(0, fs.Length - (1L << 20));
            fs.Seek(tail, SeekOrigin.Begin);
            var buf = new byte[fs.Length - tail];
            fs.ReadExactly(buf);
            // If the window starts inside a multi-byte character, only the first line is garbled,
            // and the loop bound below skips that line.
            var lines = Encoding.UTF8.GetString(buf).Split('\n');
            // The lower bound is 1 when the file was cut, which excludes the partial first line.
            for (int i = lines.Length - 1; i >= (tail > 0 ? 1 : 0) && (said.Length == 0 || did.Length == 0); i--)
            {
                try
                {
                    if (lines[i].Length == 0) continue;
                    using var d = JsonDocument.Parse(lines[i]);
                    var r = d.RootElement;
                    var type = r.TryGetProperty("type", out var tt) ? tt.GetString() ?? "" : "";
                    if (type is not ("user" or "assistant")) continue;
                    if (r.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) continue;       // <local-command-caveat>
                    if (r.TryGetProperty("isCompactSummary", out var isum) && isum.ValueKind == JsonValueKind.True) continue;
                    var content = r.GetProperty("message").GetProperty("content");
                    var txt = "";
                    if (content.ValueKind == JsonValueKind.String)
                        txt = content.GetString() ?? "";
                    else
                        foreach (var c in content.EnumerateArray())
                            if (c.GetProperty("type").GetString() == "text")
                                txt = c.GetProperty("text").GetString() ?? txt;
                    // Blank text is skipped, so assistant entries that only call tools do not
                    // count as the answer.
                    if (txt.Trim().Length == 0) continue;
                    if (type == "assistant")
                    {
                        // 마지막 assistant 텍스트 = 이번 턴의 답변(도구도 텍스트도 없는 줄은 건너뜀)
                        if (did.Length == 0) { did = Clip(txt, 300);
                            // ended is set only together with did, from the same entry, and is
                            // converted to local time.
                            if (r.TryGetProperty("timestamp", out var ts) && DateTime.TryParse(ts.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                                ended = dt.ToLocalTime(); }
                    }
                    else if (said.Length == 0 && !txt.TrimStart().StartsWith('<'))        // slash 주입·명령 반향 건너뜀
                        said = Clip(txt, 160);
                }
                catch { }
            }
        }
        catch { }
        return (said, did, ended);
    }

    /// 사장님이 탭에 직접 친 마지막 실질 입력부터 지금까지의 초.
    /// transcript 꼬리에 그런 입력이 없으면 null.
    static int? BossInputAgo(string? sessionId)
    {
        try
        {
            var p = SessionFile(sessionId);
            if (p == null) return null;
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long tail = Math.Max(0, fs.Length - (1L << 20));
            fs.Seek(tail, SeekOrigin.Begin);
            var buf = new byte[fs.Length - tail];
            fs.ReadExactly(buf);
            var lines = Encoding.UTF8.GetString(buf).Split('\n');
            for (int i = lines.Length - 1; i >= (tail > 0 ? 1 : 0); i--)
            {
                // This substring test is a cheap filter before parsing, and it only matches the
                // compact form "type":"user" with no spaces.
                if (lines[i].Length == 0 || !lines[i].Contains("\"type\":\"user\"")) continue;
                try
                {
                    using var d = JsonDocument.Parse(lines[i]);
                    var r = d.RootElement;
                    // An entry with no "type" property passes this check.
                    if (r.TryGetProperty("type", out var tt) && tt.GetString() != "user") continue;
                    if (r.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) continue;          // <local-command-caveat>
                    if (r.TryGetProperty("isCompactSummary", out var isum) && isum.ValueKind == JsonValueKind.True) continue;
                    var content = r.GetProperty("message").GetProperty("content");
                    var txt = "";
                    if (content.ValueKind == JsonValueKind.String)
                        txt = content.GetString() ?? "";
                    else
                        foreach (var c in content.EnumerateArray())
                            if (c.TryGetProperty("type", out var ctype) && ctype.GetString() == "text")
                            { txt = c.GetProperty("text").GetString() ?? ""; break; }
                    txt = txt.TrimStart();
                    if (txt.Length == 0 || txt[0] is '/' or '<') continue;     // 내장 슬래시(/clear·/model)·명령 반향
                    // && binds tighter than ||: lines starting with "[대장실" are skipped unless they
                    // start with "[대장실 · 사장님", and lines starting with "[대기]" are always skipped.
                    if (txt.StartsWith("[대장실") && !txt.StartsWith("[대장실 · 사장님") || txt.StartsWith("[대기]")) continue;  // 대리 반영·hook 재프롬프트
                    if (!r.TryGetProperty("timestamp", out var ts) || !DateTime.TryParse(ts.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)) continue;
                    // A timestamp in the future is clamped to 0 seconds.
                    return (int)Math.Max(0, (DateTime.Now - dt.ToLocalTime()).TotalSeconds);
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// 세션 transcript 꼬리(1MB)에서 마지막 SendMessage 도구 호출 — 받는 이·요약·경과 초.
    /// 없거나 15분이 넘었으면 default.
    static (string To, string Msg, int? Ago) LastSentMessage(string? sessionId)
    {
        try
        {
            var p = SessionFile(sessionId);
            if (p == null) return default;
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long tail = Math.Max(0, fs.Length - (1L << 20));   // 최근 1MB면 도구 호출 한두 개는 충분
            fs.Seek(tail, SeekOrigin.Begin);
            var buf = new byte[fs.Length - tail];
            fs.ReadExactly(buf);
            var lines = Encoding.UTF8.GetString(buf).Split('\n');
            for (int i = lines.Length - 1; i >= (tail > 0 ? 1 : 0); i--)
            {
                // Only lines containing the compact text "name":"SendMessage" are parsed.
                if (!lines[i].Contains("\"name\":\"SendMessage\"")) continue;
                try
                {
                    using var d = JsonDocument.Parse(lines[i]);
                    var r = d.RootElement;
                    if (!r.TryGetProperty("timestamp", out var ts)) continue;
                    // GetDateTime throws on a timestamp it cannot parse; the catch then skips that
                    // line.
                    var ago = (int)(DateTime.UtcNow - ts.GetDateTime().ToUniversalTime()).TotalSeconds;
                    // Only the newest SendMessage line's age matters: if it is older than 900 s,
                    // earlier lines are not searched, because they would be older still.
                    if (ago > 900) return default;   // 15분 넘은 전송은 '지금' 맥락이 아님
                    foreach (var c in r.GetProperty("message").GetProperty("content").EnumerateArray())
                    {
                        if (c.GetProperty("type").GetString() != "tool_use"
                            || c.GetProperty("name").GetString() != "SendMessage") continue;
                        var inp = c.GetProperty("input");
                        var to = inp.TryGetProperty("to", out var a) ? a.GetString() ?? "" : "";
                        // summary is preferred over message, and a non-string value gives an empty
                        // text.
                        var msg = inp.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? ""
                                : inp.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
                        msg = string.Join(' ', msg.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
                        // A call with an empty "to" is skipped, and the search continues through
                        // the other blocks and earlier lines.
                        if (to.Length > 0) return (to.Length > 60 ? to[..60] : to, msg.Length > 80 ? msg[..80] + "…" : msg, Math.Max(0, ago));
                    }
                }
                catch { }
            }
        }
        catch { }
        // default leaves To, Msg and Ago all null.
        return default;
    }

    /// 세션 transcript(JSONL)에서 since(UTC) 이후 마지막 assistant 텍스트. 없으면 빈 문자열.
    static string LastAssistantReply(string sessionId, DateTime since)
    {
        try
        {
            var p = SessionFile(sessionId);
            if (p == null) return "";
            var last = "";
            // Unlike the tail readers above, this reads the whole transcript from the start.
            using var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete);
            using var reader = new System.IO.StreamReader(fs);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // The substring test skips most non-assistant lines before the cost of parsing
                // them.
                if (!line.Contains("\"assistant\"")) continue;
                try
                {
                    using var d = JsonDocument.Parse(line);
                    var root = d.RootElement;
                    if (root.GetProperty("type").GetString() != "assistant") continue;
                    // Entries without a timestamp are kept; entries stamped before since are
                    // skipped.
                    if (root.TryGetProperty("timestamp", out var ts) && ts.GetDateTime().ToUniversalTime() < since) continue;
                    foreach (var c in root.GetProperty("message").GetProperty("content").EnumerateArray())
                        if (c.GetProperty("type").GetString() == "text")
                            last = c.GetProperty("text").GetString() ?? last;
                }
                catch { }
            }
            return last;
        }
        catch { return ""; }
    }

    static string ProjectsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
    /// <summary>
    /// KeyPreview lets the form see Escape before the focused control does, so Escape closes the
    /// window from anywhere in it.
    /// </summary>
    static Form ToolForm(string title, int w, int h)
    {
        var f = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new(w, h), MinimizeBox = false, ShowInTaskbar = false, Font = UiFont, KeyPreview = true };
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
        return f;
    }

    /// 대화 목록에서 고른 대화 — 그 세션 id로 새 탭을 열어 잇는다.
    /// 이미 열린 탭이면 그 탭으로 간다.
    void OpenConversation(string sid, string cwd)
    {
        // An already open tab is found by its session id, with case ignored, so the same
        // conversation is never opened twice.
        var t = _tabs.FirstOrDefault(x => x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase));
        if (t == null)
        {
            // When the saved folder no longer exists, the tab gets an empty folder and the name
            // "지난 대화".
            var d = Directory.Exists(cwd) ? cwd : "";
            var name = d.Length > 0 ? Path.GetFileName(d.TrimEnd('\\', '/')) : "지난 대화";
            t = NewTab(name, "auto", true, sid, d);
            // The new tab is placed, the view is laid out again, and the layout is saved before
            // switching to it.
            PlaceNew(t); RelayoutView(); SaveLayout();
        }
        SwitchTo(t.Id);
        _focused = t;   // 열린 대화를 마지막 포커스 탭으로
    }

    /// 메시지 엔트리에서 사람이 읽을 텍스트만 (텍스트 블록만 이어 붙인다)
    static string LineText(JsonElement r)
    {
        // Each text block is followed by a space, so a non-empty result ends with a space; any
        // missing property gives "".
        try
        {
            var content = r.GetProperty("message").GetProperty("content");
            if (content.ValueKind == JsonValueKind.String) return content.GetString() ?? "";
            var sb = new StringBuilder();
            foreach (var c in content.EnumerateArray())
                if (c.TryGetProperty("type", out var t) && t.GetString() == "text")
                    sb.Append(c.GetProperty("text").GetString()).Append(' ');
            return sb.ToString();
        }
        catch { return ""; }
    }
}
