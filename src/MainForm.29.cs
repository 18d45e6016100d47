namespace memo_terminal;

using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

internal sealed partial class MainForm : Form
{
    // ───── UI ─────
    readonly MenuStrip _menu = new ClickThroughMenuStrip();
    readonly TabStrip _tabStrip = new() { Dock = DockStyle.Top };
    readonly Panel _editBar = new() { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(243, 244, 246), Visible = false };
    readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(206, 211, 222) };
    readonly Panel _statusBar = new() { Dock = DockStyle.Bottom, Height = 30, BackColor = Color.FromArgb(240, 240, 240), Padding = new Padding(10, 0, 12, 0) };
    readonly Label _stateLbl = new() { Dock = DockStyle.Fill, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft },
        _emptyHint = new() { AutoSize = true, Visible = false, Font = new Font("맑은 고딕", 11F), Text = "세션이 없어요  —  ＋ 버튼 또는 Ctrl+T로 새 세션을 시작하세요" },
        _rightLbl = new() { Dock = DockStyle.Right, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, ForeColor = Color.FromArgb(112, 116, 122), Text = "UTF-8    100%" };

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(IntPtr hWnd);

    /// <summary>창 핸들이 생긴 뒤엔 그 창이 실제 걸린 모니터 DPI, 아직 없을 때만 폼 값.</summary>
    public int RealDpi()
    {
        if (IsHandleCreated)
        {
            var d = GetDpiForWindow(Handle);
            if (d > 0) return (int)d;
        }
        return DeviceDpi;
    }

    /// <summary>96 DPI 기준 값을 실제 창 DPI에 맞춰 환산한다(HiDPI 행 높이·여백).</summary>
    int Sc(int v) => (int)Math.Round(v * RealDpi() / 96.0);

    /// <summary>탭 막대 한 줄 높이.</summary>
    int BandH => Sc(31);

    static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

    Color PaneColor(TabInfo t) => Palette[Math.Abs(t.ColorIndex) % Palette.Length];

    readonly List<TabInfo> _tabs = [];
    TabInfo? _cur;
    int _seq;
    int _pasteSeq;   // 붙여넣은 이미지 저장 카운터
    int _fsize = 12;
    UiSettings _ui = new();

    readonly List<ToolStripMenuItem> _skinItems = [];
    DesignTheme _design = Designs[0];
    readonly List<ToolStripMenuItem> _designItems = [];

    string _defaultMode = "auto";
    bool _coverEnabled = true;
    bool _full;
    bool _appActive = true;          // 이 앱이 전면(포커스) 상태
    TabInfo? _focused;               // 포커스된(최근 클릭한) 세션 탭, null=없음
    System.Windows.Forms.Timer? _coverTimer;
    readonly int _winBuild = Environment.OSVersion.Version.Build;
    System.Windows.Forms.Timer? _statusTimer, _updateTimer;
    string _lastStateText = "";
    Color _lastStateColor = Color.Transparent;
    TabInfo? _loginClipTarget;
    DateTime _loginClipUntil = DateTime.MinValue;   // /login 후 코드 자동 복사 감시창
    string _clipSeen = "";                           // 터미널 선택 자동복사 중복 방지
    string _focusOnReadyId = "";
    string _newSessionId = "";        // 방금 연 새 세션 id
    long _newSessionGuardUntil;       // 위 가드 만료시각
    DashboardForm? _dash;
    FormWindowState _preWS;
    FormBorderStyle _preBS;

    // 보기 메뉴 항목
    ToolStripMenuItem? _coverMenuItem, _notifyMenuItem, _decoyMenuItem;
    ToolStripMenuItem? _panicMenuItem;
    bool _panic;                 // 긴급 가림막
    ToolStripMenuItem? _trayMenuItem;
    ToolStripMenuItem? _remoteMenuItem;
    readonly List<ToolStripMenuItem> _modeItems = [];
    /// <summary>모델 메뉴 항목 — 세션 전환 시 체크 갱신용.</summary>
    readonly List<(ToolStripMenuItem Item, string ModelId)> _modelItems = [];

    readonly string _defaultModel = ReadDefaultModel();

    /// <summary>사용 중인 WebView 환경.</summary>
    CoreWebView2Environment? _env;

    bool _layoutActive;
    bool _editMode;       // 레이아웃 "편집 모드" — 레이아웃 안에서 탭 편집(배치)할 때 켬
    int _editBarDpi;      // 편집 툴바 지연 생성 시 쓰는 DPI.
    int _gridCols = 8, _gridRows = 4;
    Label? _colVal, _rowVal;

    /// <summary>편집 모드: 라이브 타일 끌어서 옮기기(드래그 중인 탭, null이면 없음).</summary>
    TabInfo? _dragT;
    FlatBar? _gridOv;
    /// <summary>편집 모드 타일 안 × / − 버튼 호버 추적.</summary>
    TabInfo? _hotClose, _hotMinus;
    Rectangle _snapPrev = Rectangle.Empty;

    /// <summary>편집 모드: 타일 끌어 옮기기·우하 핸들로 칸 크기 조절.</summary>
    TabInfo? _dragPane;
    int _dragMode;
    Rectangle _dragRect;
    Point _dragLastScr;
    bool _dragShift;

    /// <summary>편집 모드에서 칸 사이 가로/세로 막대.</summary>
    readonly List<FlatBar> _splitters = [];
    FlatBar? _splDrag;
    TabInfo? _splTile;
    bool _splVertical;
    bool _splShift;

    /// <summary>메뉴의 Pro 항목 — 상용 잠금 상태 바뀔 때 갱신.</summary>
    readonly List<(ToolStripMenuItem Item, string Raw)> _proItems = [];

    System.Windows.Forms.Timer? _statsTimer;

    /// <summary>업데이트 팝업 표시 중.</summary>
    bool _updatePromptOpen;
    bool _updating;
    string _updateAskedThisRun = "";
    string? _lastCurId;
    TabInfo? _zoom;
    int _presetIdx;
    const int BrowserBarH = 34;
    const int PermCount = 4;
    bool _firstRun;
    string _uiLoadError = "";
    TcpListener? _hookSrv;
    int _hookPort;
    NotifyIcon? _tray;
    bool _reallyExit;
    bool _trayTipShown;
    string _trayText = "";
    const int WM_HOTKEY = 0x0312;
    const int HK_PANIC = 1;
    string _panicHotkeyName = "";
    readonly List<QueuedMsg> _queue = [];
    bool _online = true;
    System.Windows.Forms.Timer? _netTimer;

    long _flashUntil;

    const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    const uint WINEVENT_OUTOFCONTEXT   = 0x0000;
    const uint GA_ROOTOWNER            = 3;
    IntPtr _fgHook;
    WinEventProc? _fgProc;            // 델리게이트 GC 방지 참조(네이티브 콜백 수명 보장)
    System.Windows.Forms.Timer? _fgPoll;
    string _cappedNoticeDay = "";

    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    static extern int GetUserNameEx(int nameFormat, StringBuilder buf, ref uint size);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int val, int size);

    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO fi);
    [DllImport("user32.dll")]
    static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, WinEventProc proc,
                                         uint pid, uint thread, uint flags);
    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    // ───── 생성자 ─────
    public MainForm()
    {
        Text = "메모"; MinimumSize = new Size(460, 320); BackColor = Color.White; Font = UiFont;
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch { }
        Directory.CreateDirectory(Program.LocalDir);
        _pasteSeq = ScanPasteSeq();
        LoadUi(); _coverEnabled = _ui.CoverEnabled; _defaultMode = string.IsNullOrWhiteSpace(_ui.DefaultMode) ? "auto" : _ui.DefaultMode;
        _design = Designs.FirstOrDefault(d => d.Id == _ui.Design) ?? Designs[0];
        StartHookServer();
        WriteClaudeSettings();
        BuildMenu();
        BuildStatusBar();
        BuildEditBar();
        _tabStrip.MenuRef = _menu;

        _tabStrip.TabSelected += id => SwitchTo(id);
        _tabStrip.TabClosed += id => CloseTab(id, true);
        _tabStrip.TabPinToggled += id => TogglePin(id);
        _tabStrip.TabRenameRequested += id => RenameTab(_tabs.FirstOrDefault(x => x.Id == id));
        _tabStrip.NewTabRequested += () => NewTabFlow();
        _tabStrip.LayoutRequested += () => EnterGridView();
        _tabStrip.LayoutEditRequested += () => ToggleLayoutEdit();
        _tabStrip.EmptyAreaClicked += () => { _focused = null; ApplyCover(); };
        _tabStrip.TabsReordered += ids => ReorderTabs(ids);

        _content.Controls.Add(_emptyHint);

        Controls.Add(_content);
        Controls.Add(_statusBar);
        Controls.Add(_editBar);
        Controls.Add(_tabStrip);
        Controls.Add(_menu);
        MainMenuStrip = _menu;

        _content.SizeChanged += (_, _) => RelayoutView();
        _content.MouseDown += (_, _) => { if (_layoutActive) { _tabStrip.Focus(); _focused = null; ApplyCover(); } };
        _menu.MouseDown += (s, e) => { if (_menu.GetItemAt(e.Location) == null) { _focused = null; ApplyCover(); } };
        ApplyDesign();
        Activated += (_, _) =>
        {
            if (_focused == null) _focused = _cur;
            SetAppActive(true);
        };
        Deactivate += (_, _) => SetAppActive(false);
        // 전역 포그라운드 감시 — 다른 앱이 전면이 된 순간 폼 비활성 ⇒ 가림.
        WatchForeground();
        Load += async (_, _) => await InitApp();
        FormClosing += (_, e) =>
        {
            Program.AddLog($"FormClosing reason={e.CloseReason}");
            if (IsUpdating) { e.Cancel = true; ShowUpdatingDialog(); return; }
            if (ClosingIsPointless(e.CloseReason))
            {
                e.Cancel = true;
                Hide();
                RearmCaptionOnMin();
                return;
            }
            if (!_reallyExit && _ui.CloseToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                RearmCaptionOnMin();
                return;
            }
        };
        SetupTray();
        StartShowSignalWatch();

        // 마지막 창 위치·크기 복원.
        RestoreWindow();
    }

    // ───── 메뉴 ─────
    void BuildMenu()
    {
        _menu.BackColor = Color.FromArgb(247, 247, 247);
        _menu.Font = UiFont;
        _menu.Renderer = new ToolStripProfessionalRenderer();
        var wsMenu = new ToolStripMenuItem("워크스페이스(&S)");
        wsMenu.DropDownOpening += (_, _) => RebuildWorkspaceMenu(wsMenu);
        RebuildWorkspaceMenu(wsMenu);

        _menu.Items.Add(Top("파일(&F)",
            Item("새 탭(&T)", (_, _) => NewTabFlow(), Keys.Control | Keys.T),
            Item("탭 닫기(&W)", (_, _) => CloseCurrent(), Keys.Control | Keys.W),
            Item("세션 복제 · 같은 폴더(&D)", (_, _) => DuplicateSession(), Keys.Control | Keys.Shift | Keys.D),
            Item("이름 바꾸기(&R)", (_, _) => RenameTab(_cur), Keys.F2),
            Item("세션 이름 접두사(&P)…", (_, _) => SetSessionPrefix()),
            Sep(),
            Item("이 탭 대화 새로 시작(&N)", (_, _) => RestartCurrent()),
            Sep(),
            wsMenu,
            Sep(),
            Item("대화 내보내기(&E)…", (_, _) => ExportConversation()),
            Sep(),
            Item("업데이트 확인(&U)", (_, _) => Updater.Manual(this)),
            Sep(),
            Item("창 닫기 · 최소화 (세션 유지)", (_, _) =>
            {
                if (IsUpdating) { ShowUpdatingDialog(); return; }
                Hide();
            }),
            Item("끝내기(&X)", (_, _) => { if (IsUpdating) { ShowUpdatingDialog(); return; } ExitApp(); })));

        _menu.Items.Add(Top("편집(&E)",
            Item("복사(&C)", (_, _) => CopyTerminal()),
            Item("붙여넣기(&P)", (_, _) => Paste()),
            Sep(),
            Item("찾기(&F)…", (_, _) => ToggleSearch()),
            Sep(),
            ProItem("🔗 이 세션 미리보기 열기 (로컬 웹)", (_, _) => PreviewServer()),
            Item("🔑 Claude 로그인 (/login)", (_, _) => ClaudeLogin()),
            Sep(),
            Item("여러 세션에 보내기(&B)…", (_, _) => BroadcastSend()),
            Item("나중에 보내기 · 오프라인 큐(&L)…", (_, _) => QueueSend()),
            Item("브라우저 주소 바꾸기(&U)…", (_, _) => BrowserAddress()),
            Sep(),
            Item("모두 선택(&A)", (_, _) => SelectAllTerminal())));

        _menu.MenuActivate += (_, _) => RefreshProBadges();

        // 서식: 글꼴 크기 + 디자인·스킨 + 내 질문 색
        var designMenu = new ToolStripMenuItem("앱 디자인(&D)");
        foreach (var d in Designs)
        {
            var id = d.Id;   // 지역변수 캡처(d는 루프 변수)
            var it = Item(d.Name, (_, _) => SetDesign(id));
            it.Checked = _ui.Design == id;
            _designItems.Add(it);
            designMenu.DropDownItems.Add(it);
        }

        var skinMenu = new ToolStripMenuItem("터미널 스킨(&S)");
        foreach (var (id, name, _) in Skins)
        {
            var sid = id;
            var it = Item(name, (_, _) => SetSkin(sid));
            it.Checked = _ui.Skin == sid;
            _skinItems.Add(it);
            skinMenu.DropDownItems.Add(it);
        }

        _menu.Items.Add(Top("서식(&O)",
            Item("글꼴 크게", (_, _) => Zoom(+1), Keys.Control | Keys.Oemplus),
            Item("글꼴 작게", (_, _) => Zoom(-1), Keys.Control | Keys.OemMinus),
            Item("기본 크기", (_, _) => Zoom(0)),
            Sep(),
            designMenu,
            skinMenu,
            Sep(),
            Item("내 질문 색 바꾸기(&Q)…", (_, _) => PickQuestionColor()),
            Item("내 질문 색 기본으로", (_, _) => ResetQuestionColor())));

        _coverMenuItem = Item("포커스 잃으면 가리기", (_, _) => ToggleCover());
        _coverMenuItem.Checked = _coverEnabled;
        _notifyMenuItem = Item("세션 완료 알림", (_, _) => ToggleNotify());
        _notifyMenuItem.Checked = _ui.NotifyDone;
        _trayMenuItem = Item("닫기 버튼 = 최소화 (세션 유지)", (_, _) => ToggleTray());
        _trayMenuItem.Checked = _ui.CloseToTray;
        _decoyMenuItem = Item("가림막에 메모 표시 (데코이)", (_, _) => ToggleDecoy());
        _decoyMenuItem.Checked = _ui.DecoyEnabled;
        _remoteMenuItem = Item("원격으로 보기 (현재 탭)", (_, _) => AskRemote());

        var viewMenu = Top("보기(&V)",
            _remoteMenuItem,
            Item("에이전트 보기(대시보드)(&G)", (_, _) => OpenDashboard(), Keys.Control | Keys.G),
            Sep(),
            Item("레이아웃 편집 (창 배치)", (_, _) => ToggleLayoutEdit()),
            _coverMenuItem, _notifyMenuItem, _trayMenuItem,
            Sep(),
            _panicMenuItem = Item("지금 바로 가리기", (_, _) => Panic()),
            _decoyMenuItem,
            Item("가림막 메모 내용 편집…", (_, _) => EditDecoyText()),
            Sep(),
            Item("전체 화면", (_, _) => ToggleFullscreen(), Keys.F11));
        viewMenu.DropDownOpening += (_, _) =>
        {
            _coverMenuItem!.Checked = _coverEnabled;
            _notifyMenuItem!.Checked = _ui.NotifyDone;
            _trayMenuItem!.Checked = _ui.CloseToTray;
            _decoyMenuItem!.Checked = _ui.DecoyEnabled;
            _panicMenuItem!.Checked = _panic;
        };
        _menu.Items.Add(viewMenu);

        var modelMenu = Top("모델(&M)",
            ModelItem("Default", "", "/model"),
            ModelItem("Opus", "opus", "/model opus"),
            ModelItem("Fable", "fable", "/model fable"),
            ModelItem("Sonnet", "sonnet", "/model sonnet"),
            ModelItem("Haiku", "haiku", "/model haiku"),
            Sep(),
            Item("모델 선택창 열기 (/model)", (_, _) => SendChat("/model")));
        modelMenu.DropDownOpening += (_, _) => RefreshModelChecks();
        _menu.Items.Add(modelMenu);

        var permMenu = Top("권한(&P)");
        var permHeader = Item("이 탭의 권한 (Shift+Tab 순환)", (_, _) => { });
        permHeader.Enabled = false;
        permMenu.DropDownItems.Add(permHeader);
        permMenu.DropDownItems.Add(Sep());
        for (int i = 0; i < PermModes.Length; i++)
        {
            var idx = i;
            var it = Item(PermModes[i].Label, (_, _) => SetPermMode(idx));
            it.Tag = idx;
            _modeItems.Add(it);
            permMenu.DropDownItems.Add(it);
        }
        permMenu.DropDownItems.Add(Sep());
        permMenu.DropDownItems.Add(Item("다음 권한으로 (Shift+Tab)", (_, _) => CyclePermMode()));
        _menu.Items.Add(permMenu);
        RefreshPermChecks();

        _menu.Items.Add(Top("창(&W)",
            Nav("다음 세션", "Ctrl+Tab", (_, _) => CrossTab(+1)),
            Nav("이전 세션", "Ctrl+Shift+Tab", (_, _) => CrossTab(-1)),
            Nav("직전 세션 토글", "Ctrl+0", (_, _) => ToggleLastTab()),
            Nav("n번째 세션으로", "Ctrl+1~9", (_, _) => { }),
            Sep(),
            Nav("타일 확대/복귀 (레이아웃)", "Alt+Z", (_, _) => ToggleFocus()),
            Nav("옆 타일로 이동 (레이아웃)", "Alt+방향키", (_, _) => { }),
            Nav("레이아웃 프리셋 순환", "Ctrl+Shift+L", (_, _) => CyclePreset()),
            Sep(),
            Item("현재 창 위치·크기 기억", (_, _) => RememberWindow()),
            Item("기억한 위치·크기로", (_, _) => RestoreRememberedWindow())));
        _menu.Items.Add(Top("도움말(&H)", Item("처음 사용 안내 (단축키·기능)…", (_, _) => ShowAssistant()), Sep(), Item("라이선스 / 키 입력…", (_, _) => Pro.Dialog(this)), Sep(), Item("메모 정보", (_, _) => MessageBox.Show("메모 — Claude Code를 진짜 터미널로 앱에 임베드(.NET + WebView2 + xterm.js).", "메모", MessageBoxButtons.OK, MessageBoxIcon.Information))));

        ToolStripMenuItem ModelItem(string text, string modelId, string command)
        {
            var it = Item(text, (_, _) => SendChat(command));
            _modelItems.Add((it, modelId));
            return it;
        }

        static ToolStripMenuItem Nav(string text, string keys, EventHandler click)
        {
            var it = Item(text, click);
            it.ShortcutKeyDisplayString = keys;
            return it;
        }
    }

    static ToolStripMenuItem Top(string text, params ToolStripItem[] children)
    {
        var m = new ToolStripMenuItem(text);
        if (children.Length > 0) m.DropDownItems.AddRange(children);
        return m;
    }

    /// <summary>상용(유료) 표식이 붙는 메뉴 항목.</summary>
    ToolStripMenuItem ProItem(string text, EventHandler click, Keys keys = Keys.None)
    {
        var it = Item(Pro.Label(text), click, keys);
        _proItems.Add((it, text));
        return it;
    }

    /// <summary>라이선스 상태 변화 시 상용 표식 갱신.</summary>
    void RefreshProBadges()
    {
        foreach (var (it, raw) in _proItems) it.Text = Pro.Label(raw);
    }

    static ToolStripMenuItem Item(string text, EventHandler click, Keys keys = Keys.None)
    {
        var m = new ToolStripMenuItem(text) { ShortcutKeys = keys };
        m.Click += click;
        return m;
    }

    static ToolStripSeparator Sep() => new();

    void BuildStatusBar()
    {
        _stateLbl.Font = UiFont;
        _stateLbl.ForeColor = C(154, 160, 166);
        _stateLbl.Text = "◌ 연결 중…";
        _rightLbl.Font = UiFont;
        _rightLbl.Width = TextRenderer.MeasureText(_rightLbl.Text, UiFont).Width + 16;
        _statusBar.Controls.Add(_rightLbl);
        _statusBar.Controls.Add(_stateLbl);
    }
}
