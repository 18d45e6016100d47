/*
 * Connects a remote PTY's events to its tab, runs an idle "tidy" routine for officer and commander
 * tabs, and keeps worker/reviewer team definitions in teams.json. Each tidy cycle has two steps.
 * RoleTidyTick picks an idle, unbusy tab, asks it to update 상태.md, and records a TidyRun in _tidy.
 * Later ticks pass that run to TidyContinue, which waits for the hook to report state 2 and output
 * to go quiet, checks the file's write time, and then types /clear or /compact. _tidyLast holds
 * per-tab cooldown stamps shared by both steps. ContextK supplies the token estimate, and TeamSet
 * validates tabs before saving the whole team list through TeamWrite's temp-file-then-move write.
 */
using System.Web;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;
using UglyToad.PdfPig;
namespace memo_terminal;

sealed partial class MainForm : Form
{
    RemotePty MakeRemotePty(TabInfo t)
    {
        // Custom holds "server|sid|name", split into at most three pieces so a '|' inside the name
        // survives. With "srv|abc" the server is "srv", the sid is "abc", and the name falls back
        // to t.Name.
        var f = t.Custom.Split('|', 3);
        string server = f.ElementAtOrDefault(0) ?? "", sid = f.ElementAtOrDefault(1) ?? "", name = f.ElementAtOrDefault(2) ?? t.Name;
        var rp = new RemotePty(server, sid, name);
        rp.KindKnown += k =>
        {
            // RemotePty raises its events off the UI thread, so each handler re-posts its work
            // with BeginInvoke. The outer catch swallows a failed post, such as when the form has
            // no handle.
            try { BeginInvoke(new Action(() =>
            {
                try
                {
                    using var jd = JsonDocument.Parse(k);
                    var r = jd.RootElement;
                    t.Item.Kind = r.TryGetProperty("a", out var ak) ? (ak.GetString() ?? "") : "";
                    t.Item.PcIcon = r.TryGetProperty("pc", out var pc) ? (pc.GetString() ?? "") : "";
                    // initialCwd is true unless "cx" exists and is exactly JSON false; a missing
                    // key or any other value counts as true.
                    bool initialCwd = !r.TryGetProperty("cx", out var cx) || cx.ValueKind != JsonValueKind.False;
                    Exec(t, "window.rvKind=" + JsonSerializer.Serialize(new { t.Item.Kind, initialCwd }));
                    _tabStrip.Invalidate();
                }
                catch { }
            })); } catch { }
        };
        rp.UrlChanged += u =>
        {
            try { BeginInvoke(new Action(() =>
            {
                // Empty URLs and repeats of the current one are ignored, so RvWebFollow runs only
                // on a real change.
                if (u.Length > 0 && u != t.RcUrl) { t.RcUrl = u; RvWebFollow(t); }
            })); } catch { }
        };
        rp.Reconnected += () =>
        {
            try { BeginInvoke(new Action(() =>
            {
                Exec(t, "term&&term.reset();window.rvNote&&rvNote('')");
                // Take is called only when this tab is current or detached into its own Form, and
                // RvLocalShowing also holds.
                if (ReferenceEquals(_cur, t) || t.Detached is Form) { if (RvLocalShowing(t)) rp.Take(); }
            })); } catch { }
        };
        rp.Notice += msg =>
        {
            try { BeginInvoke(new Action(() =>
            {
                Exec(t, "window.rvNote&&rvNote(" + JsonSerializer.Serialize(msg) + ")");
            })); } catch { }
        };
        rp.StateChanged += st =>
        {
            try { BeginInvoke(new Action(() =>
            {
                // These three values feed TidyBusy, the idle time in RoleTidyTick, and the state-2
                // and freshness checks in TidyContinue.
                t.HookState = st; t.HookTick = Environment.TickCount64; t.HookSeen = true;
            })); } catch { }
        };
        // 원격 PTY 크기 변경 — fixsize 전송, 크기가 바뀌면 resync 1회.
        int lastC = 0, lastR = 0;
        long lastAuto = 0;
        rp.PtySized += (int c, int r) =>
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    PostTo(t, $"{{\"k\":\"fixsize\",\"c\":{c},\"r\":{r}}}");
                }));
            }
            catch { }
            // 첫 관측은 연결 직후 초기화라 감지하지 않는다. 20초에 한 번만 감지해 resync 폭주를 막음.
            bool auto = lastC != 0 && (c != lastC || r != lastR);
            lastC = c; lastR = r;
            var nowH = Environment.TickCount64;
            if (auto && nowH - lastAuto > 20000)
            {
                lastAuto = nowH;
                // The resync is delayed 1.2 s on a task. For example, 120x30 then 100x30 triggers
                // one resync; another change 15 s later does not, because 20 s have not passed
                // since lastAuto.
                _ = Task.Delay(1200).ContinueWith(_ => rp.Resync());
            }
        };
        return rp;
    }

    // 정리 기준 — TidyTest 값이 있으면 그 값, 없으면 ui 설정.
    long TidyIdleMs => (TidyTest ?.ElementAtOrDefault(0) is int v && v >= 0 ? v : _ui.TidyIdleMin * 60) * 1000L;
    /// <summary>
    /// Compared directly with ContextK, which is in thousands of tokens; a TidyTest slot overrides
    /// it only when it is a non-negative int.
    /// </summary>
    int TidyCompactK => TidyTest?.ElementAtOrDefault(1) is int v && v >= 0 ? v : _ui.TidyCompactK;
    /// <summary>
    /// Overrides are read as seconds, settings as minutes. TidyClearIdleMin 120 gives 7,200,000 ms;
    /// TidyTest[2]=600 gives 600,000 ms.
    /// </summary>
    long TidyClearIdleMs => (TidyTest ?.ElementAtOrDefault(2) is int v && v >= 0 ? v : _ui.TidyClearIdleMin * 60) * 1000L;
    int TidyClearMinK => TidyTest?.ElementAtOrDefault(3) is int v && v >= 0 ? v : _ui.TidyClearMinK;
    /// <summary>
    /// Defaults to 7200 s (2 hours); unlike the other slots, 0 does not override.
    /// </summary>
    static long TidyCooldownMs => (TidyTest?.ElementAtOrDefault(4) is int v && v > 0 ? v : 7200) * 1000L;
    /// <summary>
    /// Appends a timestamped line to tidy.log under CmdRoot in UTF-8 without a BOM; any I/O error
    /// is swallowed so logging never stops a tick.
    /// </summary>
    static void RoleLog(string line)
    {
        try
        {
            System.IO.Directory.CreateDirectory(CmdRoot);
            System.IO.File.AppendAllText(System.IO.Path.Combine(CmdRoot, "tidy.log"), $"{DateTime.Now:s} {line}\n", new UTF8Encoding(false));
        }
        catch { }
    }

    void RoleTidyTick()
    {
        if (!_ui.RoleTidy || _updating || _remoteUpdating) return;
        foreach (var t in _tabs.Where(x => IsOfficerTab(x) || IsCommanderTab(x)).ToList())
        {
            try
            {
                // A tab with a run in progress is only advanced, so it never gets a second
                // request.
                if (_tidy.TryGetValue(t.Id, out var run)) { TidyContinue(t, run); continue; }
                long now = Environment.TickCount64;
                if (_tidyLast.TryGetValue(t.Id, out long prev) && now - prev < TidyCooldownMs) continue;
                if (TidyBusy(t) != null) continue;
                // Idle time is counted from the latest of output, key, input and hook ticks. Last
                // output 40 min ago but a hook report 5 min ago gives 5 min.
                long idleMs = now - Math.Max(Math.Max(t.LastOutputTick, t.LastKeyTick), Math.Max(t.LastInputTick, t.HookTick));
                if (idleMs < TidyIdleMs) continue;
                int k = ContextK(t.SessionId);
                // /clear needs both the longer idle and at least TidyClearMinK; otherwise k must
                // reach TidyCompactK. With compact 100, clear-min 50 and clear idle 2 h: 3 h at
                // 60K gives /clear, 1 h at 120K gives /compact, 1 h at 60K gives nothing.
                string? kind = idleMs >= TidyClearIdleMs && k >= TidyClearMinK ? "/clear" : k >= TidyCompactK ? "/compact" : null;
                if (kind == null) continue;
                var (ok, why) = BossTypeInto(t, $"[대장실 정리] 곧 이 대화를 정리해요({kind}, 지금 약 {k}천 토큰). 그 전에 이 폴더 상태.md 를 최신으로 적어 주세요 — 들고 있는 일, 기다리는 보고(누구에게 무엇을), 사장님 결정·금지 사항, 다음 할 일. 바뀐 게 없어도 맨 위 '적은 시각:' 줄은 지금 시각으로 고쳐 저장하세요. 다 적으면 '적음' 한 줄로만 답하고, 편지·다른 일은 하지 마세요.");
                // A failed request still stamps _tidyLast, so the tab waits a full cooldown before
                // another try.
                if (!ok) { RoleLog(t.Name + ": 메모 요청 못 넣음 — " + why); _tidyLast[t.Id] = now; continue; }
                // InputTick is taken after the request was typed, so any later change means new
                // input. SentWall is wall-clock time so it can be compared with the file's write
                // time.
                _tidy[t.Id] = new TidyRun { Kind = kind, SentTick = Environment.TickCount64, InputTick = t.LastInputTick,
                    SentWall = DateTime.Now, K = k };
                RoleLog($"{t.Name}: 쉰 지 {idleMs / 60000}분 · 약 {k}천 토큰 → 상태.md 적기 요청(다음 {kind})");
            }
            catch (Exception ex) { RoleLog(t.Name + ": 오류 " + ex.Message); }
        }
    }

    // 쉬는 중인 탭이라도 여기 해당하면 끼어들지 않는다 — 이유 문구를 돌려주고, 끼어들어도 되면 null.
    string? TidyBusy(TabInfo t)
    {
        // 꺼졌거나 후크가 아직 한 번도 알리지 않은 탭은 건드리지 않는다.
        if (t.Pty == null || !t.HookSeen) return "꺼짐·시작 중";
        if (RemoteState(t) != "idle") return "입력 대기가 아님";
        if (_mailQ.ContainsKey(t.Id)) return "넣을 편지가 있음";
        // One hostable tab waiting for approval blocks tidying of every tab.
        if (_tabs.Any(x => RvHostable(x) && RemoteState(x) == "needs-approval")) return "허락 대기 탭이 있음";
        long now = Environment.TickCount64;
        // Officer tabs wait on any non-commander assignment of any age; commander tabs wait only
        // on commander assignments sent within the last 6 hours (21,600,000 ms).
        if (IsOfficerTab(t) && _assign.Any(a => !a.ByCommander)) return "맡긴 일 보고 기다림";
        if (IsCommanderTab(t) && _assign.Any(a => a.ByCommander && now - a.Sent < 6 * 3600_000L)) return "맡긴 일 보고 기다림";
        return null;
    }

    /// <summary>
    /// Called on every tick while the run exists; it returns without changes while still waiting.
    /// </summary>
    void TidyContinue(TabInfo t, TidyRun run)
    {
        long now = Environment.TickCount64;
        // Back-dates _tidyLast so the cooldown ends retryAfterMs from now. With a 2 h cooldown and
        // a 30 min retry, the next attempt comes after 30 min.
        void Stop(string why, long retryAfterMs)
        {
            _tidy.Remove(t.Id); _tidyLast[t.Id] = now - TidyCooldownMs + retryAfterMs;
            RoleLog(t.Name + ": 정리 그만둠 — " + why);
        }
        if (t.LastInputTick != run.InputTick || t.LastKeyTick > run.SentTick) { Stop("그 사이 다른 글·키 입력이 들어감", 30 * 60_000); return; }
        // Checked before the hook test, so a tab that never reports state 2 is still released
        // after 10 minutes.
        if (now - run.SentTick > 10 * 60_000) { Stop("10분 안에 메모를 끝내지 않음", 60 * 60_000); return; }
        // 요청 뒤 후크가 상태 2 로 다시 알리고 출력이 3초 넘게 멈췄을 때만 이어 간다.
        if (t.HookState != 2 || t.HookTick <= run.SentTick || now - t.LastOutputTick <= 3000) return;
        DateTime w;
        // A missing file or read error becomes MinValue, which fails the write-time check below.
        try { w = System.IO.File.GetLastWriteTime(System.IO.Path.Combine(t.WorkDir, "상태.md")); }
        catch { w = DateTime.MinValue; }
        // 2초는 여유 — 요청 시각보다 앞서 고쳐진 것으로 보이는 경우까지 받아 준다.
        if (w < run.SentWall.AddSeconds(-2)) { Stop("상태.md 를 고치지 않음 — 대화는 그대로 둠", 60 * 60_000); return; }
        // 저장한 뒤 방해가 들어오면 보류
        string? busy = TidyBusy(t);
        if (busy != null) { Stop(busy, 10 * 60_000); return; }
        // The run is removed and a full cooldown starts whether or not typing succeeded.
        var (ok, why) = BossTypeInto(t, run.Kind);
        _tidy.Remove(t.Id); _tidyLast[t.Id] = now;
        RoleLog(ok ? $"{t.Name}: 상태.md 적음 → {run.Kind} 넣음(약 {run.K}천 토큰)" : $"{t.Name}: {run.Kind} 못 넣음 — {why}");
        if (ok) FlashStatus($"대장실: '{t.Name}' 대화를 정리했어요({run.Kind}, 상태.md 에 적은 뒤)");
    }

    // 대화 파일 끝부분에서 마지막 응답 usage를 어림잡는다 — 세지 못하면 0.
    // compact boundary(정리 자국) 줄이 마지막 응답보다 뒤에 있으면 0.
    static int ContextK(string sid)
    {
        try
        {
            string? f = SessionFile(sid);
            if (f == null) return 0;
            // Sharing ReadWrite and Delete lets the file be read while its writer keeps appending.
            using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 1,500,000 bytes are read. A 4,000,000-byte file is read from offset
            // 2,500,000, and its first, cut line fails the filters or parsing and is skipped.
            long len = fs.Length, start = Math.Max(0, len - 1_500_000);
            fs.Seek(start, SeekOrigin.Begin);
            var buf = new byte[len - start]; int filled = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            while (filled < buf.Length) { int r = fs.Read(buf, filled, buf.Length - filled); if (r <= 0) break; filled += r; }
            var lines = Encoding.UTF8.GetString(buf, 0, filled).Split('\n');
            // Scans from the end so the newest lines decide; a boundary line reached before any
            // usable usage line gives 0.
            for (int j = lines.Length - 1; j >= 0; j--)
            {
                string l = lines[j];
                if (l.Contains("\"compact_boundary\"")) return 0;
                if (!(l.Contains("\"type\":\"assistant\"") && l.Contains("\"usage\""))) continue;
                try
                {
                    using var d = JsonDocument.Parse(l);
                    var u = d.RootElement.GetProperty("message").GetProperty("usage");
                    long Get(string k) { return u.TryGetProperty(k, out var v) && v.TryGetInt64(out var n) ? n : 0; }
                    // For example, 2,000 + 150,000 + 3,500 = 155,500 tokens returns 155. A total
                    // of 0 keeps scanning older lines.
                    long tk = Get("input_tokens") + Get("cache_read_input_tokens") + Get("cache_creation_input_tokens");
                    if (tk > 0) return (int)(tk / 1000);
                }
                catch { }
            }
        }
        catch { }
        return 0;
    }

    #region 팀 일 묶기 — 작업 AI가 쓰고 검토 AI가 보는 일 묶음.
    // 작업자·검토자 관계는 teams.json 에 팀 이름으로 저장한다.
    static string TeamRoot => Path.Combine(CmdRoot, "팀");

    // 모든 관계 정보를 한 파일에 모아 둔다. 저장은 관계 목록 전체로 한다.
    static string TeamsFile => Path.Combine(CmdRoot, "teams.json");
    /// <summary>
    /// Writes to a uniquely named temp file, then moves it over the target so the file is replaced
    /// in one step. Any exception returns false.
    /// </summary>
    static bool TeamWrite(string path, object o)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(o, o.GetType(), TeamJsonOpt), new UTF8Encoding(false));
            File.Move(tmp, path, true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Loaded once and cached in _teams. A missing or unreadable file gives an empty list, and
    /// invalid names are dropped from the cache only.
    /// </summary>
    List<TeamDef> Teams()
    {
        if (_teams != null) return _teams;
        try
        {
            _teams = File.Exists(TeamsFile) ? JsonSerializer.Deserialize<List<TeamDef>>(File.ReadAllText(TeamsFile), TeamJsonOpt) ?? [] : [];
        }
        catch { _teams = []; }
        _teams.RemoveAll(d => !TeamNameOk(d.Name));
        return _teams;
    }

    bool TeamsSave() => TeamWrite(TeamsFile, Teams());

    // 일 묶음 정보(job.json) 저장.
    static bool TeamJobSave(TeamJob j) => TeamWrite(Path.Combine(j.Dir, "job.json"), j);

    // 팀 이름은 경로 조각이 되므로 빡빡하게 거른다: 1~40자, 점으로 시작·끝 X, 윈도우 예약 이름(CON·NUL 등) X.
    static bool TeamNameOk(string n)
    {
        if (!TeamNameRe.IsMatch(n) || n.StartsWith('.') || n.EndsWith('.')) return false;
        // The stem is the text before the first dot, so "nul.txt" is rejected as NUL; COM0–COM9
        // and LPT0–LPT9 are rejected too.
        string stem = n.Split('.')[0].ToUpperInvariant();
        if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
            || System.Text.RegularExpressions.Regex.IsMatch(stem, @"^(COM|LPT)[0-9]$")) return false;
        // 팀 디렉터리로 직접 들어가야 하므로 full path를 한 번 더 확인해 상대경로 조작을 막는다.
        string path = Path.GetFullPath(Path.Combine(TeamRoot, n));
        // Requires the full path to lie strictly under TeamRoot. The appended separator stops a
        // sibling folder whose name starts with the same text from matching.
        return path.StartsWith(Path.GetFullPath(TeamRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // 팀에 쓰는 탭은 AI 에이전트 여야 한다 — 명령 창(custom)은 MEMO_TERMINAL_PROFILE 환경변수가 있을 때만.
    static bool IsAiAgent(string? a)
    {
        // An empty agent counts as claude; "custom" passes only when TestProfile is set.
        string k = string.IsNullOrEmpty(a) ? "claude" : a;
        if (k == "claude" || k == "codex" || k == "gemini" ||
            k == "copilot" || k == "opencode" || k == "qwen") return true;
        if (a == "custom")
        {
            return TestProfile;
        }
        return false;
    }

    // "이름" 또는 "이름@claude" 를 살아 있는 원격 탭 하나로 찾는다 — 같은 이름 탭이 둘 이상이면 @claude·@codex 처럼 AI 로 거른다.
    (TabInfo? tab, string why) TeamResolve(string spec)
    {
        spec = spec.Trim();
        string? ag = null;
        int at = spec.LastIndexOf('@');
        // An '@' at index 0 stays part of the name. "kim@Codex" gives name "kim" and agent
        // "codex", which must equal the tab's Agent exactly.
        if (at > 0) { ag = spec[(at + 1)..].ToLowerInvariant(); spec = spec[..at].Trim(); }
        var hits = _tabs.Where(x => x.Pty != null && RvHostable(x) && x.Name.Equals(spec, StringComparison.OrdinalIgnoreCase)
            && (ag == null || (string.IsNullOrEmpty(x.Agent) ? "claude" : x.Agent) == ag)).ToList();
        if (hits.Count == 1) return (hits[0], "");
        if (hits.Count == 0) return (null, $"이 PC 에 '{spec}{(ag == null ? "" : "@" + ag)}' 탭이 없어요");
        return (null, $"'{spec}' 탭이 {hits.Count}개예요 — {spec}@claude · {spec}@codex 처럼 AI 를 붙여 주세요");
    }

    // 일꾼의 탭 항목(팀 탭) — 세션 Id 일치 아니면 전신 Id 까지(돌면서 Id 가 그 Id 로 바뀐 탭 대비)
    TabInfo? TeamTab(string? sid) => _tabs.FirstOrDefault(x => !string.IsNullOrEmpty(sid) && (x.SessionId == sid || x.PrevSessionIds.Contains(sid!)));

    /// <summary>
    /// Only jobs in the "work" or "review" stage count as running.
    /// </summary>
    static bool Running(TeamJob j) => j.Stage == "work" || j.Stage == "review";

    // 보고 받는 곳이 비었거나 사장님·소대장·중대장·사령관이면 따로 볼 것이 없다.
    // 그 밖의 이름은 같은 이름 탭이 둘 이상일 때 @AI 를 붙이게 한다.
    string TeamReportCheck(string to)
    {
        to = to.Trim();
        // Empty targets, names starting with 사장님, and the officer, 중대장 and commander names are
        // accepted without a tab lookup.
        if (to.Length != 0 && !to.StartsWith("사장님") &&
            to != TeamOfficerLeaf && to != "중대장" && to != CommanderName)
        {
            var hits = _tabs.Where(x => RvHostable(x) && x.Name.Equals(to.Split('@')[0], StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count > 1 && !to.Contains('@'))
                return $"보고 받는 곳 '{to}' 탭이 {hits.Count}개예요 — @claude · @codex 를 붙여 주세요";
        }
        return "";
    }
    string TeamSet(string name, string work, string review, string reportTo)
    {
        var (w, wwhy) = TeamResolve(work); if (w == null) return Json(new { ok = false, error = "작업 탭: " + wwhy });
        var (r, rwhy) = TeamResolve(review); if (r == null) return Json(new { ok = false, error = "검토 탭: " + rwhy });
        return TeamSet(name, w, r, reportTo);
    }
    /// <summary>
    /// All checks run before anything is written, so a rejected call leaves teams.json and _teams
    /// unchanged.
    /// </summary>
    string TeamSet(string name, TabInfo w, TabInfo r, string reportTo, bool createOnly = false)
    {
        TeamLoadJobs();
        name = name.Trim();
        if (!TeamNameOk(name)) return Json(new { ok = false, error = "팀 이름은 한글·영문·숫자·_·-·. 로 1~40자(빈칸 X, '.' 으로 시작·끝 X, CON·NUL 같은 예약 이름 X)" });
        var running = _teamJobs.FirstOrDefault(j => Running(j) && j.Team.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (running != null) return Json(new { ok = false, error = $"'{name}' 팀은 일 {running.Id} 를 하는 중이라 다시 묶을 수 없어요 — 끝난 뒤 또는 pv.sh team-stop {running.Id}" });
        if (!_tabs.Contains(w) || !_tabs.Contains(r) || w.Pty == null || r.Pty == null)
            return Json(new { ok = false, error = "선택한 탭 중 닫히거나 종료된 탭이 있어요. 탭을 다시 열고 선택하세요." });
        if (createOnly && Teams().Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return Json(new { ok = false, error = "이미 있는 팀 이름이에요. 다른 이름을 입력하세요." });
        if (ReferenceEquals(w, r)) return Json(new { ok = false, error = "작업 탭과 검토 탭이 같아요" });
        // Reuses the stored spelling of an existing team name, since names match
        // case-insensitively.
        var teamName = Teams().FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name ?? name;
        if (!IsAiAgent(w.Agent) || !IsAiAgent(r.Agent))
            return Json(new { ok = false, error = "작업·검토 탭은 AI 탭(Claude·Codex 등)이어야 해요 — 명령 창 탭은 안 돼요" });
        string chk = TeamReportCheck(reportTo);
        if (chk != null && chk.Length > 0) return Json(new { ok = false, error = chk });
        var d = new TeamDef { Name = teamName };
        d.WorkSid = w.SessionId; d.WorkName = w.Name; d.WorkAgent = string.IsNullOrEmpty(w.Agent) ? "claude" : w.Agent;
        d.ReviewSid = r.SessionId; d.ReviewName = r.Name; d.ReviewAgent = string.IsNullOrEmpty(r.Agent) ? "claude" : r.Agent;
        d.ReportTo = reportTo.Trim();
        // Edits a copy, so a failed write leaves the cached list as it was.
        var teams = Teams().ToList();
        int ti = teams.FindIndex(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (ti >= 0) teams[ti] = d; else teams.Add(d);
        if (!TeamWrite(TeamsFile, teams)) return Json(new { ok = false, error = "teams.json 을 저장하지 못했어요(팀 정의는 바뀌지 않았어요)" });
        _teams = teams;   // 저장에 성공한 목록을 그대로 캐시로 쓴다
        string warn = d.WorkAgent == d.ReviewAgent // 작업·검토 AI 가 같으면 두 눈이 같은 쪽 버릇만 타므로 한마디 해 둔다
            ? " (작업·검토가 둘 다 " + AgentWord(d.WorkAgent) + " 예요 — 보통은 Claude 작업·Codex 검토)" : "";
        return Json(new { ok = true, msg = $"팀 '{name}': 작업 {w.Name}({AgentWord(d.WorkAgent)}) → 검토 {r.Name}({AgentWord(d.ReviewAgent)}) → 보고 {TeamReportLabel(d.ReportTo, d)}{warn}" });
    }
    // 보고 받는 곳 이름 — 빈 값이면 팀의 중대장 탭을 먼저, 없으면 중대장 탭이 열려 있는지로 정한다.
    string TeamReportLabel(string reportTo, TeamDef? d = null)
    {
        // An empty reportTo shows the team's officer tab if it has one, else "중대장" when any
        // officer tab is open, else the notification label.
        if (reportTo.Length == 0) { var h = d == null ? null : TeamOfficerTab(d); return h != null ? h.Name : (_tabs.Any(IsOfficerTab) ? "중대장" : "사장님(알림)"); }
        return reportTo;
    }
    #endregion
}
