/*
 * Menu-bar and top-bar handlers for the main window. Most of them read the current tab (_cur) or
 * the tab list (_tabs), then do one of three things: start a flow, flip a setting in _ui and save
 * it with SaveUi while keeping the matching menu check in step, or post a small JSON message such
 * as {"k":"font"} to the tab's web page. The check marks are also re-synced whenever a menu opens
 * (Menu_MenuActivate, ViewMenu_DropDownOpening), so a handler that misses one is corrected on the
 * next open. Workspaces are stored as one JSON file per name under WorkspaceDir. The remembered
 * window position is kept in WindowMarkFile.
 */
using System.Text.Json;

namespace memo_terminal;

// 메뉴(BuildMenu)와 위 막대(BuildTopBar)가 부르는 처리기들 — 저마다 이미 있는 흐름을 부른다.
sealed partial class MainForm
{
    /// <summary>
    /// This value pre-fills the find dialog next time. It changes only when a non-empty query is
    /// entered, so cancelling keeps the last search.
    /// </summary>
    string _findText = "";                                               // 찾기 창에 마지막으로 넣은 말
    /// <summary>
    /// Only MenuToggleLastSession_Click reads this. If it is null, or the tab it names has since
    /// closed, that handler reports that there is no previous session.
    /// </summary>
    string? _prevCurId;                                                  // 바로 전 현재 탭(직전 세션 토글) — _lastCurId 는 배치 갱신이 쓴다
    /// <summary>
    /// Each saved workspace is a file "&lt;name&gt;.json" in this folder. WorkspaceNames lists them
    /// and WorkspaceFile builds the path for one name.
    /// </summary>
    static string WorkspaceDir => Path.Combine(Program.LocalDir, "workspaces");
    /// <summary>
    /// Holds one line "X,Y,Width,Height,maxFlag", written by MenuRememberWindow_Click and parsed by
    /// MenuRestoreWindow_Click.
    /// </summary>
    static string WindowMarkFile => Path.Combine(Program.LocalDir, "window_mark.txt");
    // Claude 탭 모델 목록(/model 로 보낸다)
    static readonly (string id, string label)[] ClaudeModels =
    {
        ("opus", "Opus — 가장 똑똑함"), ("sonnet", "Sonnet — 기본"), ("haiku", "Haiku — 빠름"),
    };
    // 레이아웃 프리셋(가로 × 세로)
    static readonly (int cols, int rows)[] LayoutPresets = { (2, 1), (2, 2), (3, 2), (4, 2), (1, 1) };

