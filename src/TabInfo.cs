using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

public sealed class PaneDto
{
    /// <summary>Cmd+숫자 이름표 — 레이아웃 복원 때 다시 적용한다.</summary>
    public bool CmdNamed { get; set; }
    /// <summary>미리보기 분할 비율.</summary>
    public double PvRatio { get; set; }
    /// <summary>미리보기를 고정해 두었는지.</summary>
    public bool PvPinned { get; set; }
    public int Col { get; set; }
    public int Row { get; set; }
    public bool Pinned { get; set; }
    public bool Unplaced { get; set; }  // 체스판 바깥(숨김) 표식
    public bool Excluded { get; set; }  // 제외 표식
    public string Name { get; set; } = "메모";
    public string Mode { get; set; } = "auto";
    public bool Remote { get; set; } = true;
    public string SessionId { get; set; } = "";
    public string WorkDir { get; set; } = "";
    public string Agent { get; set; } = "claude";
    public string Custom { get; set; } = "";
    public string ParentName { get; set; } = "";           // 부모 칩(그룹) 이름
    /// <summary>부모 칩 색 번호(-1 = 지정 없음).</summary>
    public int ParentColor { get; set; } = -1;
    public string PvTarget { get; set; } = "";             // 미리보기 대상
    public bool PvOpen { get; set; } = true;
    public string PvProject { get; set; } = "";             // 미리보기 프로젝트
    public int ColSpan { get; set; } = 1;   // 합친 칸 수(가로)
    public int RowSpan { get; set; } = 1;
    public string DetachRect { get; set; } = "";           // 분리창 위치 "x,y,w,h"
}

public sealed class LayoutDto
{
    public int Cols { get; set; } = 2;
    public int Rows { get; set; } = 2;
    public List<PaneDto> Panes { get; set; } = new();
}

// 직접 그리는 평면 패널(더블 버퍼, 크기 바뀌면 다시 그림)
internal sealed class FlatBar : Panel
{
    public FlatBar() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); }
}

/// <summary>주소 표시줄 — 뒤로/앞으로/새로고침 버튼과 둥근 흰 바탕 안의 주소칸.</summary>
internal sealed class BrowserBar : Panel
{
    public readonly Button Back, Fwd, Reload;
    public readonly TextBox Addr;
    private readonly int _bw, _padLeft;   // 버튼 너비/왼쪽 여백
    private readonly int _pillPadX, _pillPadY;   // 주소창을 감싼 흰 필(pill) 여백
    private Color _field, _border;   // 흰 필과 테두리 — 테마가 바뀌면 같이 바뀐다
    public BrowserBar(int dpi)
    {
        _field = Color.White; _border = Color.FromArgb(208, 212, 219);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        float s = Math.Max(1f, dpi / 96f);
        int egap = (int)(8 * s), eside = (int)(8 * s);
        int btn;
        int etop = (int)(7 * s);

        _padLeft = (int)(8 * s);
        _pillPadX = (int)(10 * s);   // 필 가로 여백
        _pillPadY = (int)(4 * s);    // 필 세로 여백
        BackColor = Color.FromArgb(246, 247, 249);

        Addr = new TextBox
        {
            Multiline = true, WordWrap = false,
            Font = new Font("맑은 고딕", 10.5f), BorderStyle = BorderStyle.None
        };
        int textH = Addr.PreferredHeight + (int)(5 * s);
        btn = textH + _pillPadY * 2;
        Height = etop * 2 + btn;
        _bw = btn + (int)(2 * s);

        var iconF = new Font("Segoe MDL2 Assets", 10f);
        Button Btn(string glyph, int x) => new Button
        {
            Text = glyph, Left = x, Top = etop, Width = _bw, Height = btn,
            FlatStyle = FlatStyle.Flat, Font = iconF, BackColor = BackColor, TabStop = false,
            ForeColor = Color.FromArgb(60, 64, 70), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand
        };
        Back = Btn("", _padLeft);
        Fwd = Btn("\uE72A", _padLeft + _bw);
        Reload = Btn("\uE72C", _padLeft + _bw * 2);
        foreach (var b in new[] { Back, Fwd, Reload })
        {
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 0, 0) == BackColor ? BackColor : Color.FromArgb(228, 231, 236);
            Controls.Add(b);
        }
        // 주소창 — 버튼 3개 뒤, 필 안쪽
        Addr.Left = egap + _bw * 3 + eside + _pillPadX;
        Addr.Height = textH;
        Addr.Top = etop + (btn - textH) / 2 + (int)(1 * s);
        Controls.Add(Addr);

        // 폭이 바뀌면 주소창 폭과 필을 다시 맞춘다
        SizeChanged += (_, __) =>
        {
            Addr.Width = Math.Max((int)(60 * s), Width - Addr.Left - _pillPadX - _padLeft);
            Invalidate();
        };
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // 주소창(+ 여백)을 감싸는 둥근 흰 바탕. 버튼 자리는 건드리지 않는다
        var pill = new Rectangle(Addr.Left - _pillPadX, Addr.Top - _pillPadY,
            Addr.Width + _pillPadX * 2, Addr.Height + _pillPadY * 2);
        int rr = pill.Height / 2;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(pill.X, pill.Y, rr * 2, rr * 2, 90, 180);
        path.AddArc(pill.Right - rr * 2, pill.Y, rr * 2, rr * 2, 270, 180);
        path.CloseFigure();
        using (var br = new SolidBrush(_field)) g.FillPath(br, path);
        using (var pen = new Pen(_border, 1.2f)) g.DrawPath(pen, path);
    }
    /// <summary>테마 색을 적용하고 다시 그린다(버튼·주소칸·필·테두리).</summary>
    public void Theme(bool dark, Color bg, Color fg, Color field)
    {
        BackColor = bg;
        _field = field; _border = dark ? Color.FromArgb(58, 65, 75) : Color.FromArgb(208, 212, 219);
        foreach (var b in new[] { Back, Fwd, Reload })
        {
            b.BackColor = bg; b.ForeColor = fg;
            b.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(57, 64, 74) : Color.FromArgb(228, 231, 236);
        }
        Addr.BackColor = field; Addr.ForeColor = fg;
        Invalidate();
    }
}

