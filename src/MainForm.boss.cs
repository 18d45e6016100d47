using System.Runtime.InteropServices;
using System.Text.Json;

namespace memo_terminal;

// === 대장실 — 창·탭의 말, 사장님 명령의 앞 단계, 중대장 서랍 도움, 팀 짝 ===
sealed partial class MainForm
{
    // 대장실 창·탭의 말(POST /boss/msg 와 같은 k) — 답 JSON. 못 읽으면 ok=false.
    async Task<string> BossMsg(string body)
    {
        try { return await BossMsgRun(body); }
        catch (Exception e) { return Json(new { ok = false, error = e.Message }); }
    }

    // 대장실 탭(boss.html?tab=1)이 chrome.webview 로 보낸 말 — 답은 그 탭 화면으로 돌려준다.
    async Task BossTabMsg(TabInfo t, string body)
    {
        var reply = await BossMsg(body);
        try { t.View?.CoreWebView2?.PostWebMessageAsString(reply); } catch { }
    }

    // ── 사장님 명령의 앞 단계 ──
    // 1) 이 PC 에서 바로 처리하는 명령 — 지금은 팀 명령("팀 상태" · "팀 <이름> 보기" · "팀 <이름>: <할 일>").
    //    TeamFromOrder 의 {type, msg} 를 BossOrder 의 {needed, say} 모양으로 바꿔 준다. 아니면 null.
    Task<string?> BossOrder1On(string order, List<string>? photos)
    {
        var team = TeamFromOrder(order);
        if (team == null) return Task.FromResult<string?>(null);
        bool ok = false; string say = "";
        try
        {
            using var doc = JsonDocument.Parse(team);
            ok = doc.RootElement.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            say = JsonText(doc.RootElement, "msg");
        }
        catch { say = "팀 명령을 못 알아들었어요"; }
        BossLogAdd(new BossLogItem { Kind = "order", Text = order, Photos = photos ?? new(), To = "🤝 팀", Pc = "이 PC", Ok = ok, Done = true, Msg = say });
        return Task.FromResult<string?>(JsonSerializer.Serialize(new { needed = "plan", ok, order, say,
            targets = Array.Empty<object>(), choices = Array.Empty<object>() }));
    }

    // 2) 사령관 세션에게 바로 — 이 PC 의 사령관 탭, 아니면 사령관 PC 의 사령관 세션.
    //    답: {ok, pc, to, host, sid, id} — id 는 "[사장님 명령 #id]" 표지의 번호.
    async Task<string> BossOrderTargetedOn(string order, List<string>? photos)
    {
        var id = DateTime.Now.ToString("MMddHHmmss");
        var text = "[사장님 명령 #" + id + "] " + order;
        var cmd = _tabs.FirstOrDefault(x => IsCommanderTab(x) && x.Pty != null);
        if (cmd != null)
        {
            var body = BossWithPhotos(text, photos);
            bool ok;
            if (RemoteState(cmd) == "idle" && cmd.HookSeen) ok = BossTypeInto(cmd, body).Ok;
            else ok = false;
            // 일하는 중·시작 중이면 대기열에 넣어 끝난 뒤 들어가게 한다
            if (!ok) { MailEnqueue(cmd, CleanRemoteText(body), null, ""); ok = true; }
            return Json(new { ok, pc = PcNick(), to = cmd.Name, host = (string?)null, sid = cmd.SessionId, id });
        }
        if (CommanderPc.Length == 0 || IsMePc(CommanderPc))
            return Json(new { ok = false, msg = "사령관 탭이 없어요" });
        try
        {
            foreach (var (host, nick) in await RvIdentity.Peers(true))
            {
                if (PcKey(nick) != PcKey(CommanderPc)) continue;
                var list = await RemoteConnectDialog.Ask(host);
                var s = list?.FirstOrDefault(x => IsCommanderName(x.name) && x.off != true);
                if (s == null) break;
                var (ok, msg) = await RemoteConnectDialog.Command(host, s.sid, s.name, CleanRemoteText(text), true, null, images: BossPhotoPayload(photos));
                return Json(new { ok, pc = nick, to = s.name, host, sid = s.sid, id, msg });
            }
        }
        catch (Exception e) { return Json(new { ok = false, msg = e.Message }); }
        return Json(new { ok = false, msg = "사령관 PC(" + CommanderPc + ")의 사령관 세션을 못 찾았어요" });
    }

