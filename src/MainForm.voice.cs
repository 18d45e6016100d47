/*
 * Adds several features to the main form: a search over recent session logs, a command palette
 * over menu items and tabs, per-tab token totals for today, and voice input that uses either a
 * claude tab's push-to-talk key or Windows dictation. Searches and usage scans run on background
 * tasks. Their results come back to UI-thread code that fills a list or repaints the tab strip.
 * Usage scans keep a byte offset per file in _usageScan, so each timer tick reads only the lines
 * appended since the last tick. Voice entry points funnel into VoiceKey, and a tab's VoiceOn flag
 * decides whether the next press starts dictation or ends it through VoiceEnd.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace memo_terminal;

sealed partial class MainForm
{
    /// <summary>대화 로그 본문 검색. 대화 파일을 한 줄씩 읽으며 찾는 말이 든 줄만 JSON으로 풀어 본다
    /// (큰 파일은 통째로 읽지 않음). 파일마다 다섯 건, 모두 합쳐 삼백 건까지.</summary>
    static List<ConvHit> SearchConversations(string q, int days, System.Threading.CancellationToken ct,
        Action<int, int> progress)
    {
        // Results come back newest first. The 300 cap is checked only before each file, so a file
        // that starts at 299 hits can still add up to five more, giving 304.
        var hits = new List<ConvHit>();
        // A blank or whitespace-only query returns an empty list instead of matching every line.
        if (!Directory.Exists(ProjectsDir) || q.Trim().Length == 0) return hits;
        var since = DateTime.Now.AddDays(-days);
        // Only .jsonl files one folder below ProjectsDir are scanned. A folder that cannot be
        // listed is skipped rather than failing the whole search. Files are ordered newest first
        // so recent sessions fill the cap first.
        var files = Directory.EnumerateDirectories(ProjectsDir)
            .SelectMany(d => { try { return Directory.EnumerateFiles(d, "*.jsonl"); } catch { return Enumerable.Empty<string>(); } })
            .Select(f => new FileInfo(f)).Where(f => f.LastWriteTime >= since)
            .OrderByDescending(f => f.LastWriteTime).ToList();
        // Words are split on single spaces, and every word must appear in a line for it to count.
        // For example, "build error" needs both "build" and "error".
        var words = q.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int n = 0;
        foreach (var fi in files)
        {
            if (ct.IsCancellationRequested) break;
            if (hits.Count >= 300) break;
            // The first argument is the 1-based number of the file about to be read, so the UI can
            // show "3/40".
            progress(++n, files.Count);
            var sid = Path.GetFileNameWithoutExtension(fi.Name);
            // The folder is kept across lines of the same file, so a hit on a later line still
            // gets a folder that appeared on an earlier one.
            string cwd = "";
            try
            {
                // Opening with ReadWrite and Delete sharing lets the scan read a session file that
                // another process is still writing.
                using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var rd = new StreamReader(fs, System.Text.Encoding.UTF8);
                string? line; int got = 0;
                // At most five hits are taken per file. Reading stops at the fifth hit rather than
                // running to the end of the file.
                while ((line = rd.ReadLine()) != null && got < 5)
                {
                    if (cwd.Length == 0)
                    {
                        // This is a cheap raw-text scan for the first "cwd" value, done without
                        // parsing JSON. Doubled backslashes from JSON escaping become single ones,
                        // so "C:\\\\x" yields C:\x.
                        int p = line.IndexOf("\"cwd\":\"");
                        if (p >= 0) { int e = line.IndexOf('"', p + 7); if (e > p) cwd = line.Substring(p + 7, e - p - 7).Replace("\\\\", "\\"); }
                    }
                    // This plain-text prefilter skips JSON parsing for any line that cannot match.
                    // The check is repeated after parsing because the raw line also holds keys and
                    // escapes.
                    if (!words.All(w => line.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                    try
                    {
                        using var jdoc = JsonDocument.Parse(line);
                        var root = jdoc.RootElement;
                        var role = root.TryGetProperty("type", out var at) ? at.GetString() ?? "" : "";
                        // Lines whose type is not user or assistant are ignored, even when the
                        // words match.
                        if (role != "user" && role != "assistant") continue;
                        var text = LineText(root);
                        // The position of the first word anchors the snippet. If that word appears
                        // only outside the extracted text, the line is dropped.
                        int i = text.IndexOf(words[0], StringComparison.OrdinalIgnoreCase);
                        if (i < 0 || !words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))) continue;
                        // A cwd parsed from the matching line overrides the raw-scanned one, but
                        // an empty value keeps the earlier one.
                        if (root.TryGetProperty("cwd", out var cv)) { var cs = cv.GetString(); if (!string.IsNullOrEmpty(cs)) cwd = cs; }
                        // Without a parsable timestamp, the hit takes the file's last write time.
                        DateTime when = root.TryGetProperty("timestamp", out var tv) && DateTime.TryParse(tv.GetString(), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt.ToLocalTime() : fi.LastWriteTime;
                        // The snippet starts 30 characters before the first word and is at most
                        // 140 characters long. With the word at index 100 in a 500-character text,
                        // it covers 70 through 209. With the word at index 10, it starts at 0.
                        var snippet = text.Substring(Math.Max(0, i - 30), Math.Min(140, text.Length - Math.Max(0, i - 30)))
                            .Replace('\n', ' ').Replace('\r', ' ');
                        // The "who" column is one character: one mark for the user and another for
                        // the assistant.
                        hits.Add(new ConvHit(sid, cwd, when, role == "user" ? "나" : "답", snippet.Trim()));
                        got++;
                    }
                    catch { }
                }
            }
            catch { }
        }
        return hits.OrderByDescending(h => h.T).ToList();
    }

    /// <summary>지난 대화 검색 — 세션 로그(~/.claude/projects) 본문을 훑고, 결과를 고르면 그 대화를 새 탭으로 이어 연다.</summary>
    void ConversationSearchFlow()
    {
        // This is a modeless tool window. Several searches can run from it one after another, each
        // cancelling the one before.
        var f = ToolForm("지난 대화 검색", 980, 620);
        var box = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "찾을 말(띄어 쓰면 모두 들어간 것) — Enter" };
        var days = new ComboBox { Dock = DockStyle.Right, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        days.Items.AddRange(new object[] { "최근 7일", "최근 30일", "최근 90일", "전부" });
        days.SelectedIndex = 1;
        var topBar = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8) };
        topBar.Controls.Add(box); topBar.Controls.Add(days);
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        list.Columns.Add("때", 130); list.Columns.Add("폴더", 200); list.Columns.Add("", 40); list.Columns.Add("내용", 560);
        var status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 8, 0), ForeColor = System.Drawing.Color.DimGray,
            Text = "Enter 로 찾기 · 결과를 두 번 누르면 그 대화를 탭으로 이어 열어요(이미 열린 탭이면 그 탭으로)" };
        f.Controls.Add(list); f.Controls.Add(topBar); f.Controls.Add(status);

        // The token source is shared by every search started from this window, so a new Enter
        // cancels the previous scan.
        CancellationTokenSource? cts = null;
        async void search()
        {
            var q = box.Text.Trim();
            if (q.Length == 0) return;
            // Cancelling the old token makes the old search stop between files. Its results are
            // then thrown away by the check after the await.
            cts?.Cancel(); cts = new CancellationTokenSource();
            var ct = cts.Token;
            list.BeginUpdate();
            try { list.Items.Clear(); } finally { list.EndUpdate(); }
            status.Text = "대화 보는 중…";
            // The combo index maps to a day count: 7, 30, 90, or 9999 for "all". This depends on
            // the four combo items staying in this order.
            int dayOff = new[] { 7, 30, 90, 9999 }[days.SelectedIndex];
            List<ConvHit> hits;
            try
            {
                // Progress is marshalled to the UI thread with BeginInvoke. Each update is dropped
                // once the token is cancelled or the form is gone, so a closed window is never
                // touched.
                hits = await Task.Run(() => SearchConversations(q, dayOff, ct,
                    (done, all) => { if (ct.IsCancellationRequested) return; try { f.BeginInvoke(() => { if (!ct.IsCancellationRequested && !f.IsDisposed) status.Text = $"찾는 중… {done}/{all} 대화"; }); } catch { } }), ct);
            }
            catch (OperationCanceledException) { return; }
            // A search that was superseded or whose window closed leaves the list untouched, even
            // though it may have returned partial results.
            if (ct.IsCancellationRequested || f.IsDisposed) return;
            foreach (var h in hits)
            {
                var it = new ListViewItem(h.T.ToString("M/d(ddd) H:mm"));
                // The folder column shows only the last folder name. A trailing backslash is
                // trimmed first, so C:\a\b\ shows "b".
                it.SubItems.Add(Path.GetFileName(h.Cwd.TrimEnd('\\')));
                it.SubItems.Add(h.Who);
                it.SubItems.Add(h.Snippet);
                // The hit is kept in Tag so activating a row can reopen that session.
                it.Tag = h;
                list.Items.Add(it);
            }
            status.Text = hits.Count == 0 ? "못 찾았어요" : $"{hits.Count}건 — 두 번 누르면 그 대화를 탭으로 이어 엽니다(이미 열린 탭이면 그 탭으로)";
        }
        box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; search(); } };

        list.ItemActivate += (_, __) =>
        {
            if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not ConvHit h) return;
            // A hit with no known folder opens in the current tab's folder, or in an empty folder
            // when there is no current tab.
            var cwd = string.IsNullOrEmpty(h.Cwd) ? (_cur?.Cwd ?? "") : h.Cwd;
            // A tab counts as already open if the session id matches either its live session or
            // the session it resumed. In that case the app switches to that tab instead of opening
            // a second one.
            var dup = _tabs.FirstOrDefault(t => t.SessionId == h.Sid || t.ResumeSessionId == h.Sid);
            if (dup != null) { SelectTab(dup); FlashStatus("이미 열린 탭 '" + dup.Name + "'으로 갔어요"); }
            else NewClaudeTab(cwd, h.Sid, '◎');
        };
        // Closing the window cancels any running scan.
        f.FormClosed += (_, __) => { try { cts?.Cancel(); } catch { } };
        f.Show(this);
        box.Focus();
    }

    /// <summary>명령 팔레트 — 모든 메뉴 항목(평평하게 펼친 트리)과 모든 탭을 한 목록에서 걸러 고르면,
    /// 누른 것과 같은 것을 한다.</summary>
    void CommandPaletteFlow()
    {
        var cmds = new List<(string Label, Action Run)>();
        // Walks the menu tree recursively. Only leaf items become commands, and they are labelled
        // with their full path joined by " › ". For example, a "Save" item under "File" becomes
        // "File › Save".
        void addItems(ToolStripItemCollection items, string prefix)
        {
            foreach (ToolStripItem mi in items)
            {
                if (mi is not ToolStripMenuItem top) continue;
                var label = prefix + CleanAmp(top.Text);
                var dropItems = new List<ToolStripItem>();
                foreach (ToolStripItem d in top.DropDownItems) dropItems.Add(d);
                ToolStripMenuItem? leaf = null;
                // An item with child entries is only a branch. It is not offered as a command, but
                // its children are.
                if (dropItems.Count == 0 && top.HasDropDownItems == false) leaf = top;
                // Disabled or hidden leaves are left out. They are still recursed into, but they
                // have no children.
                if (leaf?.Enabled == true && leaf.Available)
                {
                    var act = leaf.Tag as Action;
                    // A checked item is run by clearing its check and calling the Action stored in
                    // its Tag. Any other leaf is run as a normal click.
                    Action run = leaf.Checked
                        ? (() => { leaf.Checked = false; act?.Invoke(); })
                        : () => leaf.PerformClick();
                    cmds.Add((label, run));
                }
                addItems(top.DropDownItems, label.Length == 0 ? "" : label + " › ");
            }
        }
        addItems(_menu.Items, "");
        // 탭 바로가기 — 고르면 그 탭으로 간다
        foreach (var t in _tabs.ToList()) cmds.Insert(0, ("탭 › " + t.Name, () => SelectTab(t)));

        var f = ToolForm("명령 팔레트", 640, 480);
        var box = new TextBox { Dock = DockStyle.Top, PlaceholderText = "기능·탭 이름 일부 — ↑↓ 고르고 Enter" };
        var lb = new FastWheelListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // The list holds (label, action) tuples. Format shows only the label.
        lb.FormattingEnabled = true; lb.Format += (_, e) => { if (e.ListItem is ValueTuple<string, Action> c) e.Value = c.Item1; };
        f.Controls.Add(lb); f.Controls.Add(box);
        // Rebuilds the list on every keystroke with a case-insensitive substring match and
        // preselects the first hit, so Enter runs the top match.
        void Show()
        {
            var q = box.Text.Trim();
            lb.BeginUpdate();
            try
            {
                lb.Items.Clear();
                foreach (var c in cmds)
                    if (q.Length == 0 || c.Label.Contains(q, StringComparison.OrdinalIgnoreCase)) lb.Items.Add(c);
                if (lb.Items.Count > 0) lb.SelectedIndex = 0;
            }
            finally { lb.EndUpdate(); }
        }
        // Enter and double-click can both fire. This flag lets only the first one that finds a command run it.
        bool handled = false;
        void Run()
        {
            if (lb.SelectedItem is not ValueTuple<string, Action>(_, var act)) return;
            handled = true;
            // The palette closes before the action runs, so an action that opens another window is
            // not left behind the palette.
            f.Close();
            // If the closed form can no longer take BeginInvoke, the action runs directly instead.
            try { f.BeginInvoke(act); } catch { act(); }
        }
        box.TextChanged += (_, __) => Show();
        box.KeyDown += (_, e) =>
        {
            switch (e.KeyCode)
            {
                // Up and Down are handled in the text box so the user never leaves the filter.
                // They clamp at both ends of the list.
                case Keys.Down: if (lb.Items.Count > 0) lb.SelectedIndex = Math.Min(lb.Items.Count - 1, lb.SelectedIndex + 1); e.SuppressKeyPress = true; break;
                case Keys.Up: if (lb.Items.Count > 0) lb.SelectedIndex = Math.Max(0, lb.SelectedIndex - 1); e.SuppressKeyPress = true; break;
                case Keys.Enter: if (!handled) Run(); e.SuppressKeyPress = true; break;
            }
        };
        lb.DoubleClick += (_, __) => { if (!handled) Run(); };
        Show();
        f.Show(this);
        box.Focus();
    }

    void StartTabUsage()
    {
        // Every timer tick starts a scan without awaiting it. The result is discarded, and errors
        // in the task go unobserved.
        _usageTimer.Tick += (_, _) => _ = TabUsageTick();
        _usageTimer.Start();
        _ = TabUsageTick();  // 바로 한 번(기다리지 않음)
    }

    async Task TabUsageTick()
    {
        // 세션 파일(JSONL) 읽기는 탭 수 × 파일 크기만큼의 I/O — UI 쓰레드가 아니라 백그라운드에서 돌리고 결과만 받는다.
        var tabs = _tabs.ToList().Where(t => t.Agent == "claude" && t.SessionId.Length > 0).Select(t => (t, t.SessionId)).ToList();
        // Only claude tabs with a session id are scanned. Tab and session pairs are captured on
        // the UI thread before the background read starts.
        var results = await Task.Run(() => tabs.Select(x => (x.t, n: TodayUsage(x.SessionId))).ToList());
        bool any = false;
        // This runs back on the UI thread after the await, so setting tab items here is on the
        // thread that owns them.
        foreach (var (t, n) in results)
        {
            // Totals under 1000 show nothing, and 1000 to 9999 show one decimal: 1500 becomes
            // "1.5k" and 2000 becomes "2k". From a million up they show in M with one decimal, so
            // 2,500,000 becomes "2.5M".
            string txt = n < 1000 ? "" : n < 1_000_000 ? $"{n / 1000.0:0.#}k".Replace(".0k", "k") : $"{n / 1000000.0:0.#}M";
            // From 10,000 up to a million, whole thousands replace the decimal form. For example,
            // 12,345 becomes "12k".
            if (n >= 10000 && n < 1000000) txt = $"{n / 1000}k";
            if (t.Item.Usage != txt) { t.Item.Usage = txt; any = true; }
        }
        // The strip is repainted only when some label changed.
        if (any) { try { _tabStrip.Invalidate(); } catch { } }
    }

    /// <summary>이 세션의 오늘 토큰 합: 마지막으로 읽은 바이트 위치부터 새로 붙은 줄만 읽어 보탠다(본 것은 다시 안 봄).</summary>
    long TodayUsage(string sid)
    {
        // A session with no file found counts as zero.
        var fp = SessionFile(sid);
        if (fp == null) return 0;
        var today = DateTime.Today;
        (long pos, DateTime day, long sum) st;
        // The lock guards the shared scan map against overlapping ticks. A saved state from an
        // earlier day is dropped, which restarts the file at offset 0 with a sum of 0.
        lock (_usageScan)
            st = _usageScan.TryGetValue(fp, out var v) && v.day == today ? v : (0L, today, 0L);
        try
        {
            using var fs = new FileStream(fp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A file shorter than the saved offset means it was rewritten, so the scan starts
            // over.
            if (fs.Length < st.pos) { st = (0, today, 0); }  // 세션 파일이 잘렸으면 다시
            fs.Seek(st.pos, SeekOrigin.Begin);
            using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
            // 줄마다 바이트 수를 세어 위치를 잇고, usage가 든 줄만 JSON으로 푼다.
            long nextPos = st.pos;
            string? line;
            bool lastLineComplete = true;
            // Checks whether the file ends with a newline. If it does not, the last line may still
            // be partly written.
            if (fs.Length > 0) { fs.Seek(-1, SeekOrigin.End); lastLineComplete = fs.ReadByte() == '\n'; }
            fs.Seek(st.pos, SeekOrigin.Begin);  // ReadByte가 위치를 옮겼으니 원위치
            sr.DiscardBufferedData();          // 버퍼를 버려야 StreamReader가 새 위치부터 다시 읽는다
            while ((line = sr.ReadLine()) != null)
            {
                // An unfinished final line is neither counted nor added to the offset, so the next
                // tick reads it whole.
                if (sr.EndOfStream && !lastLineComplete) break;  // 아직 쓰는 중인 마지막 줄은 다음번에
                // The offset advances by each line's UTF-8 byte count plus one for the newline.
                // For example, a 10-character ASCII line moves it by 11.
                nextPos += System.Text.Encoding.UTF8.GetByteCount(line) + 1;
                // Only lines that mention both "usage" and "assistant" are parsed. Every other
                // line just moves the offset.
                if (!line.Contains("\"usage\"") || !line.Contains("\"assistant\"")) continue;
                try
                {
                    using var jd = JsonDocument.Parse(line);
                    var root = jd.RootElement;
                    if (!root.TryGetProperty("timestamp", out var ts) || !DateTime.TryParse(ts.GetString(), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                        || dt.ToLocalTime().Date != today) continue;  // 지난 날은 보지 않음
                    if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("usage", out var u)) continue;
                    // A missing token field counts through TokenCount, so a line without
                    // output_tokens still adds its input and cache-creation counts.
                    st.sum += TokenCount(u, "input_tokens") + TokenCount(u, "output_tokens") + TokenCount(u, "cache_creation_input_tokens");
                    // cache_read_input_tokens는 합산하지 않는다
                }
                catch { }
            }
            // The offset is clamped to the file length so the next tick never seeks past the end.
            st.pos = Math.Min(nextPos, fs.Length);
        }
        catch { }
        // Saving under the lock lets the next tick continue from here without rereading.
        lock (_usageScan) _usageScan[fp] = st;
        return st.sum;
    }

    /// <summary>윈도 받아쓰기(Win+H)를 키 입력으로 켠다.</summary>
    static void PressWinH() { keybd_event(0x5B, 0, 0, 0); keybd_event(0x48, 0, 0, 0); keybd_event(0x48, 0, 2, 0); keybd_event(0x5B, 0, 2, 0); }

    void VoiceInputFlow(TabInfo? target = null)
    {
        // Without a target, dictation goes to the current tab. Tabs without a terminal or a view
        // only get a status message.
        var t = target ?? _cur;
        if (t?.Pty == null || t.View == null) { FlashStatus("말로 입력할 터미널 탭이 아니에요"); return; }
        var f = t.View.FindForm();
        try { f?.Activate(); t.View.Focus(); } catch { }
        NoteTermFocus(t);
        // Posting focusterm puts the caret in the terminal's input before dictation starts.
        PostTo(t, "{\"k\":\"focusterm\"}");   // 터미널 입력에 커서
        var tv = new WinTimer { Interval = 250 };
        // This one-shot timer waits 250 ms so window activation and focus settle before dictation
        // is started. It stops and disposes itself on its first tick.
        tv.Tick += (_, __) => { tv.Stop(); tv.Dispose(); try { t.View?.Focus(); } catch { } PressWinH(); };
        tv.Start();
        FlashStatus("🎤 '" + t.Name + "' 입력칸에 말하세요 — 다 말했으면 Enter");
    }

    /// <summary>마이크 버튼: 터미널 탭이 아니면 윈도 받아쓰기로, 터미널 탭이면 말하기 키를 켜고 끈다.</summary>
    void VoiceToggle()
    {
        // When the current tab has no terminal, VoiceInputFlow's own check ends with its status
        // message.
        if (_cur?.Pty == null) { VoiceInputFlow(); return; }
        VoiceKey(_cur, toggle: true);
    }

    /// <summary>전역 핫키(설정 tray_voice_hotkey)에서 온 받아쓰기 — 창이 보이고 가림 중이 아닐 때만 켠다.</summary>
    void VoiceGlobal()
    {
        // Dictation is refused while the panic flag is set or the window is hidden or minimized,
        // since the keystrokes would go to whatever window has focus.
        if (_panic || !Visible || WindowState == FormWindowState.Minimized)
        { FlashStatus("🎤 창이 내려가 있거나 가림 중이라 받아쓰기를 켜지 않았어요"); return; }
        // Each press overwrites the log with one line naming the hotkey and the target tab. Write
        // errors are ignored.
        try { File.WriteAllText(Path.Combine(Program.LocalDir, "voice_hotkey.log"),
            $"{DateTime.Now:s} {_voiceHotkeyName} → {_cur?.Name} ({_cur?.Agent})"); } catch { }
        if (_cur is not null) FlashStatus($"🎤 {_voiceHotkeyName} → '{_cur.Name}' 받아쓰기");
        VoiceToggle();
    }

    /// <summary>말하기 키 하나 — 마이크 버튼(VoiceToggle)이든 전역 핫키(VoiceGlobal)든 같은 길로.
    /// 클로드 탭이고 설정 voice.mode가 tap이면 클로드의 말하기 키를 쓰고, 아니면 윈도 받아쓰기로 간다.</summary>
    void VoiceKey(TabInfo t, bool toggle)
    {
        if (t.Pty == null) { FlashStatus("말로 입력할 터미널 탭이 아니에요"); return; }
        // An empty agent is treated like claude. Only those tabs can use the tap-mode key.
        if (string.IsNullOrEmpty(t.Agent) || t.Agent == "claude")
        {
            if (ClaudeVoiceTap())
            {
                // Without a meta+k binding, a space is written to the terminal as the talk key.
                // Then the method returns, so VoiceOn is not changed.
                if (!ClaudeVoiceMetaK())
                {
                    // meta+k가 잡혀 있지 않으면 스페이스가 말하기 키
                    try { t.LastInputTick = Environment.TickCount64; t.Pty.Write(" "u8.ToArray()); } catch { }
                    return;
                }
                // With toggle set, a second press while dictation is on ends it and sends Enter.
                if (toggle && t.VoiceOn) { VoiceEnd(t); return; }
                ClaudeVoiceOrWindows(t);
                return;
            }
        }
        // Every other agent, and claude tabs not in tap mode, use Windows dictation. VoiceOn is
        // set at once so the next toggle ends it.
        if (toggle && t.VoiceOn) { VoiceEnd(t); return; }
        VoiceInputFlow(t);
        t.VoiceOn = true;
    }

    void DropFiles(TabInfo t, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Drops on non-terminal tabs are ignored.
        if (t.Pty == null) return;   // 터미널 탭이 아니면 놓기를 받지 않는다
        var paths = new List<string>();
        try
        {
            // Only dropped items that are files with a non-empty path are kept. An error partway
            // through keeps the paths gathered so far, and those are still pasted.
            foreach (var o in e.AdditionalObjects)
                if (o is Microsoft.Web.WebView2.Core.CoreWebView2File fi && !string.IsNullOrEmpty(fi.Path))
                    paths.Add(fi.Path);
        }
        catch { }
        PastePaths(t, paths);
    }

    /// <summary>경로들을 터미널에 한 번에 붙여넣는다 — 드래그-놓기 등이 쓴다.</summary>
    void PastePaths(TabInfo t, List<string> paths)
    {
        if (paths.Count == 0 || t.Pty == null) return;
        // 경로에 공백이 있으면 따옴표로 감싼다(한 토큰으로 읽히게)
        const string tokenHead = "term&&term.paste(";
        // Paths are joined with spaces, and a trailing space separates them from whatever is typed
        // next. For example, C:\a b\x.txt and C:\y become "C:\a b\x.txt" C:\y with a trailing
        // space.
        var one = string.Join(" ", paths.Select(p => p.Contains(' ') ? "\"" + p + "\"" : p)) + " ";
        // JSON serialization turns the text into a valid script string literal, escaping
        // backslashes and quotes. The "term&&" guard skips the paste when the page has no terminal
        // object.
        Exec(t, tokenHead + JsonSerializer.Serialize(one) + ")");
        // 붙이고 나서 키보드 포커스를 터미널 입력으로 되돌린다
        try { t.View?.Focus(); } catch { }
        NoteTermFocus(t);
        PostTo(t, "{\"k\":\"focusterm\"}");
        FlashStatus(paths.Count == 1 ? "경로를 붙였어요: " + Path.GetFileName(paths[0]) : $"경로 {paths.Count}개를 붙였어요");
    }

    /// <summary>
    /// Reads the user's settings.json. It returns true only when "voice" is an object whose mode is
    /// "tap" and whose enabled is not explicitly false, so a missing enabled counts as on. A
    /// missing file, or one that fails to parse, gives false.
    /// </summary>
    static bool ClaudeVoiceTap()
    {
        try
        {
            var sp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
            if (!File.Exists(sp)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(sp));
            return doc.RootElement.TryGetProperty("voice", out var v)
                && v.ValueKind == JsonValueKind.Object
                && v.TryGetProperty("mode", out var m) && m.GetString() == "tap"
                && !(v.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False);
        }
        catch { return false; }
    }

    /// <summary>클로드 코드의 단축키 설정 파일</summary>
    static string ClaudeKeybindingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "keybindings.json");

    /// <summary>tap 모드일 때 단축키 파일에 말하기 키(meta+k → voice:pushToTalk)가 없으면 Chat 문맥에 보탠다.
    /// 파일은 주석·끝 쉼표를 허용해 읽고, 고치기 전에 .bak-voicekey로 한 번 떠 둔다.</summary>
    internal static void EnsureClaudeVoiceKey()
    {
        try
        {
            // Nothing is written unless tap mode is on.
            if (!ClaudeVoiceTap()) return;
            var path = ClaudeKeybindingsPath;
            System.Text.Json.Nodes.JsonObject doc;
            if (File.Exists(path))
            {
                string raw = File.ReadAllText(path);
                // Any occurrence of the action name, in any context or key, counts as already
                // bound.
                if (raw.Contains("voice:pushToTalk")) return;   // 이미 있으면 건드리지 않는다
                // Comments and trailing commas are accepted when reading. They are not written
                // back, so the rewritten file loses any comments, and only the .bak-voicekey copy
                // keeps them.
                var opt = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
                // A root that is not an object throws here. The outer catch then leaves the file
                // unchanged.
                doc = System.Text.Json.Nodes.JsonNode.Parse(raw, null, opt) as System.Text.Json.Nodes.JsonObject
                      ?? throw new Exception("not object");
                try { File.Copy(path, path + ".bak-voicekey", true); } catch { }
            }
            else
            {
                doc = new System.Text.Json.Nodes.JsonObject();
            }
            var arr = doc["bindings"] as System.Text.Json.Nodes.JsonArray;
            // A missing "bindings" array is created. A "bindings" value that is not an array is
            // replaced.
            if (arr is null) { arr = new System.Text.Json.Nodes.JsonArray(); doc["bindings"] = arr; }
            // A new Chat context entry is appended rather than merged into an existing Chat entry.
            arr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["context"] = "Chat",
                ["bindings"] = new System.Text.Json.Nodes.JsonObject { ["meta+k"] = "voice:pushToTalk" }
            });
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Relaxed escaping keeps non-ASCII characters readable in the rewritten file.
            File.WriteAllText(path, doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        catch { }
    }

    async Task<string> ClaudeScreen(TabInfo t)
    {
        // The script result comes back as JSON, so the screen text is decoded from a string
        // literal. A timeout after 2000 ms, a null result, or any error gives an empty string.
        try { var s = await ExecJs(t, ClaudeScreenJs, 2000); return s == null ? "" : JsonSerializer.Deserialize<string>(s) ?? ""; }
        catch { return ""; }
    }

    async void ClaudeVoiceOrWindows(TabInfo t)
    {
        var pty = t.Pty; if (pty == null) return;
        var scr = await ClaudeScreen(t);
        // If the screen already shows recording, the key is sent once and nothing else happens, so
        // VoiceOn stays as it was.
        if (ClaudeRecRx.IsMatch(scr)) { PressClaudeVoiceKey(t, pty); return; }   // 이미 녹음 중 — 말하기 키만 친다
        // While a selection prompt is shown, no key is sent. The method goes straight to Windows
        // dictation.
        bool dialog = scr.Contains("Enter to select") || scr.Contains("Esc to cancel");  // 질문 창이 떠 있으면 키를 치지 않는다
        if (!dialog)
        {
            PressClaudeVoiceKey(t, pty);
            // 녹음 표시가 뜰 때까지 잠깐 지켜본다
            for (int i = 0; i < 27; i++)
            {
                // It polls up to 27 times at 150 ms, about four seconds plus screen-read time,
                // waiting for the recording marker.
                await Task.Delay(150);
                // If the tab's terminal was replaced while waiting, it stops without falling back.
                if (t.Pty != pty) return;
                if (ClaudeRecRx.IsMatch(scr = await ClaudeScreen(t))) return;
            }
        }
        // 녹음이 시작되지 않았으면 윈도우 받아쓰기로 넘어간다
        try
        {
            // The log entry records the last four non-blank screen lines and the reason for the
            // fallback.
            var tail = scr.Split('\n').Where(x => x.Trim().Length > 0).TakeLast(4);
            File.AppendAllText(Path.Combine(Program.LocalDir, "voice_hotkey.log"),
                $"\n{DateTime.Now:s} 윈도우 받아쓰기로 넘어감({(dialog ? "질문 창" : "Claude 녹음 표시 없음")}) 화면 끝: " + string.Join(" ⏎ ", tail));
        }
        catch { }
        VoiceInputFlow(t);
        t.VoiceOn = true;
    }

    static bool ClaudeVoiceMetaK()
    {
        try
        {
            var path = ClaudeKeybindingsPath;
            // The pattern matches "meta+k": "voice:pushToTalk" with any spacing around the colon,
            // anywhere in the raw file.
            return File.Exists(path) && System.Text.RegularExpressions.Regex.IsMatch(
                File.ReadAllText(path), "\"meta\\+k\"\\s*:\\s*\"voice:pushToTalk\"");
        }
        catch { return false; }
    }

    /// <summary>받아쓰기 끝: 창 초점을 되찾은 뒤 터미널 입력으로 돌아가 Enter로 보낸다.</summary>
    void VoiceEnd(TabInfo t)
    {
        // The flag is cleared first, so a further press starts dictation again instead of ending
        // it twice.
        t.VoiceOn = false;
        var f = t.View?.FindForm();
        // Focus returns to the app's window before the terminal is refocused.
        try { if (f != null) SetFocus(f.Handle); } catch { }
        // The terminal is captured now. Enter is written only if the tab still has this same
        // terminal 700 ms later.
        ITermPty pty = t.Pty;                // 기다리는 동안 탭이 바뀌면 보내지 않는다
        // Two 350 ms steps: the first refocuses the terminal input, and the second sends a
        // carriage return to submit the dictated text.
        var tv = new WinTimer { Interval = 350 };
        tv.Tick += (_, __) =>
        {
            tv.Stop(); tv.Dispose();
            try { t.View?.Focus(); } catch { }
            NoteTermFocus(t);
            PostTo(t, "{\"k\":\"focusterm\"}");
            var et = new WinTimer { Interval = 350 };
            et.Tick += (_, __2) => { et.Stop(); et.Dispose(); if (t.Pty != pty || pty == null) return;
            try { t.LastInputTick = Environment.TickCount64; pty.Write("\r"u8.ToArray()); } catch { }
        }; et.Start(); };
        tv.Start();
        // The status shows "sent" at once, before the delayed Enter is actually written.
        FlashStatus("🎤 '" + t.Name + "' 받아쓰기 끝 — 보냈어요");
    }

    /// <summary>큰 입력칸 — 긴 글을 쓰고 한꺼번에 보내기</summary>
    void BigInputFlow() => BigInputFlow(null, false);
}
