/*
 * Holds the shared state and fixed data of the main window's partial class. It includes
 * per-feature fields for Codex sessions, scheduling, auto-update, the boss room, mail, teams, the
 * preview pane, grid layout, remote viewing and the knowledge map. Regular expressions, xterm.js
 * snippets and an HTML shell are evaluated against terminal buffers and WebView2 pages. Static
 * fields are shared by every MainForm in the process, and static lock objects exist for file-lock
 * queries, scheduling and boss-room logging and lists. The extern block binds Win32 calls for
 * process snapshots, Restart Manager queries, hotkeys, raw input, foreground tracking, DPI and
 * window styling.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace memo_terminal;
sealed partial class MainForm : Form
{
    // 값을 받는 옵션(--model/--effort/--permission-mode 등)
    static readonly HashSet<string> CxValueOpts = new() { "--model", "-m", "--effort", "-c", "--permission-mode", "--add-dir", "--settings" };
    // Codex 세션 UUID → (이름, 머리글, 시각) 캐시
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Id, string Cwd, DateTime StartUtc)> _cxHeadCache = new();
    /// <summary>
    /// Accepts only the 36-character hyphenated form. The third group must start with 4 and the
    /// fourth with 8, 9, a or b, in either case, so "…-11d0-…" or a braced value fails. Both ends
    /// are anchored, so text around the UUID also fails.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex UuidRe = new(@"^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// Being static, this one lock serializes the queries of every window in the process, not just
    /// this form's.
    /// </summary>
    static readonly object _rmLock = new();                                // 파일 잠금 조사(Restart Manager) — 호출이 겹치지 않게
    /// <summary>
    /// Static as well, so every window shares one cached result. Pids is a set, so checking whether
    /// a given process id is among the lockers is a hash lookup.
    /// </summary>
    static (string Key, HashSet<int> Pids, long At) _rmLast;               // 같은 목록의 마지막 조사 결과
    /// <summary>
    /// A ConcurrentDictionary, so entries can be read and written from background threads without a
    /// separate lock.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _cxLiveLast = new(); // 세션ID별 마지막 제목, 호출 사이 유지
    long _cxBindLast;
    bool _cxBinding;
    long _memTick;
    /// <summary>
    /// Static, so one lock object is shared by all windows even though the running set below
    /// belongs to each form.
    /// </summary>
    static readonly object _schedLock = new();
    readonly HashSet<string> _schedRunning = new();                        // 발행 중인 id — 한 사이클에 한 번만
    long _schedTick;
    Updater.Info? _autoInfo;
    DateTime _autoSince;                                                  // 갱신 가능 상태가 된 시각
    string? _autoWhy;                                                     // 갱신을 기다리는 이유
    bool _autoRunning;
    System.Windows.Forms.Timer? _autoRetry;
    /// <summary>
    /// Read once when the type initializes. 45 is the fallback passed to EnvInt when the
    /// environment variable gives no usable number.
    /// </summary>
    static readonly int AutoWaitMin = EnvInt("MEMO_UPD_WAIT_MIN", 45);       // 0=기다리지 않고 갱신
    bool _autoTestSkipLogged;
    /// <summary>
    /// Static, so the cached version and its time below are shared by all windows rather than
    /// fetched per form.
    /// </summary>
    static string? _latest;                                              // Codex 최신 버전 캐시
    static long _latestAt;
    /// <summary>
    /// Keyed by tab Id. Each entry pairs the time the link was seen with a string id, so a repeat
    /// of the same link for that tab can be recognized.
    /// </summary>
    readonly Dictionary<string, (DateTime at, string bid)> _loginSeen = new(); // tab Id → 로그인 링크
    static readonly object _bossLogLock = new();                          // 여러 창이 동시에 쓰는 로그 잠금
    long _lastTrack;
    bool _tracking;                                                      // 사령실 보고 폴링(BossRoomForm)
    BossRoomForm? _boss;
    /// <summary>
    /// A Forms timer raises Tick on the UI thread through the message loop, so its handler may
    /// touch controls directly.
    /// </summary>
    readonly System.Windows.Forms.Timer _bossTabTimer;
    bool _bossTabPulling;
    static readonly object _bossListLock = new();
    /// <summary>
    /// A fixed set of menu choices in minutes. Apart from 0, which lifts the limit, they run from
    /// half an hour to four hours.
    /// </summary>
    static readonly int[] StaleChoices = { 0, 30, 60, 120, 180, 240 };   // 자동으로 열지 않을 오래된 부탁(분). 0 = 제한 없음
    /// <summary>
    /// Choices in minutes, from a quarter hour to an hour and a half, with 0 turning the feature
    /// off.
    /// </summary>
    static readonly int[] SleepChoices = { 0, 15, 30, 45, 60, 90 };      // 무동작 시간(분) 뒤 재우기. 0=끔
    bool _remoteUpdating;                                                // 원격 「업데이트」 요청 중
    /// <summary>
    /// Keyed by the TabInfo object itself rather than by its Id string.
    /// </summary>
    readonly Dictionary<TabInfo, CxPvState> _cxPv = new();                // 미리보기에 붙잡아 둔 Codex 탭 → 로그 따라가기
    long _cxPvLast;
    bool _cxPvBusy;
    const long CxPvMaxFirst = 4_000_000;                                 // 처음 볼 때 끝에서 이만큼만
    /// <summary>
    /// Matches a Workdir line inside JSON-escaped text. The quoted value accepts backslash escapes,
    /// and its closing quote is optional, so a value that was cut off still matches. The line must
    /// end in a literal backslash-n or backslash-r (two characters each) or at the end of the
    /// input. There is no Multiline, so ^ anchors only to the start of the input.
    /// A -C or --cd option (value in escaped quotes, or bare) matches too; group 2 is the folder.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex CxWorkdirRx =
        new("""(?<1>^\s*Workdir:)\s*"(?<2>(?:\\.|[^"\\])*)"?\s*(?:\\n|\\r|$)|(?<1>(?<![\w-])(?:-C|--cd))(?:=|\s+)(?:\\"(?<2>(?:\\\\|[^"\\])*)\\"|(?<2>[^\s"\\]+))""", System.Text.RegularExpressions.RegexOptions.Compiled);
    // 줄 끝 = 이스케이프되지 않은 \n·\r / 진짜 줄바꿈 / 끝
    const string CxEol = "(?=(?<!\\\\)(?:\\\\\\\\)*\\\\[nr]|[\\r\\n]|$)";
    static readonly Regex CxPatchRx;
    static readonly Regex CxMoveRx;
    static readonly Regex CxPatchRawRx;
    static readonly Regex CxAbsRx;
    static readonly JsonSerializerOptions CxRelaxed;
    const string CommanderName = "사령관";
    readonly System.Windows.Forms.Timer _mailTimer;
    readonly List<Assignment> _assign = new();
    readonly Dictionary<string, List<long>> _mailRate = new();
    long _lastReportHook;
    long _lastLogin;
    ToolStripMenuItem? _officerMenu;
    ToolStripMenuItem? _commanderMenu;
    readonly HashSet<string> _trustNoted = new();
    static readonly long AssignNudgeMs;
    readonly List<DetachedWindow> _detached = new();
    TabGhost? _dragGhost;
    string? _dragGhostId;
    Size _dragGhostSize;
    Rectangle? _dragGhostDrop;
    bool _detAnimating;
    System.Windows.Forms.Timer? _detSaveTimer;
    bool _detRestoreOn;
    readonly Dictionary<string, string> _fwdWait = new();
    readonly Dictionary<string, Dictionary<string, Action<string, string>>> _fwdActs = new();
    readonly Dictionary<string, List<string>> _fwdChoices = new();
    KnowledgeMapForm? _kmForm;
    readonly List<FileSystemWatcher> _kmWatch = new();
    /// <summary>
    /// Unlike the Forms timers in this class, a System.Threading.Timer runs its callback on a
    /// thread-pool thread, so any control access from it must be marshaled back to the UI thread.
    /// </summary>
    System.Threading.Timer? _kmTimer;
    long _kmDirtyAt;
    long _kmLastBuild;
    long _kmLastAuto;
    KmMap? _kmLive;
    static readonly string[] KmNoise;
    int _kmBusy;
    /// <summary>
    /// These four markers are HTML comments, so they stay invisible when the text around them is
    /// rendered. Each start/end pair brackets one section that can be located and replaced as a
    /// unit.
    /// </summary>
    const string CodexStart = "<!-- memo-terminal:knowledge-map:start -->";
    const string CodexEnd = "<!-- memo-terminal:knowledge-map:end -->";
    const string KoStart = "<!-- memo-terminal:korean:start -->";
    const string KoEnd = "<!-- memo-terminal:korean:end -->";
    readonly Dictionary<string, List<MailItem>> _mailQ = new();
    readonly List<(string Sid, string Name, MailItem Item)> _mailUnconfirmed = new();
    readonly List<MailLater> _mailLater = new();
    bool _mailTicking;
    static readonly Regex MailIdRe;
    bool _mailLoaded;
    readonly HashSet<string> _unconfRechecked = new();
    readonly Dictionary<string, long> _unconfNext = new();
    long _unconfLast;
    // 입력칸(› 프롬프트) 읽기
    const string ReadBoxJs = "(function(){if(typeof term==='undefined'||!term)return null;var b=term.buffer.active;\r\nvar hid=false;try{hid=!!term._core.coreService.isCursorHidden;}catch(e){}\r\nif(hid)return {f:false,w:'cursor-hidden'};\r\nvar cy=b.baseY+b.cursorY,lo=Math.max(0,cy-120),k=-1,px=-1;\r\nfor(var j=cy;j>=lo&&k<0;j--){var l=b.getLine(j);if(!l)continue;for(var x=0;x<l.length;x++){var c=l.getCell(x);var ch=c?c.getChars():'';if(!ch||!ch.trim())continue;if(ch==='›'){k=j;px=x;}break;}}\r\nif(k<0)return {f:false,w:'no-prompt'};\r\nvar end=cy,ve=b.baseY+term.rows-1;\r\nfor(var j=cy+1;j<=ve;j++){var l=b.getLine(j);var tx=l?l.translateToString(true).trim():'';if(!tx||/^[─━═\\-_]+$/.test(tx))break;var lead=l.translateToString(false).search(/\\S/);if(lead>Math.max(px+6,term.cols/3)||/\\d+ warnings?\\b.*to view|for shortcuts|esc to interrupt/i.test(tx))break;end=j;}\r\nvar ph=false,t0='',sty=true,any0=false;if(cy===k&&b.cursorX<=px+2){var l0=b.getLine(k);for(var x=px+1;l0&&x<Math.min(l0.length,term.cols);x++){var c=l0.getCell(x);var ch=c?c.getChars():'';if(!ch)continue;t0+=ch;if(!ch.trim())continue;any0=true;if(!(c.isDim()||!c.isFgDefault()))sty=false;}ph=true;}\r\nvar t='',st=true,any=false,cu=false,cd=false;\r\nfor(var j=k;j<=end;j++){var l=b.getLine(j);if(!l)continue;var W=Math.min(l.length,term.cols),ax=-1,lx=-1;for(var x=W-1;x>=0;x--){var c0=l.getCell(x),h0=c0?c0.getChars():'';if(h0&&h0.trim()){lx=x;break;}}\r\nif(lx>=term.cols-6&&lx>=2){var hc=l.getCell(lx).getChars(),p1=l.getCell(lx-1),p2=l.getCell(lx-2);if((hc==='↑'||hc==='↓')&&!(p1&&p1.getChars().trim())&&!(p2&&p2.getChars().trim())){ax=lx;if(hc==='↑')cu=true;else cd=true;}}\r\nfor(var x=(j===k?px+1:0);x<W;x++){if(x===ax)continue;var c=l.getCell(x);if(!c)continue;var ch=c.getChars();if(!ch)continue;t+=ch;if(!ch.trim())continue;any=true;\r\nif(!(c.isDim()||(c.isFgPalette()&&c.getFgColor()===8)))st=false;}}\r\nreturn {f:true,t:t.replace(/\\s+/g,''),st:any&&st,n:end-k+1,cu:cu,cd:cd,ph:ph,t0:t0.trim(),s0:any0&&sty};})()";
    static readonly Regex PastedOnlyRe;
    static readonly string[] CxPlaceholders = { "(기본 값)$$", "사령관 이름$$", "감사합니다$$", "(You can keep going)$$",
        "사령관이 있는 폭에서 3줄 이하가 되게 나누고, 둘째 줄부터는 문장 앞쪽을 비워 들여쓰기하세요. 보조 기능 설명문을 그대로 쓰지 마세요" };
    long _cxPasteGen;

    /// <summary>
    /// Group 1 is the text before the fold and group 2 the character count, as BoxIsMail reads
    /// them. The box text has its whitespace removed, so "안녕[PastedContent1234chars]" gives "안녕"
    /// and "1234"; spaces inside the marker are allowed.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex PastedFoldRe =      // Codex가 거는 붙여넣기 접기 표시
        new(@"^(.*?)\[\s*Pasted\s*Content\s*(\d+)\s*chars?\s*\]", System.Text.RegularExpressions.RegexOptions.Compiled);
    const int CxMaxRecEnters = 2;
    RemoteInputServer? _remote;
    /// <summary>
    /// One static client is shared by all windows, so connections are pooled. A request that runs
    /// longer than 8 seconds is cancelled and surfaces as a TaskCanceledException.
    /// </summary>
    static readonly HttpClient _notifyHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Any value except the exact string "0" turns the option on, including an unset variable,
    /// because null is not equal to "0". It is read once at type initialization, so changing the
    /// variable later has no effect.
    /// </summary>
    static readonly bool _directLoopback = Environment.GetEnvironmentVariable("MEMO_BROWSER_DIRECT_LOOPBACK") != "0";
    // 원격 입력: 키 이름 → 보낼 바이트
    static readonly Dictionary<string, string> RemoteKeys =
        new(StringComparer.OrdinalIgnoreCase)
    {
        ["esc"] = "\x1b",
        ["shifttab"] = "\x1b[Z",
        ["up"] = "\x1b[A",
        ["down"] = "\x1b[B",
        ["right"] = "\x1b[C",
        ["left"] = "\x1b[D",
    };
    /// <summary>
    /// Keeps a position, a day and a running total per string key between usage-timer ticks.
    /// </summary>
    readonly Dictionary<string, (long pos, DateTime day, long sum)> _usageScan = new();
    readonly System.Windows.Forms.Timer _usageTimer;
    /// <summary>
    /// Reads only the visible rows of the xterm.js active buffer, from baseY to baseY + rows − 1.
    /// Each row has trailing blanks trimmed by translateToString(true), and the rows are joined
    /// with newlines. A row that does not exist becomes an empty string, and the whole result is
    /// empty when there is no global term. With 30 rows and baseY 100, it returns rows 100 through
    /// 129.
    /// </summary>
    const string ClaudeScreenJs =
        "(function(){if(typeof term==='undefined'||!term)return'';var b=term.buffer.active,o=[];for(var i=b.baseY;i<b.baseY+term.rows;i++){var l=b.getLine(i);o.push(l?l.translateToString(true):'')}return o.join('\\n')})()";

    static readonly System.Text.RegularExpressions.Regex ClaudeRecRx = new(
        @"주간 사령부를 조율하는 사령입니다|실무사령을 붙잡아|command-name|command-message|B5시간|C5시간(|\u241B)|^\s*/clear|#모 \x1b\\\[(?:6|6\d+)(?:;\d+)*[~HFPBACD]\s*$",
        System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    Panel? _topBar;
    readonly List<Button> _topBtns = new();
    Button? _topSearch;
    Button? _topOff;
    Button? _topCmd;
    Button? _topTeamOff;
    bool _classicShown;
    bool _topCompact;
    /// <summary>
    /// A ConditionalWeakTable holds its keys weakly. A menu item that is no longer referenced
    /// elsewhere can be collected, and its entry disappears with it. The presence of a key is what
    /// marks an item as already handled.
    /// </summary>
    readonly System.Runtime.CompilerServices.ConditionalWeakTable<ToolStripMenuItem, object> _menuHooked = new();
    Panel? _offPanel;
    SplitContainer? _offBody;
    Microsoft.Web.WebView2.WinForms.WebView2? _offFeed;
    Label? _offTitle;
    System.Windows.Forms.Timer? _offAnim;
    int _offAnimTo;
    bool _offClosing;
    long _offFeedLast;
    bool _offFeedBusy;
    Label? _offFail;
    TaskCompletionSource<bool>? _offFeedReady;
    readonly Dictionary<string, (DateTime t, string last)> _offReplyCache = new();
    List<OffRow>? _offLocalRows;
    List<OffRow>? _offRemoteRows;
    string? _offCoverSig;
    /// <summary>
    /// The page keeps one element per row key r.k. On each update it builds a JSON signature of
    /// name, meta, status, reply, cov and sid, and rebuilds a row only when that signature changed.
    /// An open details element stays open across a rebuild. Rows are moved with insertBefore to
    /// match the incoming order, and keys missing from the update are removed. A reply of 220
    /// characters or fewer shows in full; a longer one shows its first 220 characters plus " …"
    /// with the full text folded below. Clicking a name that has a sid posts {sid}, and Esc posts
    /// {esc:1}. A status missing from ST is shown raw without a status class.
    /// </summary>
    const string OffFeedShell = "<!doctype html><meta charset=utf-8><style>body{margin:0;font:13px 'Malgun Gothic',sans-serif;background:#fff;color:#222}h4{margin:0;padding:8px 10px;font-size:12px;color:#6a6280;background:#f6f4fb;position:sticky;top:0;border-bottom:1px solid #e6e2f0}\r\n.c{padding:8px 10px;border-bottom:1px solid #eee}.n{font-weight:700;color:#3a2f5c}.n.go{cursor:pointer}.n.go:hover{text-decoration:underline}.m{color:#888;font-size:11.5px;margin-left:6px}\r\n.st{font-size:11px;padding:1px 6px;border-radius:8px;background:#eee;margin-left:6px}.st.busy{background:#ffe1df;color:#b3261e}.st.needs-approval{background:#ffe8c7;color:#8a4b00}.st.idle{background:#e4f2e6;color:#2e6b34}\r\ndetails{margin-top:4px}summary{cursor:pointer;color:#444;white-space:pre-wrap;word-break:break-word;list-style:none}summary::-webkit-details-marker{display:none}.full{white-space:pre-wrap;word-break:break-word;color:#333;margin-top:4px;font-size:12.5px}.none{color:#aaa;margin-top:4px}.hid{padding:24px 12px;color:#888;text-align:center}</style>\r\n<h4 id=h>불러오는 중…</h4><div id=list></div>\r\n<script>\r\nconst list=document.getElementById('list'),h=document.getElementById('h'),els=new Map();\r\nconst ST={busy:'일하는 중','needs-approval':'허락 대기',stopped:'꺼짐',idle:'입력 대기'};\r\nfunction mk(t,c,x){const e=document.createElement(t);if(c)e.className=c;if(x!=null)e.textContent=x;return e;}\r\nfunction body(r,old){\r\n  const wasOpen=!!(old&&old.querySelector('details')&&old.querySelector('details').open);\r\n  const b=mk('div','b');\r\n  if(r.cov){b.appendChild(mk('div','none','(가려진 세션 — 그 탭이 열려 있을 때만 보여요)'));return b;}\r\n  if(!r.reply){b.appendChild(mk('div','none',r.none));return b;}\r\n  if(r.reply.length<=220){b.appendChild(mk('div','full',r.reply));return b;}\r\n  const d=mk('details');d.open=wasOpen;d.appendChild(mk('summary',null,r.reply.slice(0,220)+' …'));d.appendChild(mk('div','full',r.reply));b.appendChild(d);return b;\r\n}\r\nfunction upd(d){\r\n  if(d.hidden){els.clear();list.replaceChildren(mk('div','hid','가려져 있어요 — 메모 터미널로 돌아오면 다시 보여요'));h.textContent='가림';return;}\r\n  h.textContent=d.time+' 기준 · 이름을 누르면 그 탭으로 · Esc 닫기';\r\n  if(list.firstChild&&list.firstChild.className==='hid')list.replaceChildren();\r\n  const seen=new Set();\r\n  d.rows.forEach((r,i)=>{\r\n    seen.add(r.k);\r\n    let e=els.get(r.k);\r\n    const sig=JSON.stringify([r.name,r.meta,r.st,r.reply,r.cov,r.sid]);\r\n    if(!e){e=mk('div','c');els.set(r.k,e);}\r\n    if(e.dataset.sig!==sig){\r\n      const old=e.querySelector('.b');\r\n      const n=mk('span','n'+(r.sid?' go':''),r.name);if(r.sid)n.onclick=()=>chrome.webview.postMessage({sid:r.sid});\r\n      const st=mk('span','st '+(ST[r.st]?r.st:''),ST[r.st]||r.st);\r\n      e.replaceChildren(n,mk('span','m',r.meta),st,body(r,old));\r\n      e.dataset.sig=sig;\r\n    }\r\n    if(list.children[i]!==e)list.insertBefore(e,list.children[i]||null);\r\n  });\r\n  for(const [k,e] of els)if(!seen.has(k)){e.remove();els.delete(k);}\r\n}\r\nchrome.webview.addEventListener('message',ev=>upd(ev.data));\r\naddEventListener('keydown',e=>{if(e.key==='Escape')chrome.webview.postMessage({esc:1});});\r\n</script>";
    long _pageWatchLast;
    readonly HashSet<string> _pageProbing = new();
    readonly Dictionary<string, long> _pressEnterLast = new();         // 탭별 마지막 엔터 시각
    /// <summary>
    /// 20,000 ms, so with the per-tab times above, Enter presses to the same tab are spaced at
    /// least 20 seconds apart.
    /// </summary>
    const int PressEnterGapMs = 20000;
    Panel? _pvPanel;
    Splitter? _pvSplit;
    Panel? _pvBody;
    Panel? _pvCover;
    readonly ToolTip _pvTip = new();
    Label? _pvHint;
    Button? _pvFolderBtn;
    Panel? _pvOpenSep;
    Button? _pvCloseBtn;
    Button? _pvOffBtn;
    Panel? _pvOffSep;
    Panel? _pvFolderSep;
    Button? _pvHomeBtn;
    Button? _pvOpenBtn;
    Button? _pvClipBtn;
    Panel? _pvClipSep;
    ListView? _pvList;
    string? _pvListDir;
    FileSystemWatcher? _pvDirWatcher;
    int _pvDirGen;
    TabInfo? _pvLastCur;
    bool _pvLastLayout;
    ToolStripMenuItem? _pvMenuItem;
    string? _pvToken;
    static readonly HashSet<string> PvWatchExt;
    static readonly HashSet<string> PvImageExt;
    static readonly HashSet<string> PvTextExt;
    const float PvListScale = 1.15f;
    Font? _pvFont;
    Font? _pvFontBase;
    int _pvSortCol;
    bool _pvSortDesc;
    const string PvUpRow = "pv-up";
    const string PvErrRow = "pv-err";
    static Color PvInk, PvSub, PvStripe, PvSel, PvAccent, PvHeadBg, PvFolderCol, PvRowBg, PvHot, PvLine, PvBtnHover;
    Panel? _pvHead;
    ListViewItem? _pvHot;
    static readonly Dictionary<string, string> PvMime;
    Point? _pvClipDown;
    long _pvHistTick;
    /// <summary>
    /// The null! initializer only silences the nullable warning. A readonly field can be assigned
    /// only in an initializer or a constructor, and it reads as null until then.
    /// </summary>
    readonly MenuStrip _menu = null!;
    readonly TabStrip _tabStrip = null!;
    readonly Panel _editBar = null!;
    readonly Panel _content = null!;
    readonly Panel _statusBar = null!;
    readonly Label _stateLbl = null!, _emptyHint = null!, _rightLbl = null!;
    readonly UsageMeter _usage;
    readonly ToolTip _usageTip = new();
    bool _usageBusy;                                                // 측정 중(중첩 방지)
    long _usageDue;                                                // 다음 측정 시각
    readonly List<TabInfo> _tabs = new();
    TabInfo? _cur;
    int _seq;
    int _pasteSeq;  // 긴 붙여넣기 스풀 파일 번호
    int _fsize = 11;  // 글자 크기
    UiSettings _ui = null!;
    // 바탕화면 스킨 프리셋
    readonly List<ToolStripMenuItem> _skinItems = new();
    /// <summary>
    /// Projects the built-in presets into a new array of tuples once, when the type initializes.
    /// ToArray copies, so later changes to the source collection are not reflected here.
    /// </summary>
    static readonly (string key, string label, string path)[] Skins = SkinConstants.Builtin.Select(p => (p.key, p.label, p.path)).ToArray();

    // 디자인 프리셋 — 한 번에 적용하는 테마 묶음
    static readonly DesignTheme[] Designs = DesignConstants.Presets.Select(p => p.ToTheme()).ToArray();
    /// <summary>
    /// ToDictionary without a comparer uses default string equality, so lookups are case-sensitive.
    /// A duplicate key in the source would throw an ArgumentException during type initialization.
    /// </summary>
    static readonly Dictionary<string, string> DesignSkin =
        SkinConstants.DesignToSkin.ToDictionary(kv => kv.Key, kv => kv.Value);
    DesignTheme _design = DesignConstants.Default.ToTheme();                               // 고른 디자인
    readonly List<ToolStripMenuItem> _designItems = new();
    string _defaultMode = "plan";                                  // 기본 권한 모드
    bool _coverEnabled;
    bool _full;                                                    // 전체화면 중
    bool _appActive;
    TabInfo? _focused;
    long _coverDue;
    bool _coverQueued;
    readonly int _winBuild = memo_terminal.OsInfo.WinBuild;       // 윈도우 빌드 번호
    System.Windows.Forms.Timer? _statusTimer;
    System.Windows.Forms.Timer? _updateTimer;
    string? _lastStateText;
    Color _lastStateColor;
    TabInfo? _loginClipTarget;            // 로그인 주소 복사를 가로챌 대기 탭
    DateTime _loginClipUntil;
    string? _clipSeen;                    // 앱이 자체 적용한 주소
    string? _focusOnReadyId;              // 준비되면 맨 앞으로 불러올 탭
    string? _newSessionId;                // 새 세션을 시작한 탭
    long _newSessionGuardUntil;
    // 로그인 주소(구독 로그인 + API 키 연결)
    static readonly System.Text.RegularExpressions.Regex _oauthRe =
        new(@"https://(?:claude\.com(?=/cai/oauth(?:/|\b))(?:/[^\s\x1b\x07]*)?|claude\.ai/(?:oauth|(?:login|code|authorize|connect)\S*))");
    /// <summary>
    /// These two fields save the window state and border style from before full screen, so leaving
    /// full screen can put both back.
    /// </summary>
    FormWindowState _preWS;
    FormBorderStyle _preBS;
    ToolStripMenuItem? _coverMenuItem;                                  // 도구 메뉴의 토글 — 상태 표시 갱신용
    ToolStripMenuItem? _notifyMenuItem;                                 // 알림(notify) 토글
    ToolStripMenuItem? _decoyMenuItem;                                  // 가짜 화면(decoy) 토글
    ToolStripMenuItem? _panicMenuItem;                                  // 화면 치우기(panic) 토글
    ToolStripMenuItem? _trayMenuItem;                                  // 닫을 때 트레이로(tray)
    ToolStripMenuItem? _remoteMenuItem;                                 // 폰 원격 조작(remote) 토글
    ToolStripMenuItem? _usageMenuItem;                                  // 사용량 미터 토글
    bool _panic;                                                         // 현재 치웠는지
    readonly List<ToolStripMenuItem> _modeItems = new();                 // 도구 메뉴 하위 모드 라디오들
    readonly List<(ToolStripMenuItem item, string id)> _modelItems = new(); // 도구 메뉴 하위 클로드 모델 라디오들
    readonly string _defaultModel;                                      // 새 클로드 탭에 넣을 모델
    readonly string _defaultCodexModel;                                  // Codex 탭에 넣을 모델
    // Codex 탭 모델 목록
    static readonly (string id, string label)[] CodexModels =
    {
        ("gpt-5.5", "5.5 — 가장 무거음"), ("gpt-5.4", "5.4 — 무거움"),
        ("gpt-5.3-codex", "5.3 Codex — 무거움(Codex 전용)"),
        ("gpt-6.0-codex", "6.0 Codex — 가장 무거운 Codex 전용")
    };
    Microsoft.Web.WebView2.Core.CoreWebView2Environment? _env;
    // ── 그리드 모드(한 창에 여러 탭을 나란히) ──
    bool _layoutActive;
    bool _editMode;
    /// <summary>
    /// Keyed by DPI value, so a monitor at 144 DPI and one at 96 DPI each get their own font
    /// object, built once and reused.
    /// </summary>
    readonly Dictionary<int, Font> _uiFontCache = new(); // DPI별 편집 줄 글꼴
    int _editBarDpi;
    int _gridCols, _gridRows = 2;
    Label? _colVal, _rowVal;
    TabInfo? _dragT;
    FlatBar? _gridOv;
    TabInfo? _hotClose, _hotMinus;                                     // 타일 제목줄 [✕][−]
    Rectangle _snapPrev = Rectangle.Empty;
    TabInfo? _dragPane;
    int _dragMode;                                                      // 1=이동 2=크기
    Rectangle _dragRect;
    Point _dragLastScr;
    bool _dragShift;
    readonly List<FlatBar> _splitters = new();                         // 수동 분할선
    FlatBar? _splDrag;
    TabInfo? _splTile;                                                 // 분할선이 붙은 타일 — null이면 그리드 가장자리
    bool _splVertical;
    bool _splShift;
    static readonly Font UiFont;
    static readonly Font StatusFont;    // 상태 표시줄 전용
    /// <summary>
    /// Eight colors, each parsed once through Hx from a hex string when the type initializes.
    /// </summary>
    static readonly Color[] Palette = { Hx("#0078d4"), Hx("#8764b8"), Hx("#107c10"), Hx("#c239b3"), Hx("#00808a"), Hx("#ffb900"), Hx("#e74856"), Hx("#9c7a42") };
    ToolStripMenuItem? _cmdBtn, _offBtn;
    bool _offHas, _cmdHas;
    readonly List<(ToolStripMenuItem item, string hint)> _proItems = new();
    /// <summary>
    /// Detection relies on this exact text. If the string is changed, lines written earlier with
    /// the old text are no longer recognized as present.
    /// </summary>
    const string BashUtf8Mark = "# 메모 터미널: Bash 도구 명령마다 콘솔을 UTF-8(65001)로 — 윈도우 명령의 한글 깨짐 방지"; // 이 줄로 「이미 붙었나」 판정
    System.Windows.Forms.Timer? _statsTimer;                             // 오늘 통계 갱신
    /// <summary>
    /// Only the start is anchored, so anything may follow a matching prefix, and case is ignored.
    /// For example, "Codex.exe --help" and "git push origin" match, while "git status" does not.
    /// "rename x" also fails, because \b after ren needs a word boundary and "a" follows.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex NotTypingRe = new(
        @"^(?:(?:codex|claude)(?:\.exe)?(?:\s|$)|python(?:\.exe)?\s+-|&&\s*git(?:\s|$)|git\s+(?:commit|add|push)(?:\s|$)|move-item(?:\s|-Path\b|$)|ren\b|type\s+\S*\.jsonl\s*>)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);          // 타이핑이 아닌 명령
    bool _updatePromptOpen;                                             // 업데이트 확인 중첩 방지
    bool _updating;                                                     // 업데이트 중
    string? _updateAskedThisRun;                                       // 이번 실행에서 이 최신 버전은 이미 확인/거절함
    static bool? _codexNoDaemon;
    int _focusSeq;                                                       // 맨 앞으로 불러오기 세대
    TabInfo? _termFocusTab;                                              // 맨 앞으로 불러온 직후 포커스를 되돌릴 탭
    string? _lastCurId;                                                  // 마지막 배치 갱신이 본 현재 탭
    TabInfo? _zoom;
    int _presetIdx;
    // 탭 순환 스위처
    SwitcherBar? _switcher;
    ToolStripMenuItem? _switcherMenuItem;
    readonly List<string> _switcherIds = new();                          // 현재 표시 중인 탭 Id
    string? _switcherSig;                                               // 배치/탭 목록 서명 — 바뀔 때만 갱신
    ToolStripMenuItem? _startupMenuItem;
    // 미리보기 안에서 바로 여는 형식
    static readonly HashSet<string> OpenableExt = new() { ".hwp", ".hwpx", ".pdf", ".xlsx", ".xlsm", ".xls", ".docx", ".doc", ".pptx", ".ppt", ".png", ".jpg", ".jpeg", ".mp4" };
    static readonly Color SwDoneUnseen = Hx("#cda43f");                 // 스위처·미리보기 바·탭 단서 — 같은 색
    // 브라우저 주소 막대 높이
    const int BrowserBarH = 34;
    long _hiddenSizeDue;
    static readonly (string Mode, string Label)[] PermModes;
    const int PermCount = 4;
    static readonly byte[] ShiftTab;
    string? _monKey;
    bool _firstRun;
    string? _uiLoadError;
    System.Net.Sockets.TcpListener? _hookSrv;
    int _hookPort;
    TabInfo? _endedTab;
    long _endedTick;
    NotifyIcon? _tray;
    bool _reallyExit;
    bool _trayTipShown;
    bool _endingSession;
    string? _trayText;
    /// <summary>
    /// WM_HOTKEY is the message Windows posts to a window when a combination registered with
    /// RegisterHotKey is pressed. HK_PANIC and HK_VOICE are the ids passed at registration, and
    /// they arrive in wParam to tell the two apart.
    /// </summary>
    const int WM_HOTKEY = 0x0312;
    const int HK_PANIC = 1;
    const int HK_VOICE = 2;
    string? _voiceHotkeyName;
    string? _panicHotkeyName;
    readonly List<QueuedMsg> _queue = new();
    bool _online;
    System.Windows.Forms.Timer? _netTimer;
    long _flashUntil;
    // A short wait for the window or a terminal to settle: the layout-save debounce, the trust
    // prompt's Enter and the first look at a Codex input box.
    const int SettleDelayMs = 800;
    long _ctrlDownSince;
    int _menuDpi;
    static readonly bool _toastLog;
    string? _usageStateText;
    string? _usageFitKey;
    int _usageFitLevel;
    bool _codexBusy;
    long _codexDue;
    /// <summary>
    /// EVENT_SYSTEM_FOREGROUND is the WinEvent raised when the foreground window changes.
    /// WINEVENT_OUTOFCONTEXT delivers the callback in this process on the thread that set the hook,
    /// which therefore needs a running message loop.
    /// </summary>
    const uint EVENT_SYSTEM_FOREGROUND = 3;
    const uint WINEVENT_OUTOFCONTEXT = 0;
    /// <summary>
    /// With GA_ROOTOWNER, GetAncestor walks up both parent and owner chains, so a dialog and the
    /// window that owns it resolve to the same top-level handle.
    /// </summary>
    const uint GA_ROOTOWNER = 3;
    nint _fgHook;
    /// <summary>
    /// The delegate handed to SetWinEventHook must be kept referenced here. Otherwise the garbage
    /// collector could reclaim it while native code still calls it.
    /// </summary>
    WinEventProc? _fgProc;
    System.Windows.Forms.Timer? _fgPoll;
    /// <summary>
    /// WM_INPUT is delivered only after a device class has been registered with
    /// RegisterRawInputDevices. Its payload is read with GetRawInputData.
    /// </summary>
    const int WM_INPUT = 0x00FF;
    bool _rawOk;
    long _lastSwitchInput;
    long _lastOwnClick;
    nint _stolenFg;
    long _stolenAt;
    long _lastReclaim;
    long _lastAnyKey;
    bool _phantomFg;
    string? _cappedNoticeDay;
    string? _winSaved;
    string? _winPending;
    long _winPendingTick;
    RvHostConfig? _rvCfg;
    System.Net.Sockets.TcpListener? _rvSrv;
    string? _rvBound;
    /// <summary>
    /// volatile, so a change made on one thread is seen by loops on other threads without taking a
    /// lock.
    /// </summary>
    volatile bool _rvOn;
    readonly List<RvConn> _rvConns = new();
    System.Windows.Forms.Timer? _rvTimer;
    static (DateTime mt, List<(DateTime t, string from, string to, string id, string text)> rows) _mailCache;
    int _rvSnapId;
    readonly Dictionary<int, (TabInfo tab, List<RvConn> conns)> _rvSnapWait = new();
    static readonly Regex AnsiRe;
    readonly Dictionary<string, TidyRun> _tidy = new();
    readonly Dictionary<string, long> _tidyLast = new();
    long _lastTidy;
    static readonly int[] TidyTest;
    const int TeamMaxRounds = 3;                                      // 감수 → 개선 통과 상한
    /// <summary>
    /// Property names match regardless of case, and IncludeFields makes System.Text.Json read and
    /// write public fields as well as properties.
    /// </summary>
    static readonly JsonSerializerOptions TeamJsonOpt = new() { PropertyNameCaseInsensitive = true, IncludeFields = true };
    List<TeamDef>? _teams;
    readonly List<TeamJob> _teamJobs = new();
    bool _teamJobsLoaded;
    long _teamTickLast;
    readonly Dictionary<string, long> _teamReconAsk = new();        // 새 세션 탭 — 소속 매칭을 묻는 쿨다운
    /// <summary>
    /// Names are 1 to 40 Hangul syllables, Latin letters, digits, underscores, hyphens or dots (no
    /// spaces), as TeamNameOk's message says. TeamNameOk rejects a leading or trailing dot and the
    /// reserved names, so "a b" and any 41-character name are rejected here.
    /// </summary>
    static readonly Regex TeamNameRe = new(@"^[가-힣A-Za-z0-9_.\-]{1,40}$", RegexOptions.Compiled);
    /// <summary>
    /// U+001F is a control character, so splitting on it leaves ordinary text, including tabs and
    /// newlines, in one piece.
    /// </summary>
    const char OutSep = '\x1F';                                      // 출력 구분자
    readonly HashSet<string> _teamFlushing = new();
    bool _teamReconciled;
    long _teamReconStart;
    long _teamOutLast;
    HashSet<string>? _teamAutoSkip;
    long _teamAutoNext;
    Dictionary<string, (int Col, int Row, int ColSpan, int RowSpan, bool Placed, bool Excluded)>? _teamViewSnap;
    int _teamViewCols;
    int _teamViewRows; bool _teamViewWasGrid, _teamViewUiGrid;
    string? _teamViewCur, _teamViewName;

    const string TeamOfficerLeaf = "소대장";

    Label? _pvOffHead;
    readonly HashSet<string> _pvOffHidden = new();
    const string TeamStripPre = "team:";
    readonly Dictionary<string, TabStrip.Item> _teamStripItems = new();
    Dictionary<string, (TeamDef Def, TabInfo Work, TabInfo Review)>? _stripTeams;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a snapshot failed. A snapshot handle
    /// must be released with CloseHandle once the Process32FirstW/Process32NextW walk is finished.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    /// <summary>
    /// CharSet.Unicode binds the wide variant. The entry structure's size field must be set before
    /// the first call, or the walk fails at once. Process32NextW returns false when no entries
    /// remain.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool Process32FirstW(nint snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool Process32NextW(nint snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);
    /// <summary>
    /// Returns 0 when the process cannot be opened, for example because it has exited or access is
    /// refused. A nonzero handle must be closed with CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern nint OpenProcess(uint access, bool inherit, int pid);
    /// <summary>
    /// The return value is an NTSTATUS code, where 0 means success and negative values are errors.
    /// The out value is the number of bytes written or required.
    /// </summary>
    [DllImport("ntdll.dll")]
    static extern int NtQueryInformationProcess(nint h, int cls, nint buf, int len, out int ret);
    /// <summary>
    /// The returned block of argument pointers is allocated by the system and must be freed with
    /// LocalFree below. n receives the number of arguments.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint CommandLineToArgvW(string cmd, out int n);
    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint p);
    /// <summary>
    /// Restart Manager calls run in a fixed order: RmStartSession, then RmRegisterResources with
    /// the file paths, then RmGetList, then RmEndSession. Every started session must be ended.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint h, int f, string key);
    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint h);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint h, uint nf, string[] files, uint na, RM_UNIQUE_PROCESS[] a, uint ns, string[] s);
    /// <summary>
    /// When the array is too small, RmGetList returns ERROR_MORE_DATA and puts the required count
    /// in needed. The caller then retries with a larger array.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint h, out uint needed, ref uint n, [In, Out] RM_PROCESS_INFO[] info, ref uint reasons);
    [DllImport("user32.dll")]
    static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);
    [DllImport("user32.dll")]
    static extern nint SetFocus(nint hWnd);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hh, uint f);
    /// <summary>
    /// Usually called twice: first with a buffer that is too small to learn the required size in
    /// size, then again with a buffer of that size. The result is 0 on success.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern uint GetExtendedTcpTable(nint tbl, ref int size, bool order, int af, int cls, uint reserved);
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(nint h, string app, string id);
    /// <summary>
    /// Returns 96 at 100% scaling, so a window on a 150% monitor reports 144. Dividing by 96 gives
    /// the scale factor.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hWnd);
    [DllImport("user32.dll")]
    static extern uint GetDpiForSystem();
    /// <summary>
    /// size is the buffer capacity in characters on input. On output it holds the length written,
    /// or the length needed when the buffer was too small.
    /// </summary>
    [DllImport("secur32.dll", CharSet = CharSet.Unicode)]
    static extern int GetUserNameEx(int nameFormat, System.Text.StringBuilder buf, ref uint size);
    /// <summary>
    /// Returns the length written, or the required length when cch is too small, and 0 on failure.
    /// A volume without 8.3 names can return the long path unchanged.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetShortPathName(string longPath, System.Text.StringBuilder shortPath, int cch);
    /// <summary>
    /// Returns an HRESULT, where 0 means the attribute was applied. val is passed by reference with
    /// its size in bytes.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int size);
    /// <summary>
    /// Fails when the combination is already registered by another program. A successful
    /// registration leads to WM_HOTKEY messages carrying the given id.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(nint hWnd, int id);
    /// <summary>
    /// A negative result, meaning the high bit is set, indicates the key is down at the moment of
    /// the call.
    /// </summary>
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")]
    static extern bool FlashWindowEx(ref FLASHWINFO fi);
    /// <summary>
    /// Pairs with UnhookWinEvent below, and the hook handle must be unhooked before the delegate is
    /// released.
    /// </summary>
    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(uint min, uint max, nint mod, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")]
    static extern nint GetAncestor(nint hwnd, uint flags);
    /// <summary>
    /// cb is the size of one RAWINPUTDEVICE structure, not the size of the whole array.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devs, uint n, uint cb);
    /// <summary>
    /// A first call with data set to 0 writes the required size into cb. A second call with a
    /// buffer of that size copies the input.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetRawInputData(nint h, uint cmd, nint data, ref uint cb, uint cbHeader);
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")]
    static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")]
    static extern bool IsIconic(nint h);
    /// <summary>
    /// EntryPoint maps the short name SetFg to SetForegroundWindow. Windows can refuse the request
    /// and return false when the calling process is not allowed to take the foreground.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    static extern bool SetFg(nint h);
    /// <summary>
    /// The structure's size field must be filled in first. Its time field is the tick count of the
    /// last keyboard or mouse input anywhere in the session.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LASTINPUTINFO li);
    /// <summary>
    /// Returns 0 when the input desktop cannot be opened, as happens while the secure desktop is
    /// shown. A nonzero handle must be released with CloseDesktop.
    /// </summary>
    [DllImport("user32.dll")]
    static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll")]
    static extern bool CloseDesktop(nint h);
    /// <summary>
    /// Reading a desktop's name takes a call that reports the needed byte count, then a call with a
    /// byte buffer of that length.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformation(nint h, int index, byte[] info, int len, out int needed);
}
