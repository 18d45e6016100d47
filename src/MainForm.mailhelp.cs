using System.Text.Json;
using System.Text.RegularExpressions;

namespace memo_terminal;

// === 편지 — Codex 넣기의 마지막 Enter, 로그 조각, Codex 세션 묶기, ⑬ 전달 도움, 이름·폴더 ===
sealed partial class MainForm
{
    // 입력칸이 편지와 같음을 확인한 뒤 Enter 한 번 — 그사이 사람이 키를 눌렀거나, 다른 글이 붙여졌거나
    // (붙여넣기 차례가 우리 것이 아님), 화면이 바뀌었거나, Enter 상한이면 누르지 않는다.
    Task<bool> CxFinalEnter(TabInfo t, MailItem m, ITermPty? pty, long tick, long outTick, long genBefore, long myGen)
    {
        if (pty == null || t.Pty != pty || t.LastKeyTick >= tick) return Task.FromResult(false);
        if (myGen <= genBefore || CxPasteGen(t) != myGen)
        {
            RoleLog($"코덱스 편지 #{m.Id}: 입력칸을 읽은 뒤 다른 글이 들어가 Enter 보류");
            return Task.FromResult(false);
        }
        if (t.LastOutputTick != outTick)
        {
            RoleLog($"코덱스 편지 #{m.Id}: 입력칸을 읽은 뒤 화면이 바뀌어 Enter 보류");
            return Task.FromResult(false);
        }
        if (m.RecEnters >= CxMaxRecEnters) return Task.FromResult(false);
        if (!TeamLetterSendable(m, t))
        {
            RoleLog($"코덱스 편지 #{m.Id}: 팀 일·단계가 바뀌었거나 대상 탭이 아님({m.Tag}) → Enter 안 누름");
            return Task.FromResult(false);
        }
        return Task.FromResult(PtyTryWrite(pty, "\r"u8.ToArray()));
    }

    // 로그에 남길 앞(end=false)·뒤(end=true) 조각 — 12자
    static string LogSnippet(string s, bool end)
    {
        s ??= "";
        if (s.Length <= 12) return s;
        return end ? s[^12..] : s[..12];
    }

    // 편지 목록(pv.sh mailq)에 보일 짧은 글 — 한 줄로 펴서 앞 80자
    static string MailqText(string? s) => BossCut(s, 80, "…");

    // ── Codex 세션 묶기 ──
    // 탭별 묶인 세션 id(sid_<열쇠>.txt)를 두는 폴더 — 못 만들면 null
    static string? CxDir()
    {
        try
        {
            var d = Path.Combine(Program.LocalDir, "codex");
            Directory.CreateDirectory(d);
            return d;
        }
        catch { return null; }
    }

    // 탭의 파일 이름 열쇠 — 탭 Id 에서 파일 이름에 못 쓰는 글자를 '_' 로
    static string CxKey(TabInfo t)
    {
        var k = t.Id ?? "";
        foreach (var c in Path.GetInvalidFileNameChars()) k = k.Replace(c, '_');
        return k.Length > 0 ? k : "tab";
    }

