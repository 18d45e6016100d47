/*
 * Builds the main window and connects its parts. The constructor gives the many state fields their
 * starting values, loads saved UI settings, builds the menus, bars and preview area, and then adds
 * the docked controls in a fixed order. It sends tab-strip events to either team-strip handlers or
 * regular tab handlers, depending on the id prefix, and hooks the window activation, layout, load
 * and close events. BuildMenu creates every top-level menu and keeps references to the checkable
 * items in fields so later code can update them. RoleBtnClick focuses the first tab that matches a
 * predicate.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Thread-safe map keyed by an int. Each entry holds an optional file name, a live flag and a
    /// long time stamp.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string? File, bool Live, long At)> _cxRecCache = new();
    /// <summary>
    /// Thread-safe set, built as a dictionary with byte values, of int keys marked busy.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _cxRecBusy = new();
    private long _cxBindGap = 5000;

    /// <summary>
    /// Thread-safe map keyed by string that holds the last paste per key: an id, the pty object, a
    /// generation number, an optional mail item and a tick count.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Id, object Pty, long Gen, MailItem? Item, long Tick)> _cxLastPaste = new();
    /// <summary>
    /// Plain, non-concurrent collections, unlike the ConcurrentDictionary fields above.
    /// </summary>
    private readonly Dictionary<string, long> _cxHeldSince = new();
    private readonly HashSet<string> _cxTabBusy = new();

    public MainForm()
    {
        // These fields get non-null starting values before any Build call or event wiring runs.
        // Handlers fired during construction therefore find empty collections and strings instead
        // of null.
        _schedRunning = new HashSet<string>();
        _autoWhy = "";
        _loginSeen = new Dictionary<string, (DateTime, string)>();
        _bossTabTimer = new System.Windows.Forms.Timer { Interval = 6000 };
        _cxPv = new Dictionary<TabInfo, CxPvState>();
        _mailTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _assign = new List<Assignment>();
        _mailRate = new Dictionary<string, List<long>>();
        _trustNoted = new HashSet<string>();
        _detached = new List<DetachedWindow>();
        _fwdWait = new Dictionary<string, string>();
        _fwdActs = new Dictionary<string, Dictionary<string, Action<string, string>>>();
        _fwdChoices = new Dictionary<string, List<string>>();
        _kmWatch = new List<FileSystemWatcher>();
        _mailQ = new Dictionary<string, List<MailItem>>();
        _mailUnconfirmed = new List<(string, string, MailItem)>();
        _mailLater = new List<MailLater>();
        _unconfRechecked = new HashSet<string>();
        _unconfNext = new Dictionary<string, long>();
        _usageScan = new Dictionary<string, (long, DateTime, long)>();
        _usageTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        _topBtns = new List<Button>();
        _menuHooked = new ConditionalWeakTable<ToolStripMenuItem, object>();
        _offReplyCache = new Dictionary<string, (DateTime, string)>();
        _offLocalRows = new List<OffRow>();
        _offRemoteRows = new List<OffRow>();
        _offCoverSig = "";
        _pageProbing = new HashSet<string>();
        _pressEnterLast = new Dictionary<string, long>();
        _pvTip = new ToolTip();
        _pvListDir = "";
        _pvToken = "";
        _menu = new ClickThroughMenuStrip();
        _tabStrip = new TabStrip { Dock = DockStyle.Top };
        _editBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            BackColor = Color.FromArgb(243, 244, 246),
            Visible = false
        };
        _content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(206, 211, 222)
        };
        _statusBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 36,
            BackColor = Color.FromArgb(240, 240, 240),
            Padding = new Padding(10, 0, 12, 0)
        };
        _stateLbl = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _emptyHint = new Label
        {
            AutoSize = true,
            Visible = false,
            Font = new Font("맑은 고딕", 11f),
            Text = "세션이 없어요  —  ＋ 버튼 또는 Ctrl+T로 새 세션을 시작하세요"
        };
        _rightLbl = new Label
        {
            Dock = DockStyle.Right,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(112, 116, 122),
            Text = "UTF-8    100%"
        };
        _usage = new UsageMeter { Dock = DockStyle.Right, Visible = false };
        _usageTip = new ToolTip();
        _tabs = new List<TabInfo>();
        _fsize = 12;
        _ui = new UiSettings();
        _skinItems = new List<ToolStripMenuItem>();
        // Temporary values: _design, _defaultMode and _coverEnabled are replaced from the loaded
        // UI settings after LoadUi runs below.
        _design = Designs[0];
        _designItems = new List<ToolStripMenuItem>();
        _defaultMode = "auto";
        _coverEnabled = true;
        _appActive = true;
        // The Windows build number comes from the running OS version.
        _winBuild = Environment.OSVersion.Version.Build;
        _clipSeen = "";
        _modeItems = new List<ToolStripMenuItem>();
        _modelItems = new List<(ToolStripMenuItem, string)>();
        _defaultModel = ReadDefaultModel();
        _defaultCodexModel = ReadDefaultCodexModel();
        _uiFontCache = new Dictionary<int, Font>();
        // The default grid is 8 columns by 4 rows.
        _gridCols = 8;
        _gridRows = 4;
        _snapPrev = Rectangle.Empty;
        _splitters = new List<FlatBar>();
        _proItems = new List<(ToolStripMenuItem, string)>();
        _updateAskedThisRun = "";
        _switcherIds = new List<string>();
        _switcherSig = "";
        _monKey = "";
        _uiLoadError = "";
        _trayText = "";
        _voiceHotkeyName = "";
        _panicHotkeyName = "";
        _queue = new List<QueuedMsg>();
        _online = true;
        _usageStateText = "";
        _usageFitKey = "";
        _usageFitLevel = -1;
        // Half of long.MinValue keeps a later subtraction such as now minus this value within the
        // range of a long when now is non-negative. Subtracting long.MinValue itself would
        // overflow.
        _lastSwitchInput = long.MinValue / 2;
        _lastOwnClick = long.MinValue / 2;
        _lastAnyKey = long.MinValue / 2;
        _cappedNoticeDay = "";
        _winSaved = "";
        _winPending = "";
        _rvCfg = new RvHostConfig();
        _rvBound = "";
        _rvConns = new List<RvConn>();
        _rvSnapWait = new Dictionary<int, (TabInfo, List<RvConn>)>();
        _tidy = new Dictionary<string, TidyRun>();
        _tidyLast = new Dictionary<string, long>();
        _teamJobs = new List<TeamJob>();
        _teamReconAsk = new Dictionary<string, long>();
        _teamFlushing = new HashSet<string>();
        _teamViewCur = "";
        _teamViewName = "";
        // Case-insensitive, so keys that differ only by letter case count as the same entry.
        _pvOffHidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _teamStripItems = new Dictionary<string, TabStrip.Item>();
        _stripTeams = new Dictionary<string, (TeamDef, TabInfo, TabInfo)>();

        Text = "메모";
        MinimumSize = new Size(460, 320);
        BackColor = Color.White;
        Font = UiFont;
        // If the icon file is missing or unreadable, the exception is swallowed and the form keeps
        // its default icon.
        try
        {
            Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico"));
        }
        catch
        {
        }
        // Directory.CreateDirectory succeeds without error when the folder already exists. It runs
        // before the paste-sequence scan and the settings load.
        Directory.CreateDirectory(Program.LocalDir);
        _pasteSeq = ScanPasteSeq();
        // LoadUi has to run before the next three lines and before BuildMenu, because those read
        // _ui.
        LoadUi();
        _coverEnabled = _ui.CoverEnabled;
        // A blank or whitespace DefaultMode falls back to "auto".
        _defaultMode = string.IsNullOrWhiteSpace(_ui.DefaultMode) ? "auto" : _ui.DefaultMode;
        // An unknown design id falls back to the first design. For example, a saved id that
        // matches no entry gives Designs[0].
        _design = Designs.FirstOrDefault(d => d.Id == _ui.Design) ?? Designs[0];
        RvInit();
        StartHookServer();
        WriteClaudeSettings();
        // BuildMenu reads _coverEnabled, _ui.NotifyDone, _ui.CloseToTray and _ui.Design to set its
        // check marks, so it must follow the settings load.
        BuildMenu();
        BuildStatusBar();
        BuildEditBar();
        _tabStrip.MenuRef = _menu;
        // Ids that start with TeamStripPre belong to team-strip items and go to the team handlers.
        // Any other id is a regular tab. Before switching to a regular tab, an open team view is
        // left by calling TeamView with an empty name.
        _tabStrip.TabSelected += id =>
        {
            if (id.StartsWith(TeamStripPre))
            {
                TeamStripOpen(id);
                return;
            }
            if (_teamViewSnap != null) TeamView("");
            SwitchTo(id);
        };
        _tabStrip.TabClosed += id =>
        {
            if (id.StartsWith(TeamStripPre))
            {
                TeamStripClose(id);
                return;
            }
            CloseTab(id, true);
        };
        _tabStrip.TabMenuRequested += id =>
        {
            if (id.StartsWith(TeamStripPre))
            {
                TeamStripMenu(id);
                return;
            }
            TabMenu(id);
        };
        _tabStrip.TabPinToggled += id => TogglePin(id);
        // Team-strip items cannot be renamed. If no tab has the id, FirstOrDefault returns null,
        // and RenameTab receives that null.
        _tabStrip.TabRenameRequested += id =>
        {
            if (!id.StartsWith(TeamStripPre))
                RenameTab(_tabs.FirstOrDefault(x => x.Id == id));
        };
        _tabStrip.NewTabRequested += () => NewTabFlow();
        _tabStrip.LayoutRequested += () => EnterGridView();
        _tabStrip.LayoutEditRequested += () => ToggleLayoutEdit();
        // Clicking empty strip space clears the focused session and reapplies the cover, the same
        // as the blank-menu and layout-mode content clicks below.
        _tabStrip.EmptyAreaClicked += () =>
        {
            _focused = null;
            ApplyCover();
        };
        // The strip reports its own ids, which ExpandStripIds converts before ReorderTabs uses
        // them.
        _tabStrip.TabsReordered += ids => ReorderTabs(ExpandStripIds(ids));
        // Dragging tabs out and drag-hover feedback apply only to regular tabs. Team-strip items
        // are ignored.
        _tabStrip.TabDraggedOut += (id, pt) =>
        {
            if (!id.StartsWith(TeamStripPre)) TabDraggedOut(id, pt);
        };
        _tabStrip.TabDragHover += (id, pt, outside) =>
        {
            if (!id.StartsWith(TeamStripPre)) TabDragHover(id, pt, outside);
        };
        // BeginInvoke posts the ghost close to the message queue, so it runs after the strip's
        // drag-end handler has returned.
        _tabStrip.TabDragEnded += () => BeginInvoke(new Action(() => DragGhostClose(true)));
        _content.Controls.Add(_emptyHint);
        // BuildPreview runs before _pvSplit and _pvPanel are added to Controls below.
        BuildPreview();
        // WinForms docks the most recently added control first. The Fill content panel is added
        // first so it takes the space that is left over. The top-docked bars are added from the
        // inside outward, which puts _topBar at the very top, then the menu, then the tab strip
        // and the edit bar.
        Controls.Add(_content);
        Controls.Add(_pvSplit);
        Controls.Add(_pvPanel);
        Controls.Add(_statusBar);
        Controls.Add(_editBar);
        Controls.Add(_tabStrip);
        Controls.Add(_menu);
        HookMenuPlacement(_menu.Items);
        BuildTopBar();
        Controls.Add(_topBar);
        // Setting MainMenuStrip makes this strip the form's main menu for Alt and access-key
        // handling.
        MainMenuStrip = _menu;
        _content.SizeChanged += (_, _) => RelayoutView();
        Shown += (_, _) => PvPlacePanel();
        // The order check runs only after the window handle exists, because BeginInvoke needs a
        // handle. The fix is posted instead of run inside the current layout pass.
        Layout += (_, _) =>
        {
            if (IsHandleCreated && !PvOrderOk()) BeginInvoke(new Action(PvFixOrder));
        };
        // A click on the content area changes focus only while layout mode is active. It moves
        // keyboard focus to the tab strip and clears the focused session.
        _content.MouseDown += (_, _) =>
        {
            if (_layoutActive)
            {
                _tabStrip.Focus();
                _focused = null;
                ApplyCover();
            }
        };
        // Only a click on blank menu space, where GetItemAt returns null, clears the focus. Clicks
        // on menu items behave normally.
        _menu.MouseDown += (s, e) =>
        {
            if (_menu.GetItemAt(e.Location) == null)
            {
                _focused = null;
                ApplyCover();
            }
        };
        ApplyDesign();
        // If no session is focused, activation restores the current one. When the app was inactive
        // and HumanJustActed reports no recent user action, the activation is only recorded in
        // _phantomFg, and the app is not marked active.
        Activated += (_, _) =>
        {
            if (_focused == null) _focused = _cur;
            if (!_appActive && !HumanJustActed())
            {
                _phantomFg = true;
                return;
            }
            SetAppActive(true);
        };
        // The sync is deferred so it runs after deactivation has finished. Any exception from
        // BeginInvoke is swallowed.
        Deactivate += (_, _) =>
        {
            try
            {
                BeginInvoke(new Action(() => SyncAppActive(IntPtr.Zero)));
            }
            catch
            {
            }
        };
        WatchForeground();
        // The async InitApp runs on the form's Load event, after construction has finished.
        Load += async (_, _) => await InitApp();
        FormClosing += OnMainFormClosing;
        SetupTray();
        StartShowSignalWatch();
        // The LocationChanged handler is attached after RestoreWindow, so moves made during the
        // restore do not call ApplyMonitorFont through it.
        RestoreWindow();
        LocationChanged += (_, _) => ApplyMonitorFont();
    }

    /// <summary>
    /// Builds each top-level menu in order: file, edit, format, view, model, permissions, window
    /// and help. It stores the checkable items in fields so other code can change their check state
    /// later.
    /// </summary>
    private void BuildMenu()
    {
        // Puts a shortcut hint next to the item without registering ShortcutKeys. Pressing those
        // keys does not trigger the item through the menu.
        ToolStripMenuItem Nav(string text, string keys, EventHandler click)
        {
            var item = Item(text, click, Keys.None);
            item.ShortcutKeyDisplayString = keys;
            return item;
        }

        _menu.BackColor = Color.FromArgb(247, 247, 247);
        _menu.Font = UiFont;
        _menu.Renderer = new ToolStripProfessionalRenderer();
        var wsMenu = new ToolStripMenuItem("워크스페이스(&S)");
        // The workspace submenu is filled once now and filled again each time it opens, so it
        // shows the current state.
        wsMenu.DropDownOpening += WorkspaceMenu_DropDownOpening;
        RebuildWorkspaceMenu(wsMenu);
        _menu.Items.Add(Top("파일(&F)", new ToolStripItem[]
        {
            Item("새 탭(&T)", MenuNewTab_Click, Keys.Control | Keys.T),
            Item("탭 닫기(&W)", MenuCloseTab_Click, Keys.Control | Keys.W),
            Item("세션 복제 · 같은 폴더(&D)", MenuDuplicateSession_Click, Keys.Control | Keys.Shift | Keys.D),
            Item("이름 바꾸기(&R)", MenuRename_Click, Keys.F2),
            Item("세션 이름 접두사 · PC 아이콘(&P)…", MenuSessionPrefix_Click, Keys.None),
            Sep(),
            Item("이 탭 대화 새로 시작(&N)", MenuRestartConversation_Click, Keys.None),
            Sep(),
            wsMenu,
            Sep(),
            Item("다른 PC 세션 열기…", MenuOpenRemoteSession_Click, Keys.None),
            Item("이 PC 세션 내주기…", MenuShareSession_Click, Keys.None),
            Item("🤝 인수인계서 만들어 넘기기…", MenuHandover_Click, Keys.None),
            Item("⏰ 예약 작업…", MenuSchedule_Click, Keys.None),
            Item("⏰ 이 탭 일을 예약으로…", MenuScheduleThisTab_Click, Keys.None),
            Sep(),
            Item("대화 내보내기(&E)…", MenuExport_Click, Keys.None),
            Item("지난 대화 검색…", MenuSearchHistory_Click, Keys.Control | Keys.Shift | Keys.F),
            ProItem("🧠 지식 지도…", MenuKnowledgeMap_Click, Keys.Control | Keys.Shift | Keys.G),
            Item("오래 안 쓴 탭 정리…", MenuTidyTabs_Click, Keys.None),
            Sep(),
            Item("업데이트 확인(&U)", MenuCheckUpdate_Click, Keys.None),
            AutoInstallMenu(),
            Sep(),
            Item("창 닫기 · 최소화 (세션 유지)", MenuHideWindow_Click, Keys.None),
            Item("끝내기(&X)", MenuExit_Click, Keys.None)
        }));
        var editMenu = Top("편집(&E)", new ToolStripItem[]
        {
            Item("복사(&C)", MenuCopy_Click, Keys.None),
            Item("붙여넣기(&P)", MenuPaste_Click, Keys.None),
            Sep(),
            Item("찾기(&F)…", MenuFind_Click, Keys.None),
            Sep(),
            ProItem("🔗 이 세션 미리보기 열기 (로컬 웹)", MenuOpenPreviewWeb_Click, Keys.None),
            Item("🔑 Claude 로그인 (/login)", MenuClaudeLogin_Click, Keys.None),
            Sep(),
            Item("여러 세션에 보내기(&B)…", MenuBroadcast_Click, Keys.None),
            Item("나중에 보내기 · 오프라인 큐(&L)…", MenuOfflineQueue_Click, Keys.None),
            Item("브라우저 주소 바꾸기(&U)…", MenuBrowserUrl_Click, Keys.None),
            Sep(),
            Item("모두 선택(&A)", MenuSelectAll_Click, Keys.None),
            Sep(),
            Item("팀 만들기…", MenuCreateTeam_Click, Keys.None),
            Item("명령 팔레트…", MenuCommandPalette_Click, Keys.Control | Keys.Shift | Keys.K),
            Item("큰 입력창…", MenuBigInput_Click, Keys.Control | Keys.Shift | Keys.E),
            Item("🎤 말하기…", MenuVoice_Click, Keys.Control | Keys.Alt | Keys.X)
        });
        _menu.Items.Add(editMenu);
        // MenuActivate is hooked once for the whole strip, not for each menu.
        _menu.MenuActivate += Menu_MenuActivate;
        // Each theme's id is copied into a loop-local variable so each click closure selects its
        // own design. The check mark compares the id with the stored _ui.Design.
        var designMenu = new ToolStripMenuItem("앱 디자인(&D)");
        foreach (var theme in Designs)
        {
            var id = theme.Id;
            var item = Item(theme.Name, (_, _) => SelectDesign(id), Keys.None);
            item.Checked = _ui.Design == id;
            _designItems.Add(item);
            designMenu.DropDownItems.Add(item);
        }
        _menu.Items.Add(Top("서식(&O)", new ToolStripItem[]
        {
            Item("글꼴 크게", MenuFontBigger_Click, Keys.Control | Keys.Oemplus),
            Item("글꼴 작게", MenuFontSmaller_Click, Keys.Control | Keys.OemMinus),
            Item("기본 크기", MenuFontReset_Click, Keys.None),
            Sep(),
            designMenu,
            Sep(),
            Item("내 질문 색 바꾸기(&Q)…", MenuQuestionColor_Click, Keys.None),
            Item("내 질문 색 기본으로", MenuQuestionColorReset_Click, Keys.None)
        }));
        // These toggle items are kept in fields and first checked from the loaded settings.
        // _coverMenuItem uses _coverEnabled, which was copied from _ui.CoverEnabled.
        _coverMenuItem = Item("포커스 잃으면 가리기", MenuCover_Click, Keys.None);
        _coverMenuItem.Checked = _coverEnabled;
        _notifyMenuItem = Item("세션 완료 알림", MenuNotify_Click, Keys.None);
        _notifyMenuItem.Checked = _ui.NotifyDone;
        _trayMenuItem = Item("닫기 버튼 = 최소화 (세션 유지)", MenuTray_Click, Keys.None);
        _trayMenuItem.Checked = _ui.CloseToTray;
        _decoyMenuItem = Item("가림막에 메모 표시 (데코이)", MenuDecoy_Click, Keys.None);
        _decoyMenuItem.Checked = _ui.DecoyEnabled;
        _remoteMenuItem = Item("원격으로 보기 (현재 탭)", MenuRemoteView_Click, Keys.None);
        // Several items are assigned to fields inline inside the array so other code can reach
        // them. The DropDownOpening handler runs every time this menu opens.
        var viewMenu = Top("보기(&V)", new ToolStripItem[]
        {
            _remoteMenuItem,
            Item("대장실 (세션 한눈에)(&G)", MenuCommandRoom_Click, Keys.Control | Keys.Shift | Keys.B),
            Item("대장실을 탭으로 열기", MenuCommandRoomTab_Click, Keys.None),
            _officerMenu = Item("대장실: 이 PC 소대장 켜기 (Opus)", MenuOfficer_Click, Keys.None),
            _commanderMenu = Item("대장실: 이 PC 에 사령관 두기 (Opus)", MenuCommander_Click, Keys.None),
            _usageMenuItem = ProItem("Claude 사용량 표시 (상태줄)", MenuUsage_Click, Keys.None),
            _pvMenuItem = Item("미리보기 칸\tCtrl+Shift+P", MenuPreview_Click, Keys.None),
            _switcherMenuItem = Item("전환바 (화면에 떠 있는 탭 빠른 전환)", MenuSwitcher_Click, Keys.None),
            Sep(),
            Item("레이아웃 편집 (창 배치)", MenuLayoutEdit_Click, Keys.None),
            _coverMenuItem,
            _notifyMenuItem,
            _trayMenuItem,
            _startupMenuItem = Item("윈도우 시작할 때 자동 실행", MenuStartup_Click, Keys.None),
            Sep(),
            _panicMenuItem = Item("지금 바로 가리기", MenuPanic_Click, Keys.None),
            _decoyMenuItem,
            Item("가림막 메모 내용 편집…", MenuEditDecoy_Click, Keys.None),
            Sep(),
            Item("전체 화면", MenuFullScreen_Click, Keys.F11)
        });
        viewMenu.DropDownOpening += ViewMenu_DropDownOpening;
        _menu.Items.Add(viewMenu);
        // The model menu starts empty. FillModelMenu fills it now, and the opening handler can
        // change it later.
        var modelMenu = Top("모델(&M)", Array.Empty<ToolStripItem>());
        FillModelMenu(modelMenu);
        modelMenu.DropDownOpening += ModelMenu_DropDownOpening;
        _menu.Items.Add(modelMenu);
        var permMenu = Top("권한(&P)", Array.Empty<ToolStripItem>());
        // A disabled item acts as a header that cannot be clicked.
        var permHeader = Item("이 탭의 권한 (Shift+Tab 순환)", PermHeader_Click, Keys.None);
        permHeader.Enabled = false;
        permMenu.DropDownItems.Add(permHeader);
        permMenu.DropDownItems.Add(Sep());
        // m is copied to idx so each closure keeps its own index. Tag and the order of _modeItems
        // both follow PermModes, so the item at position 2 calls SetPermMode(2).
        for (int m = 0; m < PermModes.Length; m++)
        {
            var idx = m;
            var item = Item(PermModes[m].Label, (_, _) => SetPermMode(idx), Keys.None);
            item.Tag = idx;
            _modeItems.Add(item);
            permMenu.DropDownItems.Add(item);
        }
        permMenu.DropDownItems.Add(Sep());
        permMenu.DropDownItems.Add(Item("다음 권한으로 (Shift+Tab)", MenuNextPermMode_Click, Keys.None));
        _menu.Items.Add(permMenu);
        // Runs after the mode items exist, so the check marks can be set on them.
        RefreshPermChecks();
        _menu.Items.Add(Top("창(&W)", new ToolStripItem[]
        {
            Nav("다음 세션", "Ctrl+Tab", MenuNextSession_Click),
            Nav("이전 세션", "Ctrl+Shift+Tab", MenuPrevSession_Click),
            Nav("직전 세션 토글", "Ctrl+0", MenuToggleLastSession_Click),
            Nav("n번째 세션으로", "Ctrl+1~9", MenuNthSession_Click),
            Sep(),
            Nav("타일 확대/복귀 (레이아웃)", "Alt+Z", MenuZoomTile_Click),
            Nav("옆 타일로 이동 (레이아웃)", "Alt+방향키", MenuMoveTile_Click),
            Nav("레이아웃 프리셋 순환", "Ctrl+Shift+L", MenuCyclePreset_Click),
            Sep(),
            Item("현재 창 위치·크기 기억", MenuRememberWindow_Click, Keys.None),
            Item("기억한 위치·크기로", MenuRestoreWindow_Click, Keys.None)
        }));
        _menu.Items.Add(Top("도움말(&H)", new ToolStripItem[]
        {
            Item("처음 사용 안내 (단축키·기능)…", MenuGuide_Click, Keys.None),
            Sep(),
            Item("라이선스 / 키 입력…", MenuLicense_Click, Keys.None),
            Sep(),
            Item("메모 정보", MenuAbout_Click, Keys.None)
        }));
    }

    /// <summary>
    /// Uses the first tab that matches pick and does nothing when none matches. An officer tab only
    /// toggles the officer side. Any other tab is switched to, and when it is Ready but has no Pty,
    /// StartRoleSoon is called for it.
    /// </summary>
    private void RoleBtnClick(Func<TabInfo, bool> pick)
    {
        var t = _tabs.FirstOrDefault(pick);
        if (t == null) return;
        if (IsOfficerTab(t))
        {
            ToggleOfficerSide();
            return;
        }
        SwitchTo(t.Id);
        if (t.Ready && t.Pty == null) StartRoleSoon(t);
    }
}
