using System.Drawing.Drawing2D;

namespace memo_terminal;

/// <summary>Claude 계정 사용량(세션·주간 % + 초기화 카운트다운) 인라인 표시.
/// 표시 내용은 <see cref="ContentKey"/> 하나에 묶어 <see cref="Sync"/> 한 곳에서 폭을 동기화한다.</summary>
internal sealed class UsageMeter : Control
{
    private ClaudeUsage.Snapshot? _snap;
    private string? _error; /* null=불러오는 중 · 그 외=실패 원인 */
    public int Level;
    private static readonly Color Warn = Color.FromArgb(242, 138, 32);
    private static readonly Color Danger = Color.FromArgb(192, 57, 43);
    private const TextFormatFlags Flags =
        TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix |
        TextFormatFlags.VerticalCenter;
    private Color _ink = Color.FromArgb(112, 116, 122), _track = Color.FromArgb(217, 220, 225), _accent = Color.FromArgb(26, 115, 232);
    private string _painted = "";
    public Func<int> DpiOf = () => 96;

    public UsageMeter()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
    }

    public ClaudeUsage.Snapshot? Snap => _snap;

    public void SetData(ClaudeUsage.Snapshot? snap, string? error)
    {
        _snap = snap;
        _error = error;
        Sync();
    }

    public void SetTheme(Color back, Color ink, Color track, Color accent)
    {
        BackColor = back;
        _ink = ink;
        _track = track;
        _accent = accent;
        _painted = ""; /* 색은 키에 들어가지 않으므로 강제로 다시 그리게 한다 */
        Sync();
    }

    /// <summary>세션·주간 초기화 카운트다운이 방금 0이 되었는지 — 그러면 몇 초 기다렸다가 한 번 더 불러온다
    /// ('사용량 갱신' 누른 바로 그 시점이면 서버가 아직 안 바뀌어 낡은 % 가 남는다).
    /// 이중 조건인 이유: 낡은 로컬 시각이 멀쩡한 '미래' 초기화를 '방금 리셋됨' 으로 오인하지 않게.</summary>
    public bool ResetPassed
    {
        get
        {
            if (_snap == null) return false;
            DateTimeOffset now = DateTimeOffset.Now;
            bool Past(DateTimeOffset? r) => r.HasValue && r.Value <= now && _snap.FetchedAt < r.Value;
            return Past(_snap.SessionReset) || Past(_snap.WeekReset);
        }
    }

    private int S(int v) => (int)Math.Round(v * DpiOf() / 96.0);

    public string ContentKey => _snap != null
        ? $"{_snap.Session:0}|{ClaudeUsage.Left(_snap.SessionReset)}|{_snap.Week:0}|{ClaudeUsage.Left(_snap.WeekReset)}"
        : "e:" + _error;

    public int WidthFor(int level) => Arrange(null, level);

    public void Sync()
    {
        string key = ContentKey + "|" + Level + "|" + DpiOf();
        if (key == _painted) return;
        _painted = key;
        int w = Arrange(null, Level);
        if (Width != w) Width = w;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        Arrange(e.Graphics, Level);
    }

    /// <summary>g 가 null 이면 그리지 않고 너비만 잰다. 반환값은 이 단계에서 필요한 너비.</summary>
    private int Arrange(Graphics? g, int level)
    {
        int x = S(12);
        void Text(string t, Color c)
        {
            int w = TextRenderer.MeasureText(t, Font, new(int.MaxValue, int.MaxValue), Flags).Width;
            if (g != null) TextRenderer.DrawText(g, t, Font, new Rectangle(x, 0, w + 1, Height), c, Flags);
            x += w;
        }
        void Win(string label, double pct, DateTimeOffset? reset)
        {
            Color fill = pct >= 90 ? Danger : pct >= 70 ? Warn : _accent;
            Text(label, _ink);
            x += S(6);
            if (level < 2)
            {   /* 막대는 level 0·1 에서만 — 더 좁으면 숫자만 */
                int w = S(46), gh = Math.Max(4, S(6));
                if (g != null)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    RectangleF bar = new(x, (Height - gh) / 2f, w, gh);
                    using var track = new SolidBrush(_track);
                    Pill(g, track, bar);
                    if (pct > 0)
                    {
                        using var f = new SolidBrush(fill);
                        Pill(g, f, new RectangleF(bar.X, bar.Y, Math.Max(gh, (float)(w * pct / 100)), gh));
                    }
                    g.SmoothingMode = SmoothingMode.None;
                }
                x += w + S(6);
            }
            Text($"{pct:0}%", pct >= 70 ? fill : _ink);
            /* 초기화 카운트다운 — 컴팩트(level 0)에서만. */
            if (level == 0 && reset != null)
            {
                x += S(6);
                Text(ClaudeUsage.Left(reset), _ink);
            }
        }

        if (_snap == null)
        {   /* 데이터 없음 — 불러오는 중이거나 실패 */
            Text(_error == null ? "Claude 사용량 · 불러오는 중…" : "Claude 사용량 · " + _error,
                 _error == null ? _ink : Warn);
            return x + S(12);
        }
        Win("세션", _snap.Session, _snap.SessionReset);
        x += S(18);
        Win("주간", _snap.Week, _snap.WeekReset);
        return x + S(12);
    }

    private static void Pill(Graphics g, Brush b, RectangleF r)
    {
        float d = Math.Min(r.Height, r.Width);
        using var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        g.FillPath(b, path);
    }

    public string Tip()
    {
        if (_snap == null) return _error switch
        {   /* 만료 = 갱신 안내, 그 외 = 원인, 첫 시도 전 = 불러오는 중 */
            "로그인 만료" => "Claude 로그인 토큰이 만료됐어요.\nClaude 세션을 한 번 쓰면 토큰이 갱신되고, 곧 다시 표시됩니다.",
            null => "Claude 사용량을 불러오는 중",
            _ => "Claude 사용량 — " + _error + "\nClaude 세션에서 /login 하면 다시 표시됩니다.",
        };
        var ko = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        string At(DateTimeOffset? r)
        {   /* null = 아직 사용 기록이 없는 창 */
            if (r == null) return "아직 사용 기록 없음";
            DateTime t = r.Value.LocalDateTime;
            return (t.Date == DateTime.Today ? t.ToString("tt h:mm", ko) : t.ToString("M'/'d(ddd) tt h:mm", ko)) + " 초기화";
        }
        return "Claude 사용량 (이 PC에 로그인된 계정)\n" +
            $"세션(5시간): {_snap.Session:0}% — {At(_snap.SessionReset)}\n" +
            $"주간: {_snap.Week:0}% — {At(_snap.WeekReset)}\n\n" +
            $"{_snap.FetchedAt.LocalDateTime:HH:mm} 갱신 · 클릭하면 새로고침";
    }
}
