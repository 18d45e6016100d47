using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace memo_terminal;

internal sealed partial class MainForm
{
    // ===== 대장실 원격 제어 (폰 → 이 PC 의 업데이트를 돌림) =====

    // 대장실 목록 설정·본 목록 저장
    private static string BossListMsg(JsonElement r)
    {
        lock (_bossListLock) // Load~Save 사이에 다른 탭의 변경을 덮어쓰지 않게
        {
        var cfg = BossListLoad();
        if (r.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array)
            foreach (var k in ks.EnumerateArray().Take(50))
            {
                var key = k.GetString();
                if (key is { Length: > 0 and < 300 }) cfg.Seen[key] = DateTime.Now.ToString("s");
            }
        // Values not in StaleChoices or SleepChoices are ignored, and the old setting stays.
        if (r.TryGetProperty("min", out var m) && m.TryGetInt32(out var min) && StaleChoices.Contains(min))
            cfg.StaleMin = min;
        if (r.TryGetProperty("sleepMin", out var sm) && sm.TryGetInt32(out var slMin) && SleepChoices.Contains(slMin))
            cfg.SleepMin = slMin;
        BossListSave(cfg);
        }
        return Json(new { type = "list", ok = true, info = BossListInfo() });
    }

    // 폰 대장실 → 이 PC 의 메모 터미널을 최신으로(명령 "update").
    // force=false: 일하는 중이거나 허락을 기다리는 세션·사령관 세션이 있으면 confirm 으로 물어요.
    private async Task<string> BossUpdate(bool force)
    {
        if (_remoteUpdating || _updating)
            return Json(new { ok = false, error = "이미 업데이트하는 중이에요" });
        if (TestProfile && !Updater.DryRun)
            return Json(new { ok = false, error = "시험 프로필에선 업데이트를 안 해요(설치 파일이 다른 메모 터미널까지 닫아요)" });
        var claudes = _tabs.Where(t => RvHostable(t) && t.Agent == "claude").ToList();
        var busy = claudes.Where(t => RemoteState(t) == "busy").Select(t => t.Name).ToList();
        var appr = claudes.Where(t => RemoteState(t) == "needs-approval").Select(t => t.Name).ToList();
        var cmd = _tabs.Any(IsCommanderTab);
        Updater.Info info;
        try { info = await Updater.FetchAsync(); }
        catch (Exception e) { return Json(new { ok = false, error = "새 버전 정보를 못 받았어요: " + e.Message }); }
        var cur = Updater.Current.ToString(3);
        var nv = info.Version.ToString(3);
        // The version check comes before the confirm, so even a forced request gets "already
        // latest" when there is nothing newer.
        if (info.Version <= Updater.Current)
            return Json(new { ok = false, latest = true, current = cur, error = "이미 최신이에요(v" + cur + ")" });
        // A commander tab alone is enough to ask for confirmation. force skips the whole check.
        if (!force && (busy.Count > 0 || appr.Count > 0 || cmd))
            return Json(new { ok = false, need = "confirm", current = cur, latest = nv, busy, approving = appr, commander = cmd,
                message = "업데이트하면 이 PC 의 세션이 모두 잠깐 꺼졌다 켜져요(대화는 그대로, 하던 일은 끊김)." });
        // This is set before the background work starts so a second request gets the "already
        // updating" reply.
        _remoteUpdating = true;
        RvLog($"폰 대장실 업데이트: v{cur} → v{nv}{(force ? " (그래도 업데이트)" : "")}" +
              (busy.Count > 0 ? " · 일하는 중 " + string.Join(", ", busy) : "") +
              (appr.Count > 0 ? " · 허락 대기 " + string.Join(", ", appr) : ""));
        FlashStatus("폰 대장실에서 업데이트를 시켰어요 — v" + nv + " 받는 중");
        _ = Task.Run(async () =>
        {
            try
            {
                var dry = Updater.DryRun; // 시험(MEMO_TERMINAL_UPDATE_DRYRUN): 설치 파일은 받되 실행하지 않음
                // The callback sets _updating only for a real install. In a dry run it stays
                // false.
                var ok = await Updater.DownloadAndApplyAsync(info.Url, () => { _updating = !dry; MarkUpdateRestart(); },
                    null, CancellationToken.None, !dry, info.Sha256);
                // A dry run clears the flag so the update can be tried again.
                if (dry) { RvLog($"시험(MEMO_TERMINAL_UPDATE_DRYRUN): v{nv} 설치 파일을 받았고 실행은 건너뜀"); _remoteUpdating = false; return; }
                if (ok) BeginInvoke(new Action(() => Application.Exit())); else { _remoteUpdating = false; _updating = false; }
            }
            catch (Exception e)
            {
                // Both flags are cleared so a later update request is not refused.
                _remoteUpdating = false; _updating = false;
                RvLog($"폰 대장실 업데이트 실패: {e.Message} — 옛 버전 v{cur} 그대로");
                Notify("⚠ 업데이트 실패", PcNick() + " — " + e.Message + ". 옛 버전 v" + cur + " 그대로예요.", "", CancellationToken.None);
            }
        });
        return Json(new { ok = true, current = cur, latest = nv, commander = cmd,
            message = "v" + cur + " → v" + nv + " 받는 중이에요. 몇 분 뒤 다시 켜져요(탭·대화는 그대로, 하던 일은 끊김)." +
                      (cmd ? " 사령관 탭도 다시 시작돼요." : "") });
    }

