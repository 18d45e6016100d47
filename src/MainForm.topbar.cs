/*
 * Builds the top toolbar of the main window and the small tool windows it opens. One is a large
 * text or voice input window that writes into a terminal tab's pty. Another lists tabs unused for
 * some days and closes the checked ones, and a third is a design picker menu. The top bar is shown
 * only for certain design ids, and ApplyTopBar switches between it and the classic menu and
 * recolors it. Each toolbar button is kept in _topBtns with its full label in Tag, which
 * compaction and recoloring both rely on. Menu hooking attaches a handler to each menu item that
 * moves open drop-downs back inside the screen's working area.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace memo_terminal
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Opens a non-modal input window for a terminal tab, falling back to the current tab when
        /// target is null. In voice mode Enter sends and Shift+Enter adds a line break; otherwise
        /// Ctrl+Enter sends. voiceOn and voiceStopSw are captured by the handlers below as state
        /// shared across clicks and keys.
        /// </summary>
        void BigInputFlow(TabInfo target, bool voice)
        {
            var t = target ?? _cur;
            // Tabs without a pty cannot receive text, so the window is not opened for them.
            if (t?.Pty == null) { FlashStatus("글을 보낼 터미널 탭이 아니에요"); return; }
            bool voiceOn = false;
            System.Diagnostics.Stopwatch voiceStopSw = null;
            var f = ToolForm(voice ? "🎤 말하기 → " + t.Name : "큰 입력창 → " + t.Name, 760, voice ? 400 : 460);
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Font = new System.Drawing.Font("Malgun Gothic", 11F) };
            // The bar height is scaled from 44 px at 96 DPI, so at 144 DPI it becomes 66 px.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = (int)Math.Round(44 * DeviceDpi / 96f), FlowDirection = FlowDirection.RightToLeft, Padding = new System.Windows.Forms.Padding(6) };
            var send = new Button { Text = voice ? "보내기 (Enter)" : "보내기 (Ctrl+Enter)", AutoSize = true };
            var close = new Button { Text = "닫기 (Esc)", AutoSize = true };
            var hint = new Label { AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Padding = new System.Windows.Forms.Padding(0, 6, 12, 0), Text = voice ? "말하면 글자가 들어와요 · Enter 보내기 · Shift+Enter 줄바꿈" : "Ctrl+A 전체선택 · 복사·잘라내기 그대로 · 사진은 탭에서 Ctrl+V" };
            var listen = new Button { Text = "🎤 다시 듣기", AutoSize = true, Visible = voice };
            // The flow runs right to left, so the send button ends up at the far right and the
            // hint at the far left.
            bar.Controls.AddRange(new Control[] { send, close, listen, hint });
            // The fill box is added before the bottom-docked bar so docking lays out the bar first
            // and the box takes the remaining space.
            f.Controls.Add(box); f.Controls.Add(bar);
            box.KeyDown += (s, ev) =>
            {
                if (ev.KeyCode == Keys.Escape) { f.Close(); }
                else if (voice && ev.KeyCode == Keys.U && (ev.Modifiers == Keys.Control || ev.Modifiers == (Keys.Control | Keys.Shift))) { box.Clear(); ev.SuppressKeyPress = true; }
                else if (voice && ev.KeyCode == Keys.V && ev.Modifiers == Keys.Control && TryPasteImageToTab(t)) { ev.SuppressKeyPress = true; }
                else if (ev.KeyCode == Keys.Enter && ((voice && ev.Modifiers == Keys.None) || (!voice && ev.Modifiers == Keys.Control)))
                {
                    // Suppressing the key keeps Enter from adding a line break to the box just
                    // before it closes.
                    ev.SuppressKeyPress = true;
                    var txt = box.Text;
                    // Listening is ended before writing so no more recognized text arrives in a
                    // box that is about to close.
                    voiceOn = false;
                    VoiceInput.End(t, false);
                    // A trailing carriage return is written so the terminal receives the text
                    // followed by Enter.
                    t.Pty.Write(txt + "\r");
                    if (voice)
                    {
                        // -1 marks that listening was never started through the listen button, so
                        // no timing is recorded.
                        var ms = voiceStopSw != null ? voiceStopSw.ElapsedMilliseconds : -1;
                        // Only trailing whitespace is dropped from the count, so "hi there \r\n"
                        // adds 8.
                        VoiceInput.SentChars += txt.TrimEnd().Length;
                        if (ms >= 0)
                        {
                            VoiceInput.StopToSendMs += ms;
                            RoleLog("음성 입력 측정: 마지막 말 → 보내기 " + ms + "ms");
                        }
                    }
                    f.Close();
                    if (voice) MainInput(t);
                }
                else if (ev.KeyCode == Keys.F4) { listen.PerformClick(); ev.SuppressKeyPress = true; }
            };
            // The send button follows the same path as the keyboard send but records no voice
            // metrics.
            send.Click += (s, ev) => { voiceOn = false; VoiceInput.End(t, false); t.Pty.Write(box.Text + "\r"); f.Close(); if (voice) MainInput(t); };
            close.Click += (s, ev) => { voiceOn = false; VoiceInput.End(t, false); f.Close(); };
            // Each click restarts listening: an active session is ended first, then a new one
            // begins.
            listen.Click += async (s, ev) =>
            {
                if (voiceOn) { voiceOn = false; VoiceInput.End(t, false); }
                box.Focus(); VoiceInput.Begin(t);
                listen.Text = "🎤 듣는 중…";
                // voiceOn has just been cleared, so the stopwatch restarts on every click and
                // measures from the latest start of listening.
                if (!voiceOn) voiceStopSw = System.Diagnostics.Stopwatch.StartNew();
                voiceOn = true;
                await VoiceInput.Listen(t);
                // The window may have been closed while awaiting, so the label is updated only if
                // it still exists.
                if (!f.IsDisposed) listen.Text = "🎤 다시 듣기";
            };
            f.Show(this);
            box.Focus();
            if (voice)
            {
                // Every 350 ms the hint shows interim recognized text; the timer stops and
                // disposes itself once the window is gone.
                var hintTimer = new System.Windows.Forms.Timer { Interval = 350 };
                hintTimer.Tick += (s, ev) =>
                {
                    if (f.IsDisposed) { hintTimer.Stop(); hintTimer.Dispose(); return; }
                    // With no interim text and listening off, the current hint text is kept
                    // unchanged.
                    hint.Text = VoiceInput.Interim != "" ? "🎤 " + VoiceInput.Interim : (VoiceInput.On ? "듣는 중 — 이렇게 받아 적혀요 · Enter 보내기 · Shift+Enter 줄바꿈" : hint.Text);
                };
                hintTimer.Start();
            }
        }

        /// <summary>
        /// Lists closable tabs whose last user send is at least N days old, with N from 1 to 90 and
        /// 3 by default. rows holds the tabs in the same order as the list items, which the close
        /// handler relies on.
        /// </summary>
        void StaleTabsFlow()
        {
            var f = ToolForm("오래 안 쓴 탭 정리", 720, 480);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, Padding = new System.Windows.Forms.Padding(6) };
            var nd = new NumericUpDown { Minimum = 1, Maximum = 90, Value = 3, Width = 60 };
            top.Controls.Add(new Label { Text = "마지막으로 쓴 지", AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 6, 0, 0) });
            top.Controls.Add(nd);
            top.Controls.Add(new Label { Text = "일 넘은 탭 (닫아도 대화는 남아요)", AutoSize = true, Padding = new System.Windows.Forms.Padding(0, 6, 0, 0) });
            var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new System.Windows.Forms.Padding(6) };
            var pick = new Button { Text = "고른 탭 닫기", AutoSize = true };
            var close = new Button { Text = "닫기", AutoSize = true };
            bar.Controls.AddRange(new Control[] { pick, close });
            f.Controls.Add(list); f.Controls.Add(top); f.Controls.Add(bar);
            var rows = new System.Collections.Generic.List<TabInfo>();
            void Refresh()
            {
                rows.Clear();
                list.Items.Clear();
                foreach (var t in _tabs)
                {
                    // The current tab, pinned tabs and role tabs are never offered for closing.
                    if (t == null || t == _cur || t.Pinned || IsRoleTab(t)) continue;
                    // A tab that never sent anything has LastUserAt = MinValue, so its age is
                    // huge and it is always listed, shown as "없음".
                    var age = (DateTime.Now - t.LastUserAt).TotalDays;
                    // With N = 3, a tab last used 2.9 days ago is skipped, while one used 3.7 days
                    // ago is listed as "3일 전" because the age is truncated.
                    if (age < (double)nd.Value) continue;
                    rows.Add(t);
                    list.Items.Add($"{t.Name}   사령관 전달 {(t.LastUserAt == DateTime.MinValue ? "없음" : ((int)age) + "일 전")}");
                }
                // The placeholder item has no entry in rows, so the close loop never reaches it.
                if (rows.Count == 0) list.Items.Add("— 정리할 탭이 없어요");
            }
            nd.ValueChanged += (s, ev) => Refresh();
            pick.Click += (s, ev) =>
            {
                int n = 0;
                // A tab may have been closed elsewhere while the dialog was open, so only tabs
                // still in _tabs are closed and counted.
                for (int i = 0; i < rows.Count; i++) if (list.GetItemChecked(i)) { var t = rows[i]; if (_tabs.Contains(t)) { CloseTab(t.Id, false); n++; } }
                if (n > 0)
                {
                    // If every tab was closed, a new one is created, and if no tab is current, the
                    // first strip tab is selected before the layout is saved.
                    if (_tabs.Count == 0) NewTabFlow();
                    if (_cur == null && StripTabs.FirstOrDefault() is { } nx) SwitchTo(nx.Id);
                    SaveLayout();
                    FlashStatus(n + "개 탭을 닫았어요 (대화는 보관됨)");
                }
                // The dialog closes even when nothing was checked.
                f.Close();
            };
            close.Click += (s, ev) => f.Close();
            Refresh();
            f.Show(this);
        }

        /// <summary>
        /// Exactly seven design ids use the top bar; any other id, including unknown ones, keeps
        /// the classic menu.
        /// </summary>
        static bool UsesTopBar(string designId)
        {
            switch (designId)
            {
                case "night":
                case "clean":
                case "office":
                case "solarized":
                case "dracula":
                case "monokai":
                case "nord":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a hidden, three-column bar: auto-sized left buttons, a filling middle that holds
        /// the centered search box, and auto-sized right buttons. ApplyTopBar decides whether the
        /// bar is shown and sets its colors.
        /// </summary>
        void BuildTopBar()
        {
            _topBar = new Panel { Dock = DockStyle.Top, Height = Sc(50), Visible = false, Padding = new System.Windows.Forms.Padding(Sc(10), Sc(8), Sc(10), Sc(8)) };
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, BackColor = Color.Transparent, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var left = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Color.Transparent, Padding = System.Windows.Forms.Padding.Empty, Margin = System.Windows.Forms.Padding.Empty, Anchor = AnchorStyles.Left };
            var right = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Color.Transparent, Padding = System.Windows.Forms.Padding.Empty, Margin = System.Windows.Forms.Padding.Empty, Anchor = AnchorStyles.Right };
            var mid = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new System.Windows.Forms.Padding(Sc(12), 0, Sc(12), 0), Margin = System.Windows.Forms.Padding.Empty };
            var title = new Label { Text = "메모 터미널", AutoSize = true, Font = new System.Drawing.Font("Malgun Gothic", 10F, System.Drawing.FontStyle.Bold), Margin = new System.Windows.Forms.Padding(Sc(2), 0, Sc(10), 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            left.Controls.Add(title);
            // The left group is vertically centered against the middle panel's height but never
            // placed above the top padding.
            left.Layout += (s, ev) => left.Location = new System.Drawing.Point(Padding.Left, System.Math.Max(Padding.Top, (mid.Height - left.Height) / 2));
            // The helper stores the full label in Tag so TopBarCompact can shorten and restore it,
            // and it registers each button in _topBtns for compaction and recoloring.
            var Btn = new Func<string, string, Action, FlowLayoutPanel, Button>((text, tip, act, target) =>
            {
                var b = new Button { Text = text, Height = Sc(40), Padding = new System.Windows.Forms.Padding(Sc(12), 0, Sc(12), 0), Margin = new System.Windows.Forms.Padding(Sc(3), Sc(2), Sc(3), Sc(2)), FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Malgun Gothic", 9.5F), UseMnemonic = false, Tag = text };
                b.Width = TextRenderer.MeasureText(text, b.Font).Width + Sc(24) + 10;
                FormTip.SetToolTip(b, tip);
                b.Click += (s, ev) => act();
                target.Controls.Add(b);
                _topBtns.Add(b);
                return b;
            });
            Btn("＋ 새 탭", "새 탭 (Ctrl+T)", NewTabFlow, left);
            Btn("🕘 지난 대화", "지난 대화 검색 (Ctrl+Shift+F)", ConversationSearchFlow, left);
            Btn("✎ 큰 입력", "큰 입력창 (Ctrl+Shift+E)", BigInputFlow, left);
            // The voice button ends any active listening, opens the voice input window on the
            // current tab and starts listening there.
            Btn("🎤 말하기", "말로 입력 — 윈도우 음성 입력(Win+H)으로 받아 적어 지금 탭에 보내요 (Ctrl+Alt+X 또는 F4) · 다시 누르면 끝내고 Enter", () => { if (VoiceInput.On) VoiceInput.End(_cur, false); BigInputFlow(_cur, true); VoiceInput.Begin(_cur); }, left);
            Btn("▦ 배치", "여러 세션 한 화면 배치", EnterGridView, left);
            Btn("◧ 미리보기", "미리보기 칸 (Ctrl+Shift+P)", () => PreviewModeFlow(_cur), left);
            // The search box is not made through the helper, so it is not in _topBtns and its
            // label is never shortened.
            _topSearch = new FlatBtn { FlatStyle = FlatStyle.Flat, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam, TabStop = false, UseMnemonic = false, Text = "  ⌕   명령·탭 찾기        Ctrl+Shift+K", Font = new System.Drawing.Font("Malgun Gothic", 9.5F) };
            _topSearch.Click += (s, ev) => CmdSearchFlow();
            mid.Controls.Add(_topSearch);
            mid.Resize += (s, ev) =>
            {
                // The search width follows the middle panel minus a margin, clamped between a
                // scaled minimum and maximum, and the box is then centered in both directions.
                var wTarget = Math.Max(Sc(260), Math.Min(Sc(520), mid.ClientSize.Width - Sc(56)));
                if (_topSearch.Width != wTarget) _topSearch.Width = wTarget;
                _topSearch.Location = new System.Drawing.Point((mid.ClientSize.Width - _topSearch.Width) / 2, (mid.ClientSize.Height - _topSearch.Height) / 2);
            };
            Btn("👑 대장실", "대장실 (Ctrl+Shift+B)", ToggleBossRoom, right);
            Btn("🧠 지식 지도", "지식 지도 — 자료 폴더·지난 작업·Claude 기억을 엮어 본문까지 찾기 (Ctrl+Shift+G)", KnowledgeMapFlow, right);
            // These returned buttons are kept so RefreshTopRoleButtons can show or hide them.
            _topTeamOff = Btn("🎖 팀 소대장", "지금 팀의 팀 소대장 — 오른쪽 서랍으로 열기/닫기(세션은 계속)", TeamOfficerToggle, right);
            _topOff = Btn("🚩 중대장", "중대장 — 오른쪽 서랍(세션 답 모음 + 중대장 터미널)", () => ShowOfficerPane(!OfficerSideOpen), right);
            _topCmd = Btn("⭐ 사령관", "사령관 탭", () => RoleBtnClick(IsCommanderTab), right);
            Btn("🎨 디자인", "디자인·터미널 색 고르기", ShowDesignPicker, right);
            // This toggles the classic menu on top of the bar; ApplyTopBar resets the toggle
            // whenever a top-bar design is applied.
            Btn("☰", "전체 메뉴(파일·편집·서식·보기…)를 위에 펼치기 / 접기", () => { _classicShown = !_classicShown; _menu.Visible = _classicShown; }, right);
            t.Controls.Add(left, 0, 0);
            t.Controls.Add(mid, 1, 0);
            t.Controls.Add(right, 2, 0);
            _topBar.Controls.Add(t);
            _topBar.Resize += (s, ev) => TopBarCompact();
        }

        /// <summary>
        /// Switches button labels between full and short forms when the bar crosses the width
        /// threshold; nothing changes unless the compact state flips.
        /// </summary>
        void TopBarCompact()
        {
            if (_topBar == null) return;
            bool compact = _topBar.Width < Sc(1500);
            if (compact == _topCompact) return;
            _topCompact = compact;
            foreach (var b in _topBtns)
            {
                // Tag holds the full label; Text is only a fallback for buttons without one.
                string full = b.Tag as string ?? b.Text;
                int sp = full.IndexOf(' ');
                // The short form keeps only the text before the first space, so "＋ 새 탭" becomes
                // "＋", while "☰" has no space and stays whole.
                b.Text = compact && sp > 0 ? full.Substring(0, sp) : full;
            }
            if (_topSearch != null) _topSearch.Text = "  ⌕   명령·탭 찾기        Ctrl+Shift+K";
        }

        /// <summary>
        /// Shows a drop-down of all designs with the current one checked; choosing an item applies
        /// that design.
        /// </summary>
        void ShowDesignPicker()
        {
            var m = new ContextMenuStrip();
            m.Font = UiFontDpi();
            m.Items.Add(new ToolStripLabel("앱 디자인") { ForeColor = Color.DimGray });
            foreach (var d in Designs)
            {
                var id = d.Id;
                var it = new ToolStripMenuItem(d.Name, null, (s, a) => ApplyDesignChoice(id)) { Checked = (_design.Id == id) };
                m.Items.Add(it);
            }
            // The button is found by its label; a compacted label lacks the word, so the menu then
            // opens at the cursor instead.
            var btn = _topBtns.FirstOrDefault(b => b.Text.Contains("디자인"));
            // Disposal is posted to run after the Closed event finishes rather than during it.
            m.Closed += (_, __) => BeginInvoke(new Action(() => m.Dispose()));
            if (btn != null) m.Show(btn, new System.Drawing.Point(0, btn.Height));
            else m.Show(this, PointToClient(Cursor.Position));
        }

        /// <summary>
        /// Shows either the top bar or the classic menu for the current design, then recolors the
        /// bar, its buttons and the search box from the design's colors.
        /// </summary>
        void ApplyTopBar()
        {
            if (_topBar == null) return;
            var d = _design;
            bool top = UsesTopBar(d.Id);
            _topBar.Visible = top;
            if (top) _classicShown = false;
            _menu.Visible = !top;
            // Once queued messages have run, the menu is hidden again if the design still uses the
            // top bar and the user has not toggled the classic menu on. BeginInvoke needs a window
            // handle, hence the IsHandleCreated check.
            if (top && IsHandleCreated) BeginInvoke(new Action(() =>
            {
                if (UsesTopBar(_design.Id) && !_classicShown) _menu.Visible = false;
            }));
            if (!top) return;
            _topBar.BackColor = d.MenuBg;
            // Colors two levels below the bar: the table and its direct children, the left, middle
            // and right panels.
            foreach (Control child in _topBar.Controls)
            {
                child.BackColor = d.MenuBg;
                foreach (Control sub in child.Controls) sub.BackColor = d.MenuBg;
            }
            // Controls[0] is the table, so this reaches labels such as the title inside the left
            // and right flow panels.
            foreach (var lbl in _topBar.Controls[0].Controls.OfType<FlowLayoutPanel>().SelectMany(f => f.Controls.OfType<Label>()))
                lbl.ForeColor = d.MenuFg;
            // Hover color is the menu background lightened by 25% on dark designs and darkened by
            // 4% on light ones.
            Color hover = d.Dark ? System.Windows.Forms.ControlPaint.Light(d.MenuBg, 0.25f) : System.Windows.Forms.ControlPaint.Dark(d.MenuBg, 0.04f);
            foreach (var b in _topBtns)
            {
                b.BackColor = d.MenuBg;
                b.ForeColor = d.MenuFg;
                b.FlatAppearance.MouseOverBackColor = hover;
                b.FlatAppearance.MouseDownBackColor = hover;
            }
            if (_topSearch != null)
            {
                _topSearch.BackColor = d.Dark ? System.Windows.Forms.ControlPaint.Light(d.MenuBg, 0.12f) : d.TabSel;
                _topSearch.ForeColor = d.StatusRight;
                _topSearch.FlatAppearance.BorderSize = 1;
                _topSearch.FlatAppearance.BorderColor = d.Dark ? System.Windows.Forms.ControlPaint.Light(d.MenuBg, 0.35f) : System.Windows.Forms.ControlPaint.Dark(d.TabUnsel, 0.06f);
                _topSearch.FlatAppearance.MouseOverBackColor = _topSearch.BackColor;
            }
            RefreshTopRoleButtons();
        }

        /// <summary>
        /// Shows the officer and commander buttons from their flags, and shows the team button only
        /// when the current tab belongs to a team.
        /// </summary>
        void RefreshTopRoleButtons()
        {
            if (_topOff != null) _topOff.Visible = _offHas;
            if (_topCmd != null) _topCmd.Visible = _cmdHas;
            if (_topTeamOff != null)
            {
                bool want = TeamOf(_cur) != null;
                if (_topTeamOff.Visible != want) _topTeamOff.Visible = want;
            }
        }

        /// <summary>
        /// Walks a menu tree and hooks each item once, tracked in _menuHooked, so repeated calls
        /// add no duplicate handlers. The hook re-runs on every opening so items added to a
        /// drop-down later are also covered.
        /// </summary>
        void HookMenuPlacement(System.Windows.Forms.ToolStripItemCollection items)
        {
            foreach (ToolStripItem it in items)
            {
                var mi = it as ToolStripMenuItem;
                if (mi == null || _menuHooked.TryGetValue(mi, out var _)) continue;
                _menuHooked.Add(mi, true);
                mi.DropDownOpened += (s, ev) =>
                {
                    FixMenuDrop(mi);
                    HookMenuPlacement(mi.DropDownItems);
                };
                if (mi.HasDropDownItems) HookMenuPlacement(mi.DropDownItems);
            }
        }

        /// <summary>
        /// Places an open drop-down inside the working area of the screen it opens on. Nested
        /// drop-downs are expected to the right of their item and top-level ones below it.
        /// </summary>
        void FixMenuDrop(ToolStripMenuItem mi)
        {
            try
            {
                var dd = mi.DropDown; var own = mi.Owner;
                if (dd == null || own == null || !own.IsHandleCreated || !dd.Visible) return;
                bool nested = mi.IsOnDropDown;
                var dp = nested ? own.PointToScreen(new System.Drawing.Point(mi.Bounds.Right, mi.Bounds.Top)) : own.PointToScreen(new System.Drawing.Point(mi.Bounds.Left, mi.Bounds.Bottom));
                var wa = Screen.FromPoint(new System.Drawing.Point(dp.X + 2, dp.Y + 2)).WorkingArea;
                int x = dp.X, y = dp.Y;
                if (x + dd.Width > wa.Right)
                    x = nested ? own.PointToScreen(new System.Drawing.Point(mi.Bounds.Left, 0)).X - dd.Width : wa.Right - dd.Width;
                if (y + dd.Height > wa.Bottom)
                {
                    if (nested) y = own.PointToScreen(new System.Drawing.Point(0, mi.Bounds.Bottom)).Y - dd.Height;
                    else
                    {
                        int top = own.PointToScreen(new System.Drawing.Point(0, mi.Bounds.Top)).Y, belowH = wa.Bottom - dp.Y, aboveH = top - wa.Top;
                        // A top-level drop-down goes above its item when it fits there; otherwise
                        // it stays below if there is at least as much room below, or else starts
                        // at the top of the work area. For example, with the work area from 0 to
                        // 1040, an item top of 1000 and a height of 400, there are 1000 px above,
                        // so y = 600.
                        y = dd.Height <= aboveH ? top - dd.Height : (belowH >= aboveH ? dp.Y : wa.Top);
                    }
                    // This clamp keeps a drop-down taller than the work area pinned to its top.
                    y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - Math.Min(dd.Height, wa.Height)));
                }
                x = Math.Max(wa.Left, x);
                // The window is moved only when it is more than 30 px off on either axis, so small
                // differences are left alone.
                if (Math.Abs(dd.Left - x) > 30 || Math.Abs(dd.Top - y) > 30)
                {
                    RoleLog($"메뉴 자리 바로잡음: {mi.Text?.Replace("&", "")} {dd.Left},{dd.Top} → {x},{y}");
                    SetWindowPos(dd.Handle, IntPtr.Zero, x, y, 0, 0, 0x0015);
                }
            }
            catch { }
        }

        /// <summary>
        /// True only while the officer panel exists, is visible and is not in the middle of
        /// closing.
        /// </summary>
        bool OfficerSideOpen => _offPanel != null && _offPanel.Visible && !_offClosing;
    }
}
