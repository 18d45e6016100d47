namespace memo_terminal;

/// <summary>Pro 기능 안내 대화창 — 기능 설명, Pro 혜택 목록, 구매/나중에 버튼.</summary>
sealed class ProDialog : Form
{
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);
    private static readonly Color NoticeBg = Color.FromArgb(255, 244, 224), NoticeInk = Color.FromArgb(134, 83, 0);
    private const int ContentW = 372;
    private readonly float _sc;

    public ProDialog(string feature, string why, int dpi = 96, string? notice = null)
    {
        _sc = Math.Max(1f, dpi / 96f);   // DPI 배율 — 좌표는 항상 S() 로
        Text = "메모 Pro";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        // Font 먼저 — 이후 AutoSize 레이아웃이 이 폰트를 기준으로 잡힌다.
        Font = new Font("맑은 고딕", 9.5f);
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch { }

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(S(24), S(20), S(24), S(18)),
            BackColor = Color.White
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(ContentW)));

        root.Controls.Add(new Label
        {
            Text = "PRO", AutoSize = true, Margin = new Padding(0, 0, 0, S(12)),
            BackColor = Accent, ForeColor = Color.White, Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
            Padding = new Padding(S(7), S(3), S(7), S(3))
        });
        root.Controls.Add(Wrap(feature, ForeColor, new Font("맑은 고딕", 13f, FontStyle.Bold), gapBelow: 10));
        root.Controls.Add(Wrap(why, Color.FromArgb(68, 74, 84), gapBelow: notice != null ? 12 : 20));
        if (notice != null)
        {
            root.Controls.Add(new Label
            {
                Text = "⚠  " + notice, AutoSize = true, MaximumSize = new Size(S(ContentW), 0),
                Margin = new Padding(0, 0, 0, S(20)),
                Padding = new Padding(S(10), S(8), S(10), S(8)),
                BackColor = NoticeBg, ForeColor = NoticeInk, Font = new Font("맑은 고딕", 9f)
            });
        }
        root.Controls.Add(Wrap("Pro로 열리는 것", Color.Gray, new Font("맑은 고딕", 8.5f, FontStyle.Bold), gapBelow: 6));
        foreach (string p in Pro.Perks)
            root.Controls.Add(Wrap("·  " + p, Color.FromArgb(51, 56, 64), gapBelow: 3));

        var buy = new Button { Text = "키 입력 · 구매하기", Size = new Size(S(196), S(36)),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White,
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, S(10), 0), DialogResult = DialogResult.OK };
        buy.FlatAppearance.BorderSize = 0;
        var later = new Button { Text = "나중에", Size = new Size(S(90), S(36)),
            FlatStyle = FlatStyle.System, Margin = new Padding(0), DialogResult = DialogResult.Cancel };
        var btns = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, S(14), 0, 0), Padding = new Padding(0), BackColor = Color.White };
        btns.Controls.Add(buy); btns.Controls.Add(later);
        root.Controls.Add(btns);

        Controls.Add(root);
        AcceptButton = buy; CancelButton = later;
    }

    private int S(int v) => (int)Math.Round(v * _sc);

    private Label Wrap(string text, Color ink, Font? f = null, int gapBelow = 0) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(S(ContentW), 0),
        Margin = new Padding(0, 0, 0, S(gapBelow)), ForeColor = ink, Font = f ?? Font
    };
}