    // 명령 "update" — host 있으면 그 PC 메모 터미널에, 없으면 이 PC 에.
    private async Task<RemoteResponse> RemoteUpdate(string body)
    {
        string? host = null;
        var force = false;
        try
        {
            using var jd = JsonDocument.Parse(body);
            if (jd.RootElement.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String &&
                h.GetString() is { Length: > 0 } hs) host = hs;
            // Only the JSON literal true forces. "true" as a string or 1 does not.
            force = jd.RootElement.TryGetProperty("force", out var f) && f.ValueKind == JsonValueKind.True;
        }
        catch { return new RemoteResponse(400, RemoteInputServer.Err("json")); }
        if (host is null)
        {
            // BossUpdate reads _tabs and UI state, so it runs on the UI thread.
            var r = await OnUiAsync(() => BossUpdate(force));
            return new RemoteResponse(200, r);
        }
        var (okSend, resp) = await RemoteConnectDialog.Command(host, "", "", "", false, "update",
            force ? "1" : "0");
        // If the reply looks like a JSON object, it is passed through as is. Anything else is
        // wrapped as an error.
        if (resp.TrimStart().StartsWith('{')) return new RemoteResponse(200, resp); // 그 PC 본체의 답을 그대로
        return new RemoteResponse(200, Json(new { ok = false,
            error = (okSend ? resp : resp + " (그 PC 메모 터미널이 1.15.67 보다 옛 버전이면 폰에서 업데이트를 못 시켜요)") }));
    }

    // ===== Codex 세션 기록을 읽어 읽은·고친 프로젝트를 따라가요 =====

