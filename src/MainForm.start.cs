using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace memo_terminal;

// 시작과 창: 설정 읽기·쓰기, 디자인, 창 위치, 트레이, 앞으로 부르기 신호, 포커스 감시, 전역 단축키,
// 시작 때 켜는 것들(InitApp), Claude 설정 파일과 훅, 여러 파일이 부르는 작은 도우미들.
sealed partial class MainForm
{
    const string AppName = "메모";
    /// <summary>폼의 풍선 도움말 — SetTip 확장도 이것을 쓴다.</summary>
    internal readonly ToolTip FormTip = new() { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 150 };

    FormWindowState _preMinState = FormWindowState.Normal;   // 최소화 직전 상태(트레이에서 되살릴 때)
    bool _showRestored;                                        // 숨긴 뒤 다시 보일 때 최소화를 풀고 보일지
    bool _winHooked, _editBarHooked, _updDlgOpen;
    bool _activationSeen;                                      // WinForms 가 활성화를 알려 준 적이 있나(창 관리자 없는 X 에선 없다)
    ManualResetEvent? _showStop;
    static readonly int SelfPid = Process.GetCurrentProcess().Id;

    // ═════════════════════════════ 작은 도우미 ═════════════════════════════

    /// <summary>환경 변수의 정수 값. 없거나 숫자가 아니면 def.</summary>
    static int EnvInt(string name, int def)
        => int.TryParse(Environment.GetEnvironmentVariable(name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : def;

    /// <summary>"#rgb", "#rrggbb", "#aarrggbb"(# 없어도 됨) → 색. 읽지 못하면 Color.Empty.</summary>
    internal static Color Hx(string hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
        if (h.Length == 6) h = "FF" + h;
        return h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Color.FromArgb(unchecked((int)v)) : Color.Empty;
    }

    /// <summary>지난 때는 "3분 전", 올 때는 "3분 뒤". 1분 안은 "방금"/"곧", 일주일 넘으면 날짜. null 이면 "—".</summary>
    static string FmtAgo(DateTime? when)
    {
        if (when is not DateTime w) return "—";
        if (w.Kind == DateTimeKind.Utc) w = w.ToLocalTime();
        var now = DateTime.Now;
        var d = now - w;
        bool future = d < TimeSpan.Zero;
        if (future) d = d.Negate() + TimeSpan.FromSeconds(30);   // 29분 59초 뒤 → "30분 뒤"
        string amount;
        if (d.TotalSeconds < 60) return future ? "곧" : "방금";
        if (d.TotalMinutes < 60) amount = (int)d.TotalMinutes + "분";
        else if (d.TotalHours < 24) amount = (int)d.TotalHours + "시간";
        else if (d.TotalDays < 7) amount = (int)d.TotalDays + "일";
        else return w.ToString(w.Year == now.Year ? "M월 d일" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return amount + (future ? " 뒤" : " 전");
    }

    /// <summary>메뉴 글의 단축 표시(&amp;)를 뺀다: "파일(&amp;F)" → "파일", "A &amp;&amp; B" → "A &amp; B". 탭 뒤(단축키 글)도 뺀다.</summary>
    static string CleanAmp(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var s = text!;
        int tab = s.IndexOf('\t');
        if (tab >= 0) s = s[..tab];
        s = Regex.Replace(s, @"\s*\(&[^)]\)", "");
        return s.Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&").Trim();
    }

    /// <summary>이름 비교용으로 정리: 단축 표시·그림 글자·기호를 빼고 공백을 하나로. "⭐ 사령관!" → "사령관".</summary>
    static string PlainName(string? name)
    {
        var sb = new StringBuilder();
        foreach (var ch in CleanAmp(name))
            if (char.IsLetterOrDigit(ch) || ch is ' ' or '_' or '-' or '.') sb.Append(ch);
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>96 DPI 기준 크기를 이 창의 배율로(Sc 와 같음).</summary>
    int Dp(int v) => Sc(v);

    /// <summary>파일·폴더·주소를 시스템 기본 프로그램으로 연다(리눅스의 Mono 에선 xdg-open).</summary>
    bool ShellOpen(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            FlashStatus("열지 못했어요: " + ex.Message);
            return false;
        }
    }

    /// <summary>claude 실행에 --append-system-prompt 로 보탤 글 — 앱의 언어 규칙(없으면 null).</summary>
    static string? AppendPrompt()
    {
        var rule = KoreanRule();
        return string.IsNullOrWhiteSpace(rule) ? null : rule;
    }

    /// <summary>상태줄에 잠깐(4초) 알림을 띄운다. 빈 글이면 알림을 지우고 탭 상태로 돌아간다. 어느 스레드에서 불러도 된다.</summary>
    void FlashStatus(string msg)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => FlashStatus(msg))); } catch { }
            return;
        }
        msg ??= "";
        _lastStateText = null;
        if (msg.Length == 0)
        {
            _flashUntil = 0;
            UpdateStateLabel(_cur);
            return;
        }
        _flashUntil = Environment.TickCount64 + 4000;
        _stateLbl.Text = msg;
        _stateLbl.ForeColor = _design.Dark ? _design.TabText : C(32, 36, 42);
        if (_toastLog)
        {
            try { File.AppendAllText(Path.Combine(Program.LocalDir, "toast.log"), $"{DateTime.Now:s} {msg}\n", new UTF8Encoding(false)); }
            catch { }
        }
    }

    /// <summary>작업표시줄 단추를 깜빡인다 — 창이 앞으로 올 때까지.</summary>
    void FlashTaskbar()
    {
        if (!IsHandleCreated) return;
        try
        {
            var fi = new FLASHWINFO
            {
                cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = Handle,
                dwFlags = 0x2 | 0xC,   // FLASHW_TRAY | FLASHW_TIMERNOFG
                uCount = 3, dwTimeout = 0,
            };
            FlashWindowEx(ref fi);
        }
        catch { }
    }

    /// <summary>상태줄 왼쪽을 탭의 상태로(지금 탭일 때만). 알림(FlashStatus)이 떠 있는 동안은 그대로 둔다.</summary>
    void UpdateStateLabel(TabInfo? t = null)
    {
        if (IsDisposed || InvokeRequired) return;
        t ??= _cur;
        if (t != null && t != _cur) return;
        if (Environment.TickCount64 < _flashUntil) return;
        string text; Color col;
        if (t == null) { text = _tabs.Count == 0 ? "세션 없음" : ""; col = C(154, 160, 166); }
        else
        {
            string where = t.Name + "  ·  " + (t.Agent is "preview" or "web" ? "웹" : AgentWord(AgentOf(t)));
            if (t.Agent is "preview" or "web") { text = "🌐 " + where; col = C(112, 116, 122); }
            else switch (RemoteState(t))
            {
                case "busy": text = "● 일하는 중 — " + where; col = C(196, 126, 14); break;
                case "needs-approval": text = "⚠ 허락을 기다려요 — " + where; col = C(196, 43, 28); break;
                case "stopped": text = "○ 꺼짐 — " + where; col = C(154, 160, 166); break;
                default: text = "● 입력 대기 — " + where; col = C(46, 125, 50); break;
            }
        }
        if (text == _lastStateText && col == _lastStateColor) return;
        _lastStateText = text; _lastStateColor = col;
        _stateLbl.Text = text;
        _stateLbl.ForeColor = col;
    }

    /// <summary>창 제목("탭 이름 - 메모")과 트레이 풍선 글을 지금 탭·세션 수에 맞춘다. 화면 치우기 중엔 "메모"만.</summary>
    void UpdateTitle()
    {
        if (IsDisposed) return;
        var title = _panic || _cur == null || string.IsNullOrWhiteSpace(_cur.Name) ? AppName : _cur.Name + " - " + AppName;
        if (Text != title) Text = title;
        int busy = _tabs.Count(x => x.Pty != null && RemoteState(x) == "busy");
        var tray = _tabs.Count == 0 ? AppName : $"{AppName} — 세션 {_tabs.Count}개" + (busy > 0 ? $" · 일하는 중 {busy}" : "");
        if (tray.Length > 63) tray = tray[..63];   // NotifyIcon.Text 는 63자까지
        _trayText = tray;
        if (_tray != null && _tray.Text != tray) { try { _tray.Text = tray; } catch { } }
    }

    // ═════════════════════════════ 설정(ui.json) ═════════════════════════════

    static string UiPath => Path.Combine(Program.LocalDir, "ui.json");
    static readonly JsonSerializerOptions UiJson = new()
    {
        PropertyNameCaseInsensitive = true, WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
    };

    /// <summary>UiSettings 를 읽는다. 없으면(처음 실행)·못 읽으면 기본값.</summary>
    void LoadUi()
    {
        _ui = new UiSettings();
        try
        {
            if (!File.Exists(UiPath)) _firstRun = true;
            else _ui = JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(UiPath), UiJson) ?? new UiSettings();
        }
        catch { }
        _ui.FontByMonitor ??= new();
        _ui.Design ??= DesignConstants.Default.Id;
        if (_ui.FontSize is < 6 or > 48) _ui.FontSize = 12;
        _fsize = _ui.FontSize;
    }

    /// <summary>UiSettings 를 ui.json 에 쓴다.</summary>
    void SaveUi()
    {
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            File.WriteAllText(UiPath, JsonSerializer.Serialize(_ui, UiJson), new UTF8Encoding(false));
        }
        catch { }
    }

    void SaveSettings() => SaveUi();

    // ── 붙여넣기 스풀: LocalDir\paste 의 image-N.png 등(N = ++_pasteSeq) ──
    static string PasteSpoolDir => Path.Combine(Program.LocalDir, "paste");

    /// <summary>스풀 폴더 파일 이름의 가장 큰 번호(…-N.확장자, 없으면 0) — 다시 켜도 번호가 겹치지 않게.</summary>
    static int ScanPasteSeq()
    {
        int max = 0;
        try
        {
            if (!Directory.Exists(PasteSpoolDir)) return 0;
            foreach (var f in Directory.GetFiles(PasteSpoolDir))
            {
                var m = Regex.Match(Path.GetFileNameWithoutExtension(f), @"-(\d+)$");
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > max) max = n;
            }
        }
        catch { }
        return max;
    }

    // ═════════════════════════════ Claude 설정 파일과 훅 ═════════════════════════════

    /// <summary>
    /// claude 를 띄울 때 --settings 로 주는 파일(Program.ClaudeSettingsPath)에 훅을 넣는다. 세션이 일을 받고(UserPromptSubmit),
    /// 도구를 쓰고(PostToolUse), 허락을 묻고(Notification), 끝내고(Stop), 새로 시작할 때(SessionStart) 그 JSON 을
    /// 로컬 훅 서버(_hookPort)의 /hook?e=이벤트 로 보낸다 — 서버는 그것을 HandleHookRequest 로 넘긴다.
    /// Program 이 먼저 쓴 다른 항목(theme 등)은 그대로 둔다. 훅 서버가 없으면(포트 0) 훅을 뺀다.
    /// </summary>
    void WriteClaudeSettings()
    {
        try
        {
            var path = Program.ClaudeSettingsPath;
            JsonObject root;
            try { root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject(); }
            catch { root = new JsonObject(); }
            if (_hookPort > 0)
            {
                var hooks = new JsonObject();
                foreach (var (ev, matcher) in new[] { ("SessionStart", (string?)null), ("UserPromptSubmit", null), ("PostToolUse", "*"), ("Notification", null), ("Stop", null) })
                {
                    var group = new JsonObject();
                    if (matcher != null) group["matcher"] = matcher;
                    group["hooks"] = new JsonArray(new JsonObject { ["type"] = "command", ["command"] = HookCommand(ev), ["timeout"] = 5 });
                    hooks[ev] = new JsonArray(group);
                }
                root["hooks"] = hooks;
            }
            else root.Remove("hooks");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>훅 명령 한 줄: 훅 입력(JSON, 표준입력)을 그대로 훅 서버에 POST. 답은 버린다(UserPromptSubmit 의 출력은 대화에 붙으므로).</summary>
    string HookCommand(string ev)
    {
        bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var token = string.IsNullOrEmpty(_pvToken) ? "" : $" -H \"X-Pv-Token: {_pvToken}\"";
        return $"{(win ? "curl.exe" : "curl")} -s -m 3 -o {(win ? "NUL" : "/dev/null")} -X POST -H \"Content-Type: application/json\"{token}"
             + $" --data-binary @- \"http://127.0.0.1:{_hookPort}/hook?e={ev}\"";
    }

    /// <summary>
    /// 훅 서버가 부른다: path 가 "/hook?e=이벤트" 면 처리하고 true(답은 빈 200/204 면 된다), 아니면 false.
    /// Claude 훅 입력 JSON 은 질의에 이어 붙어 와서 path 에서 꺼낸다.
    /// callerPid 는 요청을 보낸 프로세스(모르면 0). 어느 스레드에서 불러도 된다.
    /// </summary>
    internal bool HandleHookRequest(string path, int callerPid = 0)
    {
        int q = path.IndexOf('?');
        if ((q < 0 ? path : path[..q]).TrimEnd('/') != "/hook") return false;
        var query = q < 0 ? "" : path[(q + 1)..];
        int a = query.IndexOf('{'), b = query.LastIndexOf('}');
        string body = "";
        if (a >= 0 && b > a) { body = query.Substring(a, b - a + 1); query = query[..a]; }
        var ev = System.Web.HttpUtility.ParseQueryString(query)["e"] ?? "";
        OnClaudeHook(ev, body, callerPid);
        return true;
    }

    /// <summary>
    /// Claude 훅 하나를 탭 상태에 반영한다: HookSeen, HookState(1 일하는 중 · 2 차례 끝/입력 대기 · 3 허락 대기), HookTick.
    /// 탭은 세션 id → 보낸 프로세스(탭 PTY 의 자손) → (프로세스를 모를 때만) 같은 폴더의 하나뿐인 Claude 탭 순으로 찾는다.
    /// 세션 id 가 바뀌었으면(/clear 등) 탭의 SessionId 를 새 것으로, 옛 것은 PrevSessionIds 에 둔다.
    /// </summary>
    internal void OnClaudeHook(string ev, string body, int callerPid = 0)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => OnClaudeHook(ev, body, callerPid))); } catch { }
            return;
        }
        string sid = "", cwd = "", ntype = "", nmsg = "";
        try
        {
            using var d = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            string S(string k) => d.RootElement.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            sid = S("session_id"); cwd = S("cwd"); ntype = S("notification_type"); nmsg = S("message");
            if (ev.Length == 0) ev = S("hook_event_name");
        }
        catch { }
        var t = HookTab(sid, callerPid, cwd);
        if (t == null) return;
        if (sid.Length > 0 && !sid.Equals(t.SessionId, StringComparison.OrdinalIgnoreCase))
        {
            SetSessionId(t, sid);
            SaveLayoutSoon();
        }
        int was = t.HookState;
        int st = ev switch
        {
            "UserPromptSubmit" or "PostToolUse" or "PreToolUse" => 1,
            "Stop" or "SessionStart" => 2,
            "Notification" => ntype == "permission_prompt" || (ntype.Length == 0 && nmsg.Contains("permission", StringComparison.OrdinalIgnoreCase)) ? 3
                : ntype == "idle_prompt" ? 2 : was,
            _ => was,
        };
        t.HookSeen = true;
        t.HookState = st;
        t.HookTick = Environment.TickCount64;
        if (t.Item != null && t.Item.Busy != (st == 1)) { t.Item.Busy = st == 1; _tabStrip.Invalidate(); }
        UpdateStateLabel(t);
        if (ev == "Stop" && was is 1 or 3) ClaudeTurnDone(t);
        if (ev == "Stop" && IsCommanderTab(t)) _ = CommanderTurnEnded(t.SessionId);
    }

    TabInfo? HookTab(string sid, int pid, string cwd)
    {
        var claude = _tabs.Where(x => AgentOf(x) == "claude").ToList();
        if (sid.Length > 0 && claude.FirstOrDefault(x => x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase)) is { } bySid) return bySid;
        if (pid > 0)
            return claude.FirstOrDefault(x => x.Pty is ConPtySession p && p.ProcessId > 0 && (p.ProcessId == pid || IsDescendantOf(pid, p.ProcessId)));
        if (cwd.Length == 0) return null;
        var same = claude.Where(x => x.Pty != null && x.WorkDir.Length > 0 && SameDir(x.WorkDir, cwd)).ToList();
        return same.Count == 1 ? same[0] : null;
    }

    /// <summary>Claude 탭이 차례를 끝냈을 때 — 보고 있지 않던 탭이면 표시하고 알린다(Codex 의 NotifyCodexCompleted 와 같은 규칙).</summary>
    void ClaudeTurnDone(TabInfo t)
    {
        if (IsRoleDir(t.WorkDir)) return;
        bool seen = (_appActive && !_layoutActive && t == _cur) || (t.Detached is Form f && Form.ActiveForm == f);
        if (seen) return;
        t.Alert = true;
        _tabStrip.Invalidate();
        if (!_ui.NotifyDone) return;
        FlashStatus("'" + t.Name + "' 응답 완료");
        if (!_appActive) FlashTaskbar();
        if (!Visible || WindowState == FormWindowState.Minimized)
            _tray?.ShowBalloonTip(2500, AppName, "'" + t.Name + "' 응답 완료 — 입력을 기다려요", ToolTipIcon.Info);
    }

    // ═════════════════════════════ 디자인 ═════════════════════════════

    /// <summary>고른 디자인(_design)을 창·메뉴·탭 띠·상태줄·본문·편집줄·탭마다의 주소 막대와 띠에 입힌다.</summary>
    void ApplyDesign()
    {
        var d = _design;
        SuspendLayout();
        try
        {
            BackColor = d.Window;
            _menu.BackColor = d.MenuBg;
            _menu.ForeColor = d.MenuFg;
            _menu.Renderer = d.Dark ? new DarkMenuRenderer() : new ToolStripProfessionalRenderer();
            void Paint(ToolStripItemCollection items)
            {
                foreach (ToolStripItem it in items)
                {
                    it.ForeColor = d.MenuFg;
                    if (it is ToolStripMenuItem mi && mi.HasDropDownItems)
                    {
                        mi.DropDown.BackColor = d.Dark ? d.MenuBg : SystemColors.Menu;
                        Paint(mi.DropDownItems);
                    }
                }
            }
            Paint(_menu.Items);
            _tabStrip.ApplyDesign(d);
            _statusBar.BackColor = d.StatusBg;
            _rightLbl.ForeColor = d.StatusRight;
            _content.BackColor = d.ContentBg;
            _emptyHint.BackColor = d.ContentBg;
            _emptyHint.ForeColor = d.Dark ? ControlPaint.Light(d.StatusRight) : C(112, 116, 122);
            _editBar.BackColor = d.EditBarBg;
            foreach (var c in EditBarControls())
            {
                c.ForeColor = d.EditBtnFg;
                if (c is Button b) { b.BackColor = d.EditBtnBg; b.FlatAppearance.BorderColor = d.BandLine; }
            }
            try
            {
                _usage.SetTheme(d.StatusBg, d.Dark ? d.TabText : C(60, 64, 72),
                    d.Dark ? ControlPaint.Light(d.StatusBg, 0.4f) : C(226, 229, 234), d.TabAccent);
            }
            catch { }
            var field = d.Dark ? ControlPaint.Light(d.MenuBg, 0.15f) : Color.White;
            foreach (var t in _tabs)
            {
                try { t.Bar?.Theme(d.Dark, d.EditBarBg, d.TabText, field); } catch { }
                t.Band?.Invalidate();
            }
            _switcher?.Theme(d.Dark);
            ApplyTopBar();
            // 터미널 바탕(스킨)도 디자인을 따라간다 — 어두운 디자인이면 어두운 터미널.
            var skin = DesignSkin.TryGetValue(d.Id, out var sk) ? sk : d.Dark ? "dark" : "light";
            if (_ui.Skin != skin) { _ui.Skin = skin; }
            foreach (var t in _tabs.Where(x => x.View != null && x.Pty != null))
                PostTo(t, JsonSerializer.Serialize(new { k = "skin", skin, dark = d.Dark }));
        }
        finally { ResumeLayout(true); }
        if (_lastStateText != null) { _lastStateText = null; UpdateStateLabel(_cur); }   // 처음(생성자)엔 "연결 중" 그대로
        Invalidate(true);
    }

    /// <summary>디자인을 고른다(메뉴·🎨 고르기 둘 다): 기억하고, 메뉴 체크를 옮기고, 입힌다.</summary>
    void SelectDesign(string id)
    {
        var d = Designs.FirstOrDefault(x => x.Id == id);
        if (d == null) return;
        _design = d;
        _ui.Design = id;
        SaveUi();
        for (int i = 0; i < _designItems.Count && i < Designs.Length; i++) _designItems[i].Checked = Designs[i].Id == id;
        ApplyDesign();
    }

    void ApplyDesignChoice(string id) => SelectDesign(id);

    // ── 레이아웃 편집 줄(레이아웃 편집 중에만 보인다): 가로·세로 칸 수와 끝내기 ──
    void BuildEditBar()
    {
        _editBar.Controls.Clear();
        _editBarDpi = RealDpi();
        var font = UiFontDpi();
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, BackColor = Color.Transparent,
            Padding = new Padding(Sc(8), Sc(5), Sc(8), 0), Margin = Padding.Empty,
        };
        Label Lbl(string text) => new() { Text = text, AutoSize = true, Font = font, UseMnemonic = false, Margin = new Padding(Sc(6), Sc(7), Sc(2), 0) };
        Button Btn(string text, string tip, Action act)
        {
            var b = new Button { Text = text, AutoSize = true, Font = font, FlatStyle = FlatStyle.Flat, UseMnemonic = false, Height = Sc(28),
                MinimumSize = new Size(Sc(30), Sc(28)), Margin = new Padding(Sc(2), Sc(1), Sc(2), 0), Cursor = Cursors.Hand, TabStop = false };
            b.FlatAppearance.BorderSize = 1;
            FormTip.SetToolTip(b, tip);
            b.Click += (_, _) => act();
            return b;
        }
        Label Val() => new() { AutoSize = false, Width = Sc(26), Height = Sc(26), TextAlign = ContentAlignment.MiddleCenter, Font = new Font(font, FontStyle.Bold), Margin = new Padding(0, Sc(2), 0, 0) };
        flow.Controls.Add(Lbl("✥ 레이아웃 편집 — 제목줄을 끌어 옮기고, 모서리를 끌어 크기를 바꿔요"));
        flow.Controls.Add(Lbl("   가로 칸"));
        flow.Controls.Add(Btn("−", "가로 칸 줄이기", () => SetGrid(_gridCols - 1, _gridRows)));
        flow.Controls.Add(_colVal = Val());
        flow.Controls.Add(Btn("+", "가로 칸 늘리기", () => SetGrid(_gridCols + 1, _gridRows)));
        flow.Controls.Add(Lbl("  세로 칸"));
        flow.Controls.Add(Btn("−", "세로 칸 줄이기", () => SetGrid(_gridCols, _gridRows - 1)));
        flow.Controls.Add(_rowVal = Val());
        flow.Controls.Add(Btn("+", "세로 칸 늘리기", () => SetGrid(_gridCols, _gridRows + 1)));
        flow.Controls.Add(Lbl("  "));
        flow.Controls.Add(Btn("✓ 편집 끝", "레이아웃 편집 끝내기", () => ToggleLayoutEdit()));
        _editBar.Controls.Add(flow);
        _editBar.Height = Sc(40);
        if (!_editBarHooked)
        {
            _editBarHooked = true;
            _editBar.VisibleChanged += (_, _) =>
            {
                if (!_editBar.Visible) return;
                if (RealDpi() != _editBarDpi) { BuildEditBar(); ApplyDesign(); }   // 다른 배율의 모니터로 옮겼으면 다시 짓는다
                RefreshEditBar();
            };
        }
        RefreshEditBar();
    }

    IEnumerable<Control> EditBarControls()
        => _editBar.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>());

    void RefreshEditBar()
    {
        if (_colVal != null) _colVal.Text = _gridCols.ToString(CultureInfo.InvariantCulture);
        if (_rowVal != null) _rowVal.Text = _gridRows.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>격자 칸 수를 바꾼다(가로 1~12, 세로 1~8) — 다시 배치하고 레이아웃을 저장.</summary>
    void SetGrid(int cols, int rows)
    {
        cols = Math.Max(1, Math.Min(12, cols));
        rows = Math.Max(1, Math.Min(8, rows));
        if (cols == _gridCols && rows == _gridRows) return;
        _gridCols = cols; _gridRows = rows;
        RefreshEditBar();
        RelayoutView();
        SaveLayout();
    }

    // ═════════════════════════════ 포커스: 이 앱이 앞에 있나 ═════════════════════════════

    /// <summary>
    /// 앞 창이 바뀔 때마다(SetWinEventHook, 창을 건 스레드의 메시지 루프로 온다) 이 앱이 앞인지 맞춘다.
    /// 훅이 오지 않는 환경(리눅스 대역 등)을 위해 0.7초마다 한 번 더 살핀다.
    /// </summary>
    void WatchForeground()
    {
        _fgProc = (hook, ev, hwnd, idObject, idChild, thread, time) =>
        {
            if (ev == EVENT_SYSTEM_FOREGROUND) SyncAppActive(hwnd);
        };
        try { _fgHook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, _fgProc, 0, 0, WINEVENT_OUTOFCONTEXT); }
        catch { _fgHook = IntPtr.Zero; }
        Activated += (_, _) => _activationSeen = true;
        _fgPoll = new System.Windows.Forms.Timer { Interval = 700 };
        _fgPoll.Tick += (_, _) => SyncAppActive(IntPtr.Zero);
        _fgPoll.Start();
    }

    /// <summary>
    /// hwnd(0 이면 지금 앞 창)가 이 앱의 창인지로 _appActive 를 맞춘다. 앞 창을 알 수 없으면(0 — 리눅스 대역 등)
    /// WinForms 가 활성화를 알려 온 적이 있을 때만 그 활성 폼으로 판단하고, 아니면 그대로 둔다(알 수 없음).
    /// 사람 입력 없이 앞으로 온 것(유령 활성)은 켜지 않고 표시만 해 둔다.
    /// </summary>
    void SyncAppActive(IntPtr hwnd)
    {
        if (IsDisposed || !IsHandleCreated) return;
        bool? known = null;
        try
        {
            if (hwnd == IntPtr.Zero) hwnd = GetForegroundWindow();
            if (hwnd != IntPtr.Zero) known = IsOurWindow(hwnd);
        }
        catch { }
        if (known == null && _activationSeen) known = Form.ActiveForm != null;
        if (known is not bool mine) return;
        if (mine == _appActive) { if (mine) _phantomFg = false; return; }
        if (mine && !HumanJustActed()) { _phantomFg = true; return; }
        SetAppActive(mine);
    }

    static bool IsOurWindow(IntPtr hwnd)
    {
        var root = GetAncestor(hwnd, GA_ROOTOWNER);
        if (root == IntPtr.Zero) root = hwnd;
        GetWindowThreadProcessId(root, out uint pid);
        if (pid == 0) GetWindowThreadProcessId(hwnd, out pid);
        return pid == (uint)SelfPid;
    }

    /// <summary>
    /// 방금(1.5초 안) 사람이 키보드·마우스를 썼나 — 창이 저절로 앞에 온 것과 사람이 불러온 것을 가른다.
    /// 시스템이 마지막 입력 시각을 알려 주지 않으면 판단을 미루고 참.
    /// </summary>
    bool HumanJustActed()
    {
        long now = Environment.TickCount64;
        if (now - _lastSwitchInput < 1500 || now - _lastOwnClick < 1500 || now - _lastAnyKey < 1500) return true;
        try
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref li)) return true;
            return unchecked((uint)(Environment.TickCount - (int)li.dwTime)) < 1500u;
        }
        catch { return true; }
    }

    /// <summary>앱이 앞에 왔다/갔다: 가림(cover)·중대장 답 모음 가림을 다시 맞추고, 상태·제목을 새로.</summary>
    void SetAppActive(bool on)
    {
        if (on) _phantomFg = false;
        if (_appActive == on) return;
        _appActive = on;
        try { ApplyCover(); } catch { }
        try { OfficerFeedCoverSync(); } catch { }
        UpdateStateLabel(_cur);
        UpdateTitle();
    }

    // ═════════════════════════════ 창: 위치·트레이·닫기·단축키 ═════════════════════════════

    static string WindowFile => Path.Combine(Program.LocalDir, "window.txt");

    /// <summary>기억한 창 위치·크기("x,y,너비,높이,최대화")로. 없거나 어느 화면에도 걸치지 않으면 주 화면 가운데 알맞은 크기로.</summary>
    void RestoreWindow()
    {
        Rectangle? saved = null;
        bool max = false;
        try
        {
            if (File.Exists(WindowFile))
            {
                var text = File.ReadAllText(WindowFile).Trim();
                var f = text.Split(',');
                if (f.Length >= 4 && f.Take(4).All(x => int.TryParse(x, out _)))
                {
                    var v = f.Take(4).Select(int.Parse).ToArray();
                    saved = new Rectangle(v[0], v[1], v[2], v[3]);
                    max = f.Length > 4 && f[4].Trim() == "1";
                    _winSaved = text;
                }
            }
        }
        catch { }
        bool onScreen(Rectangle r) => Screen.AllScreens.Any(s =>
        {
            var i = Rectangle.Intersect(s.WorkingArea, r);
            return i.Width >= 160 && i.Height >= 100;
        });
        StartPosition = FormStartPosition.Manual;
        if (Visible && WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        if (saved is { } b && b.Width >= MinimumSize.Width && b.Height >= MinimumSize.Height && onScreen(b))
        {
            Bounds = b;
            WindowState = max ? FormWindowState.Maximized : FormWindowState.Normal;
            _preMinState = WindowState;
            return;
        }
        var wa = (Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
        int w = Math.Max(MinimumSize.Width, Math.Min(wa.Width - 40, Math.Max(1100, wa.Width * 3 / 4)));
        int h = Math.Max(MinimumSize.Height, Math.Min(wa.Height - 40, Math.Max(720, wa.Height * 3 / 4)));
        Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
    }

    /// <summary>창 위치·크기를 window.txt 에 적는다(최대화·최소화 중이면 보통 상태의 자리와 최대화 여부).</summary>
    void SaveWindow()
    {
        try
        {
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            if (b.Width < MinimumSize.Width || b.Height < MinimumSize.Height) return;
            bool max = WindowState == FormWindowState.Maximized
                || (WindowState == FormWindowState.Minimized && _preMinState == FormWindowState.Maximized);
            var s = string.Join(",", b.X, b.Y, b.Width, b.Height, max ? 1 : 0);
            _winPending = "";
            if (s == _winSaved) return;
            Directory.CreateDirectory(Program.LocalDir);
            File.WriteAllText(WindowFile, s);
            _winSaved = s;
        }
        catch { }
    }

    /// <summary>창을 옮기거나 크기를 바꾸면 조용해진 뒤(2초) 저장한다(StatusTick 이 적는다).</summary>
    void NoteWindowMoved()
    {
        if (WindowState == FormWindowState.Minimized || !Visible) return;
        _winPending = "1";
        _winPendingTick = Environment.TickCount64;
    }

    /// <summary>
    /// 창이 있는 모니터의 글자 크기로 터미널 글꼴을 맞춘다(UiSettings.FontByMonitor[모니터 키], 없으면 FontSize).
    /// 모니터가 바뀌었을 때만(force 면 늘). 바뀐 크기는 탭 화면에 {"k":"font","size":N} 로 보낸다.
    /// </summary>
    void ApplyMonitorFont(bool force = false)
    {
        string key;
        try
        {
            var s = Screen.FromControl(this);
            key = s.DeviceName + ":" + s.Bounds.Width + "x" + s.Bounds.Height;
        }
        catch { return; }
        if (!force && key == _monKey) return;
        _monKey = key;
        int size = _ui.FontByMonitor.TryGetValue(key, out var v) && v is >= 6 and <= 48 ? v : _ui.FontSize;
        if (!force && size == _fsize) return;
        _fsize = size;
        foreach (var t in _tabs.Where(x => x.View != null && x.Pty != null))
            PostTo(t, "{\"k\":\"font\",\"size\":" + _fsize + "}");
    }

    /// <summary>알림 영역 아이콘: 누르면 창을 되살리고, 메뉴에 열기·끝내기.</summary>
    void SetupTray()
    {
        try
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("열기", null, (_, _) => ShowFromTray());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("끝내기 (세션도 닫기)", null, (_, _) => { _reallyExit = true; ShowFromTray(); Close(); });
            _tray = new NotifyIcon
            {
                Icon = Icon ?? SystemIcons.Application,
                Text = AppName,
                ContextMenuStrip = menu,
                Visible = true,
            };
            _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };
            _tray.BalloonTipClicked += (_, _) => ShowFromTray();
        }
        catch { _tray = null; }
    }

    /// <summary>숨었거나 내려간 창을 되살려 맨 앞으로.</summary>
    void ShowFromTray()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(new Action(ShowFromTray)); } catch { } return; }
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized || _showRestored)
            WindowState = _preMinState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
        _showRestored = false;
        ShowInTaskbar = true;
        Activate();
        BringToFront();
        try { if (IsHandleCreated) SetFg(Handle); } catch { }
        _lastOwnClick = Environment.TickCount64;   // 부른 것은 사람이다 — 유령 활성으로 보지 않게
        SetAppActive(true);
    }

    /// <summary>두 번째 실행이 보낸 "앞으로 나와" 신호(Program.ShowEvent)를 백그라운드에서 기다렸다가 창을 부른다.</summary>
    void StartShowSignalWatch()
    {
        var ev = Program.ShowEvent;
        if (ev == null) return;
        _showStop = new ManualResetEvent(false);
        var stop = _showStop;
        FormClosed += (_, _) => { try { stop.Set(); } catch { } };
        var th = new Thread(() =>
        {
            var hs = new WaitHandle[] { ev, stop };
            while (true)
            {
                int i;
                try { i = WaitHandle.WaitAny(hs); } catch { return; }
                if (i != 0) return;
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(ShowFromTray)); } catch { }
            }
        }) { IsBackground = true, Name = "memo show signal" };
        th.Start();
    }

    /// <summary>새 버전을 받는 중인가(설치 파일을 띄운 뒤 앱이 스스로 닫는 것은 막지 않는다).</summary>
    bool IsUpdating => _remoteUpdating && !_updating;

    void ShowUpdatingDialog()
    {
        if (_updDlgOpen) return;
        _updDlgOpen = true;
        try
        {
            MessageBox.Show(this, "새 버전을 받는 중이에요. 다 받으면 설치하고 저절로 다시 켜져요.\n지금은 닫지 말고 잠깐 기다려 주세요.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch { }
        finally { _updDlgOpen = false; }
    }

    /// <summary>
    /// 닫아 봐야 소용없는 닫기인가 — '닫기 = 최소화' 일 때 이미 내려가 있는(또는 숨은) 창을 다시 닫으면(작업표시줄의
    /// '창 닫기' 등) 또 최소화될 뿐이다. 그때는 작업표시줄에서도 치워 트레이로만 둔다.
    /// </summary>
    bool ClosingIsPointless(CloseReason reason)
        => !_reallyExit && _ui.CloseToTray && reason == CloseReason.UserClosing
           && (WindowState == FormWindowState.Minimized || !Visible);

    /// <summary>숨긴(최소화 상태로) 창이 다음에 보일 때 내려간 채가 아니라 제 모양(보통·최대화)으로 돌아오게 해 둔다.</summary>
    void RearmCaptionOnMin()
    {
        _showRestored = true;
        try { WindowState = _preMinState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal; } catch { }
        UpdateTitle();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            int id = unchecked((int)(long)m.WParam);
            try
            {
                if (id == HK_PANIC) PanicHotkey();
                else if (id == HK_VOICE) { _lastSwitchInput = Environment.TickCount64; VoiceGlobal(); }
            }
            catch { }
            return;
        }
        if (m.Msg == WM_INPUT) _lastSwitchInput = Environment.TickCount64;   // 원시 입력을 받도록 걸어 둔 경우
        base.WndProc(ref m);
    }

    /// <summary>화면 치우기 전역 단축키 — 메뉴의 지금 바로 가리기와 같다.</summary>
    void PanicHotkey() => MenuPanic_Click(null, EventArgs.Empty);

    static string HotkeyFile => Path.Combine(Program.LocalDir, "hotkeys.json");

    /// <summary>
    /// 전역 단축키를 건다: hotkeys.json 의 tray_voice_hotkey(말하기, 기본 Ctrl+Alt+X)와 panic_hotkey(화면 치우기, 기본 Ctrl+Alt+H).
    /// 빈 값이면 걸지 않는다. 다른 프로그램이 이미 쓰는 조합이면 이름을 비우고 넘어간다.
    /// </summary>
    void RegisterHotkeys()
    {
        if (!IsHandleCreated) return;
        string voice = "Ctrl+Alt+X", panic = "Ctrl+Alt+H";
        try
        {
            if (File.Exists(HotkeyFile))
            {
                using var d = JsonDocument.Parse(File.ReadAllText(HotkeyFile), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (d.RootElement.TryGetProperty("tray_voice_hotkey", out var v) && v.ValueKind == JsonValueKind.String) voice = v.GetString() ?? "";
                if (d.RootElement.TryGetProperty("panic_hotkey", out var p) && p.ValueKind == JsonValueKind.String) panic = p.GetString() ?? "";
            }
            else File.WriteAllText(HotkeyFile, JsonSerializer.Serialize(new { tray_voice_hotkey = voice, panic_hotkey = panic }, UiJson), new UTF8Encoding(false));
        }
        catch { }
        _voiceHotkeyName = TryHotkey(HK_VOICE, voice);
        _panicHotkeyName = TryHotkey(HK_PANIC, panic);
        var h = Handle;   // 없어지는 중에 Handle 을 다시 읽으면 새 창을 만들 수 있어 미리 잡아 둔다
        HandleDestroyed += (_, _) => { try { UnregisterHotKey(h, HK_VOICE); UnregisterHotKey(h, HK_PANIC); } catch { } };
    }

    /// <summary>"Ctrl+Alt+X" 같은 글을 RegisterHotKey 로. 걸렸으면 그 이름, 아니면 "".</summary>
    string TryHotkey(int id, string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return "";
        uint mods = 0x4000;   // MOD_NOREPEAT
        Keys key = Keys.None;
        foreach (var part in spec.Split('+').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": mods |= 0x2; break;
                case "alt": mods |= 0x1; break;
                case "shift": mods |= 0x4; break;
                case "win": mods |= 0x8; break;
                default:
                    var name = part.Length == 1 && char.IsDigit(part[0]) ? "D" + part : part;
                    if (!Enum.TryParse(name, true, out key)) return "";
                    break;
            }
        }
        if (key == Keys.None) return "";
        try { return RegisterHotKey(Handle, id, mods, (uint)key) ? spec.Trim() : ""; }
        catch { return ""; }
    }

    // ═════════════════════════════ 시작 ═════════════════════════════

    /// <summary>
    /// 창이 뜬 뒤(Load) 한 번: 전역 단축키·원시 입력, 상태줄 타이머, 글꼴, 지난 탭 배치(또는 --workspace 의 작업공간),
    /// 떼어 둔 창, 폰 원격 입력 서버, 탭별 사용량, 소식함, 통계 보내기, 자동 업데이트 확인, 지식 지도 자동, 역할 탭.
    /// </summary>
    async Task InitApp()
    {
        _stateLbl.AutoEllipsis = true;
        void Step(string what, Action a)
        {
            try { a(); }
            catch (Exception ex) { Trace.WriteLine($"InitApp {what}: {ex}"); FlashStatus($"시작 중 {what} 실패: {ex.Message}"); }
        }
        Step("단축키", RegisterHotkeys);
        Step("창 감시", () =>
        {
            if (_winHooked) return;
            _winHooked = true;
            Resize += (_, _) =>
            {
                if (WindowState != FormWindowState.Minimized) _preMinState = WindowState;
                NoteWindowMoved();
            };
            Move += (_, _) => NoteWindowMoved();
            FormClosed += (_, _) =>
            {
                _statusTimer?.Stop(); _fgPoll?.Stop(); _statsTimer?.Stop(); _updateTimer?.Stop(); _usageTimer.Stop(); _mailTimer.Stop();
            };
        });
        _statusTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _statusTimer.Tick += (_, _) => StatusTick();
        _statusTimer.Start();
        Step("글꼴", () => ApplyMonitorFont(true));

        // 탭: --workspace 로 고른 작업공간이 있으면 그것을, 아니면 지난번 배치를 되살린다.
        var ws = Program.StartWorkspace;
        Step("탭 되살리기", () =>
        {
            if (!string.IsNullOrWhiteSpace(ws)) OpenWorkspace(ws!);
            else RestoreLayout();
        });
        Step("떼어 둔 창", RestoreDetachedSoon);
        Step("폰 원격 입력", StartRemoteInput);
        Step("사용량 미터", StartUsageMeter);
        Step("라이선스 재확인", StartLicenseRecheck);
        Step("탭 사용량", StartTabUsage);
        Step("소식함", () =>
        {
            if (_mailTimer.Enabled) return;   // EnsureRoleTabs 와 같은 규칙 — 핸들러는 한 번만
            _mailTimer.Tick += (_, _) => MailTick();
            _mailTimer.Start();
        });
        Step("통계", () =>
        {
            // 20초 뒤 한 번(이번 실행의 app_launch), 그 뒤 10분마다 모아 보낸다.
            _statsTimer = new System.Windows.Forms.Timer { Interval = 20_000 };
            _statsTimer.Tick += async (_, _) =>
            {
                _statsTimer.Interval = 600_000;
                try { await Stats.FlushAsync(); } catch { }
            };
            _statsTimer.Start();
        });
        Step("자동 업데이트", () =>
        {
            // 자동 설치를 켜 둔 동안만: 1분 뒤 한 번, 그 뒤 3시간마다 새 판을 확인한다.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            _updateTimer.Tick += (_, _) =>
            {
                _updateTimer.Interval = 3 * 3600_000;
                if (_ui.AutoInstall) _ = AutoInstallCheck(true);
            };
            _updateTimer.Start();
        });
        Step("지식 지도", () => { if (KmAutoOn) KmAutoStart(); });
        UpdateTitle();
        UpdateStateLabel(_cur);
        if (_firstRun) FlashLong("메모 터미널에 오신 것을 환영해요 — ＋ 버튼이나 Ctrl+T 로 첫 세션을 여세요", 10000);
        try { await CmdStart(); }
        catch (Exception ex) { Trace.WriteLine("CmdStart: " + ex); FlashStatus("역할 탭을 준비하지 못했어요: " + ex.Message); }
    }

    /// <summary>1초마다: 탭 띠의 '일하는 중' 고리, 상태줄, 제목, 미뤄 둔 창 위치 저장, 에이전트 틱(숨은 화면 메모리·예약 작업).</summary>
    void StatusTick()
    {
        if (IsDisposed) return;
        bool ring = false;
        foreach (var t in _tabs)
        {
            bool busy = t.Pty != null && RemoteState(t) == "busy";
            if (t.Item != null && t.Item.Busy != busy) { t.Item.Busy = busy; ring = true; }
        }
        if (ring) _tabStrip.Invalidate();
        UpdateStateLabel(_cur);
        UpdateTitle();
        if (_winPending is { Length: > 0 } && Environment.TickCount64 - _winPendingTick > 2000) SaveWindow();
        try { AgentsTick(); } catch { }
    }

    // ═════════════════════════════ 모델·Codex 원격 ═════════════════════════════

    /// <summary>새 Claude 탭의 모델 — Claude 설정(~/.claude/settings.json)의 "model". 없으면 ""(CLI 기본).</summary>
    static string ReadDefaultModel()
    {
        try
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
            if (!File.Exists(p)) return "";
            using var d = JsonDocument.Parse(File.ReadAllText(p), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return d.RootElement.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String ? (m.GetString() ?? "").Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>Codex 탭의 모델 — Codex 설정(CODEX_HOME 또는 ~/.codex 의 config.toml) 맨 위의 model = "…". 없으면 ""(CLI 기본).</summary>
    static string ReadDefaultCodexModel()
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } ch ? ch
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            var p = Path.Combine(home, "config.toml");
            if (!File.Exists(p)) return "";
            foreach (var raw in File.ReadLines(p))
            {
                var line = raw.Trim();
                if (line.StartsWith("[")) break;   // 표([profiles.x] 등) 안의 model 은 기본이 아니다
                var m = Regex.Match(line, @"^model\s*=\s*[""']([^""']+)[""']");
                if (m.Success) return m.Groups[1].Value.Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// `--cx-remote-ready` 의 종료 코드: Codex 탭을 원격 연결(`codex --remote unix://…`)로 열 수 있으면 0.
    /// codex 를 못 찾으면 2, 그 codex 가 --remote 를 모르면 1, 물어보다 멈추거나 실패하면 3.
    /// </summary>
    internal static int CxRemoteReady()
    {
        try
        {
            var exe = FindOnPath("codex");
            if (exe == null) return 2;
            bool script = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
            var psi = script ? new ProcessStartInfo("cmd.exe", "/c \"\"" + exe + "\" --help\"") : new ProcessStartInfo(exe, "--help");
            // 표준입력은 바로 닫고(묻는 것이 있어도 기다리지 않게) 임시 폴더에서 — 탭 폴더에 흔적을 남기지 않게.
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.WorkingDirectory = Path.GetTempPath();
            psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8; psi.StandardErrorEncoding = Encoding.UTF8;
            using var p = Process.Start(psi);
            if (p == null) return 3;
            try { p.StandardInput.Close(); } catch { }
            var o = p.StandardOutput.ReadToEndAsync();
            var e = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(10_000)) { try { p.Kill(); } catch { } return 3; }
            if (!Task.WaitAll(new Task[] { o, e }, 3000)) return 3;
            return Regex.IsMatch(o.Result + "\n" + e.Result, @"--remote(?![\w-])") ? 0 : 1;
        }
        catch { return 3; }
    }

    /// <summary>PATH(윈도면 PATHEXT 확장자까지)에서 실행 파일을 찾는다.</summary>
    static string? FindOnPath(string name)
    {
        bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        var exts = win ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT").Split(';').Where(x => x.Length > 0).Prepend("").ToArray() : new[] { "" };
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).ToList();
        if (win) dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
        foreach (var dir in dirs.Where(x => x.Trim().Length > 0))
            foreach (var ext in exts)
            {
                try
                {
                    var f = Path.Combine(dir.Trim().Trim('"'), name + ext);
                    if (File.Exists(f) && (!win || ext.Length > 0)) return f;
                }
                catch { }
            }
        return null;
    }
}

/// <summary>컨트롤에 풍선 도움말을 단다 — 주인 창(MainForm 이면 그 FormTip, 아니면 그 폼 하나당 하나)의 ToolTip 으로.</summary>
internal static class TipExtensions
{
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, ToolTip> Tips = new();

    public static void SetTip(this Control c, Control owner, string text)
    {
        var form = owner as Form ?? owner.FindForm() ?? owner;
        var tip = form is MainForm m ? m.FormTip : Tips.GetValue(form, _ => new ToolTip { AutoPopDelay = 12000, InitialDelay = 400 });
        tip.SetToolTip(c, text);
    }
}
