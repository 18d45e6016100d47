/*
 * Runs each session tab from creation to close: launching the agent's command line in a
 * pseudo-console, hosting its WebView2 terminal page, moving bytes between the two, switching and
 * closing tabs, arranging them in a grid, covering them, and saving and restoring the layout.
 * Output flows from the PTY reader thread through OnPtyOutput into a per-tab TermOut buffer. One
 * TermFlush per batch is posted to the UI thread, which sends the bytes to the page as base64. A
 * new tab goes NewTab → EnsureView → InitView (page load). The page's "ready" message then replays
 * buffered output and starts the PTY, and its "i" messages are written back to the PTY. The shared
 * state is _tabs, _cur, _layoutActive, _zoom and _termOut; most changes end with RelayoutView,
 * RebuildTabStrip and SaveLayout.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

// 탭: 만들기·시작(PTY)·화면(WebView2 터미널 페이지)·전환·닫기·배치(그리드)·레이아웃 저장/복원
sealed partial class MainForm
{
    // ── 터미널 출력 버퍼 ── 화면이 아직 안 떴을 때 모아 두고, 화면을 새로 띄우면(되살리기) 꼬리부터 다시 그린다
    sealed class TermOut
    {
        public readonly MemoryStream Hist = new();      // 최근 출력(다시 그리기용, 최대 HistMax)
        /// <summary>
        /// Each entry is a byte array handed over by TermQueue, sent in order by TermFlush.
        /// TermReplay drops them because the same bytes are already in Hist.
        /// </summary>
        public readonly List<byte[]> Pending = new();   // 화면에 아직 안 보낸 출력
        /// <summary>
        /// True while a TermFlush is posted but has not yet run, so a burst of output produces only
        /// one BeginInvoke.
        /// </summary>
        public bool Queued;                              // UI 스레드로 보내기가 예약됨
    }
    /// <summary>
    /// Once history passes 1,048,576 bytes it is cut to its last 524,288 bytes. Trimming therefore
    /// happens about once per 512 KiB of output, not on every write.
    /// </summary>
    const int HistMax = 1 << 20, HistKeep = 1 << 19;
    /// <summary>
    /// Keyed by tab id and locked on itself only to look up, add or remove entries, since PTY
    /// reader threads reach it through TermQueue.
    /// </summary>
    readonly Dictionary<string, TermOut> _termOut = new();
    /// <summary>
    /// Static, so every MainForm shares one environment. SharedEnv's ??= makes the first caller
    /// start CreateAsync and every later caller await the same task.
    /// </summary>
    static Task<CoreWebView2Environment>? _envInit;       // 공유 WebView2 환경 — 한 번만 만든다
    /// <summary>
    /// SaveLayout returns early while this is false and no tab exists, so an empty startup cannot
    /// overwrite the saved file before RestoreLayout runs.
    /// </summary>
    bool _layoutLoaded;                                   // 복원 전(탭이 하나도 없을 때)에는 레이아웃을 덮어쓰지 않는다
    bool _layoutRestoring;                                // 복원하는 동안에도
    /// <summary>
    /// InitView maps this host name onto WebDir, and the terminal page is loaded from https on this
    /// host.
    /// </summary>
    const string TermHostName = "memoterminal.local";         // web 폴더를 비추는 가상 주소
    static string WebDir => Path.Combine(AppContext.BaseDirectory, "web");
    static string LayoutPath => Path.Combine(Program.LocalDir, "layout.json");
    /// <summary>
    /// Selects cmd.exe wrapping, the default shell and the delete command used for the remote
    /// socket.
    /// </summary>
    static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    // ── 탭 종류 ──
    static bool IsBrowser(TabInfo t) => t.Agent is "preview" or "web";
    static bool IsCxAgent(string agent) => agent == "codex";
    static bool IsRoleTab(TabInfo t) => IsCommanderTab(t) || IsOfficerTab(t) || IsTeamOfficerTab(t);
    string TabCwd(TabInfo t) => t.Cwd;
    /// <summary>본 창 칸줄에 나오는 탭 — 떼어 낸 탭·서랍의 탭·역할(껍데기) 탭은 빠진다.</summary>
    IEnumerable<TabInfo> StripTabs => _tabs.Where(t => t.Detached == null && !IsRoleTab(t));
    void SelectTab(TabInfo t) => SwitchTo(t.Id);
    void NewClaudeTab(string cwd, string sid, char mark) => OpenConversation(sid, cwd);

    // ── 새 탭 ──
    TabInfo NewTab(string name, string mode, bool remote, string sid, string dir,
        string agent = "claude", string custom = "", string model = "", int color = -1)
    {
        // For sequence 3 the id is "t3_" followed by six hex digits from a fresh GUID. The random
        // part keeps ids unlikely to collide even if sequence numbers repeat.
        _seq++;
        string id = "t" + _seq + "_" + Guid.NewGuid().ToString("N")[..6];
        // An empty agent falls back to "claude". Null strings below become "", and color -1 gives
        // successive tabs successive colour indexes (_seq - 1).
        agent = string.IsNullOrEmpty(agent) ? "claude" : agent;
        var t = new TabInfo
        {
            Id = id,
            Item = new TabStrip.Item { Id = id, Title = name, Kind = agent, Remote = agent == "remote" },
            Name = name, Mode = mode, Remote = remote, SessionId = sid ?? "", ResumeSessionId = sid ?? "",
            WorkDir = dir ?? "", Agent = agent, Custom = custom ?? "", Model = model ?? "",
            ColorIndex = color >= 0 ? color : _seq - 1, StartTick = Environment.TickCount64,
        };
        // 앱이 새로 만든 폴더면 '이 폴더를 믿나요?' 를 자동으로 고른다(AutoTrustTry)
        if (t.WorkDir.Length > 0 && !IsBrowser(t) && !Directory.Exists(t.WorkDir))
            try { Directory.CreateDirectory(t.WorkDir); t.AutoTrust = true; } catch { }
        // The tab joins _tabs before its view is built, because StartPty (reached from the page's
        // "ready") refuses tabs not in the list. _focusOnReadyId makes that ready handler focus
        // this tab, and the first tab ever made becomes current.
        _tabs.Add(t);
        _focusOnReadyId = t.Id;
        if (_cur == null) SetCur(t);
        EnsureView(t);
        RebuildTabStrip();
        return t;
    }

    /// <summary>
    /// Interactive new tab. It checks the free-session gate, proposes a unique name, shows the
    /// dialog and then opens, places, selects and saves the tab.
    /// </summary>
    void NewTabFlow()
    {
        if (!GateNewSession()) return;
        string prefix = _ui.SessionPrefix ?? "";
        string baseName = prefix + LoginName(), name = baseName;
        // Numbers the default name until it is unused: if "me" and "me-2" exist the proposal
        // becomes "me-3".
        for (int n = 2; _tabs.Any(x => x.Name == name); n++) name = baseName + "-" + n;
        using var dlg = new NewTabDialog(name, _defaultMode, prefix);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Only codex and claude get a default model; any other agent starts with an empty model.
        // Color -1 keeps the sequence colour.
        var t = NewTab(dlg.TabName, dlg.Mode, dlg.Remote, "", dlg.WorkDir ?? "", dlg.Agent, dlg.Custom,
            dlg.Agent == "codex" ? _defaultCodexModel : dlg.Agent == "claude" ? _defaultModel : "", -1);
        // Called before SwitchTo so the new-session guard is already in force when SwitchTo's
        // ApplyCover runs, keeping the new tab uncovered. ScheduleCover re-checks covering 250 ms
        // later.
        MarkNewSession(t);
        PlaceNew(t);
        SwitchTo(t.Id);
        SaveLayout();
        _focused = t;
        ScheduleCover();
    }

    /// <summary>무료는 세션 Pro.FreeSessions 개까지 — 넘으면 Pro 안내(Pro.Gate)를 거쳐야 연다.</summary>
    bool GateNewSession()
    {
        if (License.IsPro) return true;
        // Counts only sessions that are not role, browser or "boss" tabs. If the limit were 3 and
        // three such tabs were open, n = 3 is not below 3, so Pro.Gate decides.
        int n = _tabs.Count(x => !IsRoleTab(x) && !IsBrowser(x) && x.Agent != "boss");
        if (n < Pro.FreeSessions) return true;
        return Pro.Gate(this, "세션 무제한", $"무료 버전은 세션을 {Pro.FreeSessions}개까지 열 수 있어요.", DeviceDpi, "gate_sessions");
    }

    /// <summary>새로 연 세션 — 잠깐 동안 가리기에서 빼고, 준비되면 앞으로 부른다.</summary>
    void MarkNewSession(TabInfo t)
    {
        Stats.BumpAgent(t.Agent);
        Stats.BumpSessionCount(_tabs.Count(x => !IsRoleTab(x) && !IsBrowser(x)));
        _newSessionId = t.Id;
        // ApplyCover leaves this tab uncovered until 8000 ms from now.
        _newSessionGuardUntil = Environment.TickCount64 + 8000;
        _focusOnReadyId = t.Id;
    }

    // ── PTY ──
    /// <summary>탭의 에이전트를 의사 콘솔에서 켠다(원격 탭은 그 PC 세션에 붙는다).</summary>
    void StartPty(TabInfo t, int cols, int rows)
    {
        // Returns if a PTY already runs, if the tab has no terminal process, or if the tab was
        // closed before its page reported ready.
        if (t.Pty != null || IsBrowser(t) || t.Agent == "boss" || !_tabs.Contains(t)) return;
        // Sizes are floored at 20×5, so an unknown size of 0×0 (possible on the Enter restart
        // path) starts at 20 columns by 5 rows.
        cols = Math.Max(20, cols); rows = Math.Max(5, rows);
        t.LastCols = cols; t.LastRows = rows;
        // Clears the per-process flags so folder-trust detection starts fresh for the new process.
        t.ExitKept = false;
        t.TrustTried = false; t.TrustPrompt = false; t.TrustPicked = false; t.OutTail = "";
        // Remote tab: output is wired before Start so nothing is missed. On failure, ExitKept lets
        // a later Enter in the page retry.
        if (t.Agent == "remote")
        {
            var rp = MakeRemotePty(t);
            t.Pty = rp;
            rp.Output += (b, n) => OnPtyOutput(t, rp, b, n);
            try { rp.Start((short)cols, (short)rows); }
            catch (Exception ex) { t.Pty = null!; t.ExitKept = true; TermWrite(t, "\r\n[원격 세션에 붙지 못했어요: " + ex.Message + "]\r\n"); return; }
        }
        else
        {
            string cmd = AgentCommand(t);
            var dir = t.Cwd;
            // Falls back to Program.WorkDir when the tab's folder no longer exists.
            if (!Directory.Exists(dir)) dir = Program.WorkDir;
            var cp = new ConPtySession();
            t.Pty = cp;
            cp.Output += (b, n) => OnPtyOutput(t, cp, b, n);
            // Exited can fire off the UI thread, so OnPtyExited is marshalled with BeginInvoke.
            // The catch covers a form whose handle is already gone.
            cp.Exited += () => { try { BeginInvoke(() => OnPtyExited(t, cp)); } catch { } };
            try { cp.Start(cmd, dir, (short)cols, (short)rows); }
            catch (Exception ex)
            {
                // Clearing Pty and setting ExitKept stops the ready handler from retrying
                // automatically. The error and the full command line are printed in the terminal
                // instead.
                t.Pty = null!;
                t.ExitKept = true;
                TermWrite(t, "\r\n\x1b[31m[시작하지 못했어요: " + ex.Message + "]\x1b[0m\r\n" + cmd + "\r\n");
                RoleLog("탭 시작 실패: " + t.Name + " — " + ex.Message + " — " + cmd);
                return;
            }
            // Recorded only for codex, and only after a successful start.
            if (IsCxAgent(t.Agent)) t.CxStartUtc = DateTime.UtcNow;
        }
        // Reached only on success in either branch; it records the process id and resets the start
        // time and hook state.
        t.Pid = t.Pty.ProcessId;
        t.StartTick = Environment.TickCount64;
        t.HookSeen = false; t.HookState = 0;
        RoleLog($"탭 시작: {t.Name} ({t.Agent}) {cols}x{rows}");
    }

    /// <summary>에이전트마다의 명령줄 — 새 Claude 세션은 --session-id 로 id 를 정해 두고, 있던 세션은 --resume 으로 잇는다.</summary>
    string AgentCommand(TabInfo t)
    {
        // Quotes an argument when it is empty or contains a space, tab, quote, & or parenthesis,
        // escaping inner quotes with a backslash. "C:\My Dir" becomes "C:\My Dir" in quotes, and
        // an empty argument becomes a pair of quotes.
        static string Q(string s) => s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"', '&', '(', ')' }) < 0 ? s : "\"" + s.Replace("\"", "\\\"") + "\"";
        var a = new List<string>();
        string line;
        switch (t.Agent)
        {
            case "claude":
                // 기록이 있는 세션만 --resume(없는 id 로 잇기는 실패한다) — 기록이 아직 없으면 같은 id 로 새로 연다
                if (t.SessionId.Length > 0) a.AddRange(new[] { SessionFile(t.SessionId) != null ? "--resume" : "--session-id", t.SessionId });
                else { var sid = Guid.NewGuid().ToString(); SetSessionId(t, sid); a.AddRange(new[] { "--session-id", sid }); }
                var model = t.Model.Length > 0 ? t.Model : _defaultModel;
                if (!string.IsNullOrEmpty(model)) a.AddRange(new[] { "--model", model });
                // ClaudePermMode turns the tab mode into a value the flag accepts.
                a.AddRange(new[] { "--permission-mode", ClaudePermMode(t.Mode) });
                if (File.Exists(Program.ClaudeSettingsPath)) a.AddRange(new[] { "--settings", Program.ClaudeSettingsPath });
                if (t.Remote) a.Add("--remote-control");
                // Claude runs directly rather than through Shelled, using Program.ClaudeExe when
                // that file exists and otherwise "claude" from PATH.
                return Q(File.Exists(Program.ClaudeExe) ? Program.ClaudeExe : "claude") + " " + string.Join(" ", a.Select(Q));
            case "codex":
                // A known codex session id is continued with the "resume" subcommand placed before
                // the other options.
                if (t.SessionId.Length > 0) a.AddRange(new[] { "resume", t.SessionId });
                var cm = t.Model.Length > 0 ? t.Model : _defaultCodexModel;
                if (!string.IsNullOrEmpty(cm)) a.AddRange(new[] { "--model", cm });
                // Each mode maps to a sandbox and approval pair. Any other mode, empty included,
                // gets danger-full-access with approvals set to never.
                a.AddRange(t.Mode switch
                {
                    "codex-ro" => new[] { "--sandbox", "read-only", "--ask-for-approval", "on-request" },
                    "codex-ask" => new[] { "--sandbox", "workspace-write", "--ask-for-approval", "untrusted" },
                    "codex-auto" => new[] { "--sandbox", "workspace-write", "--ask-for-approval", "on-request" },
                    _ => new[] { "--sandbox", "danger-full-access", "--ask-for-approval", "never" },
                });
                line = "codex " + string.Join(" ", a.Select(Q));
                if (t.Remote)
                {
                    // 폰 원격(시험) — 준비된 PC 면 --remote 소켓으로, 아니면 그냥 켠다. 끝나면 소켓 파일을 지운다
                    var sock = Path.Combine(Path.GetTempPath(), "memo-cx-" + t.Id + ".sock");
                    var plan = new RemoteLaunch { Tab = t };
                    var paths = new RemotePaths
                    {
                        Ready = Q(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "memo_terminal.exe") + " --cx-remote-ready",
                        Delete = OnWindows ? " & del /q " : " ; rm -f ",
                        Socket = sock,
                    };
                    line = WrapRemoteCommand(line, ref plan, ref paths);
                    // Rewrites Windows ">nul" redirections for non-Windows shells.
                    if (!OnWindows) line = line.Replace(">nul", ">/dev/null");
                }
                return Shelled(line);
            // These agents are started by name through the shell, so npm-installed .cmd launchers
            // resolve on Windows.
            case "gemini": case "copilot": case "opencode": case "qwen":
                return Shelled(t.Agent);
            case "custom":
                // An empty custom command opens the default shell.
                return Shelled(t.Custom.Length > 0 ? t.Custom : DefaultShell());
            default:
                return Shelled(DefaultShell());
        }
    }

    // npm 으로 깐 CLI(.cmd)는 윈도우에서 cmd.exe 가 있어야 켜진다
    static string Shelled(string line) => OnWindows ? "cmd.exe /d /c " + line : line;
    /// <summary>
    /// Off Windows, $SHELL is used when set and non-empty; otherwise /bin/sh.
    /// </summary>
    static string DefaultShell() => OnWindows ? "cmd.exe" : Environment.GetEnvironmentVariable("SHELL") is { Length: > 0 } s ? s : "/bin/sh";

    /// <summary>
    /// Maps the tab's mode to a Claude --permission-mode value, for example "bypass" →
    /// "bypassPermissions"; unknown modes become "default".
    /// </summary>
    static string ClaudePermMode(string mode) => mode switch
    {
        "accept-edits" => "acceptEdits",
        "bypass" => "bypassPermissions",
        "plan" or "auto" or "default" => mode,
        _ => "default",
    };

    // 세션 id 가 바뀌면 옛 id 를 남긴다(팀·편지가 옛 id 로도 이 탭을 찾게)
    static void SetSessionId(TabInfo t, string sid)
    {
        // The comparison ignores case, so an id that differs only in letter case replaces the
        // current one without being recorded as old.
        if (t.SessionId.Length > 0 && !t.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase)) t.PrevSessionIds.Add(t.SessionId);
        t.SessionId = sid;
    }

    /// <summary>
    /// Matched against the ANSI-stripped 4000-character tail to tell whether a folder-trust
    /// question is on screen.
    /// </summary>
    static readonly Regex TrustAskRe = new(@"Do you trust|trust this folder|Quick safety check", RegexOptions.Compiled);
    /// <summary>
    /// Matches the selection marker standing on a numbered "Yes" option.
    /// </summary>
    static readonly Regex TrustYesRe = new(@"❯\s*\d+\.\s*Yes", RegexOptions.Compiled);

    /// <summary>PTY 출력(읽기 스레드) — 상태를 적고, 원격 뷰어·remote-control 주소 찾기에 넘기고, 화면으로 보낸다.</summary>
    void OnPtyOutput(TabInfo t, ITermPty pty, byte[] buf, int n)
    {
        // Output from a PTY that has since been replaced or ended is dropped by the reference
        // check.
        if (!ReferenceEquals(t.Pty, pty) || n <= 0) return;
        t.LastOutputTick = Environment.TickCount64;
        try { RvOnOutput(t, buf, n); } catch { }
        // Each chunk is decoded on its own, so a UTF-8 character split across two reads decodes
        // badly in this text copy only. The raw bytes sent to the page are unchanged.
        var s = Encoding.UTF8.GetString(buf, 0, n);
        var tail = t.OutTail + s;
        // Keeps the last 4000 characters across chunks, so a prompt split over several reads still
        // matches.
        t.OutTail = tail.Length > 4000 ? tail[^4000..] : tail;
        var plain = StripAnsi(t.OutTail);
        // Recomputed on every chunk, so the flag clears once the question has scrolled out of the
        // tail.
        t.TrustPrompt = TrustAskRe.IsMatch(plain);
        // 아래 화살표를 보낸 뒤 'Yes' 쪽에 표시가 오면 골랐다고 본다(AutoTrustTry 가 Enter 를 누른다)
        if (t.TrustDown && TrustYesRe.IsMatch(StripAnsi(s))) t.TrustPicked = true;
        // Remote claude and codex tabs have their output tail scanned by RcScan; any exception is
        // swallowed so output still reaches the screen.
        if (t.Remote && t.Agent is "claude" or "codex") { try { RcScan(t, t.OutTail, true); } catch { } }
        // Copies exactly n bytes so the queued array is independent of the caller's buffer.
        var copy = new byte[n];
        Buffer.BlockCopy(buf, 0, copy, 0, n);
        TermQueue(t, copy);
    }

    /// <summary>
    /// Runs on the UI thread. It is ignored if the tab already runs a different PTY; otherwise it
    /// disposes the process, records the ended tab and time, and prints the restart hint.
    /// </summary>
    void OnPtyExited(TabInfo t, ITermPty pty)
    {
        if (!ReferenceEquals(t.Pty, pty)) return;
        try { pty.Dispose(); } catch { }
        t.Pty = null!;
        t.ExitKept = true;
        t.Item.Busy = false;
        _endedTab = t; _endedTick = Environment.TickCount64;
        TermWrite(t, "\r\n\x1b[90m[세션이 끝났어요 — Enter 를 누르면 다시 시작해요]\x1b[0m\r\n");
        _tabStrip.Invalidate();
        RoleLog("탭 끝남: " + t.Name);
    }

    // 글을 화면에만 쓴다(PTY 로는 안 보냄)
    void TermWrite(TabInfo t, string text) => TermQueue(t, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Safe from any thread. The dictionary lock is held only to find or create the tab's buffer;
    /// each buffer has its own lock, so tabs do not block each other.
    /// </summary>
    void TermQueue(TabInfo t, byte[] data)
    {
        TermOut o;
        lock (_termOut)
        {
            if (_termOut.TryGetValue(t.Id, out var had)) o = had;
            else _termOut[t.Id] = o = new TermOut();
        }
        bool post;
        lock (o)
        {
            o.Hist.Write(data, 0, data.Length);
            if (o.Hist.Length > HistMax)
            {
                // Example: history reaching 1,048,600 bytes is rebuilt from its last 524,288
                // bytes.
                var keep = o.Hist.ToArray().AsSpan((int)o.Hist.Length - HistKeep).ToArray();
                o.Hist.SetLength(0); o.Hist.Write(keep, 0, keep.Length);
            }
            // Past 4096 waiting chunks the queue is emptied. Those bytes are still in Hist, and
            // the "ready" replay redraws them.
            if (o.Pending.Count > 4096) o.Pending.Clear();   // 화면이 오래 안 뜨면 — 뜰 때 Hist 로 다시 그린다
            o.Pending.Add(data);
            // Only the writer that finds no flush queued posts one; later chunks ride on it. If
            // BeginInvoke throws (no handle yet, or disposed), Queued is reset so the next write
            // tries again.
            post = !o.Queued;
            o.Queued = true;
        }
        if (post) { try { BeginInvoke(() => TermFlush(t, o)); } catch { lock (o) o.Queued = false; } }
    }

    /// <summary>
    /// UI thread. Queued is cleared first, so output arriving while the page is not ready posts a
    /// new flush.
    /// </summary>
    void TermFlush(TabInfo t, TermOut o)
    {
        byte[] data;
        lock (o)
        {
            o.Queued = false;
            // Pending is kept here; once ready arrives, TermReplay draws everything from Hist.
            if (!t.Ready || t.View?.CoreWebView2 == null) return;   // 화면이 뜨면(ready) 꼬리째 다시 보낸다
            // A single chunk is sent as is; several are joined in arrival order.
            data = o.Pending.Count == 1 ? o.Pending[0] : o.Pending.SelectMany(x => x).ToArray();
            o.Pending.Clear();
        }
        // Wire format to the page: {"k":"o","d":"<base64 of the bytes>"}.
        if (data.Length > 0) PostTo(t, "{\"k\":\"o\",\"d\":\"" + Convert.ToBase64String(data) + "\"}");
    }

    // 화면이 (다시) 떴을 때 지금까지의 출력 꼬리를 그린다
    void TermReplay(TabInfo t)
    {
        // Called from the "ready" handler. It sends all of Hist and clears Pending, since those
        // bytes are part of Hist and would otherwise be drawn twice.
        TermOut? o;
        lock (_termOut) _termOut.TryGetValue(t.Id, out o);
        if (o == null) return;
        byte[] data;
        lock (o) { data = o.Hist.ToArray(); o.Pending.Clear(); }
        if (data.Length > 0) PostTo(t, "{\"k\":\"o\",\"d\":\"" + Convert.ToBase64String(data) + "\"}");
    }

    /// <summary>글을 탭의 PTY 로 — 끝의 Enter 는 조금 뒤에 따로 보내 붙여넣기로 읽히지 않게 한다.</summary>
    void SendToConPty(TabInfo t, string text)
    {
        // Example: "hello\r" writes "hello" now and "\r" 120 ms later on a pool thread. A bare
        // "\r" is written at once, and the delayed write is skipped if the tab's PTY has changed
        // meanwhile.
        var pty = t.Pty;
        if (pty == null) return;
        t.LastInputTick = Environment.TickCount64;
        bool enter = text.EndsWith("\r");
        var body = enter ? text[..^1] : text;
        try { if (body.Length > 0) pty.Write(body); } catch { return; }
        if (!enter) return;
        if (body.Length == 0) { try { pty.Write("\r"); } catch { } return; }
        Task.Delay(120).ContinueWith(_ => { if (ReferenceEquals(t.Pty, pty)) try { pty.Write("\r"); } catch { } });
    }

    // ── 화면(WebView2) ──
    /// <summary>탭의 화면을 만든다 — 터미널 페이지(또는 브라우저·대장실). 이미 있으면 그대로.</summary>
    void EnsureView(TabInfo t)
    {
        // Idempotent. The new view sits off-screen at x = −30000, at least 320×200 in size, so its
        // page can load and lay out before it is shown.
        if (t.View != null && !t.View.IsDisposed) return;
        var v = new TermView { DefaultBackgroundColor = Color.White };
        var area = _content.ClientRectangle;
        v.Bounds = new Rectangle(-30000, 0, Math.Max(320, area.Width), Math.Max(200, area.Height));
        t.View = v;
        _content.Controls.Add(v);
        if (IsBrowser(t) && (t.Bar == null || t.Bar.IsDisposed))
        {
            var bar = new BrowserBar(DeviceDpi) { Visible = false };
            t.Bar = bar;
            bar.Back.Click += (_, _) => { try { if (t.View?.CoreWebView2?.CanGoBack == true) t.View.CoreWebView2.GoBack(); } catch { } };
            bar.Fwd.Click += (_, _) => { try { if (t.View?.CoreWebView2?.CanGoForward == true) t.View.CoreWebView2.GoForward(); } catch { } };
            bar.Reload.Click += (_, _) => { try { t.View?.CoreWebView2?.Reload(); } catch { } };
            bar.Addr.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                var u = bar.Addr.Text.Trim();
                if (u.Length == 0) return;
                if (!u.Contains("://")) u = "http://" + u;
                t.Custom = u;
                try { t.View?.CoreWebView2?.Navigate(u); } catch { }
                SaveLayout();
            };
            _content.Controls.Add(bar);
        }
        // The grid title band is created once per tab.
        if (t.Band == null || t.Band.IsDisposed) MakeBand(t);
        // Not awaited; failures are counted in PageFail inside InitView.
        _ = InitView(t, v);
    }

    /// <summary>
    /// Every view uses one WebView2 user-data folder under Program.LocalDir.
    /// </summary>
    static Task<CoreWebView2Environment> SharedEnv()
        => _envInit ??= CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Program.LocalDir, "WebView2"));

    async Task InitView(TabInfo t, WebView2 v)
    {
        try
        {
            // The environment is cached in _env after the first await.
            _env ??= await SharedEnv();
            await v.EnsureCoreWebView2Async(_env);
        }
        catch (Exception ex)
        {
            // Counted failures are reset to 0 when the page later reports ready.
            t.PageFail++;
            RoleLog("탭 화면 만들기 실패: " + t.Name + " — " + ex.Message);
            return;
        }
        // The tab may have been closed or given a new view during the awaits; the stale view is
        // then left alone.
        if (v.IsDisposed || !ReferenceEquals(t.View, v)) return;
        var core = v.CoreWebView2;
        try { core.Settings.IsStatusBarEnabled = false; } catch { }
        try { core.SetVirtualHostNameToFolderMapping(TermHostName, WebDir, CoreWebView2HostResourceAccessKind.Allow); } catch { }
        core.WebMessageReceived += (_, e) => OnTermMessage(t, v, e);
        // The boss tab is set up by BossTabInit and skips both the browser and the terminal-page
        // paths.
        if (t.Agent == "boss") { BossTabInit(t, core); return; }
        if (IsBrowser(t))
        {
            core.NavigationCompleted += (_, _) => { try { if (t.Bar != null) t.Bar.Addr.Text = core.Source; } catch { } };
            // A browser tab has no terminal page to report ready, so it is marked ready here.
            t.Ready = true;
            try { core.Navigate(t.Custom.Length > 0 ? t.Custom : "about:blank"); } catch { }
            return;
        }
        // term.html receives the font size, the skin (default "light") and, when set, the question
        // colour, each URL-escaped.
        core.Navigate($"https://{TermHostName}/term.html?fs={_fsize}&skin={Uri.EscapeDataString(_ui.Skin ?? "light")}" + (_ui.QuestionColor is { } qc ? "&qc=" + Uri.EscapeDataString(qc) : ""));
    }

    void OnTermMessage(TabInfo t, WebView2 v, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from a view the tab no longer owns are ignored. The root is cloned so it
        // survives disposal of the JsonDocument.
        if (!ReferenceEquals(t.View, v)) return;
        JsonElement r;
        try { using var doc = JsonDocument.Parse(e.WebMessageAsJson); r = doc.RootElement.Clone(); }
        catch { return; }
        if (r.ValueKind != JsonValueKind.Object) return;
        // Missing or wrong-typed fields read as "" or 0; Int also gives 0 for numbers outside
        // Int32.
        string Str(string name) => r.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "";
        int Int(string name) => r.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var i) ? i : 0;
        // ⑬ 전달 고르기(type 열쇠)
        var type = Str("type");
        // Messages with a non-empty "type" belong to the forward picker and never reach the "k"
        // switch below.
        if (type.Length > 0)
        {
            if (t.View is TermView cv) cv.FwdChoosing = type == "fwdstart";   // 고르기 창이 떠 있는 동안만
            if (type == "fwdstart") _ = ForwardStart(t, Str("sel"), r.TryGetProperty("selFail", out var sf) && sf.ValueKind == JsonValueKind.True);
            else if (type == "fwdgo") ForwardGo(t, Str("id"), Str("note"), Int("pick"));
            else if (type == "fwdcancel") { _fwdActs.Remove(t.Id); _fwdChoices.Remove(t.Id); }
            else if (type == "fwdremote") ForwardRemoteGo(t, Str("remote"), Str("sid"), Str("full"), Str("agent"), Str("note"), Int("pick"));
            return;
        }
        switch (Str("k"))
        {
            case "ready":
                {
                    int c = Int("c"), rr = Int("r");
                    // True on the first ready and on a revived page; used to repaint the tab strip
                    // once.
                    bool first = !t.Ready || t.Revived;
                    t.Ready = true; t.PageFail = 0; t.Revived = false;
                    // History is replayed before a PTY is started, so old output is drawn before
                    // new output.
                    TermReplay(t);
                    if (c > 0 && rr > 0) { t.LastCols = c; t.LastRows = rr; }
                    // Starts the process at the page's size, or 120×36 when no size is known yet.
                    // A tab whose session ended (ExitKept) waits for Enter instead; a running PTY
                    // is just resized.
                    if (t.Pty == null && !t.ExitKept) StartPty(t, t.LastCols > 0 ? t.LastCols : 120, t.LastRows > 0 ? t.LastRows : 36);
                    else if (c > 0 && rr > 0) { try { t.Pty?.Resize((short)c, (short)rr); } catch { } }
                    // Sends the cover state again to the newly loaded page.
                    if (t.Covered) PostTo(t, CoverJson(true));
                    if (_focusOnReadyId == t.Id)
                    {
                        _focusOnReadyId = null;
                        // Focus is given only if the tab is still current or lives in a detached
                        // window.
                        if (ReferenceEquals(_cur, t) || t.Detached is DetachedWindow) ScheduleTermFocus(t);
                    }
                    if (first) _tabStrip.Invalidate();
                    break;
                }
            case "i":
                {
                    var d = Str("d");
                    if (d.Length == 0) break;
                    if (t.Pty == null)
                    {
                        // 끝난 탭 — Enter 로 다시 켠다
                        if (t.ExitKept && d.Contains('\r') && !IsBrowser(t)) StartPty(t, t.LastCols, t.LastRows);
                        break;
                    }
                    var now = Environment.TickCount64;
                    t.LastKeyTick = now; t.LastInputTick = now;
                    // Only input containing Enter updates LastUserAt.
                    if (d.Contains('\r')) t.LastUserAt = DateTime.Now;
                    try { t.Pty.Write(d); } catch { }
                    break;
                }
            case "resize":
                {
                    int c = Int("c"), rr = Int("r");
                    // Zero or unchanged sizes are ignored, so repeated resize events do not resize
                    // the PTY again.
                    if (c <= 0 || rr <= 0 || (c == t.LastCols && rr == t.LastRows)) break;
                    t.LastCols = c; t.LastRows = rr;
                    try { t.Pty?.Resize((short)c, (short)rr); } catch { }
                    break;
                }
            case "focus":
                NoteTermFocus(t);
                // In grid layout, clicking into another pane of the main window makes it current.
                if (_layoutActive && t.Detached == null && !ReferenceEquals(_cur, t) && _tabs.Contains(t)) { SetCur(t); RelayoutView(); }
                ApplyCover();
                break;
            case "drop":
                DropFiles(t, e);
                break;
            case "snap":
                RvSnapDone(Int("id"), r.TryGetProperty("s", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null);
                break;
            case "copy":
                {
                    var text = Str("text");
                    if (text.Length > 0) { try { Clipboard.SetText(text); FlashStatus("복사했어요"); } catch { } }
                    break;
                }
            case "paste":
                PasteToTab(t);
                break;
        }
    }

    /// <summary>탭 페이지에 메시지(JSON)를 보낸다 — 어느 스레드에서 불러도 된다.</summary>
    void PostTo(TabInfo t, string json)
    {
        // Callable from any thread: off the UI thread it re-posts itself with BeginInvoke.
        if (InvokeRequired) { try { BeginInvoke(() => PostTo(t, json)); } catch { } return; }
        try { t.View?.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    }

    /// <summary>탭 페이지에서 스크립트를 돌린다(결과는 안 기다림).</summary>
    void Exec(TabInfo t, string js)
    {
        if (InvokeRequired) { try { BeginInvoke(() => Exec(t, js)); } catch { } return; }
        _ = ExecJs(t, js);
    }

    /// <summary>탭 화면이 답하는지 한 번 찔러 본다(PageWatchTick) — 늦으면 ExecJs 가 센다.</summary>
    async Task ProbePage(TabInfo t)
    {
        // Gives the page 3000 ms. The finally block clears the in-progress mark so a later tick
        // can probe again.
        try { await ExecJs(t, "1", 3000); }
        finally { _pageProbing.Remove(t.Id); }
    }

    /// <summary>이 탭의 터미널에 키보드가 있다고 적는다.</summary>
    void NoteTermFocus(TabInfo t)
    {
        _focused = t;
        _termFocusTab = t;
        // Clearing Alert drops the tab's "finished but unseen" dot.
        t.Alert = false;
    }

    /// <summary>잠시 뒤 이 탭의 터미널 입력에 커서를 둔다(창 전환·배치가 끝난 뒤).</summary>
    void ScheduleTermFocus(TabInfo t)
    {
        // Only the newest request within the 80 ms delay acts; older ones see a changed _focusSeq
        // and do nothing.
        int seq = ++_focusSeq;
        Task.Delay(80).ContinueWith(_ =>
        {
            try
            {
                BeginInvoke(() =>
                {
                    if (seq != _focusSeq || t.View == null || t.View.IsDisposed) return;
                    try { t.View.Focus(); } catch { }
                    NoteTermFocus(t);
                    PostTo(t, "{\"k\":\"focusterm\"}");
                });
            }
            catch { }
        });
    }

    /// <summary>탭 자신의 입력으로 돌아간다(말하기 창에서 보낸 뒤).</summary>
    void MainInput(TabInfo t)
    {
        try { t.View?.FindForm()?.Activate(); t.View?.Focus(); } catch { }
        NoteTermFocus(t);
        PostTo(t, "{\"k\":\"focusterm\"}");
    }

    /// <summary>클립보드를 탭에 붙인다 — 그림이면 파일로 두고 그 경로를, 글이면 글을.</summary>
    void PasteToTab(TabInfo t)
    {
        // Order of preference: an image from the clipboard, then text, then a list of dropped
        // files.
        if (TryPasteImageToTab(t)) return;
        string text = "";
        try
        {
            if (Clipboard.ContainsText()) text = Clipboard.GetText();
            else if (Clipboard.ContainsFileDropList()) { PastePaths(t, Clipboard.GetFileDropList().Cast<string>().ToList()); return; }
        }
        catch { }
        if (text.Length == 0) return;
        // Serialising the text gives a valid JavaScript string literal, whatever quotes or
        // newlines it contains.
        Exec(t, "term&&term.paste(" + JsonSerializer.Serialize(text) + ")");
        PostTo(t, "{\"k\":\"focusterm\"}");
    }

    /// <summary>클립보드의 그림을 PNG 파일로 두고 그 경로를 터미널에 붙인다. 그림이 없으면 false.</summary>
    bool TryPasteImageToTab(TabInfo t)
    {
        // Without a running PTY no image file is made and the paste falls back to text.
        if (t.Pty == null) return false;
        try
        {
            if (!Clipboard.ContainsImage()) return false;
            using var img = Clipboard.GetImage();
            if (img == null) return false;
            // 원격 탭 — 그림 자체를 그 PC 로 보내면 그 PC 가 파일로 두고 경로를 넣는다(P 프레임)
            if (t.Pty is RemotePty rp) { using var ms = new MemoryStream(); img.Save(ms, System.Drawing.Imaging.ImageFormat.Png); rp.SendImage(ms.ToArray()); return true; }
            var dir = PasteSpoolDir;
            Directory.CreateDirectory(dir);
            // Files are numbered image-1.png, image-2.png and so on in the paste folder.
            var file = Path.Combine(dir, $"image-{++_pasteSeq}.png");
            img.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            PastePaths(t, new List<string> { file });
            return true;
        }
        catch { return false; }
    }

    // ── 전환·닫기·이름·고정·순서 ──
    void SetCur(TabInfo t)
    {
        // The previous id is recorded only when the current tab actually changes.
        if (!ReferenceEquals(_cur, t)) _prevCurId = _cur?.Id;
        _cur = t;
        _tabStrip.SelectedId = StripSelId();
        UpdateTitle();
    }

    void SwitchTo(string id)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        EnsureView(t);
        t.Alert = false;
        // A detached tab is shown by raising its own window, not the main window's layout.
        if (t.Detached is DetachedWindow w)
        {
            // 떼어 낸 탭은 그 창을 앞으로
            if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
            try { w.Activate(); } catch { }
            _focused = t;
            ScheduleTermFocus(t);
            ApplyCover();
            return;
        }
        // 배치 중이면 자리가 있는 탭은 그 칸으로, 자리가 없으면 한 탭 보기로 나온다
        if (_layoutActive && !(t.Placed && !t.Excluded) && t.Detached == null)
        {
            _layoutActive = false; _tabStrip.LayoutActive = false; _zoom = null;
            if (_ui.LayoutView) { _ui.LayoutView = false; SaveUi(); }
        }
        // Zoom on another tab is dropped so the chosen tab can be shown.
        if (_zoom != null && !ReferenceEquals(_zoom, t)) _zoom = null;
        SetCur(t);
        _focused = t;
        RelayoutView();
        RebuildTabStrip();
        ScheduleTermFocus(t);
        ApplyCover();
    }

    void CloseTab(string id, bool warn)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        // Asks only when the process runs and its state is busy or needs-approval; any answer
        // other than Yes keeps the tab.
        if (warn && t.Pty != null && RemoteState(t) is "busy" or "needs-approval"
            && MessageBox.Show(this, $"'{t.Name}' 탭이 아직 일하는 중이에요. 닫을까요?\n(대화 기록은 남아요)", "탭 닫기",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The position is taken before removal so a neighbour can replace it. Closing index 2 of 4
        // selects the tab that followed (new index 2); closing the last (index 3) clamps to index
        // 2.
        int idx = StripTabs.ToList().IndexOf(t);
        if (t.Detached is DetachedWindow w)
        {
            t.Detached = null;
            // A detached tab's window is removed from _detached and closed along with its bar.
            _detached.Remove(w);
            w.Merging = true;
            try { w.Bar?.Close(); w.Close(); w.Dispose(); } catch { }
        }
        t.Detached = null;
        _tabs.Remove(t);
        var pty = t.Pty;
        t.Pty = null!;
        try { pty?.Dispose(); } catch { }
        // Drops the buffered output and the remote viewers, so nothing is replayed for a closed
        // tab.
        lock (_termOut) _termOut.Remove(t.Id);
        lock (t.RvLock) t.RvViewers.Clear();
        // Every control owned by the tab is removed from its parent and disposed.
        foreach (var c in new Control?[] { t.View, t.Band, t.Bar, t.RvWeb, t.RvWebBar, t.Pv?.V })
            try { if (c != null && !c.IsDisposed) { c.Parent?.Controls.Remove(c); c.Dispose(); } } catch { }
        t.View = null!;
        _mailQ.Remove(t.Id);
        _fwdActs.Remove(t.Id); _fwdChoices.Remove(t.Id);
        if (ReferenceEquals(_focused, t)) _focused = null;
        if (ReferenceEquals(_zoom, t)) _zoom = null;
        if (ReferenceEquals(_termFocusTab, t)) _termFocusTab = null;
        if (ReferenceEquals(_cur, t))
        {
            _cur = null;
            var rest = StripTabs.ToList();
            var next = rest.Count == 0 ? null : rest[Math.Clamp(idx, 0, rest.Count - 1)];
            if (next != null) SwitchTo(next.Id);
        }
        RebuildTabStrip();
        RelayoutView();
        SaveLayout();
        UpdateTitle();
        // An empty signature forces the switcher to rebuild its items.
        _switcherSig = "";
        RefreshSwitcher();
        RoleLog("탭 닫기: " + t.Name);
    }

    void RenameTab(TabInfo? t)
    {
        // With no tab given it renames the current one. Empty or unchanged names are ignored, and
        // CmdNamed is cleared.
        t ??= _cur;
        if (t == null) return;
        using var dlg = new RenameDialog(t.Name);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var name = dlg.NewName.Trim();
        if (name.Length == 0 || name == t.Name) return;
        t.Name = name; t.Item.Title = name;
        t.CmdNamed = false;
        RebuildTabStrip(); UpdateTitle(); t.Band?.Invalidate();
        SaveLayout();
        // 클로드 세션에도 새 이름을 알린다(/rename)
        if (t.Agent == "claude" && t.Pty != null) { t.PendingRename = name; TrySendRename(t, 0); }
        if (t.Detached is DetachedWindow w) RefreshDetachedBar(w);
        _switcherSig = ""; RefreshSwitcher();
    }

    void TogglePin(string id)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        if (t == null) return;
        // A pinned tab is never covered automatically (ApplyCover checks Pinned).
        t.Pinned = !t.Pinned;
        t.Item.Pinned = t.Pinned;
        _tabStrip.Invalidate();
        t.Band?.Invalidate();
        ApplyCover();
        SaveLayout();
        FlashStatus(t.Pinned ? "'" + t.Name + "' 고정 — 가리지 않아요" : "'" + t.Name + "' 고정 풀림");
    }

    void ReorderTabs(IReadOnlyList<string> ids)
    {
        // Unknown ids are dropped and duplicates removed.
        var order = ids.Select(i => _tabs.FirstOrDefault(x => x.Id == i)).Where(x => x != null).Select(x => x!).Distinct().ToList();
        if (order.Count == 0) return;
        // 칸줄에 나온 탭들의 자리만 새 순서로 바꾸고 나머지(떼어 낸·역할 탭)는 제자리
        var slots = new Queue<TabInfo>(order);
        // Only slots that held listed tabs are refilled in the new order. Example: [A, X, B, C]
        // with X detached and ids [C, A, B] becomes [C, X, A, B].
        for (int i = 0; i < _tabs.Count && slots.Count > 0; i++)
            if (order.Contains(_tabs[i])) _tabs[i] = slots.Dequeue();
        RebuildTabStrip();
        SaveLayout();
        _switcherSig = ""; RefreshSwitcher();
    }

    void RebuildTabStrip()
    {
        // Titles and pins are copied from each TabInfo before the strip is rebuilt.
        foreach (var t in _tabs) { t.Item.Title = t.Name; t.Item.Pinned = t.Pinned; }
        _tabStrip.SetItems(StripItems(), StripSelId());
        _tabStrip.LayoutActive = _layoutActive;
    }

    // ── 배치 ──
    /// <summary>본 창의 탭 화면들을 제자리에 둔다 — 한 탭 보기면 지금 탭만, 배치면 칸마다. 안 보이는 화면은 화면 밖에 둔다(계속 그려지게).</summary>
    void RelayoutView()
    {
        if (_content == null || _content.IsDisposed) return;
        var area = _content.ClientRectangle;
        var off = new Rectangle(-30000, 0, Math.Max(320, area.Width), Math.Max(200, area.Height));
        bool any = false;
        // Grid size is floored at 1×1 so the divisions below never divide by zero.
        int cols = Math.Max(1, _gridCols), rows = Math.Max(1, _gridRows);
        SuspendLayoutSafe(true);
        foreach (var t in _tabs)
        {
            if (t.Detached != null) continue;     // 떼어 낸 창·서랍·미리보기 칸에 있는 탭
            Rectangle? at = null;
            bool band = false;
            // Three modes: single view shows only _cur, zoom shows only _zoom, and grid shows
            // placed tabs whose cell lies inside the grid. Every other tab goes off-screen.
            if (!_layoutActive) { if (ReferenceEquals(t, _cur)) at = area; }
            else if (_zoom != null) { if (ReferenceEquals(t, _zoom)) { at = area; band = true; } }
            else if (t.Placed && !t.Excluded && t.Col < cols && t.Row < rows)
            {
                // Cells are proportional to the area. With width 1000, 3 columns and Col 1, span
                // 1, x0 = 333 and x1 = 666. Spans are clipped at the grid edge, and each cell is
                // inset by one pixel.
                int x0 = area.Left + area.Width * t.Col / cols, x1 = area.Left + area.Width * Math.Min(cols, t.Col + Math.Max(1, t.ColSpan)) / cols;
                int y0 = area.Top + area.Height * t.Row / rows, y1 = area.Top + area.Height * Math.Min(rows, t.Row + Math.Max(1, t.RowSpan)) / rows;
                at = Rectangle.FromLTRB(x0 + 1, y0 + 1, x1 - 1, y1 - 1);
                band = true;
            }
            PlaceTab(t, at, band, off);
            any |= at != null;
        }
        SuspendLayoutSafe(false);
        // With nothing shown, the empty hint is centred in the content area.
        _emptyHint.Visible = !any;
        if (!any) _emptyHint.Location = new Point(Math.Max(0, (area.Width - _emptyHint.Width) / 2), Math.Max(0, (area.Height - _emptyHint.Height) / 2));
        _tabStrip.LayoutActive = _layoutActive;
        _lastCurId = _cur?.Id;
        try { PvFollowView(); } catch { }
        // The switcher is refreshed so its active marks follow the new layout.
        try { RefreshSwitcher(); } catch { }
    }

    void SuspendLayoutSafe(bool on) { try { if (on) _content.SuspendLayout(); else _content.ResumeLayout(false); } catch { } }

    /// <summary>
    /// With no rectangle the view is parked off-screen and its band and bar are hidden. Otherwise
    /// the title band takes the top BandH pixels, a browser bar goes below it, and the view gets
    /// the rest.
    /// </summary>
    void PlaceTab(TabInfo t, Rectangle? at, bool band, Rectangle off)
    {
        var v = t.View;
        if (at is not { } r)
        {
            if (v != null && !v.IsDisposed && v.Bounds != off) v.Bounds = off;
            if (t.Band != null) t.Band.Visible = false;
            if (t.Bar != null) t.Bar.Visible = false;
            SyncRvWeb(t);
            return;
        }
        if (band && t.Band != null)
        {
            t.Band.Bounds = new Rectangle(r.Left, r.Top, r.Width, BandH);
            t.Band.Visible = true;
            t.Band.BringToFront();
            t.Band.Invalidate();
            r = Rectangle.FromLTRB(r.Left, r.Top + BandH, r.Right, r.Bottom);
        }
        else if (t.Band != null) t.Band.Visible = false;
        if (t.Bar != null)
        {
            bool show = IsBrowser(t);
            t.Bar.Visible = show;
            if (show)
            {
                t.Bar.Bounds = new Rectangle(r.Left, r.Top, r.Width, t.Bar.Height);
                r = Rectangle.FromLTRB(r.Left, r.Top + t.Bar.Height, r.Right, r.Bottom);
            }
        }
        if (v != null && !v.IsDisposed)
        {
            if (v.Bounds != r) v.Bounds = r;
            if (!v.Visible) v.Visible = true;
        }
        SyncRvWeb(t);
    }

    /// <summary>배치 모눈의 빈 칸에 탭을 둔다(빈 칸이 없으면 줄을 늘린다).</summary>
    void PlaceNew(TabInfo t)
    {
        // Detached and role tabs are never placed.
        if (t.Detached != null || IsRoleTab(t)) return;
        int cols = Math.Max(1, _gridCols), rows = Math.Max(1, _gridRows);
        // Cells covered by another tab's span count as taken.
        bool Taken(int c, int r) => _tabs.Any(x => x != t && x.Placed && !x.Excluded && x.Detached == null
            && c >= x.Col && c < x.Col + Math.Max(1, x.ColSpan) && r >= x.Row && r < x.Row + Math.Max(1, x.RowSpan));
        // Scans rows top to bottom and columns left to right, adding a row when all rows are full.
        // A full 2×2 grid becomes 2×3 and the tab takes column 0, row 2.
        for (int r = 0; ; r++)
        {
            if (r >= rows) { _gridRows = rows = r + 1; }
            for (int c = 0; c < cols; c++)
                if (!Taken(c, r))
                {
                    t.Col = c; t.Row = r; t.ColSpan = 1; t.RowSpan = 1;
                    t.Placed = true; t.Excluded = false;
                    return;
                }
            // Past row 64 the scan gives up and the tab stays unplaced.
            if (r > 64) { t.Placed = false; return; }
        }
    }

    /// <summary>여러 세션을 한 화면에 — 자리가 없는 탭은 빈 칸에 둔다.</summary>
    void EnterGridView()
    {
        _zoom = null;
        _layoutActive = true;
        _tabStrip.LayoutActive = true;
        if (!_ui.LayoutView) { _ui.LayoutView = true; SaveUi(); }
        // While a team view snapshot is active, unplaced tabs are not given cells.
        if (_teamViewSnap == null)
            foreach (var t in StripTabs.Where(x => !x.Placed && !x.Excluded).ToList()) PlaceNew(t);
        foreach (var t in _tabs.Where(x => x.Placed)) EnsureView(t);
        // If the current tab has no cell in the main window, the first placed tab takes its place.
        if (_cur == null || !_cur.Placed || _cur.Excluded || _cur.Detached != null)
        {
            var first = _tabs.FirstOrDefault(x => x.Placed && !x.Excluded && x.Detached == null);
            if (first != null) SetCur(first);
        }
        RelayoutView();
        RebuildTabStrip();
        SaveLayout();
        if (_cur != null) ScheduleTermFocus(_cur);
    }

    /// <summary>레이아웃 편집 — 편집 줄을 보이고, 칸 제목줄을 끌어 자리를 바꾼다.</summary>
    void ToggleLayoutEdit()
    {
        // Turning edit mode on also enters grid view. The layout is saved only when edit mode
        // ends.
        _editMode = !_editMode;
        if (_editMode && !_layoutActive) EnterGridView();
        _editBar.Visible = _editMode;
        if (_colVal != null) _colVal.Text = _gridCols.ToString();
        if (_rowVal != null) _rowVal.Text = _gridRows.ToString();
        foreach (var t in _tabs) t.Band?.Invalidate();
        RelayoutView();
        if (!_editMode) SaveLayout();
        FlashStatus(_editMode ? "레이아웃 편집 — 칸 제목줄을 끌어 자리를 바꾸세요" : "레이아웃 편집 끝");
    }

    // 칸 제목줄(배치에서만 보임): 이름 · [−] 빼기 · [✕] 닫기. 편집 중에는 끌어서 자리 바꾸기
    void MakeBand(TabInfo t)
    {
        var b = new FlatBar { Visible = false, Cursor = Cursors.Default };
        t.Band = b;
        // The close and minus buttons are squares one band-height wide at the right end, close
        // outermost.
        Rectangle CloseR() => new(b.Width - b.Height, 0, b.Height, b.Height);
        Rectangle MinusR() => new(b.Width - b.Height * 2, 0, b.Height, b.Height);
        b.Paint += (_, e) =>
        {
            var g = e.Graphics;
            bool cur = ReferenceEquals(_cur, t);
            var col = PaneColor(t);
            using (var br = new SolidBrush(cur ? col : Color.FromArgb(236, 238, 242))) g.FillRectangle(br, b.ClientRectangle);
            var fg = cur ? Color.White : Color.FromArgb(50, 54, 60);
            var title = (t.Pinned ? "📌 " : "") + t.Name + (_editMode ? "   ⇄ 끌어서 옮기기" : "");
            TextRenderer.DrawText(g, title, UiFontDpi(), new Rectangle(Sc(8), 0, Math.Max(0, b.Width - b.Height * 2 - Sc(8)), b.Height), fg,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "−", UiFontDpi(), MinusR(), ReferenceEquals(_hotMinus, t) ? Color.Red : fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "✕", UiFontDpi(), CloseR(), ReferenceEquals(_hotClose, t) ? Color.Red : fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        b.MouseMove += (_, e) =>
        {
            var hc = CloseR().Contains(e.Location) ? t : null;
            var hm = MinusR().Contains(e.Location) ? t : null;
            // Repaints only when the hovered button changes; the hot state is shared by all bands.
            if (!ReferenceEquals(hc, _hotClose) || !ReferenceEquals(hm, _hotMinus)) { _hotClose = hc; _hotMinus = hm; b.Invalidate(); }
            if (_dragPane == t && e.Button == MouseButtons.Left) b.Cursor = Cursors.SizeAll;
        };
        b.MouseLeave += (_, _) => { if (_hotClose == t || _hotMinus == t) { _hotClose = _hotMinus = null; b.Invalidate(); } };
        b.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            if (CloseR().Contains(e.Location) || MinusR().Contains(e.Location)) return;
            // Dragging starts only in edit mode and not on a button. The start position is kept to
            // tell a drag from a click.
            if (_editMode) { _dragPane = t; _dragMode = 1; _dragLastScr = Cursor.Position; }
        };
        b.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) { TabMenu(t.Id); return; }
            if (e.Button != MouseButtons.Left) return;
            if (CloseR().Contains(e.Location)) { CloseTab(t.Id, true); return; }
            if (MinusR().Contains(e.Location))
            {
                // 배치에서만 뺀다(탭은 살아 있음)
                t.Placed = false;
                if (ReferenceEquals(_zoom, t)) _zoom = null;
                if (ReferenceEquals(_cur, t)) { var n = _tabs.FirstOrDefault(x => x.Placed && !x.Excluded && x.Detached == null); if (n != null) SetCur(n); }
                RelayoutView(); SaveLayout();
                return;
            }
            if (_dragPane == t)
            {
                _dragPane = null; _dragMode = 0; b.Cursor = Cursors.Default;
                var p = _content.PointToClient(Cursor.Position);
                // Released inside the content area after the cursor moved, it counts as a move;
                // otherwise it falls through as a click that selects the tab.
                if (_content.ClientRectangle.Contains(p) && Cursor.Position != _dragLastScr) { MoveTile(t, p); return; }
            }
            SetCur(t); _focused = t;
            RelayoutView(); RebuildTabStrip();
            ScheduleTermFocus(t); ApplyCover();
        };
        // Double-click toggles zoom on this tab.
        b.DoubleClick += (_, _) => { _zoom = ReferenceEquals(_zoom, t) ? null : t; SetCur(t); RelayoutView(); };
        _content.Controls.Add(b);
    }

    // 편집 중 끌어 놓은 칸으로 옮긴다 — 그 칸에 있던 탭과 자리를 바꾼다
    void MoveTile(TabInfo t, Point p)
    {
        var area = _content.ClientRectangle;
        int cols = Math.Max(1, _gridCols), rows = Math.Max(1, _gridRows);
        // The drop point picks a cell. With width 900 and 3 columns, x = 500 gives 500 × 3 / 900 =
        // 1. The result is clamped into the grid.
        int c = Math.Clamp((p.X - area.Left) * cols / Math.Max(1, area.Width), 0, cols - 1);
        int r = Math.Clamp((p.Y - area.Top) * rows / Math.Max(1, area.Height), 0, rows - 1);
        var other = _tabs.FirstOrDefault(x => x != t && x.Placed && !x.Excluded && x.Detached == null && x.Col == c && x.Row == r);
        // The tab whose cell starts exactly there swaps places, and both spans reset to 1.
        if (other != null) { other.Col = t.Col; other.Row = t.Row; other.ColSpan = 1; other.RowSpan = 1; }
        t.Col = c; t.Row = r; t.ColSpan = 1; t.RowSpan = 1;
        RelayoutView(); SaveLayout();
    }

    // ── 가리기 ──
    string CoverJson(bool on) => JsonSerializer.Serialize(new { k = "cover", on, decoy = _ui.DecoyEnabled ? _ui.DecoyText : "" });

    /// <summary>가림막 — 앱이 뒤로 가면(또는 패닉) 고정 안 한 탭을 가린다. 배치에서는 포커스 없는 칸도 가린다.</summary>
    void ApplyCover()
    {
        long now = Environment.TickCount64;
        bool capped = CoverCapped;
        bool counted = false;
        // The daily-limit notice shows at most once a day, and only while covering is on and the
        // app is in the background.
        if (capped && _coverEnabled && !_appActive && _cappedNoticeDay != DateTime.Now.ToString("yyyy-MM-dd"))
        {
            _cappedNoticeDay = DateTime.Now.ToString("yyyy-MM-dd");
            FlashLong($"오늘 무료 자동 가리기 {Pro.FreeCoversPerDay}번을 다 썼어요 — Pro 는 무제한이에요", 8000);
        }
        foreach (var t in _tabs)
        {
            bool guard = t.Id == _newSessionId && now < _newSessionGuardUntil;
            // Panic covers every tab. Otherwise a tab is covered when covering is on, the daily
            // cap is not reached, the tab is not pinned or a guarded new session, and either the
            // app is inactive or the tab lacks focus.
            bool cov = _panic || (_coverEnabled && !capped && !t.Pinned && !guard && (!_appActive || !ReferenceEquals(_focused, t)));
            if (t.Covered == cov) continue;
            t.Covered = cov;
            if (cov) t.CoverCount++;
            // One cover is counted per pass, and only for automatic covering while the app is
            // inactive. A new day resets the daily count first.
            if (cov && !_panic && !_appActive && !counted)
            {
                counted = true;
                var day = DateTime.Now.ToString("yyyy-MM-dd");
                if (_ui.CoverDay != day) { _ui.CoverDay = day; _ui.CoverCount = 0; }
                _ui.CoverCount++; _ui.CoverAllCount++;
                SaveUi();
            }
            // Browser and boss tabs are hidden outright; terminal pages receive the cover message.
            if (IsBrowser(t) || t.Agent == "boss") { try { if (t.View != null) t.View.Visible = !cov; } catch { } }
            else PostTo(t, CoverJson(cov));
        }
        try { PvUpdateCover(); } catch { }
        try { OfficerFeedCoverSync(); } catch { }
        _tabStrip.Invalidate();
    }

    /// <summary>무료는 자동 가리기를 하루 Pro.FreeCoversPerDay 번까지 — 다 쓰면 그날은 가리지 않는다(패닉은 그대로).</summary>
    bool CoverCapped => !License.IsPro && _ui.CoverDay == DateTime.Now.ToString("yyyy-MM-dd") && _ui.CoverCount >= Pro.FreeCoversPerDay;

    /// <summary>포커스가 자리잡은 뒤(잠깐 뒤) 가림을 다시 맞춘다.</summary>
    void ScheduleCover()
    {
        // Each call moves the due time 250 ms ahead. The timer fires every 250 ms and applies
        // covering once, after calls stop for that long.
        _coverDue = Environment.TickCount64 + 250;
        if (_coverQueued) return;
        _coverQueued = true;
        _coverTimer ??= new System.Windows.Forms.Timer { Interval = 250 };
        // Removing the handler before adding it keeps exactly one subscription, however often this
        // runs.
        _coverTimer.Tick -= CoverTick;
        _coverTimer.Tick += CoverTick;
        _coverTimer.Start();
    }

    void CoverTick(object? s, EventArgs e)
    {
        if (Environment.TickCount64 < _coverDue) return;
        _coverTimer?.Stop();
        _coverQueued = false;
        ApplyCover();
    }

    // ── 레이아웃 저장·복원 ──
    void SaveLayout()
    {
        // Skipped during restore and while nothing has been loaded and no tab exists.
        if ((!_layoutLoaded && _tabs.Count == 0) || _layoutRestoring) return;
        var dto = new LayoutDto
        {
            Cols = _gridCols, Rows = _gridRows,
            Panes = _tabs.Select(t => new PaneDto
            {
                CmdNamed = t.CmdNamed, PvRatio = t.PvRatio, PvPinned = t.PvPinned,
                Col = t.Col, Row = t.Row, Pinned = t.Pinned, Unplaced = !t.Placed, Excluded = t.Excluded,
                Name = t.Name, Mode = t.Mode, Remote = t.Remote, SessionId = t.SessionId, WorkDir = t.WorkDir,
                Agent = t.Agent, Custom = t.Custom, ParentName = t.ParentName, ParentColor = t.ParentColor,
                PvTarget = t.PvTarget, PvOpen = t.PvOpen, PvProject = t.PvProject,
                ColSpan = t.ColSpan, RowSpan = t.RowSpan,
                DetachRect = t.Detached is DetachedWindow ? DetachRectOf(t) : t.DetachRect,
            }).ToList(),
        };
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            // Writes a temp file and then copies it over the layout, so a failed write leaves the
            // old file intact. It is written as UTF-8 without a BOM.
            var tmp = LayoutPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Copy(tmp, LayoutPath, true);
            File.Delete(tmp);
        }
        catch (Exception ex) { RoleLog("레이아웃 저장 실패: " + ex.Message); }
    }

    /// <summary>지난번 탭들과 배치를 되살린다(InitApp 이 한 번 부른다). 떼어 낸 창 자리는 RestoreDetachedSoon 이 맡는다.</summary>
    void RestoreLayout()
    {
        LayoutDto? dto = null;
        // An unreadable file is logged and treated as no saved layout.
        try { if (File.Exists(LayoutPath)) dto = JsonSerializer.Deserialize<LayoutDto>(File.ReadAllText(LayoutPath)); }
        catch (Exception ex) { RoleLog("레이아웃 읽기 실패: " + ex.Message); }
        if (dto != null)
        {
            // Saved grid sizes are clamped to 1–16 columns and rows.
            _gridCols = Math.Clamp(dto.Cols, 1, 16);
            _gridRows = Math.Clamp(dto.Rows, 1, 16);
            // The flag blocks SaveLayout while panes are reopened one by one. It is cleared in
            // finally even if a pane fails.
            _layoutRestoring = true;
            try { foreach (var p in dto.Panes ?? new()) OpenPane(p); }
            finally { _layoutRestoring = false; }
            // NewTab marked each restored tab to take focus on ready; clearing it stops restored
            // pages from grabbing focus.
            _focusOnReadyId = null;
        }
        _layoutLoaded = true;
        var first = StripTabs.FirstOrDefault();
        // Grid view resumes if it was on when the layout was saved; otherwise the first strip tab
        // is shown, or an empty layout.
        if (_ui.LayoutView && first != null) EnterGridView();
        else if (first != null) SwitchTo(first.Id);
        else { RebuildTabStrip(); RelayoutView(); }
    }

    /// <summary>저장해 둔 칸 하나를 탭으로 연다(레이아웃·작업공간 복원). 이미 열린 대장실·역할 탭이면 null.</summary>
    TabInfo? OpenPane(PaneDto p)
    {
        // 먼저 켜진 대장실·사령관·중대장 탭은 다시 만들지 않는다
        if (p.Agent == "boss" && _tabs.Any(x => x.Agent == "boss")) return null;
        // A tab for a role folder that is already open is not duplicated.
        if (IsRoleDir(p.WorkDir) && _tabs.Any(x => SameDir(x.WorkDir, p.WorkDir))) return null;
        // The model is left empty so the default model applies at launch.
        var t = NewTab(p.Name, p.Mode, p.Remote, p.SessionId, p.WorkDir, p.Agent, p.Custom, "", -1);
        t.RestoredFromLayout = true;
        t.CmdNamed = p.CmdNamed; t.PvRatio = p.PvRatio; t.PvPinned = p.PvPinned;
        // Saved spans below 1 are raised to 1.
        t.Col = p.Col; t.Row = p.Row; t.ColSpan = Math.Max(1, p.ColSpan); t.RowSpan = Math.Max(1, p.RowSpan);
        t.Placed = !p.Unplaced; t.Excluded = p.Excluded;
        t.Pinned = p.Pinned; t.Item.Pinned = p.Pinned;
        t.ParentName = p.ParentName ?? ""; t.ParentColor = p.ParentColor;
        t.PvTarget = p.PvTarget ?? ""; t.PvOpen = p.PvOpen; t.PvProject = p.PvProject ?? "";
        t.DetachRect = p.DetachRect ?? "";
        return t;
    }

    /// <summary>WrapRemoteCommand 의 계획 — 어느 탭을 켜는지.</summary>
    struct RemoteLaunch { public TabInfo Tab; }
    /// <summary>WrapRemoteCommand 의 경로들 — 준비 확인 명령(Ready), 끝난 뒤 지우기(Delete)와 소켓 파일(Socket).</summary>
    struct RemotePaths { public string Ready, Delete, Socket; }
}