    // 4초마다 활성 Codex 세션의 기록을 새로 붙은 만큼만 읽어요
    private void CodexPvTick(long now)
    {
        // Runs at most once per 4,000 units of now, and never while the previous background read
        // is still going. _cxPvBusy is set here on the UI thread and cleared by the worker.
        if (_cxPvBusy || now - _cxPvLast < 4_000) return;
        _cxPvLast = now;
        // The keys are copied first because removing entries while enumerating the dictionary
        // throws.
        foreach (var k in _cxPv.Keys.Where(k => !_tabs.Contains(k)).ToList()) _cxPv.Remove(k); // 닫힌 탭의 상태는 지워요
        var tabs = _tabs.Where(t => t.Agent == "codex" && t.Pty is ConPtySession s && s.ProcessId > 0).ToList();
        if (tabs.Count == 0) return;
        var jobs = new List<(TabInfo t, string file, bool sure, CxPvState st)>();
        foreach (var t in tabs)
        {
            var (file, sure) = CodexRecordCached(((ConPtySession)t.Pty!).ProcessId, t.WorkDir);
            if (string.IsNullOrEmpty(file)) continue;
            // 탭별 상태 사전은 이 스레드에서만 만져요
            if (!_cxPv.TryGetValue(t, out var st)) _cxPv[t] = st = new CxPvState();
            jobs.Add((t, file, sure, st));
        }
        if (jobs.Count == 0) return;
        // The CxPvState objects are changed by the worker. The busy flag keeps one worker at a
        // time so two runs never move the same Pos.
        _cxPvBusy = true; // 읽기는 다른 스레드에서
        _ = Task.Run(() =>
        {
            try
            {
                foreach (var (t, file, sure, st) in jobs)
                {
                    CxPvResult? res = null;
                    try { res = CodexPvRead(file, sure, t.WorkDir, st); }
                    catch { }
                    // BeginInvoke throws if the form handle is gone, for example while closing.
                    // The result is then dropped.
                    if (res is not null && (res.Hits.Count > 0 || res.Html.Length > 0))
                        try { BeginInvoke(new Action(() => CodexPvApply(t, res))); }
                        catch { }
                }
            }
            finally { _cxPvBusy = false; }
        });
    }

    // 읽은 결과를 프로젝트 기록에 적고, 고친 HTML 은 문서 보기로 따라가요
    private void CodexPvApply(TabInfo t, CxPvResult res)
    {
        if (!_tabs.Contains(t)) return; // 읽는 사이에 탭이 닫혔을 수 있어요
        // Scores are applied lowest first, so the highest-scoring project is noted last.
        foreach (var h in res.Hits.OrderBy(kv => kv.Value)) PvNote(t, new[] { h.Key }, h.Value);
        if (res.Html.Length > 0 && File.Exists(res.Html)) PvOnEdited(t, res.Html);
    }

