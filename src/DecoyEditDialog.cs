/*
 * Edits one block of text: the current value fills a multiline box, and only the OK click copies
 * it into DecoyText, which the caller reads after the dialog closes.
 */
namespace memo_terminal;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// 미끼 문구 편집. 이 대화상자는 값만 돌려준다 — 실제 윈도우 조작은 부르는 쪽이 한다.
/// </summary>
sealed class DecoyEditDialog : Form
{
    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi
    public string DecoyText { get; private set; } = "";

    public DecoyEditDialog(string current, string help)
    {
        Text = "가두리 미끼"; ClientSize = new(420, 240);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new("맑은 고딕", 9.5f);
        var s = DeviceDpi / 96f;
        int Px(int v) => (int)(v * s);

        // Width is the client width minus both scaled margins, e.g. 420 - 32 = 388 at 96 DPI;
        // AcceptsReturn keeps Enter as a newline inside the box.
        var txt = new TextBox { Multiline = true, ReadOnly = false, Left = Px(16), Top = Px(16), Width = ClientSize.Width - Px(32), Height = Px(146), ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, WordWrap = true, Text = current };
        var h = new Label { Text = help, Left = Px(16), Top = Px(172), Width = ClientSize.Width - Px(32), Height = Px(22), ForeColor = Color.FromArgb(113, 119, 128) };
        // Right-aligned: the left edge is the client width minus the scaled button width and the
        // 16 px margin.
        var ok = new Button { Text = "저장(위젯) — 제출 버튼 없음", Left = ClientSize.Width - Px(220) - Px(16), Top = Px(202), Width = Px(220), Height = Px(28), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(232, 240, 254) };
        ok.Click += (_, __) => { DecoyText = txt.Text; };
        Shown += (_, __) => txt.Focus();
        Controls.AddRange(new Control[] { txt, h, ok });
        // No CancelButton is set, so closing any other way leaves DecoyText at "".
        AcceptButton = ok;
    }
}