    /// <summary>한 줄 글을 묻는 작은 창 — 취소하면 null.</summary>
    string? AskText(string title, string prompt, string init)
    {
        // The form is disposed when the method returns, but box.Text is read inside the return
        // expression first, so the typed text survives.
        using var f = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(Sc(460), Sc(118)), Font = UiFont,
        };
        var lb = new Label { Text = prompt, Left = Sc(14), Top = Sc(12), Width = Sc(432), Height = Sc(22) };
        var box = new TextBox { Text = init, Left = Sc(14), Top = Sc(38), Width = Sc(432) };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Left = Sc(290), Top = Sc(76), Width = Sc(74) };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Left = Sc(372), Top = Sc(76), Width = Sc(74) };
        f.Controls.AddRange(new Control[] { lb, box, ok, cancel });
        // Enter confirms and Esc cancels. The buttons' DialogResult closes the modal dialog
        // without any click handler.
        f.AcceptButton = ok; f.CancelButton = cancel;
        // The initial text is selected on show, so typing replaces it (for example the previous
        // find query) instead of appending to it.
        f.Shown += (_, _) => { box.SelectAll(); box.Focus(); };
        // An empty box still returns "" rather than null. Callers check IsNullOrEmpty, usually
        // after Trim, and treat that the same as cancel.
        return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
    }

    /// <summary>지금 탭이 터미널 탭이면 그 탭, 아니면 알리고 null.</summary>
    TabInfo? TermTab(string what)
    {
        var t = _cur;
        // Only a tab with a live Pty counts as a terminal here, so a browser tab or a tab whose
        // Pty is null gets the status message instead.
        if (t?.Pty != null) return t;
        FlashStatus(what + " — 터미널 탭에서만 돼요");
        return null;
    }

    // ───────────────────────────── 파일 ─────────────────────────────

    void MenuNewTab_Click(object? sender, EventArgs e) => NewTabFlow();

    void MenuCloseTab_Click(object? sender, EventArgs e)
    {
        if (_cur != null) CloseTab(_cur.Id, true);
    }

    /// <summary>같은 폴더·같은 에이전트로 새 세션을 하나 더 연다.</summary>
    void MenuDuplicateSession_Click(object? sender, EventArgs e)
    {
        var s = _cur;
        // With no current tab there is nothing to copy, so this falls back to the ordinary new-tab
        // flow.
        if (s == null) { NewTabFlow(); return; }
        // GateNewSession can refuse. In that case nothing is created and no name is reserved.
        if (!GateNewSession()) return;
        string baseName = s.Name, name = baseName + "-2";
        // Tries "<name>-2", then "-3", "-4" and so on until no tab has that name. With "api" and
        // "api-2" open, the copy becomes "api-3". Duplicating "api-2" itself gives "api-2-2".
        for (int n = 3; _tabs.Any(x => x.Name == name); n++) name = baseName + "-" + n;
        // Copies mode, remote, work folder, agent, custom command and model from the source tab.
        // The session id is not copied, so the new tab starts its own session.
        var t = NewTab(name, s.Mode, s.Remote, "", s.WorkDir, s.Agent, s.Custom, s.Model, -1);
        MarkNewSession(t);
        PlaceNew(t);
        SwitchTo(t.Id);
        // The layout is saved only after placing and switching, so the stored layout already
        // contains the new tab in its slot.
        SaveLayout();
        FlashStatus("'" + s.Name + "' 과 같은 폴더로 새 세션을 열었어요");
    }

    void MenuRename_Click(object? sender, EventArgs e) => RenameTab(_cur);

    /// <summary>세션 이름 앞머리와 PC 아이콘 — 이름을 고치고, 아이콘은 모든 탭에 붙인다.</summary>
    void MenuSessionPrefix_Click(object? sender, EventArgs e)
    {
        var t = _cur;
        // The dialog starts from the current tab's full name, or from the saved prefix when no tab
        // is open.
        using var dlg = new PrefixDialog(t?.Name ?? _ui.SessionPrefix ?? "", _ui.PcIcon ?? "", TabStrip.PcIconChoices);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var name = dlg.NewPrefix.Trim();
        // 밑줄 앞(1~12자)이 이 PC 의 앞머리 — 새 세션 이름에도 붙는다
        int us = name.IndexOf('_');
        // The prefix is the text up to and including the first underscore, if that underscore is
        // at index 1 to 12. "dev_api" has '_' at index 3 and gives prefix "dev_". "_api" (index 0)
        // does not qualify.
        if (us is >= 1 and <= 12) _ui.SessionPrefix = name[..(us + 1)];
        else if (dlg.NewIcon == "") _ui.SessionPrefix = "";
        _ui.PcIcon = dlg.NewIcon;
        SaveUi();
        // The PC icon is shared by all open tabs, not just the current one, which is why every
        // strip item is updated.
        foreach (var x in _tabs) x.Item.PcIcon = _ui.PcIcon;
        if (t != null && name.Length > 0 && name != t.Name)
        {
            t.Name = name; t.Item.Title = name; t.CmdNamed = false;
            // A running Claude tab also gets the new name inside the session. TrySendRename types
            // "/rename" only once the tab looks idle, and retries every three seconds up to 40
            // times.
            if (t.Agent == "claude" && t.Pty != null) { t.PendingRename = name; TrySendRename(t, 0); }
            SaveLayout();
        }
        RebuildTabStrip();
        UpdateTitle();
        _switcherSig = ""; RefreshSwitcher();
    }

    /// <summary>이 탭의 대화를 새로 시작 — Claude 는 /clear, Codex 는 /new.</summary>
    void MenuRestartConversation_Click(object? sender, EventArgs e)
    {
        var t = TermTab("대화 새로 시작");
        if (t == null) return;
        if (MessageBox.Show(this, $"'{t.Name}' 탭의 대화를 새로 시작할까요?\n(지난 대화는 '지난 대화 검색'에서 다시 열 수 있어요)", "대화 새로 시작",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // Codex-family agents (IsCxAgent) get /new. Every other terminal tab gets /clear. The
        // trailing "\r" acts as Enter.
        SendToConPty(t, (IsCxAgent(t.Agent) ? "/new" : "/clear") + "\r");
        FlashStatus("'" + t.Name + "' 대화를 새로 시작했어요");
    }

    /// <summary>
    /// These handlers only start the named flow and read no state of their own.
    /// </summary>
    void MenuOpenRemoteSession_Click(object? sender, EventArgs e) => RemoteConnectFlow();
    void MenuShareSession_Click(object? sender, EventArgs e) => RemoteHostFlow();
    void MenuHandover_Click(object? sender, EventArgs e) => HandoffFlow();
    void MenuSchedule_Click(object? sender, EventArgs e) => SchedDialog(null);
    void MenuScheduleThisTab_Click(object? sender, EventArgs e) => SchedFromTab();
    void MenuSearchHistory_Click(object? sender, EventArgs e) => ConversationSearchFlow();
    void MenuKnowledgeMap_Click(object? sender, EventArgs e) => KnowledgeMapFlow();
    void MenuTidyTabs_Click(object? sender, EventArgs e) => StaleTabsFlow();

    // 터미널 버퍼 전체(스크롤 포함)를 줄마다 — 대화 기록 파일이 없는 탭의 내보내기
    const string BufferTextJs =
        "(function(){if(typeof term==='undefined'||!term)return'';var b=term.buffer.active,o=[];for(var i=0;i<b.length;i++){var l=b.getLine(i);o.push(l?l.translateToString(true):'')}return o.join('\\n')})()";

    /// <summary>대화 내보내기 — Claude 탭은 세션 기록(JSONL)의 질문·답을, 그 밖의 탭은 터미널 글을 파일로.</summary>
    async void MenuExport_Click(object? sender, EventArgs e)
    {
        var t = _cur;
        if (t == null || t.View == null) { FlashStatus("내보낼 탭이 없어요"); return; }
        string text = "";
        // Only a Claude tab with a known session id looks for a transcript file. Any other tab, or
        // a missing file, leaves fp null.
        var fp = t.Agent == "claude" && t.SessionId.Length > 0 ? SessionFile(t.SessionId) : null;
        // ExportTranscript yields "" when it cannot read the file or finds no readable turns, so
        // the terminal-buffer fallback below still runs.
        if (fp != null) text = ExportTranscript(fp);
        if (text.Length == 0)
        {
            // BufferTextJs walks the whole active xterm buffer, scrollback included, and trims
            // trailing spaces on each line. ExecJs returns its result as a JSON string literal,
            // which is why it is deserialized. A null result or any failure leaves the text empty.
            try { var s = await ExecJs(t, BufferTextJs, 5000); text = s == null ? "" : JsonSerializer.Deserialize<string>(s) ?? ""; }
            catch { text = ""; }
        }
        // Whitespace-only output counts as nothing to export.
        if (text.Trim().Length == 0) { FlashStatus("내보낼 대화가 없어요"); return; }
        // The .md filter and extension depend only on whether a transcript file was found, not on
        // which source produced the text. The default name has the form
        // "<PlainName>_yyyyMMdd_HHmm".
        using var dlg = new SaveFileDialog
        {
            Title = "대화 내보내기", Filter = fp != null ? "마크다운 (*.md)|*.md|글 (*.txt)|*.txt" : "글 (*.txt)|*.txt",
            FileName = PlainName(t.Name) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + (fp != null ? ".md" : ".txt"),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(dlg.FileName, text, new System.Text.UTF8Encoding(false));
            FlashStatus("대화를 내보냈어요: " + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex) { FlashStatus("내보내기 실패: " + ex.Message); }
    }

    /// <summary>Claude 세션 기록에서 사람 질문과 답(글 부분만)을 차례로 모은다.</summary>
    static string ExportTranscript(string file)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // ReadWrite and Delete sharing let the file be read while the agent is still appending
            // to it.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
            string? line;
            // The transcript is JSON Lines, one object per line. A line that fails to parse is
            // skipped by the inner catch. An error opening the file returns whatever was collected
            // so far, which is "".
            while ((line = sr.ReadLine()) != null)
            {
                try
                {
                    using var d = JsonDocument.Parse(line);
                    var r = d.RootElement;
                    var type = r.TryGetProperty("type", out var ty) ? ty.GetString() : null;
                    // Only "user" and "assistant" records that carry a message are kept. Every
                    // other record type is ignored.
                    if (type is not ("user" or "assistant") || !r.TryGetProperty("message", out var m)) continue;
                    var body = new System.Text.StringBuilder();
                    if (m.TryGetProperty("content", out var c))
                    {
                        // Content is either one plain string or an array of parts. From an array
                        // only parts of type "text" are kept, each followed by a newline, so
                        // tool-use and other part kinds are dropped.
                        if (c.ValueKind == JsonValueKind.String) body.Append(c.GetString());
                        else if (c.ValueKind == JsonValueKind.Array)
                            foreach (var p in c.EnumerateArray())
                                if (p.TryGetProperty("type", out var pt) && pt.GetString() == "text" && p.TryGetProperty("text", out var tx))
                                    body.Append(tx.GetString()).Append('\n');
                    }
                    var s = body.ToString().Trim();
                    // 명령 메아리(<command-name> 등)와 도구 결과는 빼고 사람이 읽을 글만
                    if (s.Length == 0 || s.StartsWith("<")) continue;
                    // The timestamp is parsed with RoundtripKind so a UTC "Z" value converts
                    // correctly to local time, then formatted as "M/d HH:mm". A missing or
                    // unparsable timestamp just omits the bracket.
                    var when = r.TryGetProperty("timestamp", out var ts) && DateTime.TryParse(ts.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
                        ? dt.ToLocalTime().ToString("M/d HH:mm") : "";
                    // Each kept turn becomes a markdown heading ("## 나" or "## 답") with an
                    // optional time in brackets, a blank line, the text and another blank line.
                    sb.Append(type == "user" ? "## 나" : "## 답").Append(when.Length > 0 ? "  (" + when + ")" : "").Append("\n\n").Append(s).Append("\n\n");
                }
                catch { }
            }
        }
        catch { }
        return sb.ToString();
    }

    void MenuHideWindow_Click(object? sender, EventArgs e)
    {
        // 닫기(=최소화)와 같은 길 — 세션은 계속 돈다
        WindowState = FormWindowState.Minimized;
        // The balloon appears only while _trayTipShown is false and a tray icon exists. Once it
        // has been set, later hides stay silent.
        if (!_trayTipShown && _tray != null) { _trayTipShown = true; _tray.ShowBalloonTip(2000, AppName, "세션은 계속 돌아가요 — 작업표시줄/트레이에서 다시 열기. 완전 종료는 파일→끝내기", ToolTipIcon.Info); }
    }

    void MenuExit_Click(object? sender, EventArgs e)
    {
        // The flag is set before Close because Close raises the form's closing events
        // synchronously. Those events must already see that this is a full exit.
        _reallyExit = true;
        Close();
    }

    // ───────────────────────────── 편집 ─────────────────────────────

    void MenuCopy_Click(object? sender, EventArgs e)
    {
        // When a WinForms text box has focus it copies its own selection. Otherwise the request
        // goes to the tab's page, which answers with the selected text.
        if (ActiveControl is TextBoxBase tb) { tb.Copy(); return; }
        var t = _cur;
        if (t?.View == null) return;
        // 화면이 고른 글을 {"k":"copy","text":…} 로 돌려주면 클립보드로
        PostTo(t, "{\"k\":\"copy\"}");
    }

    void MenuPaste_Click(object? sender, EventArgs e)
    {
        if (ActiveControl is TextBoxBase tb) { tb.Paste(); return; }
        var t = TermTab("붙여넣기");
        if (t != null) PasteToTab(t);
    }

    void MenuFind_Click(object? sender, EventArgs e)
    {
        var t = _cur;
        if (t?.View == null) { FlashStatus("찾을 탭이 없어요"); return; }
        var q = AskText("찾기", "'" + t.Name + "' 화면에서 찾을 말:", _findText);
        // A cancel or an empty query returns before _findText changes, so the previous search is
        // kept.
        if (string.IsNullOrEmpty(q)) return;
        _findText = q;
        PostTo(t, JsonSerializer.Serialize(new { k = "find", text = q, back = true }));
    }

    /// <summary>이 세션의 로컬 웹(localhost) 을 미리보기 칸에 — Pro.</summary>
    void MenuOpenPreviewWeb_Click(object? sender, EventArgs e)
    {
        var t = _cur;
        if (t == null) { FlashStatus("미리보기를 열 탭이 없어요"); return; }
        if (!Pro.Gate(this, "로컬 웹 미리보기", "세션이 띄운 localhost 페이지를 세션 옆 칸에서 바로 봐요.", RealDpi())) return;
        RefreshProBadges();
        var init = t.PvTarget.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? t.PvTarget : "http://localhost:3000";
        var url = AskText("이 세션 미리보기 (로컬 웹)", "열 주소 (이 세션이 띄운 로컬 웹):", init)?.Trim();
        if (string.IsNullOrEmpty(url)) return;
        if (!url.Contains("://")) url = "http://" + url;
        // The preview pane is opened first, then PvShow loads the page without being awaited.
        PvSetOpen(true, t);
        _ = PvShow(t, url);
    }

    void MenuClaudeLogin_Click(object? sender, EventArgs e)
    {
        var t = TermTab("Claude 로그인");
        if (t == null) return;
        if (t.Agent != "claude") { FlashStatus("Claude 탭에서만 /login 을 보내요"); return; }
        // Records this tab and a deadline five minutes from now as the login target, before /login
        // is sent.
        _loginClipTarget = t; _loginClipUntil = DateTime.Now.AddMinutes(5);
        SendToConPty(t, "/login\r");
        FlashStatus("'" + t.Name + "' 에 /login 을 보냈어요 — 나오는 주소로 로그인하세요");
    }

    /// <summary>여러 세션에 보내기 — 전송(OK)은 보내고, 쓰기 칸에 넣기(Yes)는 입력칸만 채운다.</summary>
    void MenuBroadcast_Click(object? sender, EventArgs e)
    {
        // Candidates are tabs with a live process that are not browser tabs. The dialog lists them
        // by id and name.
        var cands = _tabs.Where(x => x.Pty != null && !IsBrowser(x)).Select(x => (x.Id, x.Name)).ToList();
        if (cands.Count == 0) { FlashStatus("보낼 터미널 탭이 없어요"); return; }
        using var dlg = new BroadcastDialog(cands);
        var r = dlg.ShowDialog(this);
        // OK means send with Enter. Yes means only fill the input line. Any other result is a
        // cancel.
        if (r != DialogResult.OK && r != DialogResult.Yes) return;
        // CRLF becomes LF and trailing whitespace is removed, so the single "\r" appended below is
        // the only Enter that is sent.
        var msg = dlg.Message.Replace("\r\n", "\n").TrimEnd();
        if (msg.Length == 0 || dlg.SelectedIds.Count == 0) return;
        int n = 0;
        foreach (var id in dlg.SelectedIds)
        {
            var t = _tabs.FirstOrDefault(x => x.Id == id);
            // A chosen tab that has closed or lost its process since the dialog opened is skipped
            // and not counted in n.
            if (t?.Pty == null) continue;
            if (r == DialogResult.OK) SendToConPty(t, msg + "\r");
            else Exec(t, "term&&term.paste(" + JsonSerializer.Serialize(msg) + ")");
            n++;
        }
        FlashStatus(r == DialogResult.OK ? $"{n}개 세션에 보냈어요" : $"{n}개 세션 입력칸에 넣었어요(보내지는 않음)");
    }

    /// <summary>나중에 보내기 — 고른 세션이 한가해지면 편지로 건넨다(MailEnqueue).</summary>
    void MenuOfflineQueue_Click(object? sender, EventArgs e)
    {
        var cur = _cur;
        var others = _tabs.Where(x => x != cur && x.Pty != null && !IsBrowser(x)).Select(x => (x.Id, x.Name)).ToList();
        // The current tab is offered as the default target only when it has a live process.
        // Otherwise an empty id is passed.
        using var dlg = new QueueDialog(cur?.Pty != null ? cur.Id : "", cur?.Name ?? "", others);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.TargetSessionId == null) return;
        var t = _tabs.FirstOrDefault(x => x.Id == dlg.TargetSessionId);
        var msg = dlg.Message.Trim();
        if (t == null || msg.Length == 0) return;
        // The text is queued with MailEnqueue rather than typed, so it goes in later instead of
        // interrupting the session now.
        MailEnqueue(t, msg);
        FlashStatus("'" + t.Name + "' 에 보낼 글을 줄 세웠어요 — 한가해지면 들어가요");
    }

    void MenuBrowserUrl_Click(object? sender, EventArgs e)
    {
        var t = _cur;
        if (t == null || !IsBrowser(t)) { FlashStatus("브라우저 탭에서만 주소를 바꿔요"); return; }
        var url = AskText("브라우저 주소 바꾸기", "새 주소:", t.Custom)?.Trim();
        if (string.IsNullOrEmpty(url)) return;
        if (!url.Contains("://") && !url.StartsWith("about:")) url = "https://" + url;
        t.Custom = url;
        // SaveLayout runs only when Navigate did not throw.
        try { t.View?.CoreWebView2?.Navigate(url); } catch (Exception ex) { FlashStatus("주소를 열지 못했어요: " + ex.Message); return; }
        SaveLayout();
    }

    void MenuSelectAll_Click(object? sender, EventArgs e)
    {
        if (ActiveControl is TextBoxBase tb) { tb.SelectAll(); return; }
        if (_cur?.View != null) PostTo(_cur, "{\"k\":\"selectall\"}");
    }

    void MenuCreateTeam_Click(object? sender, EventArgs e)
    {
        var t = TermTab("팀 만들기");
        if (t != null) TeamPickFlow(t);
    }

    void MenuCommandPalette_Click(object? sender, EventArgs e) => CommandPaletteFlow();
    void MenuBigInput_Click(object? sender, EventArgs e) => BigInputFlow();
    void MenuVoice_Click(object? sender, EventArgs e) => VoiceToggle();

    // ───────────────────────────── 서식 ─────────────────────────────

    void SetFontSize(int size)
    {
        // Clamped to 6 through 48, so stepping past either end repeats the limit. For example, 48
        // plus one stays 48.
        size = Math.Max(6, Math.Min(48, size));
        _fsize = size;
        _ui.FontSize = size;
        // 지금 모니터에서 고른 크기로 기억(ApplyMonitorFont 가 모니터마다 읽는다)
        if (!string.IsNullOrEmpty(_monKey)) _ui.FontByMonitor[_monKey!] = size;
        SaveUi();
        // Only terminal tabs with a view get the message. It is built by hand because the size is
        // a plain integer.
        foreach (var t in _tabs.Where(x => x.View != null && x.Pty != null))
            PostTo(t, "{\"k\":\"font\",\"size\":" + _fsize + "}");
        FlashStatus("글꼴 " + _fsize);
    }

    void MenuFontBigger_Click(object? sender, EventArgs e) => SetFontSize(_fsize + 1);
    void MenuFontSmaller_Click(object? sender, EventArgs e) => SetFontSize(_fsize - 1);
    /// <summary>
    /// A fresh UiSettings supplies the default font size.
    /// </summary>
    void MenuFontReset_Click(object? sender, EventArgs e) => SetFontSize(new UiSettings().FontSize);

    /// <summary>내 질문 색 — 탭 화면마다 {"k":"qcolor","color":…} (null 이면 기본).</summary>
    void ApplyQuestionColor()
    {
        // A null QuestionColor serializes as JSON null, which the pages treat as the default
        // color.
        var json = JsonSerializer.Serialize(new { k = "qcolor", color = _ui.QuestionColor });
        foreach (var t in _tabs.Where(x => x.View != null && x.Pty != null)) PostTo(t, json);
    }

    void MenuQuestionColor_Click(object? sender, EventArgs e)
    {
        using var dlg = new ColorDialog { FullOpen = true };
        // If the stored color does not parse, the error is ignored and the dialog opens with its
        // own default.
        try { if (!string.IsNullOrEmpty(_ui.QuestionColor)) dlg.Color = Hx(_ui.QuestionColor!); } catch { }
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Stored as lowercase "#rrggbb". For example, R=255, G=128, B=0 gives "#ff8000".
        _ui.QuestionColor = $"#{dlg.Color.R:x2}{dlg.Color.G:x2}{dlg.Color.B:x2}";
        SaveUi();
        ApplyQuestionColor();
        FlashStatus("내 질문 색을 바꿨어요");
    }

    void MenuQuestionColorReset_Click(object? sender, EventArgs e)
    {
        _ui.QuestionColor = null;
        SaveUi();
        ApplyQuestionColor();
        FlashStatus("내 질문 색을 기본으로 돌렸어요");
    }

    // ───────────────────────────── 보기 ─────────────────────────────

    void MenuCover_Click(object? sender, EventArgs e)
    {
        _coverEnabled = !_coverEnabled;
        // The field and the saved setting are kept equal, so both must change together here.
        _ui.CoverEnabled = _coverEnabled;
        SaveUi();
        if (_coverMenuItem != null) _coverMenuItem.Checked = _coverEnabled;
        ApplyCover();
    }

    void MenuNotify_Click(object? sender, EventArgs e)
    {
        _ui.NotifyDone = !_ui.NotifyDone;
        SaveUi();
        if (_notifyMenuItem != null) _notifyMenuItem.Checked = _ui.NotifyDone;
    }

    void MenuTray_Click(object? sender, EventArgs e)
    {
        _ui.CloseToTray = !_ui.CloseToTray;
        SaveUi();
        if (_trayMenuItem != null) _trayMenuItem.Checked = _ui.CloseToTray;
    }

    void MenuDecoy_Click(object? sender, EventArgs e)
    {
        _ui.DecoyEnabled = !_ui.DecoyEnabled;
        SaveUi();
        // Tabs that are already covered get the new cover content at once, not only on their next
        // cover.
        if (_decoyMenuItem != null) _decoyMenuItem.Checked = _ui.DecoyEnabled;
        // 가림막이 덮여 있는 탭들도 새 내용으로
        foreach (var t in _tabs.Where(x => x.Covered && x.View != null)) PostTo(t, CoverJson(true));
        ApplyCover();
    }

    /// <summary>원격으로 보기 — 폰 원격 연결로 켠 다른 PC 세션의 claude.ai 웹 보기를 켜고 끈다.</summary>
    void MenuRemoteView_Click(object? sender, EventArgs e)
    {
        var t = _cur;
        // Only tabs whose agent is "remote" support the web view. Any other tab just gets a status
        // message.
        if (t == null || t.Agent != "remote") { FlashStatus("원격으로 보기는 다른 PC 세션 탭(폰 원격 연결로 켠 세션)에서만 돼요"); return; }
        RvWebToggle(t, !t.RvWebOn);
        if (_remoteMenuItem != null) _remoteMenuItem.Checked = t.RvWebOn;
    }

    void MenuCommandRoom_Click(object? sender, EventArgs e) => ToggleBossRoom();
    void MenuCommandRoomTab_Click(object? sender, EventArgs e) => OpenBossTab();
    void MenuOfficer_Click(object? sender, EventArgs e) => ToggleOfficer();
    void MenuCommander_Click(object? sender, EventArgs e) => ToggleCommander();

    void MenuPreview_Click(object? sender, EventArgs e) => PreviewModeFlow(_cur);

    void MenuSwitcher_Click(object? sender, EventArgs e) => SetSwitcherOn(!_ui.SwitcherOn);

    void MenuLayoutEdit_Click(object? sender, EventArgs e) => ToggleLayoutEdit();

    /// <summary>윈도우 시작할 때 자동 실행 — HKCU Run 키(윈도우에만 있다).</summary>
    void MenuStartup_Click(object? sender, EventArgs e)
    {
        _ui.WinStartup = !_ui.WinStartup;
        SaveUi();
        if (_startupMenuItem != null) _startupMenuItem.Checked = _ui.WinStartup;
        // The registry is changed after the setting is saved, so a failed registry write still
        // leaves the setting flipped.
        ApplyWinStartup();
        FlashStatus(_ui.WinStartup ? "윈도우를 켜면 메모 터미널도 같이 켜져요" : "자동 실행을 껐어요");
    }

    void ApplyWinStartup()
    {
        // Outside Windows NT the setting is saved but nothing is registered.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try
        {
            // Opens the per-user Run key, creating it if it is absent.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (k == null) return;
            // The executable path is quoted so a path containing spaces still launches. When
            // turning off, the value is deleted only if it is present.
            if (_ui.WinStartup) k.SetValue("memo_terminal", "\"" + Application.ExecutablePath + "\"");
            else if (k.GetValue("memo_terminal") != null) k.DeleteValue("memo_terminal", false);
        }
        catch (Exception ex) { FlashStatus("자동 실행 설정 실패: " + ex.Message); }
    }

    /// <summary>화면 치우기 — 누를 때마다 가림/보임. sender 가 null 이면 전역 단축키(PanicHotkey)에서 왔다.</summary>
    void MenuPanic_Click(object? sender, EventArgs e)
    {
        _panic = !_panic;
        if (_panicMenuItem != null) _panicMenuItem.Checked = _panic;
        // Each refresh is guarded separately, so a failure in one still lets the other and the
        // title update run.
        try { ApplyCover(); } catch { }
        try { OfficerFeedCoverSync(); } catch { }
        UpdateTitle();
        // A null sender means the global hotkey called this, so the message names the hotkey
        // instead of the menu path.
        string again = sender == null ? _panicHotkeyName + " 를" : "보기 → 지금 바로 가리기를";
        FlashStatus(_panic ? $"🙈 화면을 치웠어요 — {again} 다시 누르면 보여요" : "화면을 다시 보여요");
    }

    void MenuEditDecoy_Click(object? sender, EventArgs e)
    {
        using var dlg = new DecoyEditDialog(_ui.DecoyText,
            "자리를 비울 때 가림막에 보일 메모예요. 빈 칸으로 두면 기본 메모로 돌아가요.");
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Blank or whitespace-only text restores the default memo. Non-blank text is stored as
        // typed, untrimmed.
        _ui.DecoyText = dlg.DecoyText.Trim().Length > 0 ? dlg.DecoyText : new UiSettings().DecoyText;
        SaveUi();
        foreach (var t in _tabs.Where(x => x.Covered && x.View != null)) PostTo(t, CoverJson(true));
        FlashStatus("가림막 메모를 바꿨어요");
    }

    /// <summary>전체 화면 — 테두리 없이 화면 가득, 다시 누르면 원래대로.</summary>
    void MenuFullScreen_Click(object? sender, EventArgs e)
    {
        if (!_full)
        {
            // The previous window state and border style are saved so the second press can restore
            // them exactly.
            _preWS = WindowState; _preBS = FormBorderStyle;
            _full = true;
            FormBorderStyle = FormBorderStyle.None;
            // 최대화 상태에서 테두리를 없애면 작업표시줄까지 덮지 않으므로 한 번 보통으로 돌렸다가
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            // The window is maximized after the border is removed, so the borderless window covers
            // the whole screen.
            WindowState = FormWindowState.Maximized;
            FlashStatus("전체 화면 — F11 로 돌아와요");
        }
        else
        {
            _full = false;
            // The border is restored before the window state, so a restore to Maximized lays out
            // with the border already back.
            FormBorderStyle = _preBS;
            WindowState = _preWS;
        }
    }

    // ───────────────────────────── 권한 ─────────────────────────────

    int PermIndex(TabInfo? t) => t == null ? -1 : Array.FindIndex(PermModes, m => m.Mode == t.Mode);

    void PermHeader_Click(object? sender, EventArgs e)
    {
        // 제목 줄(눌리지 않음) — 지금 권한만 다시 맞춘다
        RefreshPermChecks();
    }

    /// <summary>지금 탭의 권한을 i 번째로 — Claude 는 Shift+Tab 을 그만큼 눌러 돌린다.</summary>
    void SetPermMode(int i)
    {
        // An index outside PermModes is ignored.
        if (i < 0 || i >= PermModes.Length) return;
        var t = _cur;
        if (t == null) return;
        if (t.Pty == null || t.Agent != "claude") { FlashStatus("권한 순환은 Claude 탭에서만 돼요"); RefreshPermChecks(); return; }
        int from = PermIndex(t);
        // The number of Shift+Tab presses is the forward distance around the cycle. With PermCount
        // 4, going from mode 3 to mode 1 gives (1-3+4)%4 = 2 presses. With the current mode
        // unknown (-1), one press is sent.
        int steps = from < 0 ? 1 : (i - from + PermCount) % PermCount;
        if (steps == 0) { RefreshPermChecks(); return; }
        try { for (int k = 0; k < steps; k++) t.Pty.Write(ShiftTab); } catch { }
        // The presses are recorded as input time, the same as a keystroke.
        t.LastInputTick = Environment.TickCount64;
        // The mode is recorded by counting presses, not by reading the screen, so it is assumed
        // the presses landed.
        t.Mode = PermModes[i].Mode;
        RefreshPermChecks();
        SaveLayout();
        FlashStatus("'" + t.Name + "' 권한: " + PermModes[i].Label);
    }

    void MenuNextPermMode_Click(object? sender, EventArgs e)
    {
        int i = PermIndex(_cur);
        // Moves to the next mode around the cycle, and to mode 0 when the current mode is unknown.
        SetPermMode(i < 0 ? 0 : (i + 1) % PermCount);
    }

    void RefreshPermChecks()
    {
        int i = PermIndex(_cur);
        bool on = _cur?.Pty != null && _cur.Agent == "claude";
        foreach (var it in _modeItems)
        {
            // Each mode item's Tag holds its index, so only the item matching the current mode is
            // checked. All mode items are disabled unless the tab is a running Claude tab.
            it.Checked = it.Tag is int idx && idx == i;
            it.Enabled = on;
        }
    }

    // ───────────────────────────── 창 ─────────────────────────────

    void StepSession(int dir)
    {
        var list = StripTabs.ToList();
        if (list.Count == 0) return;
        int i = _cur == null ? -1 : list.IndexOf(_cur);
        // The double modulo keeps a negative step in range. With 5 tabs, index 0 and dir -1 gives
        // ((-1)%5+5)%5 = 4, the last tab. With no current tab, it starts at the first tab.
        var next = list[((i < 0 ? 0 : i + dir) % list.Count + list.Count) % list.Count];
        SwitchTo(next.Id);
    }

    void MenuNextSession_Click(object? sender, EventArgs e) => StepSession(1);
    void MenuPrevSession_Click(object? sender, EventArgs e) => StepSession(-1);

    void MenuToggleLastSession_Click(object? sender, EventArgs e)
    {
        // Looked up by id, so a previous tab that has since closed is treated as absent.
        var last = _prevCurId == null ? null : _tabs.FirstOrDefault(x => x.Id == _prevCurId);
        if (last == null) { FlashStatus("직전 세션이 없어요"); return; }
        SwitchTo(last.Id);
    }

    /// <summary>n번째 세션으로 — 1~9 번 세션을 번호와 함께 펼쳐 고른다(Ctrl+1~9 와 같은 번호).</summary>
    void MenuNthSession_Click(object? sender, EventArgs e)
    {
        // Only the first nine strip tabs get numbered entries.
        var list = StripTabs.Take(9).ToList();
        if (list.Count == 0) { FlashStatus("세션이 없어요"); return; }
        var m = new ContextMenuStrip { Font = UiFontDpi() };
        for (int i = 0; i < list.Count; i++)
        {
            var t = list[i];
            // "&" makes the digit an access key. ShortcutKeyDisplayString only shows Ctrl+n beside
            // the entry and registers no key.
            var it = new ToolStripMenuItem($"&{i + 1}  {t.Name}", null, (_, _) => SwitchTo(t.Id)) { Checked = ReferenceEquals(t, _cur), ShortcutKeyDisplayString = "Ctrl+" + (i + 1) };
            m.Items.Add(it);
        }
        // Disposal is deferred with BeginInvoke so the menu is not disposed while its own Closed
        // event is still running.
        m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
        m.Show(this, PointToClient(Cursor.Position));
    }

    void MenuZoomTile_Click(object? sender, EventArgs e)
    {
        if (!_layoutActive || _cur == null) { FlashStatus("타일 확대는 배치 보기에서 돼요"); return; }
        // Pressing again on the zoomed tab un-zooms it. Pressing on another tab moves the zoom to
        // that tab.
        _zoom = ReferenceEquals(_zoom, _cur) ? null : _cur;
        RelayoutView();
        ScheduleTermFocus(_cur);
    }

    /// <summary>옆 타일로 — 배치 칸 순서(위→아래, 왼→오른)로 다음 타일에 초점.</summary>
    void MenuMoveTile_Click(object? sender, EventArgs e)
    {
        if (!_layoutActive) { FlashStatus("타일 이동은 배치 보기에서 돼요"); return; }
        // Tiles are tabs that are placed, not excluded, not detached and not role tabs, ordered by
        // row and then column.
        var tiles = _tabs.Where(x => x.Placed && !x.Excluded && x.Detached == null && !IsRoleTab(x)).OrderBy(x => x.Row).ThenBy(x => x.Col).ToList();
        if (tiles.Count == 0) return;
        int i = _cur == null ? -1 : tiles.IndexOf(_cur);
        // Wraps from the last tile to the first. A current tab that is not a tile (index -1) moves
        // to the first tile.
        var next = tiles[(i + 1) % tiles.Count];
        SetCur(next);
        _focused = next;
        RelayoutView();
        ScheduleTermFocus(next);
        ApplyCover();
    }

    void MenuCyclePreset_Click(object? sender, EventArgs e)
    {
        // Steps through the five presets in order and wraps from (1,1) back to (2,1). Grid view is
        // entered first if it is not already showing.
        _presetIdx = (_presetIdx + 1) % LayoutPresets.Length;
        var (c, r) = LayoutPresets[_presetIdx];
        if (!_layoutActive) EnterGridView();
        SetGrid(c, r);
        FlashStatus($"레이아웃 {c}×{r}");
    }

    void MenuRememberWindow_Click(object? sender, EventArgs e)
    {
        try
        {
            // When the window is minimized or maximized, RestoreBounds gives the normal-size
            // rectangle, so that rectangle is what gets saved.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Directory.CreateDirectory(Program.LocalDir);
            // The file holds, for example, "100,80,1200,800,1", where the last 1 means the window
            // was maximized.
            File.WriteAllText(WindowMarkFile, string.Join(",", b.X, b.Y, b.Width, b.Height, WindowState == FormWindowState.Maximized ? 1 : 0));
            FlashStatus("지금 창 위치·크기를 기억했어요");
        }
        catch (Exception ex) { FlashStatus("기억하지 못했어요: " + ex.Message); }
    }

    void MenuRestoreWindow_Click(object? sender, EventArgs e)
    {
        try
        {
            // Malformed content makes int.Parse throw, which the catch reports. Fewer than four
            // numbers counts as nothing saved.
            var v = File.Exists(WindowMarkFile) ? File.ReadAllText(WindowMarkFile).Split(',').Select(int.Parse).ToArray() : null;
            if (v == null || v.Length < 4) { FlashStatus("기억해 둔 위치가 없어요 — 먼저 '현재 창 위치·크기 기억'"); return; }
            // The window is set to Normal before Bounds so the rectangle applies to the normal
            // window. It is maximized afterwards only if the fifth value is 1.
            WindowState = FormWindowState.Normal;
            // Width and height are raised to MinimumSize if smaller. Position is used as stored.
            Bounds = new Rectangle(v[0], v[1], Math.Max(MinimumSize.Width, v[2]), Math.Max(MinimumSize.Height, v[3]));
            if (v.Length > 4 && v[4] == 1) WindowState = FormWindowState.Maximized;
            SaveWindow();
        }
        catch (Exception ex) { FlashStatus("되돌리지 못했어요: " + ex.Message); }
    }

    // ───────────────────────────── 도움말 ─────────────────────────────

    void MenuGuide_Click(object? sender, EventArgs e) => ShowAppHelp();

    void MenuLicense_Click(object? sender, EventArgs e)
    {
        using (var dlg = new LicenseDialog(RealDpi())) dlg.ShowDialog(this);
        RefreshProBadges();
        ApplyUsageMeter();
    }

    void MenuAbout_Click(object? sender, EventArgs e)
    {
        // Pro shows its expiry as a local date when there is one. Otherwise the plan reads "무료".
        var plan = License.IsPro ? "Pro" + (License.ExpiresAt is { } x ? $" (~{x.ToLocalTime():yyyy-MM-dd})" : "") : "무료";
        MessageBox.Show(this, $"메모 터미널 v{AppVer}\n\n라이선스: {plan}\n기기: {PcNick()}\n설정 폴더: {Program.LocalDir}",
            "메모 정보", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>처음 사용 안내 — 단축키와 기능.</summary>
    void ShowAppHelp()
    {
        var f = ToolForm("처음 사용 안내", 720, 560);
        var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.None };
        box.Text = string.Join("\r\n", new[]
        {
            "메모 터미널 — AI 코딩 에이전트(Claude·Codex 등)를 탭마다 띄우는 터미널이에요.",
            "",
            "■ 세션",
            "  Ctrl+T  새 탭 (claude · codex · gemini · 사용자 명령 · 미리보기 · 웹)",
            "  Ctrl+W  탭 닫기 (대화 기록은 남아요)        F2  이름 바꾸기",
            "  Ctrl+Shift+D  같은 폴더로 세션 복제",
            "  Ctrl+Tab / Ctrl+Shift+Tab  다음·이전 세션    Ctrl+0  직전 세션    Ctrl+1~9  n번째 세션",
            "",
            "■ 입력",
            "  Ctrl+Shift+E  큰 입력창        Ctrl+Alt+X 또는 F4  말하기(음성 입력)",
            "  Ctrl+Shift+K  명령 팔레트 — 모든 메뉴와 탭을 이름으로 찾기",
            "  Ctrl+Shift+F  지난 대화 검색 — 골라서 그 대화를 이어 열기",
            "  그림은 탭에서 Ctrl+V, 파일은 탭에 끌어 놓기",
            "",
            "■ 화면",
            "  ▦ 배치 — 여러 세션을 한 화면에 (Alt+Z 타일 확대, Alt+방향키 옆 타일, Ctrl+Shift+L 프리셋)",
            "  Ctrl+Shift+P  미리보기 칸 — 세션 폴더의 파일과 웹 페이지",
            "  F11  전체 화면        Ctrl+ + / Ctrl+ -  글꼴 크게·작게",
            "  포커스를 잃으면 가리기 · 지금 바로 가리기(Ctrl+Alt+H) · 가림막 메모",
            "",
            "■ 함께 일하기",
            "  👑 대장실(Ctrl+Shift+B) — 세션 한눈에, 사령관·중대장 역할 세션",
            "  팀 만들기 — 작업 → 검토 → 보고",
            "  ⏰ 예약 작업 · 여러 세션에 보내기 · 나중에 보내기",
            "  🧠 지식 지도(Ctrl+Shift+G) — 자료 폴더·지난 작업을 엮어 본문까지 찾기 (Pro)",
            "  다른 PC 세션 열기 · 이 PC 세션 내주기 (Tailscale)",
            "",
            "닫기 버튼은 창을 내릴 뿐 세션은 계속 돌아요. 완전히 끝내려면 파일 → 끝내기.",
        });
        f.Controls.Add(box);
        // Shown modeless, so the guide can stay open beside the main window.
        f.Show(this);
    }

    // ───────────────────────────── 메뉴 배관 ─────────────────────────────

    /// <summary>메뉴를 열 때마다 Pro 표식과 체크를 지금 상태로.</summary>
    void Menu_MenuActivate(object? sender, EventArgs e)
    {
        // Runs each time the menu bar is activated, so checks and Pro badges reflect any change
        // made since the last open.
        RefreshProBadges();
        if (_coverMenuItem != null) _coverMenuItem.Checked = _coverEnabled;
        if (_notifyMenuItem != null) _notifyMenuItem.Checked = _ui.NotifyDone;
        if (_trayMenuItem != null) _trayMenuItem.Checked = _ui.CloseToTray;
        if (_decoyMenuItem != null) _decoyMenuItem.Checked = _ui.DecoyEnabled;
        if (_panicMenuItem != null) _panicMenuItem.Checked = _panic;
        RefreshPermChecks();
        RefreshCmdMenu();
    }

    void ViewMenu_DropDownOpening(object? sender, EventArgs e)
    {
        if (_pvMenuItem != null) _pvMenuItem.Checked = PvIsOpen;
        if (_switcherMenuItem != null) _switcherMenuItem.Checked = _ui.SwitcherOn;
        if (_startupMenuItem != null) _startupMenuItem.Checked = _ui.WinStartup;
        if (_usageMenuItem != null) _usageMenuItem.Checked = UsageMeterOn;
        if (_panicMenuItem != null) _panicMenuItem.Checked = _panic;
        if (_remoteMenuItem != null)
        {
            // The remote-view item is enabled only on remote tabs, and is checked from that tab's
            // current web state.
            _remoteMenuItem.Enabled = _cur?.Agent == "remote";
            _remoteMenuItem.Checked = _cur?.RvWebOn ?? false;
        }
        RefreshCmdMenu();
    }

    void WorkspaceMenu_DropDownOpening(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem m) RebuildWorkspaceMenu(m);
    }

    static IEnumerable<string> WorkspaceNames()
    {
        try
        {
            // A missing folder means no workspaces. Any listing error also yields an empty list.
            if (!Directory.Exists(WorkspaceDir)) return Array.Empty<string>();
            // Names are file names without ".json", sorted case-insensitively in the current
            // culture.
            return Directory.GetFiles(WorkspaceDir, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList()!;
        }
        catch { return Array.Empty<string>(); }
    }

    static string WorkspaceFile(string name)
    {
        // Characters not allowed in file names are removed, then the name is trimmed, so "a:b" and
        // "ab" map to the same file.
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch.ToString(), "");
        return Path.Combine(WorkspaceDir, name.Trim() + ".json");
    }

    /// <summary>워크스페이스 메뉴 — 지금 배치를 이름 붙여 저장(Pro), 저장한 것 열기·지우기.</summary>
    void RebuildWorkspaceMenu(ToolStripMenuItem m)
    {
        // The submenu is rebuilt on every open, so a save or delete shows up the next time it
        // opens.
        m.DropDownItems.Clear();
        // 열 때마다 새로 만드므로 ProItem(표식 목록에 쌓임) 대신 지금 표식을 붙인다
        m.DropDownItems.Add(Item(Pro.Label("지금 배치를 워크스페이스로 저장…"), (_, _) => SaveWorkspaceFlow(), Keys.None));
        var names = WorkspaceNames().ToList();
        if (names.Count == 0)
        {
            m.DropDownItems.Add(new ToolStripMenuItem("(저장한 워크스페이스 없음)") { Enabled = false });
            return;
        }
        m.DropDownItems.Add(Sep());
        foreach (var name in names)
        {
            // Open entries carry the Pro label too. OpenWorkspace itself runs the Pro gate.
            m.DropDownItems.Add(Item(Pro.Label("📂 " + name), (_, _) => OpenWorkspace(name), Keys.None));
        }
        var del = new ToolStripMenuItem("지우기");
        foreach (var name in names)
        {
            del.DropDownItems.Add(Item(name, (_, _) =>
            {
                // Deletion asks first. A failed delete is silent and the entry stays until the
                // next rebuild finds the file again.
                if (MessageBox.Show(this, $"워크스페이스 '{name}' 을 지울까요? (열린 탭은 그대로)", "워크스페이스", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
                try { File.Delete(WorkspaceFile(name)); } catch { }
            }, Keys.None));
        }
        m.DropDownItems.Add(Sep());
        m.DropDownItems.Add(del);
    }

    void SaveWorkspaceFlow()
    {
        if (!Pro.Gate(this, "워크스페이스", "배치를 이름 붙여 저장하고 한 번에 복원해요.", RealDpi())) return;
        RefreshProBadges();
        var name = AskText("워크스페이스 저장", "이름 (같은 이름이면 덮어써요):", "")?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // The grid size and every tab except role tabs and "boss" tabs are saved, including
        // placement, session id, agent and preview state.
        var dto = new WorkspaceDto
        {
            Cols = _gridCols, Rows = _gridRows,
            Panes = _tabs.Where(t => !IsRoleTab(t) && t.Agent != "boss").Select(t => new PaneDto
            {
                Col = t.Col, Row = t.Row, ColSpan = t.ColSpan, RowSpan = t.RowSpan, Pinned = t.Pinned, Unplaced = !t.Placed, Excluded = t.Excluded,
                Name = t.Name, Mode = t.Mode, Remote = t.Remote, SessionId = t.SessionId, WorkDir = t.WorkDir,
                Agent = t.Agent, Custom = t.Custom, PvTarget = t.PvTarget, PvOpen = t.PvOpen, PvRatio = t.PvRatio,
            }).ToList(),
        };
        try
        {
            Directory.CreateDirectory(WorkspaceDir);
            // Indented UTF-8 without a BOM. An existing file with the same cleaned name is
            // overwritten.
            File.WriteAllText(WorkspaceFile(name!), JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }), new System.Text.UTF8Encoding(false));
            FlashStatus($"워크스페이스 '{name}' 저장 — 탭 {dto.Panes.Count}개");
        }
        catch (Exception ex) { FlashStatus("워크스페이스 저장 실패: " + ex.Message); }
    }

    /// <summary>저장한 워크스페이스를 연다(--workspace 이름도 여기로) — 이미 열린 세션은 다시 열지 않는다.</summary>
    void OpenWorkspace(string name)
    {
        if (!Pro.Gate(this, "워크스페이스", "배치를 이름 붙여 저장하고 한 번에 복원해요.", RealDpi()))
        {
            // When the gate refuses and nothing is open yet, the ordinary saved layout is restored
            // so the window does not start empty.
            if (_tabs.Count == 0) RestoreLayout();
            return;
        }
        WorkspaceDto? dto = null;
        // A missing file and unreadable JSON both leave dto null, which is reported below.
        try { var p = WorkspaceFile(name); if (File.Exists(p)) dto = JsonSerializer.Deserialize<WorkspaceDto>(File.ReadAllText(p)); }
        catch { }
        if (dto == null)
        {
            FlashStatus($"워크스페이스 '{name}' 이 없어요");
            if (_tabs.Count == 0) RestoreLayout();
            return;
        }
        // Grid size is clamped to 1 through 16 in each direction.
        _gridCols = Math.Max(1, Math.Min(16, dto.Cols));
        _gridRows = Math.Max(1, Math.Min(16, dto.Rows));
        TabInfo? first = null;
        foreach (var p in dto.Panes)
        {
            // An already open tab is reused when its session id matches. A pane with an empty
            // session id always opens a new tab.
            var open = p.SessionId.Length > 0 ? _tabs.FirstOrDefault(x => x.SessionId == p.SessionId) : null;
            var t = open ?? OpenPane(p);
            if (t == null) continue;
            // A reused tab only takes the saved position, span and placement flags. Spans are
            // raised to at least 1.
            if (open != null) { t.Col = p.Col; t.Row = p.Row; t.ColSpan = Math.Max(1, p.ColSpan); t.RowSpan = Math.Max(1, p.RowSpan); t.Placed = !p.Unplaced; t.Excluded = p.Excluded; }
            first ??= t;
        }
        _layoutLoaded = true;
        // Grid view opens when any pane is placed and not excluded. Otherwise the first opened or
        // reused tab is shown.
        if (dto.Panes.Any(p => !p.Unplaced && !p.Excluded)) EnterGridView();
        else if (first != null) SwitchTo(first.Id);
        RebuildTabStrip();
        SaveLayout();
        FlashStatus($"워크스페이스 '{name}' 을 열었어요");
    }

    void ModelMenu_DropDownOpening(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem m) FillModelMenu(m);
    }

    /// <summary>모델 메뉴 — 지금 탭이 Codex 면 CodexModels, 아니면 Claude 모델. 고르면 그 탭에 /model.</summary>
    void FillModelMenu(ToolStripMenuItem m)
    {
        m.DropDownItems.Clear();
        _modelItems.Clear();
        var t = _cur;
        bool cx = t != null && IsCxAgent(t.Agent);
        var list = cx ? CodexModels : ClaudeModels;
        // The check follows the tab's own model when set, else the app default for that agent
        // family.
        var cur = t?.Model is { Length: > 0 } tm ? tm : cx ? _defaultCodexModel : _defaultModel;
        m.DropDownItems.Add(new ToolStripMenuItem(cx ? "Codex 모델 (이 탭)" : "Claude 모델 (이 탭)") { Enabled = false });
        m.DropDownItems.Add(Sep());
        foreach (var (id, label) in list)
        {
            var it = Item(label, (_, _) => SetTabModel(id), Keys.None);
            it.Checked = string.Equals(cur, id, StringComparison.OrdinalIgnoreCase);
            // Model items are enabled only on a running Codex or Claude tab.
            it.Enabled = t?.Pty != null && (cx || t.Agent == "claude");
            // The items are remembered so SetTabModel can move the check mark without rebuilding
            // the menu.
            _modelItems.Add((it, id));
            m.DropDownItems.Add(it);
        }
    }

    void SetTabModel(string id)
    {
        var t = TermTab("모델 바꾸기");
        if (t == null) return;
        // /model is typed into the session and t.Model is recorded right away, without waiting for
        // the agent to confirm.
        SendToConPty(t, "/model " + id + "\r");
        t.Model = id;
        foreach (var (it, mid) in _modelItems) it.Checked = mid == id;
        SaveLayout();
        FlashStatus("'" + t.Name + "' 모델: " + id);
    }

    // ───────────────────────────── 위 막대 ─────────────────────────────

    /// <summary>미리보기 칸 켜고 끄기(위 막대 ◧ · 보기 메뉴).</summary>
    void PreviewModeFlow(TabInfo? t)
    {
        PvSetOpen(!PvIsOpen, t);
        if (_pvMenuItem != null) _pvMenuItem.Checked = PvIsOpen;
    }

    void CmdSearchFlow() => CommandPaletteFlow();

    /// <summary>중대장 서랍 열기·닫기.</summary>
    void ShowOfficerPane(bool open)
    {
        // Nothing happens when the drawer is already in the requested state.
        if (open == OfficerSideOpen) return;
        if (open) ToggleOfficerSide();
        else HideOfficerSide();
    }

    /// <summary>중대장·사령관 탭이 있는지 다시 보고 위 막대(와 메뉴)의 역할 단추를 맞춘다.</summary>
    void RefreshRoleButtons()
    {
        // Both flags are recomputed from the full tab list, so closing the last officer or
        // commander tab hides its button.
        _offHas = _tabs.Any(IsOfficerTab);
        _cmdHas = _tabs.Any(IsCommanderTab);
        if (_offBtn != null) _offBtn.Visible = _offHas;
        if (_cmdBtn != null) _cmdBtn.Visible = _cmdHas;
        RefreshTopRoleButtons();
    }
}
