/*
 * Keeps the app on the newest release without breaking into work, and handles what happens around
 * the restart that follows. AutoInstallCheck fetches release info and asks AutoBlock for a reason
 * to wait. Reasons are tabs that are busy or awaiting approval, a recent keystroke, or, on the
 * commander PC, peers still on an older version. While a reason holds, a 60-second timer retries;
 * otherwise the update is downloaded and applied after a restart mark is written. After the
 * restart, UpdateRestartNote and InstallDoneNotify use that mark and the saved last-run version to
 * report the result. The fields _autoInfo, _autoSince and _autoWhy carry state between retries,
 * and AutoStop resets them.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    // ① 자동 설치 — 새 판이 나오면 일하는 흐름을 끊지 않을 때 스스로 갈아입어요.

    // 이 탭의 일을 스킬로 만들게 하고, 예약 창을 그 스킬 한 줄로 미리 채워요.
    void SchedFromTab()
    {
        var t = _cur;
        // With no current tab, a non-claude agent or a browser tab, there is no session to turn
        // into a skill, so the schedule dialog opens empty.
        if (t == null || t.Agent != "claude" || IsBrowser(t)) { SchedDialog(null); return; }
        // The name comes from local month, day, hour and minute, so a request made at 15:30 gets a
        // name ending in 1530, and two requests in the same minute share a name.
        var skillName = "job-" + DateTime.Now.ToString("MMddHHmm");
        var r = MessageBox.Show(this,
            $"'{t.Name}' 탭 Claude 에게 방금까지 한 일을 사람 없이 반복할 수 있는 스킬(/{skillName})로 만들어 달라고 할까요?\n\n" +
            "예 = 스킬부터 만들게 하고 예약 창을 그 스킬로 채워요\n아니요 = 할 일을 직접 적어요",
            "이 탭 일을 예약으로", MessageBoxButtons.YesNoCancel);
        if (r == DialogResult.Cancel) return;
        var cwd = TabCwd(t);
        if (r == DialogResult.Yes)
        {
            var (okSend, sent) = BossTypeInto(t,
                $"[예약 작업 만들기] 방금까지 이 탭에서 한 일을 사람 개입 없이 그대로 반복할 수 있게 이 폴더의 " +
                $".claude/skills/{skillName}/SKILL.md 스킬로 만들어 주세요. " +
                $"'/{skillName}' 한 줄로 실행되면 끝까지 하고 결과를 짧게 보고하게(묻지 말고, 실패하면 이유를 적고 멈추게). " +
                $"경로·주소·명령은 실제 값으로. 다 만들면 '스킬 만듦: /{skillName}' 한 줄로 끝내세요.");
            // If typing the request fails, the returned text is shown and no dialog opens. On
            // success the dialog opens at once with "/name" as the prompt, before the skill
            // necessarily exists.
            if (!okSend) { FlashStatus(sent); return; }
        }
        // Answering No leaves the prompt empty; both answers default to daily at 09:00 in the
        // tab's folder.
        SchedDialog(new SchedJob { Name = t.Name, Dir = cwd, Prompt = r == DialogResult.Yes ? "/" + skillName : "", Every = "daily", At = "09:00" });
    }

    /// <summary>
    /// Three components, for example 1.4.2, which matches the format used for fetched versions
    /// below.
    /// </summary>
    static string AppVer => Updater.Current.ToString(3);
    static bool TestProfile
    {
        // Any non-empty value marks a test profile; an empty value counts as unset.
        get { var p = Environment.GetEnvironmentVariable("MEMO_TERMINAL_PROFILE"); return p != null && p.Length > 0; }
    }

    static void AutoLog(string line)
    {
        try
        {
            // Write errors are swallowed so that logging can never interrupt the update flow.
            File.AppendAllText(Path.Combine(Program.LocalDir, "autoupdate.log"),
                $"{DateTime.Now:s} {line}\n", System.Text.Encoding.UTF8);
        }
        catch { }
    }

    // 최신 판을 확인하고, 새 판이 있으면 일하는 흐름을 끊지 않는 때에만 갈아입어요.
    async Task AutoInstallCheck(bool refetch)
    {
        // Re-entry guard: a timer tick that arrives during a check, a manual update or an open
        // prompt simply returns.
        if (_autoRunning || _updating || _remoteUpdating || _updatePromptOpen) return;
        if (TestProfile && !Updater.DryRun)
        {
            // Logged once per run, because retries would otherwise repeat the line every minute.
            if (!_autoTestSkipLogged) { _autoTestSkipLogged = true; AutoLog("시험 프로필 — 자동 설치 안 함(설치 파일이 다른 메모 터미널까지 닫음)"); }
            return;
        }
        // Set only after the early exits and cleared in finally, so every return path below
        // releases it.
        _autoRunning = true;
        try
        {
            var info = _autoInfo;
            // Timer ticks pass false and reuse the cached info. A failed fetch returns quietly and
            // leaves any running timer in place.
            if (refetch || info == null)
            {
                try { info = await Updater.FetchAsync(); } catch { return; }
                if (info.Version <= Updater.Current) { AutoStop(); return; }
                // _autoSince resets only when a different version appears, so the commander's wait
                // counts from the first sighting of that version.
                if (_autoInfo == null || _autoInfo.Version != info.Version)
                {
                    _autoInfo = info; _autoSince = DateTime.Now; _autoWhy = "";
                    AutoLog($"새 판 v{info.Version.ToString(3)} (지금 v{AppVer})");
                }
            }
            var why = await AutoBlock(info);
            if (why != null)
            {
                // Status and log change only when the reason text changes, so minute-by-minute
                // retries with the same reason stay quiet.
                if (why != _autoWhy)
                {
                    _autoWhy = why;
                    AutoLog("미룸: " + why);
                    FlashStatus($"새 버전 v{info.Version.ToString(3)} — {why}, 끝나면 저절로 설치해요");
                }
                if (_autoRetry == null)
                {
                    // Created once; later deferrals reuse it. The tick discards the task, and the
                    // guard at the top keeps checks from overlapping.
                    _autoRetry = new System.Windows.Forms.Timer { Interval = 60000 };
                    _autoRetry.Tick += (_, _) => _ = AutoInstallCheck(false);
                    _autoRetry.Start();
                }
                return;
            }
            // Stops the retry timer before downloading so that no tick fires during installation.
            AutoStop();
            var nv = info!.Version.ToString(3);
            AutoLog("설치 시작: v" + AppVer + " → v" + nv);
            FlashStatus("새 버전 v" + nv + " 을 받아 설치해요 — 잠깐 꺼졌다 다시 켜져요(대화는 그대로)");
            _remoteUpdating = true;
            var dry = Updater.DryRun;
            try
            {
                // The callback sets _updating (except in a dry run) and writes the restart mark.
                // The app exits only on a true result outside a dry run.
                if (await Updater.DownloadAndApplyAsync(info.Url,
                        () => { _updating = !dry; MarkUpdateRestart(); }, null, CancellationToken.None, !dry,
                        info.Sha256) && !dry)
                {
                    AutoLog("설치 파일 실행 → 앱 종료");
                    Application.Exit();
                }
                else if (dry)
                {
                    AutoLog("시험(DRYRUN): v" + nv + " 받았고 실행은 건너뜀");
                    _remoteUpdating = false;
                }
            }
            catch (Exception e)
            {
                // Clearing both flags lets the next check try again.
                _remoteUpdating = false; _updating = false;
                AutoLog("실패: " + e.Message + " — v" + AppVer + " 그대로");
                FlashStatus("새 버전 받기 실패 — 다음 확인 때 다시 해요(" + e.Message + ")");
            }
        }
        finally { _autoRunning = false; }
    }

    // 더는 설치할 때가 아니면 다시 확인하는 타이머도 끊어요.
    void AutoStop()
    {
        _autoRetry?.Stop(); _autoRetry?.Dispose(); _autoRetry = null;
        _autoInfo = null; _autoWhy = "";
    }

    // 설치를 미룰 이유를 돌려줘요(없으면 null). 사령관 PC 는 다른 PC 가 새 판으로 올라올 때까지
    // 기다리되, AutoWaitMin 분이 지나면 더 기다리지 않아요.
    async Task<string?> AutoBlock(Updater.Info info)
    {
        // Takes a snapshot first so that changes to _tabs during the queries below do not affect
        // the loop.
        var tabs = _tabs.ToList().Where(RvHostable).ToList();
        var busy = tabs.Where(t => RemoteState(t) == "busy").Select(t => t.Name).ToList();
        var appr = tabs.Where(t => RemoteState(t) == "needs-approval").Select(t => t.Name).ToList();
        // A tab awaiting approval is reported before a busy one, and both take priority over the
        // keystroke check.
        if (appr.Count > 0) return "허락 기다리는 탭 " + string.Join(", ", appr);
        if (busy.Count > 0) return "일하는 중인 탭 " + string.Join(", ", busy);
        // With no tabs the value is long.MaxValue, meaning never typed. A last key 45000 ms ago
        // gives 45000 < 60000, which defers.
        var lastKey = tabs.Count == 0 ? long.MaxValue : Environment.TickCount64 - tabs.Max(t => t.LastKeyTick);
        if (lastKey < 60000) return "방금 키를 쳤어요";
        // Only a PC showing a commander tab waits for peers; every other PC installs once it is
        // idle.
        if (!_tabs.Any(IsCommanderTab)) return null;
        if (DateTime.Now - _autoSince >= TimeSpan.FromMinutes(AutoWaitMin))
        {
            // Logged only when the previous deferral text begins with CommanderName.
            if (_autoWhy.StartsWith(CommanderName))
                AutoLog("사령관 PC: " + AutoWaitMin + "분 기다림 끝 — 설치");
            return null;
        }
        var behind = await PeersBehind(info.Version);
        return behind.Count == 0 ? null : "사령관 PC 라 다른 PC 먼저(" + string.Join(", ", behind) + ")";
    }

    // 켜진 다른 PC 의 메모 터미널이 새 판보다 낮은 곳들 — 그것들부터 올리고 돌아와요.
    static async Task<List<string>> PeersBehind(Version want)
    {
        var res = new List<string>();
        // Online peers are queried in parallel.
        var up = (await RvIdentity.PeersAll()).Where(p => p.online);
        var qs = await Task.WhenAll(up.Select(async p => (nick: p.name, list: await RemoteConnectDialog.Ask(p.ip))));
        foreach (var (nick, list) in qs)
        {
            if (list == null) continue;          // 못 물어본 상대는 이번 기회엔 빼고(다음 확인에 또 물어요)
            // The version comes from the first session entry that has one. A peer that lists
            // sessions without any version counts as behind ("v?"), a peer with an empty list is
            // skipped, and an unparsable version is not counted.
            var pv = list.Select(x => x.ver).FirstOrDefault(x => x != null);
            if (pv == null) { if (list.Count > 0) res.Add(nick + " v?"); continue; }
            // For example, with want = 1.5.0, a peer reporting "1.4.9" is added as "nick v1.4.9",
            // while "1.5.0" is not added.
            if (Version.TryParse(pv, out var v) && v < want) res.Add(nick + " v" + pv);
        }
        return res;
    }

    // 새 판으로 갈아입기 직전의 판과 시각, 켜져 있던 탭 이름을 적어 두는 표시 파일이에요.
    // 다시 켜지면 UpdateRestartNote 가 읽고 지워요(30분 넘게 묵은 표시는 알리지 않아요).
    static string RestartMark => Path.Combine(Program.LocalDir, "update-restart.json");

    /// <summary>
    /// Reads only the "from" version and leaves the file in place; a missing or malformed mark
    /// gives null.
    /// </summary>
    static string? RestartMarkFrom()
    {
        try
        {
            if (!File.Exists(RestartMark)) return null;
            using var d = JsonDocument.Parse(File.ReadAllText(RestartMark));
            return d.RootElement.GetProperty("from").GetString();
        }
        catch { return null; }
    }

    // 판이 바뀐 뒤 첫 시작 때 한 번만 설치 완료를 알려요.
    async Task InstallDoneNotify(string? markFrom)
    {
        var cur = AppVer;
        var prev = (_ui.LastRunVer ?? "").Trim();
        // The mark's version is used only when no last-run version has been saved.
        if (prev.Length == 0 && !string.IsNullOrWhiteSpace(markFrom)) prev = markFrom.Trim();
        if (prev == cur) return;
        // Saving here, before any sending, makes the notice fire once per version change even if
        // the send fails.
        _ui.LastRunVer = cur; SaveUi();                 // 판이 바뀐 시작 때 한 번만 적어요
        // On a first run there is no previous version to report, so the current one is only
        // recorded.
        if (prev.Length == 0) { AutoLog("설치 완료 알림: 지난 판 기록 없음 — 지금 판 " + cur + " 만 적음"); return; }
        await Task.Delay(PressEnterGapMs);
        // Counts hostable tabs that have a live Pty as tabs that came back.
        var sent = _tabs.ToList().Where(t => RvHostable(t) && t.Pty != null).Count();
        var msg = $"{PcNick()} memo_terminal {prev} → {cur} 설치 완료, 탭 {sent}개 복귀";
        var fail = await Notify("설치 완료 · " + PcNick(), msg, "", CancellationToken.None, false, "/boss");
        // Notify gives null on success and failure text otherwise.
        AutoLog("설치 완료 알림: " + msg + " → " + (fail == null ? "보냄" : "못 보냄(" + fail + ")"));
    }

    void MarkUpdateRestart()
    {
        try
        {
            // Tabs whose work folder is a role folder are left out of the restored-tab list.
            var names = _tabs.ToList().Where(RvHostable)
                .Where(t => !IsRoleDir(t.WorkDir))
                .Select(t => t.Name).ToList();
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(RestartMark, JsonSerializer.Serialize(new
            {
                from = AppVer,
                at = DateTime.Now,
                tabs = names
            }), new System.Text.UTF8Encoding(false));
            AutoLog($"재시작 표시 남김: v{AppVer}, 탭 {names.Count}개");
        }
        catch { }
    }

    async Task UpdateRestartNote()
    {
        List<string> names; DateTime at; string from;
        try
        {
            if (!File.Exists(RestartMark)) return;
            using var d = JsonDocument.Parse(File.ReadAllText(RestartMark));
            var r = d.RootElement;
            from = r.GetProperty("from").GetString() ?? "?";
            at = r.GetProperty("at").GetDateTime();
            names = r.GetProperty("tabs").EnumerateArray().Select(x => x.GetString() ?? "").ToList();
            // Deleted right after reading so the note is sent at most once; a malformed mark is
            // also deleted in the catch.
            File.Delete(RestartMark);
        }
        catch
        {
            try { File.Delete(RestartMark); } catch { }
            return;
        }
        if (DateTime.Now - at > TimeSpan.FromMinutes(30)) { AutoLog("재시작 표시가 30분 넘게 묵어 알리지 않음"); return; }
        await Task.Delay(8000);          // 되살리기·릴레이가 선 다음에
        var up = names.Count(n => _tabs.Any(t => RvHostable(t) && t.Name == n));
        // When "from" equals the current version the install did not take effect, and a warning is
        // appended. The count shows, for example, 3/4 when three of four recorded names are
        // hostable tabs again.
        var msg = $"[대장실] 다시 켜짐 · 버전 {AppVer}{(from != AppVer ? "" : " (판 그대로 — 설치가 안 됐을 수 있어요)")} · 돌아온 탭 {up}/{names.Count}";
        var targets = _tabs.ToList().Where(t => IsOfficerTab(t) || IsCommanderTab(t)).ToList();
        // Queued to every officer and commander tab.
        foreach (var t in targets) MailEnqueue(t, msg, null, "");
        AutoLog("재시작 알림: " + msg + " → " + (targets.Count == 0 ? "넣을 탭 없음" : string.Join(", ", targets.Select(t => t.Name))));
    }

    // 최신 판 번호를 30분에 한 번 뒤에서 물어 와요. 그동안은 지난 답을 돌려줘요.
    static string? LatestVer()
    {
        var now = Environment.TickCount64;
        // 1800000 ms is 30 minutes. The timestamp moves before the background fetch, so calls
        // within the window return the cached value. The first call returns whatever _latest
        // holds, possibly null, and a failed fetch keeps the old value for another window.
        if (_latestAt < 0 || now - _latestAt > 1800000)
        {
            _latestAt = now;
            _ = Task.Run(async () => { try { _latest = (await Updater.FetchAsync()).Version.ToString(3); } catch { } });
        }
        return _latest;
    }

    /// <summary>
    /// Keeps only letters and digits in lower case, so "My-PC" and "mypc" match.
    /// </summary>
    static string PcKey(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    /// <summary>
    /// An empty name never matches.
    /// </summary>
    bool IsMePc(string pc) => pc.Length > 0 && (PcKey(pc) == PcKey(Environment.MachineName) || PcKey(pc) == PcKey(PcNick()));
    string CommanderPc => (_ui.CommanderPc ?? "").Trim();

    // 이 PC 가 사령관 PC 인지 정해요 — 지정이 있으면 그대로, 없으면 사령관 탭이 떠 있는 다른 PC 를 찾아요.
    async Task<bool> DecideCommander()
    {
        // An explicit setting takes priority over discovery.
        if (CommanderPc.Length > 0) return IsMePc(CommanderPc);       // 정해 둔 PC
        var mine = _tabs.Any(IsCommanderTab);
        var peers = new List<(string host, string nick)>();
        try { peers = await RvIdentity.Peers(true); } catch { }
        foreach (var (host, nick) in peers)
        {
            try
            {
                var sess = await RemoteConnectDialog.Ask(host);
                // The first peer that shows a commander session makes this PC a non-commander.
                // That peer's nick is recorded only when this PC has no commander tab of its own.
                if (sess != null && sess.Any(x => IsCommanderName(x.name)))
                {
                    if (!mine) { _ui.CommanderPc = nick; SaveUi(); }   // 사령관 탭이 떠 있는 PC 가 사령관 PC
                    return false;
                }
            }
            catch { }
        }
        // Otherwise this PC is the commander if it has a commander tab or found no peers. Peers
        // that did not answer are ignored.
        return mine || peers.Count == 0;
    }

    async Task<string> PvCommanderPc(string pc)
    {
        pc = pc.Trim();
        var done = new List<string>(); var fail = new List<string>();
        if (SetCommanderPc(pc).ok) done.Add("이 PC");
        foreach (var (host, nick) in await RvIdentity.Peers(true))
        {
            // Each peer receives the same setting, and its result lands in done or fail with the
            // message.
            var (ok, msg) = await RemoteConnectDialog.Command(host, "", "", "", false, "commander-pc", pc);
            (ok ? done : fail).Add(ok ? nick : nick + "(" + msg + ")");
        }
        return Json(new { ok = true, pc, done, fail,
            message = pc.Length == 0 ? "사령관 PC 지정을 풀었어요" : "사령관 PC = " + pc + ". 다른 PC 의 사령관 탭은 저절로 닫지 않아요 — 필요 없으면 사장님이 닫아 주세요." });
    }

    (bool ok, string msg) SetCommanderPc(string pc)
    {
        _ui.CommanderPc = pc.Trim();
        // The commander flag is recomputed only when it was not set explicitly (CmdSet). An empty
        // pc falls back to whether a commander tab is open.
        if (!_ui.CmdSet) _ui.Commander = pc.Length > 0 ? IsMePc(pc) : _tabs.Any(IsCommanderTab);
        SaveUi(); RefreshCmdMenu(); EnsureRoleTabs();
        return (true, _ui.CommanderPc.Length == 0 ? "지정 풀림" : IsMePc(_ui.CommanderPc) ? "이 PC 가 사령관 PC" : "사령관 PC = " + _ui.CommanderPc);
    }

    // Claude 탭의 대화 기록에서 로그인 실패를 찾아 한 건마다 한 번만 알려요.
    async Task LoginWatch()
    {
        // Tab data is captured on the calling thread before the background scan.
        var tabs = _tabs.Where(t => t.Agent == "claude" && t.Pty != null && RvHostable(t)).Select(t => (t, sid: t.SessionId, name: t.Name)).ToList();
        var pc = PcNick();
        var hits = await Task.Run(() =>
        {
            var outp = new List<(TabInfo, string, string)>();
            foreach (var (t, sid, _) in tabs)
            {
                try
                {
                    var file = SessionFile(sid);
                    if (file == null) continue;
                    var mt = File.GetLastWriteTimeUtc(file);
                    // Files whose last-write time has not changed are skipped. The new time is
                    // stored while the previously reported id is kept.
                    lock (_loginSeen) { if (_loginSeen.TryGetValue(t.Id, out var seen) && seen.at == mt) continue; _loginSeen[t.Id] = (mt, _loginSeen.TryGetValue(t.Id, out var old) ? old.bid : ""); }
                    var (bid, msg) = LastAuthFailure(file);
                    if (bid != null) outp.Add((t, bid, msg!));
                }
                catch { }
            }
            return outp;
        });
        foreach (var (t, bid, msg) in hits)
        {
            // Dedupes by failure id, so each failure is reported once per tab even when the file
            // keeps changing.
            lock (_loginSeen) { if (_loginSeen.TryGetValue(t.Id, out var seen) && seen.bid == bid) continue; _loginSeen[t.Id] = (seen.at, bid); }
            // The quoted text is cut to 80 characters plus an ellipsis.
            var body = $"{pc} · {t.Name} — Claude 로그인이 풀려서 일을 못 해요. 그 PC 그 탭에서 /login 해 주세요. ({(msg.Length > 80 ? msg[..80] + "…" : msg)})";
            var sent = await Notify("⚠ 로그인 만료", body, t.Name, CancellationToken.None, true, null);
            MailNote("L" + DateTime.Now.ToString("HHmmss"), t.Name, sent == null ? "사장님(알림)" : "사장님(알림 실패)", null, body, null);
            FlashStatus("'" + t.Name + "' 로그인이 풀렸어요 — 그 탭에서 /login" + (sent == null ? " (폰에 알렸어요)" : ""));
        }
    }

    // 대화 기록 끝 256KB 에서 마지막 assistant 줄이 로그인 실패면 그 식별자(uuid)와 글을 돌려줘요.
    static (string? bid, string msg) LastAuthFailure(string file)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // For a 1,000,000-byte file, start = 1000000 − 262144 = 737856.
        var start = Math.Max(0, fs.Length - 256 * 1024);
        fs.Seek(start, SeekOrigin.Begin);
        var buf = new byte[fs.Length - start]; fs.ReadExactly(buf);
        var lines = System.Text.Encoding.UTF8.GetString(buf).Split('\n');
        // When start > 0, the first piece may be a cut-off line.
        for (int i = lines.Length - 1; i >= (start > 0 ? 1 : 0); i--)           // 첫 줄은 잘렸을 수 있어 판정 밖
        {
            // A cheap substring test runs before JSON parsing.
            if (!lines[i].Contains("\"type\":\"assistant\"")) continue;
            try
            {
                using var doc = JsonDocument.Parse(lines[i]);
                var el = doc.RootElement;
                var api = el.TryGetProperty("isApiErrorMessage", out var k) && k.ValueKind == JsonValueKind.True;
                var err = el.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
                var text = "";
                if (el.TryGetProperty("message", out var m) && m.TryGetProperty("content", out var ct) && ct.ValueKind == JsonValueKind.Array)
                    foreach (var c in ct.EnumerateArray()) if (c.TryGetProperty("text", out var tx)) text = tx.GetString() ?? text;
                // A failure needs the API-error flag plus either the authentication_failed code or
                // text mentioning /login.
                if (api && (err == "authentication_failed" || text.Contains("/login")))
                {
                    // The uuid serves as the dedupe id; a line without one uses its hash.
                    return (!el.TryGetProperty("uuid", out var u) ? lines[i].GetHashCode().ToString() : u.GetString(), text);
                }
                // Only the newest assistant line decides, so an older failure followed by a normal
                // reply gives none. Lines that fail to parse are skipped in favour of earlier
                // ones.
                return (null, "");
            }
            catch { }
        }
        return (null, "");
    }

    // 사령관·중대장·팀 소대장 탭이 이 PC 나 다른 PC 의 세션을 이름으로 닫아요.
    async Task<string> PvClose(string sid, string target)
    {
        // The caller is found by session id, compared case-insensitively.
        var me = _tabs.FirstOrDefault(x => x.SessionId.Equals(sid ?? "", StringComparison.OrdinalIgnoreCase));
        if (me == null || (!IsCommanderTab(me) && !IsOfficerTab(me)))
            return Json(new { ok = false, message = "탭 닫기는 사령관·중대장·팀 소대장 탭에서만 할 수 있어요" });
        target = target.Trim();
        if (target.Length == 0) return Json(new { ok = false, message = "닫을 세션 이름을 주세요: pv.sh close <세션>" });
        // Local tabs are checked first. Otherwise peers are tried in order, and the first one
        // listing the name gets the close command with the caller's tab name.
        if (_tabs.Where(RvHostable).Any(x => x.Name.Equals(target, StringComparison.OrdinalIgnoreCase)))
        {
            var (ok, msg) = await RvCloseTabAsync(target, me.Name);
            return Json(new { ok, message = msg, pc = "이 PC" });
        }
        foreach (var (host, nick) in await RvIdentity.Peers(true))
        {
            var list = await RemoteConnectDialog.Ask(host);
            var s = list?.FirstOrDefault(x => x.name.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (s == null) continue;
            var (ok, msg) = await RemoteConnectDialog.Command(host, s.sid, s.name, "", false, "close", me.Name);
            return Json(new { ok, message = msg, pc = nick });
        }
        return Json(new { ok = false, message = "'" + target + "' 세션을 못 찾았어요. pv.sh peers 로 이름을 확인하세요." });
    }

    static string BossLogPath => Path.Combine(CmdRoot, "명령기록.json");

    static string BossPhotoDir => Path.Combine(CmdRoot, "사진");
}
