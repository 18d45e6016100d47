/*
 * Draws a one-line usage strip for Claude and, when set, Codex; each limit shows a label, an
 * optional capsule bar, a percentage and a reset time. The local function Arrange both measures
 * and paints: with no Graphics it only advances x and returns the total width. Because of that,
 * the width Sync assigns and what OnPaint draws come from the same layout. Sync builds a key from
 * the content, Level and DPI, and skips resizing and repainting while that key is unchanged. Tip
 * builds the longer hover text, formatting times with the ko-KR culture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace memo_terminal;

/// <summary>
/// Claude 사용량 — 타이틀바 얇은 띠의 한 줄.
/// 데이터는 Claude Code 가 로그인한 그 계정의 것(ClaudeUsage). 한도 색만 3단(70/90) 절제 사용.
/// </summary>
sealed class UsageMeter : Control
{
    ClaudeUsage.Snapshot? _snap;
    string? _error;              // 로그인 만료 / 이용 불가
    static readonly Color Warn = Color.FromArgb(242, 138, 32);
    static readonly Color Danger = Color.FromArgb(192, 57, 43);
    Color _ink = Color.FromArgb(112, 116, 122), _track = Color.FromArgb(217, 220, 225), _accent = Color.FromArgb(26, 115, 232);
    /// <summary>
    /// WidthFor lets a caller measure each level first and pick the fullest one that fits.
    /// </summary>
    public int Level;                // 0 전부 · 1 리셋 시각 생략 · 2 막대도 생략
    /// <summary>
    /// SetTheme clears this so a colour change repaints even when the content key is the same.
    /// </summary>
    string _painted = "";
    public System.Func<int> DpiOf = () => 96; // UI 배율
    const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

    public UsageMeter()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }

    public ClaudeUsage.Snapshot? Snap => _snap;

    public void SetData(ClaudeUsage.Snapshot? snap, string? error)
    { _snap = snap; _error = error; Sync(); }

    CodexUsage.Snapshot? _codex;
    public void SetCodex(CodexUsage.Snapshot? c) { _codex = c; Sync(); }

    public void SetTheme(Color back, Color ink, Color track, Color accent)
    { BackColor = back; _ink = ink; _track = track; _accent = accent; _painted = ""; Sync(); }

    // 리셋 시각이 지났는데 값이 그 이전 것이면 참.
    public bool ResetPassed
    {
        get
        {
            if (_snap is null) return false;
            var now = DateTimeOffset.Now;
            // A reset counts only if it has arrived and the snapshot was fetched before it. For
            // example, with a reset at 14:00, a fetch at 13:50 and now 14:05, this is true; a
            // fetch at 14:01 makes it false.
            bool Past(DateTimeOffset? r) => r is { } b && b <= now && _snap.FetchedAt < b;
            return Past(_snap.SessionReset) || Past(_snap.WeekReset);
        }
    }

    /// <summary>
    /// Scales a size given at 96 DPI to the current DPI; at 144 DPI, S(12) gives 18.
    /// </summary>
    int S(int v) => (int)Math.Round(v * DpiOf() / 96.0);

    /// <summary>
    /// Percentages are rounded, so sub-percent changes cause no relayout, while the remaining-time
    /// text from ClaudeUsage.Left is included because its width can change.
    /// </summary>
    public string ContentKey => (_snap is null ? "e:" + _error : $"{_snap.Session:0}|{ClaudeUsage.Left(_snap.SessionReset)}|{_snap.Week:0}|{ClaudeUsage.Left(_snap.WeekReset)}")
        + (_codex is null ? "" : $"|cx{_codex.Primary.Pct:0}|{ClaudeUsage.Left(_codex.Primary.Reset)}|{_codex.Secondary?.Pct:0}|{ClaudeUsage.Left(_codex.Secondary?.Reset)}");

    public int WidthFor(int level) => Arrange(null, level); // 그리지 않는 측정

    /// <summary>내용이 달라질 때만 폭을 맞추고 다시 그린다.</summary>
    public void Sync()
    {
        // Level and DPI are part of the key because both change the width without changing the
        // data.
        if (ContentKey + "|" + Level + "|" + DpiOf() == _painted) return;
        _painted = ContentKey + "|" + Level + "|" + DpiOf();
        int w = Arrange(null, Level);
        if (Width != w) Width = w;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        Arrange(e.Graphics, Level);
    }

    /// <summary>
    /// The local functions capture x, so segments are laid out strictly in call order. Groups are
    /// 18 scaled pixels apart, with 12 scaled pixels of padding at each end.
    /// </summary>
    int Arrange(Graphics? g, int level)
    {
        int x = S(12);
        if (_snap is null)
            Seg(_error == null ? "Claude 사용량 · 불러오는 중…" : "Claude 사용량 · " + _error, _error == null ? _ink : Warn);
        else
        {
            Row("세션", _snap.Session, _snap.SessionReset);
            x += S(18);
            Row("주간", _snap.Week, _snap.WeekReset);
        }
        if (_codex is { })
        {
            x += S(18);
            Row("Codex " + CodexUsage.Name(_codex.Primary.Minutes), _codex.Primary.Pct, _codex.Primary.Reset);
            if (_codex.Secondary is { } c) { x += S(18); Row(CodexUsage.Name(c.Minutes), c.Pct, c.Reset); }
        }
        return x + S(12);

        void Seg(string t, Color c)
        {
            int w = TextRenderer.MeasureText(t, Font, new Size(int.MaxValue, int.MaxValue), Flags).Width;
            if (g != null) TextRenderer.DrawText(g, t, Font, new Rectangle(x, 0, w + 1, Height), c, Flags);
            x += w;
        }

        void Row(string label, double pct, DateTimeOffset? reset)
        {
            // At 70 or more the warning colour is used, and at 90 or more the danger colour; the
            // percentage text takes that colour only from 70 up.
            var fill = pct >= 90 ? Danger : pct >= 70 ? Warn : _accent;
            Seg(label, _ink);
            x += S(6);
            if (level < 2)
            {
                int w = S(46), h = Math.Max(4, S(6));
                if (g != null)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    var r = new RectangleF(x, (Height - h) / 2f, w, h);
                    using (var track = new SolidBrush(_track)) Pill(g, track, r);
                    if (pct > 0)
                    {
                        using var brush = new SolidBrush(fill);
                        var f = r;
                        // The fill is at least as wide as it is tall, so a small value still shows
                        // a round dot; with w=46 and h=6, 5% gives 2.3, which becomes 6.
                        f.Width = Math.Max(h, (float)(w * pct / 100));
                        Pill(g, brush, f);
                    }
                    // Smoothing is restored so the text drawn after the bar uses the default mode.
                    g.SmoothingMode = SmoothingMode.Default;
                }
                x += w + S(6);
            }
            Seg($"{pct:0}%", pct >= 70 ? fill : _ink);
            if (level == 0 && reset.HasValue) { x += S(6); Seg(ClaudeUsage.Left(reset), _ink); }
        }
    }

    // 캡슐: 양 끝이 반원인 막대.
    static void Pill(Graphics g, Brush b, RectangleF r)
    {
        // d is the diameter of the end arcs; when the width is smaller than the height, the arcs
        // shrink to the width.
        float d = Math.Min(r.Height, r.Width);
        using var path = new GraphicsPath();
        // The left half-circle sweeps 90 to 270 degrees and the right one 270 through 90;
        // CloseFigure joins them with straight edges.
        path.AddArc(r.X, r.Y, d, d, 90, 180);
        path.AddArc(r.Right - d, r.Y, d, d, 270, 180);
        path.CloseFigure();
        g.FillPath(b, path);
    }

    public string Tip()
    {
        // With no snapshot, the tip depends on the error: the login-expired text gets its own
        // hint, and null means the data is still loading.
        if (_snap is null)
            return _error switch
            {
                "로그인 만료" => "Claude 로그인 토큰이 만료됐어요.\nClaude 세션을 한 번 쓰면 토큰이 갱신되고, 곧 다시 표시됩니다.",
                null => "Claude 사용량을 불러오는 중",
                _ => $"Claude 사용량 — {_error}\nClaude 세션에서 /login 하면 다시 표시됩니다.",
            };
        var ko = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        var rest = "";
        if (_codex is { })
        {
            rest = "\n\nCodex 사용량 (이 PC 의 마지막 Codex 기록)\n"
                + $"{CodexUsage.Name(_codex.Primary.Minutes)}: {_codex.Primary.Pct:0}% — {Human(_codex.Primary.Reset, ko)}\n"
                + (_codex.Secondary is { } s ? $"{CodexUsage.Name(s.Minutes)}: {s.Pct:0}% — {Human(s.Reset, ko)}\n" : "")
                + $"{_codex.LoggedAt.LocalDateTime:M/d HH:mm} 기록 기준 — Codex 를 쓰면 바뀝니다";
        }
        return "Claude 사용량 (이 PC에 로그인된 계정)\n"
            + $"세션(5시간): {_snap.Session:0}% — {Human(_snap.SessionReset, ko)}\n"
            + $"주간: {_snap.Week:0}% — {Human(_snap.WeekReset, ko)}\n\n"
            + $"{_snap.FetchedAt.LocalDateTime:HH:mm} 갱신 · 클릭하면 새로고침"
            + rest;
    }

    static string Human(DateTimeOffset? r, System.Globalization.CultureInfo ko)
    {
        if (r is null) return "아직 사용 기록 없음";
        var l = r.Value.LocalDateTime;
        // A reset today shows only the time; any other day adds the date and weekday, with the
        // ko-KR AM/PM marker.
        var d = l.Date == DateTime.Today ? l.ToString("tt h:mm", ko) : l.ToString("M'/'d(ddd) tt h:mm", ko);
        return d + " 초기화";
    }
}
