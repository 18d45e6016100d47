/*
 * Runs the preview panel's logging and auto-reload, and a local HTTP control surface for agents.
 * Exception and log JSON from the preview page becomes log lines. A FileSystemWatcher on the
 * previewed folder schedules a debounced reload, using a per-view generation counter.
 * PvWriteDiscovery publishes the port and a fresh random token in preview.json. PvHandleHttp
 * checks that token, strips any outside _pid and puts in the real caller, then posts PvRoute to
 * the UI thread and blocks for its JSON. PvRoute handles mail, team and session routes first, then
 * test operations under a development profile, and finally per-tab preview routes that wait in
 * PvSettle before they act.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Builds one log line from JSON that holds an exceptionDetails object. The message comes from
    /// exception.description when present, otherwise from text. lineNumber is zero-based, so 1 is
    /// added: a lineNumber of 4 is shown as 줄 5, and an absent one as 0. Any parse error or missing
    /// property is swallowed, so a malformed event logs nothing.
    /// </summary>
    private static void PvOnException(PvView p, string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var ed = doc.RootElement.GetProperty("exceptionDetails");
            string msg = ed.TryGetProperty("exception", out var e) && e.TryGetProperty("description", out var d)
                ? d.GetString() ?? "" : ed.GetProperty("text").GetString() ?? "";
            int line = ed.TryGetProperty("lineNumber", out var l) ? l.GetInt32() + 1 : 0;
            p.AddLog($"[exception] 줄 {line}: {msg}");
        }
        catch { }
    }

    /// <summary>
    /// Formats an entry as "[level] text url". TrimEnd drops the trailing space when url is empty.
    /// A missing level or text throws into the empty catch, so that entry is dropped.
    /// </summary>
    private static void PvOnLogEntry(PvView p, string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var entry = doc.RootElement.GetProperty("entry");
            string url = entry.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            if (url.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase)) return; // 파일 따로 없다 — 늘 뜬다
            p.AddLog($"[{entry.GetProperty("level").GetString()}] {entry.GetProperty("text").GetString()} {url}".TrimEnd());
        }
        catch { }
    }

    /// <summary>
    /// ReloadPending is cleared first so a later PvSettle no longer adds its 400 ms wait. Nothing
    /// happens until the CoreWebView2 exists and a target is set. Text targets are rebuilt through
    /// PvShow with the folder kept; other targets go through BeginNav and then a browser Reload.
    /// </summary>
    private void PvReload(PvView p)
    {
        p.ReloadPending = false;
        if (p.V.CoreWebView2 == null || p.Target.Length == 0) return;
        if (p.IsText) { _ = PvShow(p.Tab, p.Target, keepFolder: true); return; }
        p.BeginNav();
        p.V.CoreWebView2.Reload();
    }

    /// <summary>
    /// Dispose errors are ignored, and the field is cleared either way, so PvWatch will build a new
    /// watcher next time.
    /// </summary>
    private static void PvStopWatch(PvView p)
    {
        try { p.Watcher?.Dispose(); } catch { }
        p.Watcher = null;
    }

    private void PvWatch(PvView p, string dir)
    {
        // A watcher already on the same folder (compared case-insensitively) is kept, so repeated
        // calls for one folder don't restart it.
        if (p.Watcher != null && string.Equals(p.Watcher.Path, dir, StringComparison.OrdinalIgnoreCase)) return;
        PvStopWatch(p);
        try
        {
            var w = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
            };
            // Renamed uses a different delegate type, so it needs its own lambda; it passes the
            // new path. If the folder is missing or the watcher fails to start, the catch leaves
            // Watcher null and no automatic reloads happen.
            FileSystemEventHandler h = (_, e) => PvOnFileEvent(p, e.FullPath);
            w.Changed += h; w.Created += h; w.Renamed += (_, e) => PvOnFileEvent(p, e.FullPath);
            w.EnableRaisingEvents = true;
            p.Watcher = w;
        }
        catch { p.Watcher = null; }
    }

    /// <summary>
    /// Runs on a watcher thread. An event passes only if its extension is in PvWatchExt or its path
    /// is the target itself, and only if it is outside .git and node_modules folders (backslash
    /// paths).
    /// </summary>
    private void PvOnFileEvent(PvView p, string path)
    {
        if (!PvWatchExt.Contains(Path.GetExtension(path)) && !path.Equals(p.Target, StringComparison.OrdinalIgnoreCase)) return;
        if (path.Contains("\\.git\\") || path.Contains("\\node_modules\\")) return;
        // Debounce: each event bumps Gen and schedules a check 250 ms later, and only a check that
        // still sees its own Gen reloads. Saves at 0, 100 and 200 ms give Gen 1, 2 and 3. The
        // checks at 250 and 350 ms see 3 and quit; only the one at 450 ms reloads.
        int gen = Interlocked.Increment(ref p.Gen);
        // Set at once so a PvSettle that starts inside the 250 ms window still adds its extra
        // wait.
        p.ReloadPending = true;
        _ = Task.Delay(250).ContinueWith(_ =>
        {
            if (gen != Volatile.Read(ref p.Gen) || IsDisposed) return; // 기다리는 동안 새 이벤트가 왔다 — 오래된 예약은 버린다
            try
            {
                // Marshals onto the UI thread. If the window handle is gone, BeginInvoke throws
                // and the catch absorbs it. A view that the tab has since replaced is not
                // reloaded.
                BeginInvoke(() =>
                {
                    if (p.Tab.Pv == p) PvReload(p);
                });
            }
            catch { }
        });
    }

    // ---------- 열린 창 안을 측정·조작(에이전트용 HTTP) ----------
    private void PvWriteDiscovery()
    {
        // A new 16-byte random token, 32 lowercase hex characters, is made on each call, so any
        // earlier token stops matching. If the file write fails, the token stays in memory but
        // clients cannot discover it.
        _pvToken = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try { File.WriteAllText(Path.Combine(Program.LocalDir, "preview.json"), JsonSerializer.Serialize(new { port = _hookPort, token = _pvToken })); }
        catch { }
    }

    /// <summary>
    /// Matches the session id case-insensitively. A null or empty sid, or no match, falls back to
    /// _cur, which can itself be null.
    /// </summary>
    private TabInfo? PvTabFor(string? sid) =>
        !string.IsNullOrEmpty(sid) && _tabs.FirstOrDefault(x => x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase)) is { } t
            ? t : _cur;

    /// <summary>
    /// Turns a request path and raw header block into a complete HTTP/1.1 response. Every error
    /// path still returns JSON with a status line.
    /// </summary>
    private byte[] PvHandleHttp(string path, string hdr, int callerPid = 0)
    {
        // 플랫폼 뼈대가 실어준 호출자 신분(_pid)은 예약된 필드 — 밖에서 받은 것은 걷어 낸다.
        string code = "200 OK", body;
        try
        {
            bool ok = false;
            // One matching X-Pv-Token header line is enough. The header name is matched
            // case-insensitively, and line[11..] is the value after its 11-character prefix.
            // FixedTimeEquals compares the UTF-8 bytes. When no token has been set, every request
            // gets 403.
            foreach (var line in hdr.Split("\r\n"))
                if (line.StartsWith("X-Pv-Token:", StringComparison.OrdinalIgnoreCase) && _pvToken?.Length > 0
                    && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(line[11..].Trim()),
                        System.Text.Encoding.UTF8.GetBytes(_pvToken))) ok = true;
            if (!ok) { code = "403 Forbidden"; body = "{\"error\":\"token\"}"; }
            else
            {
                int q = path.IndexOf('?');
                var route = q < 0 ? path : path[..q];
                // The query is decoded as UTF-8, so Korean text in text or name arguments arrives
                // intact.
                var args = System.Web.HttpUtility.ParseQueryString(q < 0 ? "" : path[(q + 1)..], System.Text.Encoding.UTF8);
                args.Remove("_pid"); // 예약된 필드 — 밖에서 보낸 것은 걷어 낸다(다음 줄이 실제 신분을 넣는다)
                // callerPid 0 means unknown, so _pid stays absent and press-enter later receives
                // 0.
                if (callerPid > 0) args["_pid"] = callerPid.ToString();

                // WebView2·탭은 UI 스레드에서 다룬다.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The route touches WebView2 and tabs, so it runs on the UI thread. The completion
                // source carries its result back to this waiting thread.
                BeginInvoke(async () =>
                {
                    // Exceptions inside the route become {"error": message}, so the waiter gets a
                    // string unless the 45 s limit passes.
                    try { tcs.TrySetResult(await PvRoute(route, args)); }
                    catch (Exception ex) { tcs.TrySetResult(JsonSerializer.Serialize(new { error = ex.Message })); }
                });
                // This call must run off the UI thread. On the UI thread the wait would block the
                // posted route, and every call would time out. After 45 s (inbox waits up to 30) the
                // caller gets a timeout error, but the route keeps running and its result is dropped.
                body = tcs.Task.Wait(TimeSpan.FromSeconds(45)) ? tcs.Task.Result : "{\"error\":\"timeout\"}";
            }
        }
        catch (Exception ex) { body = JsonSerializer.Serialize(new { error = ex.Message }); }
        // The headers are ASCII and the body is UTF-8, so Content-Length counts bytes:
        // {"open":true} is 13, and each Korean syllable adds 3.
        var bytes = System.Text.Encoding.UTF8.GetBytes(body);
        return System.Text.Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {code}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n")
            .Concat(bytes).ToArray();
    }

    // 명령을 보내기 전에 창이 준비되고 그려질 때까지 기다린다
    private static async Task PvSettle(PvView p)
    {
        // Waits in a fixed order: view initialisation, then 400 ms if a reload is pending, then
        // the current navigation for up to 10 s, then 150 ms. A slow page with a pending reload
        // costs about 400 + 10000 + 150 ms after init. The 10 s limit does not fail the call; it
        // just stops waiting.
        if (p.Init != null) await p.Init;
        if (p.ReloadPending) await Task.Delay(400); // 저장과 파일 이벤트 사이의 틈 — 겹치기 전에 보낸 명령이 새 기준선 위에 놓이도록
        if (p.Nav is { } nav) await Task.WhenAny(nav.Task, Task.Delay(10_000));
        await Task.Delay(150); // 그리고 한 화면
    }

    /// <summary>
    /// The order of checks matters. Routes that need no preview tab come first, then the test
    /// block, then routes that resolve a tab through PvTabFor, and last the routes that need a
    /// loaded preview view.
    /// </summary>
    private async Task<string> PvRoute(string route, System.Collections.Specialized.NameValueCollection a)
    {
        if (route == "/pv/peers") return await RvPeersJson(a["sid"], a["room"] == "1");
        if (route == "/pv/boss") { ToggleBossRoom(); return "{\"boss\":true}"; }
        if (route == "/pv/order") return await BossOrder(a["text"] ?? "");
        if (route == "/pv/mail") return await PvMail(a["sid"], a["to"] ?? "", a["text"] ?? "");
        if (route == "/pv/notify") return await PvNotify(a["sid"], a["text"] ?? "", a["high"] == "1");
        if (route == "/pv/mails") return PvMails();
        if (route == "/pv/mailq") return MailQueueJson();
        int pid;
        // _pid here can only be the one PvHandleHttp put in; absent or non-numeric becomes 0.
        if (route == "/pv/press-enter") { return await PvPressEnter(a["sid"], a["to"] ?? "", int.TryParse(a["_pid"], out pid) ? pid : 0); }
        // With a non-empty team this starts a team; otherwise it answers like /pv/team-status.
        if (route == "/pv/team") return a["team"] is { Length: > 0 } tm ? TeamStart(tm, a["text"] ?? "") : TeamStatusJson();
        if (route == "/pv/team-set") return TeamSet(a["team"] ?? "", a["work"] ?? "", a["review"] ?? "", a["report"] ?? "");
        if (route == "/pv/team-done") return TeamDone(a["sid"], a["job"] ?? "", a["stage"] ?? "", a["round"] ?? "");
        if (route == "/pv/team-status") return TeamStatusJson();
        if (route == "/pv/team-stop") return TeamStopCmd(a["job"] ?? "");
        if (route == "/pv/team-view") return TeamView(a["team"] ?? "");

        // 시험용 조작은 개발 프로필(MEMO_TERMINAL_PROFILE)에서만 선다.
        if (route == "/pv/detach-test" && Environment.GetEnvironmentVariable("MEMO_TERMINAL_PROFILE") is { Length: > 0 })
        {
            // Test operations are chosen by op. Those that need a named tab come after the lookup
            // further down.
            if (a["op"] == "palette") { CommandPaletteFlow(); return "{\"ok\":true}"; }
            if (a["op"] == "menuwrong") // MenuStrip 드롭다운 위치 판정 시험
            {
                var m = _menu.Items.OfType<ToolStripMenuItem>().First(x => (x.Text ?? "").Contains("서식"));
                _menu.Visible = true;
                m.ShowDropDown();
                Application.DoEvents(); // 드롭다운이 그려진 다음에 위치를 잰다
                var wa = Screen.FromControl(this).WorkingArea;
                SetWindowPos(m.DropDown.Handle, 0, wa.Right - m.DropDown.Width, wa.Top + 400, 0, 0, 0x0001 | 0x0004 | 0x0010);
                var before = m.DropDown.Bounds;
                FixMenuDrop(m);
                var after = m.DropDown.Bounds;
                return Json(new { before, after, anchor = _menu.PointToScreen(new System.Drawing.Point(m.Bounds.Left, m.Bounds.Bottom)) });
            }
            if (a["op"] == "menu")
            {
                // Closes every dropdown and pumps messages, then opens the menu whose text
                // contains m (default 서식). hidden=1 first hides the strip.
                var m = _menu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(x => (x.Text ?? "").Contains(a["m"] ?? "서식"));
                if (m == null) return "{\"ok\":false}";
                _menu.Visible = a["hidden"] != "1";
                foreach (var x in _menu.Items.OfType<ToolStripMenuItem>()) x.HideDropDown();
                Application.DoEvents();
                m.ShowDropDown();
                return Json(new { ok = true, bounds = m.Bounds, anchor = _menu.PointToScreen(System.Drawing.Point.Empty), dd = m.DropDown.Bounds });
            }
            if (a["op"] == "mailon") // 메일 타이머를 켠다
            {
                // The handler is attached and the timer started only while the timer is stopped.
                if (!_mailTimer.Enabled) { _mailTimer.Tick += (_, _) => MailTick(); _mailTimer.Start(); }
                return "{\"ok\":true}";
            }
            if (a["op"] == "cover") { _coverEnabled = a["on"] == "1"; ApplyCover(); return Json(new { ok = true, cover = _coverEnabled }); }
            if (a["op"] == "panic") { _panic = a["on"] == "1"; ApplyCover(); return Json(new { ok = true, panic = _panic }); }
            if (a["op"] == "newtab")
            {
                var nt = NewTab(a["name"] ?? "시험", _defaultMode, true, "", a["dir"] ?? "", a["agent"] ?? "claude");
                return Json(new { ok = true, id = nt.Id });
            }
            if (a["op"] == "strip")
            {
                if (a["open"] is { Length: > 0 } op) TeamStripOpen(op);
                if (a["split"] is { Length: > 0 } sp) TeamStripSplit(sp);
                RebuildTabStrip();
                return Json(new { ok = true, strip = StripItems().Select(x => x.Title), selected = _tabStrip.SelectedId, view = _teamViewSnap != null, layoutActive = _layoutActive, current = _cur?.Name });
            }
            if (a["op"] == "freeze") // 응답 지연 탭을 만든다 — 탭 본문 스레드를 JS로 묶어둔다
            {
                var ft = _tabs.FirstOrDefault(x => x.Name == a["name"]);
                if (ft?.View is { CoreWebView2: { } fc })
                {
                    // Busy-loops the tab's page thread for ms milliseconds (default 60000) to make
                    // it unresponsive. The script is not awaited, so the route returns at once.
                    _ = fc.ExecuteScriptAsync($"{{const e=Date.now()+{(int.TryParse(a["ms"], out var ms) ? ms : 60000)};while(Date.now()<e){{}}}}1");
                    return "{\"ok\":true}";
                }
                return "{\"ok\":false}";
            }
            if (a["op"] == "probe") // 한 탭의 응답을 잰다
            {
                // Times a trivial script with a 3000 ms limit. An unknown name falls through to
                // the lookup below and gets {"ok":false}.
                if (_tabs.FirstOrDefault(x => x.Name == a["name"]) is { } pbt)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    var res = await ExecJs(pbt, "Date.now()", 3000);
                    return Json(new { ok = true, res, ms = sw.ElapsedMilliseconds, fail = pbt.PageFail });
                }
            }
            // Reports the page-watch state of every tab against the current tick count.
            if (a["op"] == "pagestate")
                return Json(new { ok = true, now = Environment.TickCount64, lastScan = _pageWatchLast,
                                  probing = _pageProbing.Count,
                                  tabs = _tabs.Select(x => new { x.Name, x.PageFail, x.Revived, x.Ready, det = x.Detached != null, core = x.View?.CoreWebView2 != null }) });
            if (a["op"] == "teamoff")
            {
                TeamOfficerToggle();
                return Json(new { ok = true, on = OfficerSideOpen, officer = OfficerSideTab?.Name, team = TeamOf(_cur)?.Name, offVisible = _topTeamOff?.Visible });
            }
            if (a["op"] == "officer") { ToggleOfficerSide(); return Json(new { ok = true, on = OfficerSideOpen, officer = _tabs.FirstOrDefault(IsOfficerTab)?.Name }); }
            // All later operations need a tab with exactly this name.
            var t = _tabs.FirstOrDefault(x => x.Name == (a["name"] ?? ""));
            if (t == null) return "{\"ok\":false}";
            if (a["op"] == "switch") { SwitchTo(t.Id); return "{\"ok\":true}"; }
            // {ENTER} becomes CR, {DOWN} becomes ESC [ B and {ESC} becomes ESC. The bytes go to
            // the tab's pty, or nowhere if it has none.
            if (a["op"] == "keys") { t.Pty?.Write(System.Text.Encoding.UTF8.GetBytes((a["k"] ?? "").Replace("{ENTER}", "\r").Replace("{DOWN}", "\x1b[B").Replace("{ESC}", "\x1b"))); return "{\"ok\":true}"; }
            if (a["op"] == "paste") { PasteToTab(t); return "{\"ok\":true}"; }
            // Returns the script result as raw JSON text from the page.
            if (a["op"] == "js") { if (t.View?.CoreWebView2 is { } wv) return await wv.ExecuteScriptAsync(a["s"] ?? "null"); return "{\"ok\":false}"; }
            if (a["op"] == "cxbox") // 코덱스 입력칸 상태
            {
                var cx = await ReadCodexBox(t);
                // mail is checked only when text is non-empty and a box was read.
                return Json(new { box = cx != null, cx, empty = cx != null && CodexBoxEmpty(cx),
                                  mail = cx != null && (a["text"] ?? "").Length > 0 && BoxIsMail(cx, a["text"] ?? "") });
            }
            if (a["op"] == "mail") { MailEnqueue(t, a["text"] ?? "시험 편지"); return Json(new { ok = true }); }
            // Returns up to 80 lines above baseY through the buffer's end. Each line is prefixed
            // with its index and w if wrapped, and =====SCREEN===== marks where the screen starts.
            // ExecuteScriptAsync returns a JSON-encoded string, so Deserialize unwraps it.
            if (a["op"] == "dump") { if (t.View?.CoreWebView2 is { } wv) return JsonSerializer.Deserialize<string>(await wv.ExecuteScriptAsync(@"(function(){const b=term.buffer.active,o=[];for(let i=Math.max(0,b.baseY-80);i<b.length;i++){const l=b.getLine(i);if(i===b.baseY)o.push('=====SCREEN=====');o.push(i+(l&&l.isWrapped?'w':' ')+'|'+(l?l.translateToString(true):''));}return o.join(String.fromCharCode(10));})()")) ?? ""; return "{\"ok\":false}"; }
            // Counts non-empty lines and lines holding 줄 N. It reports how many numbers are
            // distinct, how many repeat, and how many of 1 to 300 are absent.
            if (a["op"] == "buf") { if (t.View?.CoreWebView2 is { } wv) return JsonSerializer.Deserialize<string>(await wv.ExecuteScriptAsync(@"(function(){if(typeof term==='undefined'||!term)return '{}';const b=term.buffer.active,o=[];let n=0,first='',last='';for(let i=0;i<b.length;i++){const l=b.getLine(i);const s=l?l.translateToString(true):'';if(s.trim()){n++;if(!first)first=s;last=s;}}const c={};for(let i=0;i<b.length;i++){const l=b.getLine(i);const m=(l?l.translateToString(true):'').match(/줄 ([0-9]+)/);if(m)c[m[1]]=(c[m[1]]||0)+1;}const ks=Object.keys(c);return JSON.stringify({len:b.length,nonEmpty:n,cols:term.cols,rows:term.rows,first:first.slice(0,40),distinct:ks.length,dup:ks.filter(k=>c[k]>1).length,missing:Array.from({length:300},(_,i)=>i+1).filter(i=>!c[i]).length});})()")) ?? "{}"; return "{\"ok\":false}"; }
            // Any other op detaches the tab. Without x and y the point is 20 px right of the
            // window's right edge, at its top.
            if (a["op"] == "pin") TogglePin(t.Id);
            else if (a["op"] == "merge") MergeTab(t);
            else { int x = int.TryParse(a["x"], out var X) ? X : Bounds.Right + 20, y = int.TryParse(a["y"], out var Y) ? Y : Bounds.Top; DetachTabAnimated(t, new System.Drawing.Point(x, y)); }
            return Json(new { ok = true, detached = t.Detached != null, tabs = StripTabs.Select(x => x.Name), wins = _detached.Select(w => new { title = w.Text, bounds = w.Bounds }) });
        }
        if (route == "/pv/find") return await KmFindText(a["q"] ?? "");
        // wait is in seconds; absent or non-numeric means 0, no waiting.
        if (route == "/pv/inbox") return await PvInbox(a["sid"], int.TryParse(a["wait"], out var wms) ? wms : 0); // wait=도착 대기(초, 30초까지)
        // Minutes use integer division: sent 150000 ms ago gives 2.
        if (route == "/pv/assign") return Json(_assign.Select(x => new { worker = x.Worker, host = x.Host, minutes = (Environment.TickCount64 - x.Sent) / 60000 }));
        if (route == "/pv/close") return await PvClose(a["sid"], a["to"] ?? "");
        if (route == "/pv/commander-pc") return await PvCommanderPc(a["pc"] ?? "");
        if (route == "/pv/rename") return await PvRename(a["sid"], a["to"] ?? "", a["name"] ?? "");
        if (route == "/pv/new") return await PvNewSession(a["sid"], a["pc"] ?? "", a["name"] ?? "", string.IsNullOrWhiteSpace(a["dir"]) ? null : a["dir"]);
        if (route == "/pv/tabs") return Json(_tabs.Select(x => new { x.Name, x.Agent, x.Ready, Pty = x.Pty != null, x.ExitKept, x.HookState, x.HookSeen, x.WorkDir,
                                                                     Mail = _mailQ.TryGetValue(x.Id, out var q) ? q.Count : 0 }));
        var pt = PvTabFor(a["sid"]);
        // Reached only when sid matches no tab and there is no current tab.
        if (pt == null) return "{\"error\":\"열린 세션이 없음\"}";
        if (route == "/pv/show") { PvSetOpen(true, pt); return "{\"open\":true}"; }
        if (route == "/pv/hide") { PvSetOpen(false, pt); return "{\"open\":false}"; }
        // showing is true only when the panel is open and this tab is the current one.
        if (route == "/pv/status") return JsonSerializer.Serialize(new { open = pt.PvOpen, tab = pt.Name, sid = pt.SessionId, project = pt.PvProject, pinned = pt.PvPinned, showing = PvIsOpen && pt == _cur, target = pt.PvTarget, folder = PvFolderOf(pt), cover = _pvCover?.Visible ?? false });
        if (route == "/pv/open")
        {
            var path = a["path"] ?? "";
            if (path.Length == 0) return "{\"error\":\"path\"}";
            // show=1 opens the panel before the file is shown.
            if (a["show"] == "1") PvSetOpen(true, pt);
            return JsonSerializer.Serialize(new { ok = await PvShow(pt, path), tab = pt.Name, target = pt.PvTarget, panel = pt.PvOpen, log = pt.Pv?.LogSnapshot() });
        }
        // When the tab's target differs from what its view wants, the target is shown first, so
        // reads and actions hit the right file.
        if (pt.PvTarget.Length > 0 && pt.Pv?.Want != pt.PvTarget) await PvShow(pt, pt.PvTarget); // 읽기·조작 계열은 먼저 대상 파일을 띄운다
        var p = pt.Pv;
        if (p == null) return "{\"error\":\"이 세션엔 띄운 파일이 없음 — 먼저 open\"}";
        switch (route)
        {
            // The reload is followed by a settle, so the returned log holds entries from the new
            // load.
            case "/pv/reload":
                PvReload(p);
                await PvSettle(p);
                return JsonSerializer.Serialize(new { target = p.Target, log = p.LogSnapshot() });
            case "/pv/log": await PvSettle(p); return JsonSerializer.Serialize(new { target = p.Target, log = p.LogSnapshot() });
            case "/pv/eval":
                await PvSettle(p);
                // awaitPromise resolves promises, and returnByValue returns the value as JSON. The
                // raw DevTools response is passed back unchanged.
                var prm = JsonSerializer.Serialize(new { expression = a["js"] ?? "", awaitPromise = true, returnByValue = true });
                return await p.V.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate", prm);
            case "/pv/shot": return await PvShot(p, a);
            default: return "{\"error\":\"route\"}";
        }
    }
}