    static readonly Regex RolloutFieldRe = new(@"""(?<k>[A-Za-z_]+)""\s*:\s*""(?<v>(?:\\.|[^""\\])*)""", RegexOptions.Compiled);
    // rollout 첫 줄(session_meta)의 글 값 하나 — id·cwd 는 payload 안의 것, timestamp 는 맨 앞 것.
    // 줄이 64KB 에서 잘려 JSON 으로 못 읽어도 앞에서부터 찾아 준다. 없으면 null.
    static string? RolloutField(string line, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;
            if (r.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty(key, out var pv) && pv.ValueKind == JsonValueKind.String) return pv.GetString();
            if (r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String) return v.GetString();
            return null;
        }
        catch { }
        foreach (Match m in RolloutFieldRe.Matches(line))
        {
            if (m.Groups["k"].Value != key) continue;
            try { return JsonSerializer.Deserialize<string>("\"" + m.Groups["v"].Value + "\""); }
            catch { return null; }
        }
        return null;
    }

    // 비교용 경로 — 구분자를 하나로, \\?\ 머리와 끝 구분자를 뗀다(대소문자는 부르는 쪽이 무시)
    static string ComparablePath(string? path)
    {
        var p = (path ?? "").Trim().Trim('"');
        if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        try { if (p.Length > 0 && Path.IsPathRooted(p)) p = Path.GetFullPath(p); } catch { }
        p = p.Replace('\\', '/');
        return p.Length > 1 ? p.TrimEnd('/') : p;
    }

    // ── ⑬ 전달 ──
    // 고르기 칸에 보일 한 줄 요약 — 앞 140자
    static string FwdSummary(string text) => BossCut(text, 140, "…");

    const int FwdMaxChars = 12000;   // 편지 한 통에 담는 글 상한(인수인계서와 같은 폭)
    // 한 번에 보내기엔 긴 글인지 — 고르기 칸에 "길어요" 표시
    static bool FwdOverflow(string text) => (text ?? "").Length > FwdMaxChars;

    // 세션이 돌고 있는지(대화가 있는 세션 id) — 빈 탭(탭 Id)이나 빈 값은 전달 대상에서 뺀다
    static bool IsSessionGuid(string? sid) => !string.IsNullOrEmpty(sid) && Guid.TryParse(sid, out _);

    // 다른 PC 를 다 물은 뒤 — 아직 고르고 있는 창에 목록이 다 모였다고 알려 기본 대상을 고르게 한다
    void ForwardAutoPick()
    {
        foreach (var t in _tabs.Where(x => _fwdActs.ContainsKey(x.Id)).ToList())
        {
            if (t.View is TermView c && !c.FwdChoosing) continue;
            PostTo(t, JsonSerializer.Serialize(new { type = "fwdautopick" }));
        }
    }

    // 화면이 고른 다른 PC 세션(fwdremote 묶음: remote·sid·agent·full)으로 고른 글(pick)을 보낸다
    void ForwardRemoteGo(TabInfo src, string host, string sid, string name, string agent, string note, int pick = 0)
    {
        if (host.Length == 0 || sid.Length == 0 || !_fwdChoices.TryGetValue(src.Id, out var ch) || ch.Count == 0)
        { FlashLong("전달할 곳을 못 찾았어요 — 다시 눌러 주세요", 4000); return; }
        var text = ch[Math.Clamp(pick, 0, ch.Count - 1)];
        _fwdActs.Remove(src.Id); _fwdChoices.Remove(src.Id);
        _ = ForwardRemote(src, host, new RvSessionInfo(sid, name, agent, "", 0, false), text, note);
    }

    // ── 이름 ──
    // 바꾼 이름을 Claude 세션에도(/rename) — 쉬고 있을 때만 넣고, 아니면 3초 뒤 다시(최대 40번)
    void TrySendRename(TabInfo t, int tries)
    {
        var name = t.PendingRename;
        if (string.IsNullOrEmpty(name) || !_tabs.Contains(t) || t.Pty == null) return;
        if (t.HookSeen && RemoteState(t) == "idle" && Environment.TickCount64 - t.LastKeyTick > 8000
            && Environment.TickCount64 - t.LastOutputTick > 1500 && AgentAlive(t))
        {
            if (BossTypeInto(t, "/rename " + name).Ok) { t.PendingRename = null; return; }
        }
        if (tries >= 40) { RoleLog("세션 이름 알리기 포기: " + t.Name); return; }
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            try { BeginInvoke(new Action(() => { if (t.PendingRename == name) TrySendRename(t, tries + 1); })); } catch { }
        });
    }

    static string? _loginName;
    // 로그인한 사람의 이름 — 표시 이름(NameDisplay), 없으면 계정 이름
    static string LoginName()
    {
        if (_loginName != null) return _loginName;
        string n = "";
        try
        {
            uint size = 256;
            var sb = new System.Text.StringBuilder((int)size);
            if (GetUserNameEx(3, sb, ref size) != 0) n = sb.ToString().Trim();
        }
        catch { }
        if (n.Length == 0) n = Environment.UserName ?? "";
        n = new string(n.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()).Trim();
        return _loginName = n.Length > 0 ? n : "user";
    }

    // 대장실이 새 세션에 주는 폴더 — 세션 폴더 아래 그 이름
    static string AutoWorkDir(string name) => Path.Combine(Program.SessionBaseDir(), name);
}
