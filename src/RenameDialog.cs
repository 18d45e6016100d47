/*
 * Asks for one new name of at most 32 characters and stores the trimmed text in NewName on OK; a
 * second constructor reuses the same layout with its own title and label.
 */
namespace memo_terminal;

using System.Drawing;
using System.Windows.Forms;

/// <summary>탭 이름 바꾸기.</summary>
sealed class RenameDialog : Form
{
    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi
    public string NewName { get; private set; } = "";

    public RenameDialog(string current)
    {
        Text = "탭 이름"; ClientSize = new(360, 130);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new("맑은 고딕", 9.5f);
        var s = DeviceDpi / 96f;
        int Px(int v) => (int)(v * s);
        var nL = new Label { Text = "새 이름:", Left = 16, Top = Px(18), Width = Px(330) };
        // MaxLength caps typed input at 32 characters; the initial Text is set directly.
        var name = new TextBox { Text = current, Left = 16, Top = Px(40), Width = Px(330), BorderStyle = BorderStyle.FixedSingle, MaxLength = 32, Font = new("맑은 고딕", 9.5f) };
        var ok = new Button { Text = "확인", Left = Px(186), Top = Px(84), Width = Px(76), Height = Px(30), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(232, 240, 254) };
        var cancel = new Button { Text = "취소", Left = Px(270), Top = Px(84), Width = Px(76), Height = Px(30), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(241, 243, 244) };
        // The trimmed result can be empty, so the caller has to handle a blank name.
        ok.Click += (_, __) => NewName = name.Text.Trim();
        Shown += (_, __) => { name.SelectAll(); name.Focus(); };
        Controls.AddRange(new Control[] { nL, name, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
    }

    // 제목과 안내 글을 따로 주는 판 (이 PC 별명 등) — 크기는 이 창의 DPI 를 따른다
    public RenameDialog(string current, string title, string prompt, int dpi) : this(current)
    {
        Text = title;
        // Controls[0] is the label only because it is first in the AddRange call above; reordering
        // that array changes which control gets the prompt.
        Controls[0].Text = prompt;
    }
}
