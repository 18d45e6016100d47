/*
 * Builds a modal card for a Pro-gated feature. A single-column TableLayoutPanel stacks, top to
 * bottom: a badge, the feature title, the reason, an optional warning box, a heading with one
 * bullet label per entry in Pro.Perks, and a row of two buttons. Every pixel measure passes
 * through E, which multiplies it by the scale factor that the constructor stores in an Ax value
 * from the dpi argument. The buttons carry OK and Cancel results and are wired as AcceptButton and
 * CancelButton, so Enter and Esc close the dialog with the matching result.
 */
namespace memo_terminal;

// Shown when a free user triggers a Pro feature: names the feature, says why it needs Pro,
// lists what Pro unlocks and offers a buy button next to "later".
internal sealed class ProDialog : Form
{
    /// <summary>
    /// Shared by the PRO badge and the buy button, so both show the same fill.
    /// </summary>
    private static readonly Color Accent = Color.FromArgb(0x25, 0x63, 0xEB);
    private static readonly Color NoticeBg = Color.FromArgb(0xFF, 0xF4, 0xE0);
    private static readonly Color NoticeInk = Color.FromArgb(0x86, 0x53, 0x00);

    // Every pixel size is DPI-unadjusted (96). Labels and text widths enlarge with the
    // system DPI on their own, so leaving the dialog unscaled made the text overflow the
    // card — the only clean measure is to scale the whole frame. sc is set before use.
    private const int ContentW = 372;
    /// <summary>
    /// Multiplies by the scale and rounds to the nearest integer, with midpoints going to the even
    /// neighbour: at dpi 144, sc is 1.5, so E(24) gives 36 and E(7) gives 10.5, which rounds to 10.
    /// </summary>
    private static int E(int v, ref Ax a) => (int)Math.Round(v * a.sc);

    public ProDialog(string feature, string why, int dpi = 96, string? notice = null)
    {
        Ax ax = default;
        // The floor of 1 stops a dpi below 96 from shrinking anything, so 72 still gives 1; a dpi
        // of 120 gives 1.25.
        ax.sc = Math.Max(1f, dpi / 96f);
        Text = "메모 Pro";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        // Turned off so WinForms does not scale a second time on top of the sizes E has already
        // scaled.
        AutoScaleMode = AutoScaleMode.None;
        // With GrowAndShrink the form takes the size of the docked stack, so content decides the
        // window size in both directions.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch { }

        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(E(24, ref ax), E(20, ref ax), E(24, ref ax), E(18, ref ax)),
            BackColor = Color.White,
        };
        // One fixed column at the scaled ContentW gives every row the same width, and the labels
        // cap at that same width, so long text wraps instead of widening the card.
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, E(ContentW, ref ax)));

        // PRO badge + feature name.
        stack.Controls.Add(new Label
        {
            Text = "PRO",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, E(12, ref ax)),
            BackColor = Accent,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold),
            Padding = new Padding(E(7, ref ax), E(3, ref ax), E(7, ref ax), E(3, ref ax)),
        });
        stack.Controls.Add(Wrap(feature, ForeColor, new Font("맑은 고딕", 13f, FontStyle.Bold), gapBelow: 10, ax));

        // Why the feature needs Pro; the optional notice follows right below it.
        stack.Controls.Add(Wrap(why, Color.FromArgb(0x44, 0x4A, 0x54), null, gapBelow: notice != null ? 12 : 20, ax));

        // Without a notice the why label carries the 20-unit gap before the perks heading; with a
        // notice, the why label uses 12 and the notice box supplies the 20.
        if (notice != null)
        {
            stack.Controls.Add(new Label
            {
                Text = "⚠  " + notice,
                AutoSize = true,
                MaximumSize = new Size(E(ContentW, ref ax), 0),
                Margin = new Padding(0, 0, 0, E(20, ref ax)),
                Padding = new Padding(E(10, ref ax), E(8, ref ax), E(10, ref ax), E(8, ref ax)),
                BackColor = NoticeBg,
                ForeColor = NoticeInk,
                Font = new Font("맑은 고딕", 9f),
            });
        }

        // What Pro actually unlocks.
        stack.Controls.Add(Wrap("Pro로 열리는 것", Color.Gray, new Font("맑은 고딕", 8.5f, FontStyle.Bold), gapBelow: 6, ax));
        // Adds one bullet label per perk, in the order Pro.Perks yields them.
        foreach (string perk in Pro.Perks)
            stack.Controls.Add(Wrap("·  " + perk, Color.FromArgb(0x33, 0x38, 0x40), null, gapBelow: 3, ax));

        var ok = new Button
        {
            Text = "키 입력 · 구매하기",
            Size = new Size(E(196, ref ax), E(36, ref ax)),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, E(10, ref ax), 0),
            DialogResult = DialogResult.OK,
        };
        // A zero border leaves the flat button as a plain accent-coloured block.
        ok.FlatAppearance.BorderSize = 0;

        var cancel = new Button
        {
            Text = "나중에",
            Size = new Size(E(90, ref ax), E(36, ref ax)),
            FlatStyle = FlatStyle.System,
            Margin = new Padding(0),
            DialogResult = DialogResult.Cancel,
        };

        // The panel places ok first and cancel second; ok's scaled right margin of 10 is the only
        // gap between them.
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, E(14, ref ax), 0, 0),
            Padding = new Padding(0),
            BackColor = Color.White,
        };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        stack.Controls.Add(buttons);

        Controls.Add(stack);
        // Enter triggers the buy button and Esc triggers "later", each returning its DialogResult.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Carries the scale factor into E and Wrap.
    /// </summary>
    private struct Ax { public float sc; }

    /// <summary>
    /// Makes an auto-sized label whose MaximumSize caps the width at the content column, while a
    /// height of 0 leaves the height open, so the text wraps onto as many lines as it needs. It
    /// uses the form's Font when f is null and scales gapBelow into the bottom margin.
    /// </summary>
    private Label Wrap(string text, Color ink, Font? f = null, int gapBelow = 0, Ax a = default) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(E(ContentW, ref a), 0),
        Margin = new Padding(0, 0, 0, E(gapBelow, ref a)),
        ForeColor = ink,
        Font = f ?? Font,
    };
}