    // 기록의 새 줄을 읽어 도구 호출이 읽은 것과 고친 것을 가려요
    private static CxPvResult? CodexPvRead(string file, bool sure, string tabCwd, CxPvState st)
    {
        var fi = new FileInfo(file);
        if (!fi.Exists) return null;
        if (!st.File.Equals(file, StringComparison.OrdinalIgnoreCase))
        {
            st.File = file;
            // On first sight of a file, only its last CxPvMaxFirst bytes are read, so a long
            // existing log is not rescanned from the start.
            st.Pos = Math.Max(0, fi.Length - CxPvMaxFirst);
            st.Cwd = ""; st.CwdOk = sure;
            // sure 가 아니면 기록 첫 줄의 cwd 가 탭의 작업 폴더와 같을 때만 믿어요
            if (!sure) st.CwdOk = CxSameDir(CodexPvMetaCwd(file), tabCwd);
            // Moves to the byte after the next newline. If there is none, Pos lands at the end and
            // nothing is read until more lines arrive.
            if (st.Pos > 0) st.Pos = CodexPvLineStart(file, st.Pos); // 거슬러 읽은 곳이 줄의 한가운데가 되지 않게
        }
        if (!st.CwdOk) return null;
        if (fi.Length < st.Pos) st.Pos = 0; // 파일이 줄어든 경우 처음부터
        if (fi.Length == st.Pos) return null;
        byte[] data;
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Position = st.Pos;
            // One call reads at most CxPvMaxFirst bytes. The rest is picked up on later ticks
            // because Pos stops at the last complete line.
            var n = Math.Min(fi.Length - st.Pos, CxPvMaxFirst);
            data = new byte[n];
            int got = 0;
            while (got < n)
            {
                var g = fs.Read(data, got, (int)n - got);
                if (g <= 0) break;
                got += g;
            }
            if (got < n) Array.Resize(ref data, got);
        }
        // Pos only advances past the last newline, so a half-written last line is read again on
        // the next tick. If a chunk has no newline at all, null comes back and Pos stays put,
        // unless the chunk is full: a line longer than that is skipped to the next line's start.
        var cut = Array.LastIndexOf(data, (byte)'\n'); // 다 온 줄만 읽어요
        if (cut < 0) { if (data.Length == CxPvMaxFirst) st.Pos = CodexPvLineStart(file, st.Pos + data.Length); return null; } // 온전한 줄이 아직 안 왔어요 — 다음 번에
        st.Pos += cut + 1;
        var res = new CxPvResult();
        if (st.Cwd.Length == 0) st.Cwd = tabCwd; // turn_context 가 아직 없으면 탭의 작업 폴더
        foreach (var line in Encoding.UTF8.GetString(data, 0, cut).Split('\n'))
        {
            // This is a cheap filter before any JSON parsing, and together with the text checks
            // below it keeps most lines from being parsed.
            if (line.Length < 20) continue;
            var isCtx = line.Contains("\"turn_context\"");
            if (!isCtx && !line.Contains("_call\"")) continue; // 턴 정보와 도구 호출(function_call/custom_tool_call)만 봐요
            try
            {
                using var doc = JsonDocument.Parse(line);
                if (!doc.RootElement.TryGetProperty("payload", out var p) || p.ValueKind != JsonValueKind.Object) continue;
                // 턴 정보의 cwd — 상대 경로를 잇는 기준
                if (isCtx) { if (p.TryGetProperty("cwd", out var tc) && tc.ValueKind == JsonValueKind.String) { var v = tc.GetString(); if (!string.IsNullOrEmpty(v)) st.Cwd = v; } continue; }
                var typ = p.TryGetProperty("type", out var tx) ? tx.GetString() ?? "" : "";
                var args = typ == "custom_tool_call" ? (p.TryGetProperty("input", out var iv) && iv.ValueKind == JsonValueKind.String ? iv.GetString() ?? "" : "")
                         : typ == "function_call" ? (p.TryGetProperty("arguments", out var av) && av.ValueKind == JsonValueKind.String ? CxArgs(av.GetString() ?? "") : "")
                         : "";
                if (args.Length > 0) CodexPvScan(args, st.Cwd, res);
            }
            catch { }
        }
        return res;
    }

    private static void CodexPvScan(string text, string cwd, CxPvResult res)
    {
        var read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var baseDir = "";
        void AddDir(string d)
        {
            try { if (Path.IsPathRooted(d) && Directory.Exists(d)) AddPath(d); }
            catch { }
        }
        void AddPath(string p)
        {
            var proj = PvProjectOf(Directory.Exists(p) ? Path.Combine(p, "_") : p);
            if (proj.Length > 0) read.Add(proj);
        }

        // -C/--cd 의 작업 위치 — 상대 경로를 잡을 단서예요
        foreach (Match w in CxWorkdirRx.Matches(text))
        {
            if (!w.Groups[2].Success) continue;
            var d = JsUnesc(w.Groups[2].Value);
            if (d.Length > 0) { if (baseDir.Length == 0) baseDir = d; AddDir(d); } // 첫 것을 작업 위치로
        }
        // Relative paths resolve against the first rooted -C/--cd value. Otherwise they resolve
        // against the record's cwd, which starts as the tab's folder until a turn_context sets it.
        baseDir = baseDir.Length > 0 && Path.IsPathRooted(baseDir) ? baseDir : cwd; // 없거나 상대 경로면 기록의 cwd
        // 변경 대상은 따로 적어 둬요 — 읽은 것(1)보다 세게(3)
        var patch = text.TrimStart().StartsWith("*** Begin Patch", StringComparison.Ordinal);
        var edited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Edited(string v, bool esc)
        {
            var p = (esc ? JsUnesc(v) : v).Trim().Trim('"', '\'', '`');
            if (p.Length == 0) return;
            try
            {
                if (!Path.IsPathRooted(p)) // 상대 경로는 작업 위치 기준으로
                {
                    if (baseDir.Length == 0) return; // 기준을 모르면 짐작하지 않아요
                    p = Path.GetFullPath(Path.Combine(baseDir, p));
                }
                else p = Path.GetFullPath(p);
            }
            catch { return; }
            var proj = PvProjectOf(p);
            // Each project gets +3 once per tool call, however many of its files are edited. A
            // patch touching three files in A gives A 3, not 9.
            if (proj.Length > 0 && edited.Add(proj))
                res.Hits[proj] = res.Hits.GetValueOrDefault(proj) + 3; // 편집은 읽기보다 진하게 적어요
            var ext = Path.GetExtension(p);
            if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase) || ext.Equals(".htm", StringComparison.OrdinalIgnoreCase))
                res.Html = p; // 마지막으로 고친 HTML — 문서 보기가 따라가요
        }
        if (patch)
        {
            foreach (Match m in CxPatchRawRx.Matches(text))
                Edited(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, false);
        }
        else
        {
            foreach (Match m in CxPatchRx.Matches(text)) Edited(m.Groups[1].Value, true);
            foreach (Match m in CxMoveRx.Matches(text)) Edited(m.Groups[1].Value, true);
        }
        foreach (Match m in CxAbsRx.Matches(text))
        {
            // Patch text comes from custom_tool_call input and is raw. Other text is JSON-escaped,
            // so it is unescaped first.
            var p = Existing(patch ? m.Value : JsUnesc(m.Value));
            if (p.Length > 0) AddPath(p);
        }
        foreach (var proj in PvProjectsFrom("", patch ? text : JsUnesc(text))) read.Add(proj);
        foreach (var proj in read)
            if (!edited.Contains(proj)) res.Hits[proj] = res.Hits.GetValueOrDefault(proj) + 1; // 편집한 프로젝트는 읽기로 또 세지 않아요
    }

    private static string CxArgs(string s)
    {
        try { using var a = JsonDocument.Parse(s); return JsonSerializer.Serialize(a.RootElement, CxRelaxed); } // 이스케이프가 풀린 글로 다시 써요
        catch { return s; }
    }

    // 따옴표·역슬래시 이스케이프를 한 겹 풀어요
    private static string JsUnesc(string s)
    {
        if (!s.Contains('\\')) return s;
        return s.Replace("\\\\", "\u0001").Replace("\\\"", "\"").Replace("\\'", "'").Replace("\\`", "`").Replace("\u0001", "\\");
    }

    // 글에서 잡은 경로를 뒤에서부터 잘라 가며 실제로 있는 파일·폴더를 찾아요
    private static string Existing(string p)
    {
        p = p.Trim().TrimEnd('.', ':');
        for (var i = 0; i < 12 && p.Length > 3; i++)
        {
            try { if (File.Exists(p) || Directory.Exists(p)) return Path.GetFullPath(p); } catch { }
            // Trims back at the last space or slash. For example, if C:\p\a.txt exists,
            // "C:\p\a.txt and more" yields it on the third try. The loop stops after 12 tries or
            // when the cut would fall at index 2 or lower.
            var cut = Math.Max(p.LastIndexOf(' '), Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/')));
            if (cut <= 2) break;
            p = p[..cut].TrimEnd();
        }
        return "";
    }

    // 그 기록 파일을 만든 코덱스의 작업 위치 — 기록 앞줄(session_meta)의 cwd
    private static string CodexPvMetaCwd(string file)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            // session_meta is looked for in the first 5 lines only. Without it, the cwd is empty
            // and CxSameDir returns false.
            for (var i = 0; i < 5; i++)
            {
                var line = sr.ReadLine(); if (line == null) break;
                if (!line.Contains("\"session_meta\"")) continue;
                using var d = JsonDocument.Parse(line);
                if (d.RootElement.TryGetProperty("payload", out var p) && p.TryGetProperty("cwd", out var c)) return c.GetString() ?? "";
            }
        }
        catch { }
        return "";
    }

    // 꼬리에서 거슬러 읽을 때 다음 줄의 머리로 맞춰요
    private static long CodexPvLineStart(string file, long pos)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Position = pos; int b;
            while ((b = fs.ReadByte()) >= 0) { pos++; if (b == '\n') return pos; }
        }
        catch { }
        return pos;
    }

    private static bool CxSameDir(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
        try { return Path.GetFullPath(a).TrimEnd('\\', '/').Equals(Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // ===== 대장실: 사령관·중대장 역할 탭 =====
    private static string CmdRoot => Path.Combine(Program.LocalDir, "대장실");
    private static string CommanderDir => Path.Combine(CmdRoot, CommanderName);
    private static string OfficerDir => Path.Combine(CmdRoot, TeamOfficerLeaf);
    private static string MailLog => Path.Combine(CmdRoot, "mail.jsonl");

    private string CommanderTabName
    {
        get
        {
            // "_중대장" is 4 characters, so "집PC_중대장" gives "집PC_" + CommanderName. A bare "_중대장"
            // (length 4) falls back to the nick.
            var o = (OfficerName.EndsWith("_중대장") || OfficerName.EndsWith("_소대장")) && OfficerName.Length > 4
                ? OfficerName[..^4]
                : PcNick();
            return o + "_" + CommanderName;
        }
    }

    private static bool IsCommanderName(string? n) => n != null && (n == CommanderName || n.EndsWith("_" + CommanderName));

    private static string PvShPath => Path.Combine(AppContext.BaseDirectory, "web", "pv.sh").Replace('\\', '/');

    private static bool IsCommanderTab(TabInfo t) => SameDir(t.WorkDir, CommanderDir);
    private static bool IsOfficerTab(TabInfo t) => SameDir(t.WorkDir, OfficerDir);

    private static bool IsRoleDir(string? wd) =>
        SameDir(wd, CommanderDir) || SameDir(wd, OfficerDir) || IsTeamOfficerDir(wd);

    private static bool SameDir(string? a, string b)
    {
        if (string.IsNullOrWhiteSpace(a)) return false;
        try { return Path.GetFullPath(a).TrimEnd('\\').Equals(Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // Windows 가 자동으로 붙인 장치 이름 — 별명으로 쓰지 않아요
    private static bool IsAutoMachineName(string? n) => Regex.IsMatch(n ?? "",
        @"^(DESKTOP|LAPTOP)-[A-Z0-9]{7}$|^WIN-[A-Z0-9]{8,15}$", RegexOptions.IgnoreCase);

    // "장치_역할" 꼴이면서 앞이 자동 장치 이름이면 별명이 아니에요
    private static bool IsAutoNamedRole(string? n)
    {
        if (n is null) return false;
        var us = n.IndexOf('_');
        // us > 0 means a name starting with '_' is never treated as auto-named.
        return us > 0 && IsAutoMachineName(n[..us]);
    }

    private bool NickIsReal => PcNickRaw().Length > 0;

    private string PcNick()
    {
        var r = PcNickRaw();
        return r.Length > 0 ? r : "내PC";
    }

    private string PcNickRaw()
    {
        // 사용자가 정한 별명 우선
        var pref = (_ui.SessionPrefix ?? "").Trim().TrimEnd('_', '-', ' ', '.');
        // The prefix must be 1 to 12 characters after trimming. Inner '_' becomes '-', so "집_PC_"
        // gives "집-PC" and the nick never holds the '_' that role names are split on.
        if (pref.Length is >= 1 and <= 12) return pref.Replace('_', '-');
        // 가장 많이 쓰인(=이 사람이 항상 붙이는) 접두
        var top = _tabs.Where(t => !IsBrowser(t) && !IsRoleDir(t.WorkDir))
            .Select(t => { var us = t.Name.IndexOf('_'); return us is >= 2 and <= 12 ? t.Name[..us] : null; })
            .Where(x => x is not null && !IsAutoMachineName(x))
            .GroupBy(x => x).OrderByDescending(g => g.Count()).FirstOrDefault();
        if (top is not null) return top.Key;
        var mn = Environment.MachineName.Replace('_', '-'); // 사람이 정한 컴퓨터 이름이면 그걸로
        // An auto machine name gives "", so NickIsReal stays false and AskPcNickOnce will ask.
        return IsAutoMachineName(mn) ? "" : mn;
    }

    // 별명이 없으면 한 번 물어요
    private void AskPcNickOnce()
    {
        if (NickIsReal) return;
        using var d = new RenameDialog("", "이 PC 별명", "이 PC 를 부를 이름 (예: 집PC, 회사PC) — 폰 세션 목록·새 세션 이름 앞에 붙어요:", RealDpi());
        if (d.ShowDialog(this) != DialogResult.OK) return;
        var v = d.NewName;
        foreach (var ch in Path.GetInvalidFileNameChars()) v = v.Replace(ch.ToString(), "");
        v = v.Trim().TrimEnd('_', '-', ' ');
        if (v.Length == 0) return;
        // It is stored with a trailing "_". PcNickRaw trims it off again.
        _ui.SessionPrefix = v + "_";
        SaveUi();
    }

    // 중대장 탭 이름 고침 — 실제 탭 이름을 따르고, 자동 장치 이름이 든 이름은 별명으로 바꿔요
    private void FixOfficerName()
    {
        var t = _tabs.FirstOrDefault(IsOfficerTab);
        // The live tab name wins unless it is blank or starts with an auto machine name.
        if (t is not null && t.Name != _ui.OfficerName && !IsAutoNamedRole(t.Name) && t.Name.Trim().Length > 0)
        { _ui.OfficerName = t.Name; SaveUi(); }
        if (NickIsReal && (string.IsNullOrWhiteSpace(_ui.OfficerName) || IsAutoNamedRole(_ui.OfficerName)))
        { _ui.OfficerName = PcNick() + "_중대장"; SaveUi(); }
        // This runs after the steps above, so a name taken from the tab is converted too.
        if (_ui.OfficerName is { } on && on.EndsWith("_소대장") && on.Length > 4) { _ui.OfficerName = on[..^4] + "_중대장"; SaveUi(); } // 예전 "_소대장" 이름 고침
    }

    private string OfficerName => !string.IsNullOrWhiteSpace(_ui.OfficerName) ? _ui.OfficerName! : (PcNick() + "_중대장");

    private async Task CmdStart()
    {
        if (!_ui.CmdSet) // 처음 한 번만 정해요
        {
            _ui.Officer = true;
            _ui.Commander = await DecideCommander();
            SaveUi();
        }
        if (_ui.Officer || _ui.Commander) AskPcNickOnce();
        FixOfficerName();
        RefreshCmdMenu();
        EnsureRoleTabs();
        InstallDoneNotify(RestartMarkFrom()); // 역할 탭이 잡힌 뒤
        UpdateRestartNote();
    }

    // 소식함 타이머를 켜고 역할 탭을 둬요
    private void EnsureRoleTabs()
    {
        // The Tick handler is attached only while the timer is stopped, so repeated calls do not
        // stack handlers on a running timer.
        if (!_mailTimer.Enabled)
        {
            _mailTimer.Tick += (_, _) => MailTick();
            _mailTimer.Start();
        }
        if (_ui.Officer)
            EnsureRoleTab(OfficerDir, OfficerName, OfficerGuide());
        if (_ui.Commander)
            EnsureRoleTab(CommanderDir, CommanderTabName, CommanderGuide());
    }
}
