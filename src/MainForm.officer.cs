/*
 * Runs a right-hand drawer that slides over the main content. It holds one tab's view in the lower
 * half of a split and, for non-team tabs, a WebView feed in the upper half that shows the latest
 * reply from local sessions and from peer PCs. BuildOfficerSide creates the controls once.
 * ShowOfficerSide moves a tab's view from _content into the drawer, and PlaceOfficerDrawer with
 * OffAnimTick slides it in; HideOfficerSide slides it out on the same timer, and FinishHideOfficer
 * hands the view back. OfficerFeedRefresh gathers rows, OfficerFeedRender posts them to the page
 * as JSON, and clicks on the page come back as web messages that switch tabs. ExecJs and
 * PageWatchTick count tab views that fail to answer in time and revive them.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

internal sealed partial class MainForm
{
    // ═══ 중대장 답 모음 — 오른쪽 서랍 ═══
    // 모든 PC 세션의 마지막 답을 한 화면(WebView)에 모아 줍니다. 답을 찍으면 그 세션 탭으로 돌아가 이어 하고,
    // 가려진 탭(Pin 이 없는 것)의 답은 비워 둡니다.

    private void BuildOfficerSide()
    {
        // Building is idempotent, so every show path can call it; the controls and event handlers
        // are created only on the first call.
        if (_offPanel != null) { return; }
        // The panel starts hidden; PlaceOfficerDrawer and FinishHideOfficer are the only places
        // that change Visible.
        _offPanel = new Panel
        {
            Visible = false,
            BackColor = Color.FromArgb(184, 178, 204),
            Padding = new Padding(Dp(3), 0, 0, 0),
        };
        // 안쪽 흰 카드(위=답 모음 · 아래=소대장 창)
        Panel card = new() { Dock = DockStyle.Fill, BackColor = Color.White };
        Panel bar = new() { Dock = DockStyle.Top, Height = Dp(BrowserBarH), BackColor = Color.FromArgb(236, 232, 246) };
        _offTitle = new Label
        {
            Text = "🚩 중대장 · 세션 답 모음",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(Dp(10), 0, 0, 0),
            Font = new Font("Malgun Gothic", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(58, 47, 92),
        };
        bar.Controls.Add(_offTitle);
        // Toggles the bottom terminal size. If the splitter sits below 70% of the height (terminal
        // small), it returns to 70%. Otherwise it is pushed 40 px short of its maximum, shrinking
        // the terminal. OffSplit clamps the result either way.
        bar.Controls.Add(DrawerBtn("터미널 ↕", "아래 터미널 크게·작게",
            () => OffSplit(_offBody?.Height > 60 && _offBody.SplitterDistance > _offBody.Height * 7 / 10 ? _offBody.Height * 7 / 10 : _offBody!.Height - _offBody.Panel2MinSize - _offBody.SplitterWidth - 40)));
        bar.Controls.Add(DrawerBtn("✕", "서랍 닫기 (Esc) — 세션은 계속", HideOfficerSide));
        Panel grip = new() { Dock = DockStyle.Left, Width = Dp(7), Cursor = Cursors.SizeWE, BackColor = Color.FromArgb(184, 178, 204) };
        new ToolTip().SetToolTip(grip, "끌어서 서랍 폭 바꾸기 (두 번 누르면 기본 폭)");
        // Captured by the three mouse handlers below, so a drag is tracked per grip without a
        // field.
        bool drag = false;
        grip.MouseDown += (_, m) => { if (m.Button == MouseButtons.Left) { drag = true; grip.Capture = true; } };
        grip.MouseMove += (_, m) =>
        {
            if (!drag) { return; }
            int right = _offPanel.Right;
            // Keeps the drawer's left edge at least 360 dp from the form's left and the drawer at
            // least 420 dp wide. The right edge stays put, so dragging only moves the left edge.
            int left = Math.Max(Dp(360), Math.Min(right - Dp(420), PointToClient(Cursor.Position).X));
            _offPanel.Width = right - left;
            _offPanel.Left = left;
        };
        // Stores the width as a percentage of the client width, so it scales with later window
        // resizes, and saves it on every button release.
        grip.MouseUp += (_, _) => { drag = false; grip.Capture = false; _ui.OfficerWidthPct = (double)_offPanel!.Width / ClientSize.Width * 100; SaveSettings(); };
        // A zero percentage makes OfficerDrawerRect fall back to its default width.
        grip.DoubleClick += (_, _) => { _ui.OfficerWidthPct = 0; PlaceOfficerDrawer(false); };
        _offPanel.Padding = new Padding(0);
        _offPanel.Controls.Add(grip);
        _offBody = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterWidth = Dp(6),
            BackColor = Color.FromArgb(226, 222, 238),
        };
        _offBody.Panel1.BackColor = Color.White;
        _offBody.Panel2.BackColor = _design.ContentBg;
        card.Controls.Add(_offBody);
        card.Controls.Add(bar);
        _offPanel.Controls.Add(card);
        // WinForms docks controls from the back of the z-order first. Bringing the card to the
        // front lets the Left-docked grip take its strip before the card fills what remains.
        card.BringToFront();
        Controls.Add(_offPanel);
        // Keeps an open drawer glued to the right edge and content height when the form resizes.
        Resize += (_, _) => { if (_offPanel!.Visible) { PlaceOfficerDrawer(false); } };
    }

    /// 서랍 위아래 칸 나누기 — 값은 허용 범위로 Clamp 하고, 실패는 무시해요.
    private void OffSplit(int want)
    {
        // A zero-height container has no valid splitter range, so the call does nothing until
        // layout has given it a size.
        var s = _offBody; if (s == null || s.Height <= 0) { return; }
        int min = s.Panel1MinSize;
        // The largest distance that still leaves the lower panel its minimum size. If that falls
        // below the upper minimum, the container is too small to split and the request is dropped.
        int max = s.Height - s.Panel2MinSize - s.SplitterWidth;
        if (max < min) { return; }
        // The SplitterDistance setter can throw for values the container rejects mid-layout; such
        // failures are ignored.
        try { s.SplitterDistance = Math.Clamp(want, min, max); } catch { }
    }

    /// 서랍이 차지할 사각(픽셀) — 픽셀 좌표라 패널/애니메이션에 그대로. 폭은 부장님이 끌어 정한 %를 따라요.
    /// 높이는 컨텐츠와 같음(주소창 줄 아래).
    private Rectangle OfficerDrawerRect()
    {
        // Converts 96-dpi units to device pixels for this form's current DPI.
        int S(int v) => (int)Math.Round(v * DeviceDpi / 96f);
        // With no stored percentage the default is 38% of the width, but not under 380 dp. At 96
        // dpi on a 1000 px wide form: max(380, 380) = 380.
        int want = _ui.OfficerWidthPct > 0 ? (int)Math.Round(ClientSize.Width * _ui.OfficerWidthPct / 100.0)
            : Math.Max(S(380), ClientSize.Width * 38 / 100);
        // The width is at least 300 dp and leaves at least 220 dp of the form uncovered. For the
        // 1000 px example: max(300, min(380, 780)) = 380, so the drawer starts at x = 620.
        int w = Math.Max(S(300), Math.Min(want, ClientSize.Width - S(220)));
        int top = _content.Top, h = _content.Height;
        w = Math.Max(1, Math.Min(w, ClientSize.Width));
        // The height follows _content but is at least 200 dp, then is cut to fit below the top.
        // Both sizes are kept at 1 or more so the Rectangle is never empty.
        return new Rectangle(ClientSize.Width - w, top, w, Math.Max(1, Math.Min(Math.Max(S(200), h), ClientSize.Height - top)));
    }

    private void PlaceOfficerDrawer(bool slide)
    {
        if (_offPanel == null) { return; }
        Rectangle r = OfficerDrawerRect();
        // Stops any slide in progress so a direct placement is not overwritten by a later tick.
        _offAnim?.Stop();
        if (!slide)
        {
            _offPanel.Bounds = r;
            _offPanel.BringToFront();
            // 칸 나눔이 허용 범위를 넘었으면 7:3 으로 되돌림
            if (_offBody != null && !_offBody.Panel1Collapsed && _offBody.SplitterDistance > _offBody.Height - _offBody.Panel2MinSize - _offBody.SplitterWidth)
            {
                OffSplit(_offBody.Height * 7 / 10);
            }
            return;
        }
        // The slide starts fully off the right edge, at x = ClientSize.Width, and OffAnimTick
        // moves it left to r.X.
        _offPanel.Bounds = new Rectangle(ClientSize.Width, r.Y, r.Width, r.Height);
        _offPanel.Visible = true;
        _offPanel.BringToFront();
        _offAnimTo = r.X;
        // One timer is created lazily and shared by opening and closing. Removing the handler
        // before adding it keeps repeated opens from stacking handlers that would each move the
        // panel per tick.
        _offAnim ??= new System.Windows.Forms.Timer { Interval = 12 };
        _offAnim.Tick -= OffAnimTick;
        _offAnim.Tick += OffAnimTick;
        _offAnim.Start();
    }

    private void OffAnimTick(object? s, EventArgs e)
    {
        if (_offPanel == null) { _offAnim?.Stop(); return; }
        // _offClosing picks the direction: while closing the target is off-screen at the right
        // edge, otherwise the stored open position.
        int target = _offClosing ? ClientSize.Width : _offAnimTo;
        int cur = _offPanel.Left;
        // Each tick moves a third of the remaining gap, but at least 8 px, giving an ease-out.
        // From 1000 to 620 the gaps run 380, 254, 170 and so on, and the last steps are 8 px,
        // clamped so the panel lands exactly on the target.
        int step = Math.Max(8, Math.Abs(target - cur) / 3);
        cur = cur < target ? Math.Min(target, cur + step) : Math.Max(target, cur - step);
        _offPanel.Left = cur;
        if (cur == target)
        {
            _offAnim!.Stop();
            // The flag is cleared before finishing, so a later open slides in rather than back
            // out.
            if (_offClosing) { _offClosing = false; FinishHideOfficer(); }
        }
    }

    /// 서랍에 실려 있는 탭.
    private TabInfo? OfficerSideTab => _offPanel == null ? null : _tabs.FirstOrDefault(x => x.Detached == _offPanel);

    private void ShowOfficerSide(TabInfo? target = null)
    {
        // Without an explicit target, the first tab that passes IsOfficerTab is shown.
        var show = target ?? _tabs.FirstOrDefault(IsOfficerTab);
        if (show == null) { return; }
        BuildOfficerSide();
        // The drawer needs a live WebView. Without one, creation is started and the user is asked
        // to press again; nothing is moved yet.
        if (show.View == null) { EnsureView(show); FlashLong("화면을 준비 중이에요 — 잠시 뒤 다시 눌러 주세요", 3000); return; }
        // A tab showing in a separate window is merged back first, so its view can be re-parented
        // here.
        if (show.Detached is DetachedWindow) { MergeTab(show); }
        _offClosing = false;
        var prev = OfficerSideTab;
        // The drawer holds one tab at a time, so a different previous tab goes back to the content
        // area hidden.
        if (prev != null && prev != show) { ReturnFromOfficerSide(prev); }   // 서랍에는 한 번에 한 탭만
        // 팀 소대장 탭이 서랍에 올 때 — 답 모음 자리를 접고 소대장 탭만
        bool team = IsTeamOfficerTab(show);
        // For a team officer tab the upper feed pane is collapsed. OfficerFeedTick and the feed
        // refresh below are both skipped while it is collapsed.
        _offBody!.Panel1Collapsed = team;
        _offTitle!.Text = team ? $"🎖 {TeamOf(show)?.Name} 팀 소대장 · {show.Name}" : "🚩 중대장 · 세션 답 모음";
        // A tab already in the drawer keeps its place. Otherwise its view leaves _content, fills
        // the lower pane, and Detached marks it as the drawer tab that OfficerSideTab looks up.
        if (show.Detached == null)
        {
            _content.Controls.Remove(show.View);
            show.View.Dock = DockStyle.Fill;
            _offBody.Panel2.Controls.Add(show.View);
            show.View.Visible = true;
            show.Detached = _offPanel;
            if (show.Band != null) { show.Band.Visible = false; }
        }
        // 지금 탭이 서랍으로 옮긴 탭이면 첫 일반 탭으로 돌려요
        if (ReferenceEquals(_cur, show))
        {
            // The view has left the content area, so the current tab would show nothing; the first
            // strip tab takes over.
            var first = StripTabs.FirstOrDefault();
            if (first != null) { SwitchTo(first.Id); }
        }
        // Slides only when opening from hidden. A drawer that is mid-close is still Visible, so it
        // snaps back into place, and the anim stop inside PlaceOfficerDrawer cancels the close.
        bool wasOpen = _offPanel!.Visible;
        PlaceOfficerDrawer(!wasOpen);
        // 답 모음(위)을 7할로 잡아 둠
        if (!team) { OffSplit(Math.Max(120, _offBody.Height * 7 / 10)); }
        RelayoutView();
        // A ready tab with no terminal session gets its role started.
        if (show.Ready && show.Pty == null) { StartRoleSoon(show); }
        if (!team) { OfficerFeedRefresh(); }
        try { show.View?.Focus(); } catch { }
        RefreshRoleButtons();
    }

    private void HideOfficerSide()
    {
        // When the drawer is already hidden there is nothing to animate, but the held tab is still
        // returned.
        if (_offPanel == null || !_offPanel.Visible)
        {
            FinishHideOfficer();
            return;
        }
        // Tab return and hiding wait until OffAnimTick reaches the right edge and calls
        // FinishHideOfficer.
        _offClosing = true;
        _offAnim ??= new System.Windows.Forms.Timer { Interval = 12 };
        _offAnim.Tick -= OffAnimTick;
        _offAnim.Tick += OffAnimTick;
        _offAnim.Start();
        RefreshRoleButtons();
    }

    private void FinishHideOfficer()
    {
        // 서랍의 탭을 먼저 되돌리고 패널을 접음
        var t = OfficerSideTab;
        // The view is returned before the panel is hidden, so it is never left inside an invisible
        // parent.
        if (t != null) { ReturnFromOfficerSide(t); }
        if (_offPanel != null) { _offPanel.Visible = false; }
        RelayoutView();
        RefreshRoleButtons();
        try { _cur?.View?.Focus(); } catch { }
    }

    /// 서랍의 탭 화면을 숨긴 채 컨텐츠로 되돌려요.
    private void ReturnFromOfficerSide(TabInfo t)
    {
        // A tab whose view is gone only loses its drawer mark.
        if (t.View == null) { t.Detached = null; return; }
        _offBody!.Panel2.Controls.Remove(t.View);
        // Docking is removed because the content area positions its views itself; RelayoutView is
        // called by the show and hide paths afterward.
        t.View.Dock = DockStyle.None;
        t.View.Visible = false;
        _content.Controls.Add(t.View);
        t.Detached = null;
    }

    private void ToggleOfficerSide()
    {
        // Closes only when the drawer is open and holds a tab that passes IsOfficerTab. In every
        // other case it shows, which can swap a different tab out of the drawer.
        if (OfficerSideOpen && OfficerSideTab is { } t && IsOfficerTab(t)) { HideOfficerSide(); }
        else { ShowOfficerSide(); }
    }

    // ─── 답 모음 갱신 ───
    // 서랍이 열려 있고 답 모음 칸이 보일 때 15초마다 새로 모아요.

    private void OfficerFeedTick(long now)
    {
        if (!OfficerSideOpen) { return; }
        var sb = _offBody;
        // _offFeedLast is set when a refresh starts, so a failed refresh still waits the full
        // 15000 ms before retrying.
        if (sb != null && !sb.Panel1Collapsed && now - _offFeedLast > 15000) { OfficerFeedRefresh(); }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: the feed is hidden in panic mode, or when covering is on,
    /// not capped, and the app is inactive.
    /// </summary>
    private bool OffFeedHidden() => _panic || _coverEnabled && !CoverCapped && !_appActive;

    private bool OffRowHidden(OffRow r)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == r.TabId);
        // A row whose tab cannot be found is never hidden.
        return t != null && t.Covered && !t.Pinned;   // Pin 한 탭은 항상 보임
    }

    private void OfficerFeedCoverSync()
    {
        if (_offFeed?.CoreWebView2 == null) { return; }
        // Must build the signature exactly as OfficerFeedRender does; any difference would force a
        // re-render on every call.
        string sig = OffFeedHidden() + "|" + string.Join(",", _offLocalRows.Where(OffRowHidden).Select(r => r.Key));
        if (sig != _offCoverSig) { OfficerFeedRender(); }   // 가림 상태가 바뀌면 다시 그려요
    }

    private async Task<bool> OffFeedEnsure()
    {
        if (_offBody == null) { return false; }
        // Ready only when the page navigation finished successfully.
        if (_offFeed?.CoreWebView2 != null && _offFeedReady is { Task.IsCompletedSuccessfully: true } &&
            _offFeedReady.Task.Result) { return true; }
        // A WebView that exists but is not yet ready is still initializing. Returning false here
        // keeps a concurrent refresh from creating a second one.
        if (_offFeed != null) { return false; }
        // A previous failure label is removed so the new WebView can take its place.
        if (_offFail != null) { _offBody.Panel1.Controls.Remove(_offFail); _offFail.Dispose(); _offFail = null; }
        var wv = new WebView2 { Dock = DockStyle.Fill };
        _offFeed = wv;
        _offBody.Panel1.Controls.Add(wv);
        try
        {
            // The environment and its data folder are created once and reused for later feeds.
            _env ??= await CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(Program.LocalDir, "WebView2"));
            await wv.EnsureCoreWebView2Async(_env);
            wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Esc inside the page closes the drawer. BeginInvoke runs the close after the key
            // event finishes.
            wv.PreviewKeyDown += (_, ke) => { if (ke.KeyCode == Keys.Escape) { BeginInvoke(HideOfficerSide); } };
            wv.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                    var root = doc.RootElement;
                    // The page sends an object with an esc property to close the drawer, or one
                    // with a sid property to open that session.
                    if (root.TryGetProperty("esc", out var _)) { HideOfficerSide(); return; }
                    if (!OfficerSideOpen) { return; }   // 옛 답 칸의 클릭이면 답 모음은 이미 닫힌 상태예요
                    // Remote rows are sent with an empty sid, which never matches a tab, so
                    // clicking them does nothing.
                    string sid = root.TryGetProperty("sid", out var s) ? s.GetString() ?? "" : "";
                    var tt = _tabs.FirstOrDefault(x => sid.Length > 0 && x.SessionId == sid);
                    if (tt != null) { SwitchTo(tt.Id); ShowFromTray(); }      // 답을 찍으면 그 세션 탭으로 돌아가 이어 해요
                }
                catch { }
            };
            // Created before navigating so NavigationCompleted cannot fire before its handler
            // exists. IsSuccess becomes the ready result.
            var ready = new TaskCompletionSource<bool>();
            _offFeedReady = ready;
            wv.CoreWebView2.NavigationCompleted += (_, ne) => ready.TrySetResult(ne.IsSuccess);
            wv.CoreWebView2.NavigateToString(OffFeedShell);
            // Ten seconds without a completed navigation counts as failure; the catch below
            // removes the WebView.
            if (await Task.WhenAny(ready.Task, Task.Delay(10000)) != ready.Task)
            {
                throw new TimeoutException("답 모음 문서가 10초 안에 안 떴어요");
            }
            if (!ready.Task.Result)
            {
                throw new InvalidOperationException("답 모음 문서를 띄우지 못했어요");
            }
            return true;
        }
        catch (Exception ex)
        {
            // 띄우지 못한 WebView 는 치우고, 실패를 그 자리에 보여요
            try { _offBody.Panel1.Controls.Remove(wv); wv.Dispose(); } catch { }
            // Clearing both fields lets the next refresh, one 15 s tick later, try from scratch.
            _offFeed = null;
            _offFeedReady = null;
            _offFail = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(138, 75, 0),
                Font = new Font("Malgun Gothic", 9.5f),
                Text = "답 모음 화면을 띄우지 못했어요 — 15초 뒤 다시 해 봐요\n(" + ex.GetType().Name + ")",
            };
            _offBody.Panel1.Controls.Add(_offFail);
            RoleLog("소대장 답 모음 WebView 준비 실패: " + ex.Message);
            return false;
        }
    }

    private async Task OfficerFeedRefresh()
    {
        // _offFeedBusy allows only one refresh at a time. Callers do not await it, so an
        // overlapping call just returns.
        if (_offFeedBusy || _offBody == null) { return; }
        _offFeedBusy = true;
        _offFeedLast = Environment.TickCount64;
        try
        {
            if (!await OffFeedEnsure()) { return; }
            // 이 PC 쪽 — 터미널이 붙은 일반 탭의 마지막 답
            var local = _tabs.Where(x => RvHostable(x) && !IsRoleTab(x) && x.Pty != null)
                .Select(x => (x.Id, x.SessionId, x.Name,
                    string.IsNullOrEmpty(x.Agent) ? "claude" : x.Agent, RemoteState(x),
                    Pid: (x.Pty as ConPtySession)?.ProcessId ?? 0)).ToList();
            // The reply cache maps a session file path to its last write time and last reply. A
            // file is re-read only after its write time changes.
            var cache = _offReplyCache;
            _offLocalRows = await Task.Run(() =>
            {
                List<CxSession>? cx = null;
                var rows = new List<OffRow>();
                foreach (var (tid, sid, name, ag, st, pid) in local)
                {
                    string last = ""; DateTime t = default;
                    try
                    {
                        // Claude rows read SessionFile(sid). Codex rows need a live process id:
                        // the Codex session list is fetched at most once per refresh and matched
                        // to the pid. Any other case has no file.
                        string? path = ag == "claude" ? SessionFile(sid)
                            : (ag == "codex" && pid > 0 ? (cx ??= CxSessions(3)) is var live ? CodexLiveSession(pid, live)?.File : null : null);
                        if (path != null && File.Exists(path))
                        {
                            t = File.GetLastWriteTime(path);
                            // The cache is shared by every refresh and read and written inside
                            // Task.Run, so access is serialized by its lock.
                            lock (cache)
                            {
                                if (cache.TryGetValue(path, out var c) && c.t == t) { last = c.last; }
                                else
                                {
                                    last = (ag == "codex" ? CodexReplies(path, 1) : ClaudeReplies(sid, 1)).FirstOrDefault() ?? "";
                                    cache[path] = (t, last);
                                }
                            }
                        }
                    }
                    catch { }
                    // Any read error is swallowed and the row is still added, with an empty reply
                    // and no time, so every local tab keeps a row.
                    rows.Add(new OffRow("l:" + tid, sid, name, ag, st, "이 PC", last, t, tid));
                }
                return rows;
            });
            // Local rows are drawn before the slower remote queries, so the feed fills without
            // waiting on peers.
            OfficerFeedRender();
            // 원격 쪽
            var peersR = await Task.WhenAll((await RvIdentity.Peers(true)).Select(async p =>
            {
                List<RvSessionInfo>? list = null;
                // Each peer gets five seconds. Peers are queried in parallel, and a failure or
                // timeout leaves a null list, which adds no rows.
                try { list = await RemoteConnectDialog.Ask(p.host, false).WaitAsync(TimeSpan.FromSeconds(5)); }
                catch { }
                return (pc: p.name.Trim(), list);
            }));
            var remote = new List<OffRow>();
            foreach (var (pc, list) in peersR)
            {
                // Remote rows skip remote-relay agents, sessions flagged off, and commander or
                // officer sessions, so the feed shows only working sessions.
                foreach (var s in (list ?? []).Where(x => x.agent != "remote" && x.off != true &&
                    !IsCommanderName(x.name) && !x.name.EndsWith(TeamOfficerLeaf) && !x.name.EndsWith("중대장")))
                {
                    // State 3 maps to needs-approval, and busy takes priority over it.
                    remote.Add(new OffRow("r:" + pc + ":" + s.sid, "", s.name,
                        string.IsNullOrEmpty(s.agent) ? "claude" : s.agent,
                        s.busy ? "busy" : s.state == 3 ? "needs-approval" : "idle",
                        pc, s.reply ?? ""));
                }
            }
            _offRemoteRows = remote;
            OfficerFeedRender();
        }
        catch (Exception ex) { RoleLog("소대장 답 모음 갱신 실패: " + ex.Message); }
        finally { _offFeedBusy = false; }
    }

    private void OfficerFeedRender()
    {
        if (_offFeed?.CoreWebView2 == null) { return; }
        bool hidden = OffFeedHidden();
        // The signature recorded here lets OfficerFeedCoverSync skip re-rendering when covering
        // has not changed.
        _offCoverSig = hidden + "|" + string.Join(",", _offLocalRows.Where(OffRowHidden).Select(r => r.Key));
        int used = 0;
        // Local rows come first, newest first; remote rows follow in peer order. When the whole
        // feed is hidden, no rows are sent at all.
        var rows = hidden ? new List<object>() : _offLocalRows
            .OrderByDescending(x => x.When).Concat(_offRemoteRows)
            .Select(r =>
            {
                bool cov = OffRowHidden(r);
                // Covered rows send an empty reply, and the cov flag goes with them.
                string body = (cov ? "" : r.Reply.Replace("\r", "").Trim());
                if (body.Length > 8000) { body = body[..8000] + " …(줄임)"; }
                // Bodies share a 300000-character budget. With 296000 used, an 8000-character body
                // is swapped for a short note, but a 2000-character one still fits. The note's own
                // length counts toward the budget too.
                if (used + body.Length > 300000) { body = body.Length > 0 ? "(답이 많아 줄임 — 그 탭에서 보세요)" : ""; }
                used += body.Length;
                return (object)new
                {
                    k = r.Key, sid = r.Sid, name = SwitcherLabel(r.Name),
                    meta = AgentWord(r.Agent) + " · " + r.Pc + (r.When == default ? "" : " · " + r.When.ToString("HH:mm")),
                    st = r.State, reply = body, cov, none = r.Pc == "이 PC" ? "아직 답이 없어요" : "(그 PC 가 답을 안 줌)",
                };
            }).ToList();
        // The page receives the render time, the hidden flag and the rows as one JSON message.
        string json = JsonSerializer.Serialize(new { time = DateTime.Now.ToString("HH:mm:ss"), hidden, rows });
        try { _offFeed.CoreWebView2.PostWebMessageAsJson(json); } catch { }
    }

    private async Task<string?> ExecJs(TabInfo t, string js, int ms = 4000)
    {
        try
        {
            var core = t.View?.CoreWebView2;
            if (core == null) { return null; }
            var exec = core.ExecuteScriptAsync(js);
            // The script keeps running after a timeout, but the caller gets null and the tab's
            // failure count goes up.
            if (await Task.WhenAny(exec, Task.Delay(ms)) != exec) { NotePageSlow(t); return null; }
            // A timely answer resets the count that PageWatchTick compares.
            t.PageFail = 0;
            return await exec;
        }
        catch { return null; }
    }

    /// 탭 화면이 제때 답하지 않은 횟수를 세요 — 쌓이면 PageWatchTick 이 화면을 되살려요.
    private void NotePageSlow(TabInfo t)
    {
        t.PageFail++;
        RoleLog($"탭 화면 답 없음({t.PageFail}): {t.Name}");
    }

    /// 10초마다 탭 화면(WebView)이 답하는지 살펴요 — 제때 답하지 않은 횟수가 쌓이면 화면을 되살려요(세션은 그대로).
    private void PageWatchTick(long now)
    {
        if (now - _pageWatchLast < 10000) { return; }
        _pageWatchLast = now;
        foreach (var t in _tabs.ToList())
        {
            // Drawer or windowed tabs are skipped, and so is any tab already being probed, so no
            // tab gets a second probe started from here.
            if (t.View?.CoreWebView2 == null || t.Detached != null || _pageProbing.Contains(t.Id)) { continue; }
            // Views parked far off to the left, or in a minimized form, count as off-screen.
            bool onScreen = t.View.Visible && t.View.Left > -10000 && WindowState != FormWindowState.Minimized;
            // Visible tabs are revived after 2 missed answers and others after 3. A revived tab is
            // not probed in the same pass.
            if (t.PageFail >= (onScreen ? 2 : 3)) { RevivePage(t); continue; }   // 보이는 탭은 더 빨리
            _pageProbing.Add(t.Id);
            // The probe is started without awaiting, so one slow page does not hold up the other
            // tabs.
            _ = ProbePage(t);
        }
    }
}