    // 3) 사령관이 고를 세션 목록 — {sessions:[{name, pc, host, sid, state, cwd, lastRequest, lastReply}]}.
    //    SessCandidate 가 번호로 다시 찾도록 마지막 목록을 둔다.
    List<(string name, string pc, string? host, string sid)> _bossSessLast = new();
    async Task<string> BossOrderSessionsOn()
    {
        var rows = new List<Dictionary<string, object?>>();
        var local = _tabs.Where(x => RvHostable(x) && !IsRoleTab(x)).ToList();
        foreach (var t in local)
        {
            var sid = t.SessionId;
            var (said, did) = t.Agent == "claude" && sid.Length > 0 ? await Task.Run(() => TranscriptTail(sid)) : ("", "");
            var st = t.Pty == null ? "꺼짐" : RemoteState(t) switch { "busy" => "일하는 중", "needs-approval" => "허락 대기", "stopped" => "꺼짐", _ => "입력 대기" };
            rows.Add(new() { ["name"] = t.Name, ["pc"] = PcNick(), ["host"] = null, ["sid"] = sid.Length > 0 ? sid : t.Id,
                ["state"] = st, ["cwd"] = t.Cwd, ["lastRequest"] = said ?? "", ["lastReply"] = did ?? "" });
        }
        try
        {
            var peers = await RvIdentity.Peers(true);
            var lists = await Task.WhenAll(peers.Select(async p =>
            {
                try { return (p, list: await RemoteConnectDialog.Ask(p.host, true).WaitAsync(TimeSpan.FromSeconds(6))); }
                catch { return (p, list: (List<RvSessionInfo>?)null); }
            }));
            foreach (var (p, list) in lists)
                foreach (var s in list ?? new())
                {
                    if (s.agent == "remote" || IsCommanderName(s.name)) continue;
                    rows.Add(new() { ["name"] = s.name, ["pc"] = p.name, ["host"] = p.host, ["sid"] = s.sid,
                        ["state"] = s.off == true ? "꺼짐" : s.state == 3 ? "허락 대기" : s.busy ? "일하는 중" : "입력 대기",
                        ["cwd"] = s.cwd ?? "", ["lastRequest"] = s.ask ?? "", ["lastReply"] = s.reply ?? "" });
                }
        }
        catch { }
        _bossSessLast = rows.Select(r => ((string)r["name"]!, (string)r["pc"]!, (string?)r["host"], (string)r["sid"]!)).ToList();
        return Json(new { sessions = rows });
    }

    // 세션 목록(JsonElement)의 글 값 — 없거나 글이 아니면 "".
    static string BossOf(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    // 줄바꿈을 한 칸으로 편 앞 n 자 — 넘치면 more(" …")를 붙인다.
    static string BossCut(string? s, int n, string more = " …")
    {
        s = string.Join(" ", (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length <= n ? s : s[..n] + more;
    }

    // 사령관이 물을 때 내놓는 후보 하나 — 마지막 세션 목록의 i 번.
    object SessCandidate(int i)
    {
        if (i < 0 || i >= _bossSessLast.Count) return new { id = i, name = "", pc = "", host = (string?)null, sid = "" };
        var s = _bossSessLast[i];
        return new { id = i, name = s.name, pc = s.pc, host = s.host, sid = s.sid };
    }

    // ── 중대장 서랍 ──
    // 서랍 윗줄의 작은 단추(오른쪽에 붙음)
    Control BtnKit(string text, string tip, Action act)
    {
        var b = new FlatBtn
        {
            Text = text, Dock = DockStyle.Right, AutoSize = true, FlatStyle = FlatStyle.Flat, UseMnemonic = false,
            TabStop = false, Cursor = Cursors.Hand, ForeColor = Color.FromArgb(58, 47, 92), BackColor = Color.Transparent,
            Font = new Font("Malgun Gothic", 9f), Padding = new Padding(Dp(6), 0, Dp(6), 0), MinimumSize = new Size(Dp(30), 0),
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(220, 214, 238);
        new ToolTip().SetToolTip(b, tip);
        b.Click += (_, _) => act();
        return b;
    }

    // 지식 지도 마디 종류의 한국어 이름
    static string KmTypeK(string type) => type switch
    {
        "topic" => "주제", "root" => "자료 폴더", "folder" => "폴더", "file" => "문서",
        "work" => "Claude 작업", "memory" => "Claude 기억", _ => type,
    };

    // 앱의 언어 규칙 — Claude(--append-system-prompt)와 Codex(AGENTS.md)에 같이 넣는다.
    static string? KoreanRule()
        => "사용자에게 하는 말(답·설명·질문·요약)은 늘 한국어로 쓴다. 코드·명령·파일 이름·오류 원문은 그대로 둔다.";

    // ── 팀 ──
    // 탭의 기본 AI — claude·codex 탭은 그대로, 직접 명령 탭은 명령의 첫 낱말로 판단한다.
    static string BaseAgent(TabInfo t)
    {
        var a = t.Agent ?? "";
        if (a != "custom") return a;
        var first = (t.Custom ?? "").Trim().Split(' ').FirstOrDefault() ?? "";
        var exe = Path.GetFileNameWithoutExtension(first.Trim('"')).ToLowerInvariant();
        return exe is "claude" or "codex" ? exe : a;
    }

    // 지식 지도·팀 만들기에서 '지금 고른 탭' — 지금 탭의 Id(없으면 "").
    string FocusedTabId => (_focused ?? _cur)?.Id ?? "";
}
