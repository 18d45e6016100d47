using System.Drawing.Drawing2D;

namespace memo_terminal;

// Back / forward / reload buttons plus an address field drawn inside a rounded pill.
internal sealed class BrowserBar : Panel
{
    public readonly Button Back;
    public readonly Button Fwd;
    public readonly Button Reload;
    public readonly TextBox Addr;

    private readonly int _bw;
    private readonly int _s6;
    private readonly int _pillPadX;
    private readonly int _pillPadY;
    private Color _field = Color.White;
    private Color _border = Color.FromArgb(208, 212, 219);

    public BrowserBar(int dpi)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        float s = Math.Max(1f, dpi / 96f);
        int S(int v) => (int)(v * s);

        _s6 = S(8);
        _pillPadX = S(10);
        _pillPadY = S(4);
        BackColor = Color.FromArgb(246, 247, 249);

        Addr = new TextBox
        {
            Multiline = true,
            WordWrap = false,
            Font = new Font("맑은 고딕", 10.5f),
            BorderStyle = BorderStyle.None,
        };
        int textH = Addr.PreferredHeight + S(5);
        int btn = textH + _pillPadY * 2;
        int etop = S(7);
        Height = etop * 2 + btn;
        _bw = btn + S(2);
        var iconFont = new Font("Segoe MDL2 Assets", 10f);

        Button MakeButton(string glyph, int x)
        {
            var b = new Button
            {
                Text = glyph,
                Left = x,
                Top = etop,
                Width = _bw,
                Height = btn,
                FlatStyle = FlatStyle.Flat,
                Font = iconFont,
                BackColor = BackColor,
                TabStop = false,
                ForeColor = Color.FromArgb(60, 64, 70),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
            };
            return b;
        }

        Back = MakeButton("", _s6);
        Fwd = MakeButton("\uE72A", _s6 + _bw);
        Reload = MakeButton("\uE72C", _s6 + _bw * 2);
        foreach (var b in new[] { Back, Fwd, Reload })
        {
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 0, 0) == BackColor
                ? BackColor
                : Color.FromArgb(228, 231, 236);
            Controls.Add(b);
        }

        Addr.Left = _s6 + _bw * 3 + S(8) + _pillPadX;
        Addr.Height = textH;
        Addr.Top = etop + (btn - textH) / 2 + S(1);
        Controls.Add(Addr);

        SizeChanged += (_, _) =>
        {
            Addr.Width = Math.Max(S(60), Width - Addr.Left - _pillPadX - _s6);
            Invalidate();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var pill = new Rectangle(Addr.Left - _pillPadX, Addr.Top - _pillPadY,
            Addr.Width + _pillPadX * 2, Addr.Height + _pillPadY * 2);
        int r = pill.Height / 2;
        using var path = new GraphicsPath();
        path.AddArc(pill.X, pill.Y, r * 2, r * 2, 90f, 180f);
        path.AddArc(pill.Right - r * 2, pill.Y, r * 2, r * 2, 270f, 180f);
        path.CloseFigure();
        using (var fill = new SolidBrush(_field))
            g.FillPath(fill, path);
        using var pen = new Pen(_border, 1.2f);
        g.DrawPath(pen, path);
    }

    public void Theme(bool dark, Color bg, Color fg, Color field)
    {
        BackColor = bg;
        _field = field;
        _border = dark ? Color.FromArgb(58, 65, 75) : Color.FromArgb(208, 212, 219);
        foreach (var b in new[] { Back, Fwd, Reload })
        {
            b.BackColor = bg;
            b.ForeColor = fg;
            b.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(57, 64, 74) : Color.FromArgb(228, 231, 236);
        }
        Addr.BackColor = field;
        Addr.ForeColor = fg;
        Invalidate();
    }
}
