/*
 * Collects one message and a set of target session ids so the same text can go to several sessions
 * at once. The constructor shows each candidate's label in a checked list, all checked at first,
 * and keeps the ids in a parallel list so that item index i maps to ids[i]. The send button and
 * the fill-only button share one handler, which copies the text box and the checked ids into
 * Message and SelectedIds. The caller tells the two apart by DialogResult OK versus Yes; Cancel
 * leaves both properties untouched.
 */
namespace memo_terminal;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>동시 입력(F11) — 보낼 문장 하나와, 같이 받을 세션 선택. 전송은 '적힌 글을 그대로' — 끝에 알아서 붙지 않고, 쓰기 칸에 적어 둘 수도 있게.</summary>
sealed class BroadcastDialog : Form
{
    /// <summary>
    /// Hides the inherited DeviceDpi so the scaling below reads the value from Compat instead.
    /// </summary>
    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi
    public List<string> SelectedIds { get; } = new();
    public string Message { get; private set; } = "";

    public BroadcastDialog(List<(string id, string label)> candidates)
    {
        Text = "동시 입력"; ClientSize = new(520, 420);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new("맑은 고딕", 9.5f);
        // s is the ratio to 96 DPI, and Px truncates after scaling: at 144 DPI, Px(18) gives 27.
        var s = DeviceDpi / 96f;
        int Px(int v) => (int)(v * s);

        var hint = new Label { Text = "보낼 문장을 적고, 같이 보낼 세션을 고르세요. 한 세션은 한 번에 한 줄이 들어가며, '제출'은 쉼표로 한 칸씩 띄웁니다. 전송은 글을 그대로 보내요 — 끝에 알아서 붙는 것은 없습니다(빈 줄로 보내려면 칸에 적어 두고 보내세요). '쓰기 칸에 넣기'는 보내지 않고 채워 둡니다.", Left = Px(18), Top = Px(16), Width = Px(484), Height = Px(58) };
        var msg = new TextBox { Left = Px(18), Top = Px(76), Width = Px(484), Height = Px(70), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new("맑은 고딕", 9.5f), PlaceholderText = "모든 세션에 보낼 문장(Enter는 줄바꿈)" };
        var listLabel = new Label { Text = "보낼 세션(체크된 곳에만 들어갑니다):", Left = Px(18), Top = Px(154), Width = Px(484) };
        var list = new CheckedListBox { Left = Px(18), Top = Px(174), Width = Px(484), Height = Px(160), CheckOnClick = true, Font = new("Consolas", 9f) };
        var ids = new List<string>();
        // The label and the id go in at the same index; reordering either list alone breaks the
        // mapping that OnOk relies on.
        foreach (var (id, label) in candidates) { list.Items.Add(label, true); ids.Add(id); }
        // With no candidates the list is disabled, so SelectedIds comes back empty.
        if (list.Items.Count == 0) list.Enabled = false;

        void OnOk(object? sender, EventArgs e)
        {
            // Clearing first keeps a repeated click from adding ids twice; the text is stored
            // exactly as typed, with nothing appended.
            Message = msg.Text; SelectedIds.Clear();
            for (int i = 0; i < list.Items.Count; i++) if (list.GetItemChecked(i)) SelectedIds.Add(ids[i]);
        }
        Button Btn(string t, int x, bool primary, DialogResult dr)
            => new() { Text = t, Left = Px(x), Top = Px(348), Width = Px(110), Height = Px(30), FlatStyle = FlatStyle.Flat, DialogResult = dr, Font = new("맑은 고딕", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular), BackColor = primary ? Color.FromArgb(232, 240, 254) : Color.FromArgb(241, 243, 244) };
        var send = Btn("전송", 282, true, DialogResult.OK);
        // DialogResult.Yes is what separates fill-only from send, since both buttons run OnOk.
        var typeOnly = Btn("쓰기 칸에 넣기", 396, false, DialogResult.Yes);   // 보내지 않고 채워 둠
        var cancel = Btn("취소", 24, false, DialogResult.Cancel);
        send.Click += OnOk;
        typeOnly.Click += OnOk;
        Shown += (_, __) => msg.Focus();

        Controls.AddRange(new Control[] { hint, msg, listLabel, list, send, typeOnly, cancel });
        AcceptButton = send; CancelButton = cancel;
    }
}