// 분할 막대의 Tag 용 — 어느 메모 칸의 막대인지, 세로 막대인지
internal sealed class SplitMeta { public required TabInfo Tile; public bool Vertical; }

internal sealed class TabInfo
{
    public required string Id;
    public int PageFail;        // 화면 만들기 실패 횟수
    public bool Revived;
    public long RvRepaintTick;
    public WebView2? RvWeb;
    public Panel? RvWebBar;
    public bool RvWebOn;
    public Control? Detached;   // 분리창
    public long BgWaitTick;
    public bool CmdNamed;       // Cmd+숫자 이름표
    public bool AutoTrust;
    public bool TrustTried;
    public bool TrustPrompt;
    public bool TrustDown;
    public bool TrustPicked;
    public string Name = "메모", SessionId = "", WorkDir = "", Agent = "claude", Custom = "";
    public string ParentName = "";              // 부모 칩(그룹) 이름
    public int ParentColor = -1;                // 부모 칩 색 번호(-1 = 지정 없음)
    public ITermPty Pty = null!;
    public bool CursorLocked;
    public int  Pid;
    public bool Ready;          // 웹 화면 준비 완료
    public bool Alert;
    public bool VoiceOn;
    public long LastOutputTick; // 마지막 출력 시각
    public long LastInputTick;  // 마지막 입력 시각
    public long LastKeyTick;
    public DateTime CxStartUtc;
    public string? PendingRename;
    public long StartTick;     // 시작 시각
    public bool RestoredFromLayout; // 저장된 레이아웃에서 복원된 메모
    public bool Covered;
    public int CoverCount;
    public bool DoneNotified = true;
    public string CodexNotifiedTurn = "";
    public bool WasBusy;        // 응답 생성 중(busy) 상태 추적
    public long BusyStart;      // busy 시작 시각
    public bool ExitKept;
    public bool HookSeen;
    public DateTime LoginPromptUntil;
    public long HookTick;
    public RvConn? RvOwner;
    public int RvPtyC, RvPtyR;
    public int RvSentState;
    public int HookState;
    public string OutTail = "";     // 화면에 나온 마지막 출력
    public readonly object RvLock = new object();
    public readonly List<RvConn> RvViewers = new();
    public bool  Remote = true;
    public HashSet<string> PrevSessionIds = new(StringComparer.OrdinalIgnoreCase);
    public string MailSubmitId = "";
    public int LastCols = -1, LastRows = -1;
    public int ColSpan = 1, RowSpan = 1;
    public PvView? Pv;          // 미리보기
    public double PvRatio;
    public bool PvOpen = false;
    public bool PvFolder;
    public bool PvPinned;
    public string PvTarget = "";
    public readonly List<string> PvHist = new();
    public int PvHistPos = -1;
    public string PvDir = "";
    public string PvProject = "";
    public readonly Dictionary<string, int> PvHits = new(StringComparer.OrdinalIgnoreCase);
    public string Mode = "default", Model = "";
    public string RcUrl = "";
    public string DetachRect = "";   // 분리창 위치 "x,y,w,h"
    public required TabStrip.Item Item;
    public WebView2 View = null!;
    public FlatBar Band = null!;
    public bool Placed;
    public bool Pinned;
    public int PermIndex;
    public int ColorIndex;
    public BrowserBar Bar = null!;  // 주소 표시줄
    public int Col, Row;    // 체스판 자리
    public bool Excluded;
    public string ResumeSessionId = "";   // 지난 대화를 이어 열었을 때 그 세션 id
    public string Path = "";              // Codex 세션 기록(rollout) 파일
    public string Note = "";              // 탭 메모(예: "검토용")
    public string WorkMode = "";
    public bool IsCui;
    public DateTime LastUserAt;           // 사람이 마지막으로 보낸 시각
    public readonly List<string> MacroSends = new();   // 최근에 보낸 글(매크로 기록)
    /// <summary>작업 폴더 — 비어 있으면 앱 기본 폴더.</summary>
    public string Cwd => string.IsNullOrWhiteSpace(WorkDir) ? Program.WorkDir : WorkDir;
    public bool IsBoard => Agent == "boss";
    public string Kind => Item.Kind;
    /// <summary>탭 화면 — 아직 없으면 버려진 것으로 본다.</summary>
    public Control TermHost => View ?? NoHost;
    static readonly Control NoHost = MakeNoHost();
    static Control MakeNoHost() { var c = new Control(); c.Dispose(); return c; }
    public void RecordMacroSend(string text)
    {
        LastUserAt = DateTime.Now;
        MacroSends.Add(text);
        if (MacroSends.Count > 20) MacroSends.RemoveAt(0);
    }
}
