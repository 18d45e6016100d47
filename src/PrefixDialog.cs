/*
 * Lets the user edit a session name and pick one icon from a grid of owner-drawn buttons. Each
 * (id, kr) option becomes a borderless button whose Paint handler draws "A" for an empty id, "PC_"
 * for "none", and otherwise an icon from TabStrip.DrawPcIcon, with kr as a caption below. The
 * captured local sel2 holds the current choice; clicking a tile sets it and repaints every tile so
 * the highlight moves. OK copies the trimmed name and sel2 into NewPrefix and NewIcon, while
 * Cancel leaves both empty.
 */
namespace memo_terminal;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>세션 앞머리 — 세션 이름과 앞머리 아이콘을 고르는 대화상자(고르지 않으면 A가 나온다).</summary>
sealed class PrefixDialog : Form
{
    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi
    public string NewPrefix { get; private set; } = "";
    public string NewIcon { get; private set; } = "";

    public PrefixDialog(string curName, string sel, (string id, string kr)[] opts)
    {
        Text = "세션 앞머리"; ClientSize = new(520, 176);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new("맑은 고딕", 9.5f);
        var s = DeviceDpi / 96f;
        int Px(int v) => (int)(v * s);

        var nL = new Label { Text = "세션 이름(A=앞머리지정, PC_=자동, 나머지=직접 입력):", Left = 16, Top = Px(14), Width = Px(404) };
        var name = new TextBox { Text = curName, Left = 16, Top = Px(36), Width = Px(452), BorderStyle = BorderStyle.FixedSingle, Multiline = true, MinimumSize = new(0, Px(64)), Font = new("맑은 고딕", 9.5f) };

        // 이름 줄 — 앞머리만 고르는 것이 아니라 '이름 전체'를 손으로 고치는 줄이다.

        // 버튼 표 — 타일 폭:높이 = 3.2:1, 5열로 줄을 바꾸고 가운데 정렬
        const int btnW = 90, gap = 10, cols = 5;
        // 90 / 3.2 = 28.125 truncates to 28, so btnH is Px(28).
        int btnH = Px((int)(btnW / 3.2));
        // Centres a full row of five: (520 - 5*90 - 4*10) / 2 = 15, then scaled.
        var rowLeft = Px((ClientSize.Width - cols * btnW - (cols - 1) * gap) / 2);
        // The mutable copy shared by every tile's Paint and Click handlers; it starts at the
        // caller's current selection.
        string sel2 = sel;
        var btns = new List<Button>();
        for (int i = 0; i < opts.Length; i++)
        {
            var (id, kr) = opts[i];
            // Tag carries the id for the Paint comparison. Column is i % 5 and row is i / 5, so i
            // = 7 lands in column 2, row 1.
            var b = new Button { Width = Px(btnW), Height = btnH, Tag = id, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, Cursor = Cursors.Hand, Left = rowLeft + (i % cols) * (Px(btnW) + Px(gap)), Top = Px(92) + (i / cols) * (btnH + Px(gap)) };
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseDownBackColor = b.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 240, 254);
            b.Paint += (_, e) =>
            {
                var g = e.Graphics;
                // The selection is read at paint time, so invalidating the tile is enough to show
                // or clear its highlight.
                bool on = (string)b.Tag! == sel2;
                g.Clear(on ? Color.FromArgb(232, 240, 254) : Color.White);
                using (var pen = new Pen(on ? Color.FromArgb(26, 115, 232) : Color.FromArgb(208, 212, 218), on ? 2 : 1)) g.DrawRectangle(pen, 1, 1, b.Width - 3, b.Height - 3);
                // The glyph is centred at 36% of the tile height; the caption band starts at 64%.
                float cy = b.Height * 0.36f;
                var glyph = Color.FromArgb(0x4a, 0x45, 0x3e);   // 탭 리본 글머리기호와 같은 색
                if (id == "") using (var f = new Font("맑은 고딕", 11, FontStyle.Bold)) TextRenderer.DrawText(g, "A", f, new Rectangle(0, (int)(cy - 11 * s), b.Width, (int)(22 * s)), glyph, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);   // 앞머리 없음 = 예전처럼 A
                else if (id == "none") using (var f = new Font("맑은 고딕", 9f)) TextRenderer.DrawText(g, "PC_", f, new Rectangle(0, (int)(cy - 11 * s), b.Width, (int)(22 * s)), glyph, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                else TabStrip.DrawPcIcon(g, id, b.Width / 2f - 6.5f * s * 1.3f, cy, s * 1.3f, glyph);
                using (var f = new Font("맑은 고딕", 8f)) TextRenderer.DrawText(g, kr, f, new Rectangle(0, (int)(b.Height * 0.64f), b.Width, (int)(b.Height * 0.32f)), Color.FromArgb(85, 91, 99), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            // Every tile is invalidated, not just this one, because the previously selected tile
            // must repaint without its highlight.
            b.Click += (_, __) => { sel2 = id; foreach (var x in btns) x.Invalidate(); };
            btns.Add(b);
        }
        foreach (var b in btns) { b.Left = rowLeft + (btns.IndexOf(b) % cols) * (Px(btnW) + Px(gap)); }
        var ok = new Button { Text = "확인", Width = Px(76), Height = Px(30), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(232, 240, 254) };
        var cancel = new Button { Text = "취소", Width = Px(76), Height = Px(30), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(241, 243, 244) };
        ok.Click += (_, __) => { NewPrefix = name.Text.Trim(); NewIcon = sel2; };
        Shown += (_, __) => { name.SelectAll(); name.Focus(); };
        Controls.AddRange(new Control[] { nL, name, ok, cancel });
        Controls.AddRange(btns.Cast<Control>().ToArray());
        // 버튼 높이만큼 폼 높이 키우기 — 버튼 상단(92) + 2줄 + 확인/취소 행
        ClientSize = new(Px(ClientSize.Width), Px(92) + 2 * (btnH + Px(gap)) + Px(50));
        // OK and Cancel sit on either side of the centre with a 12 px scaled gap, 50 px up from
        // the bottom.
        ok.Left = ClientSize.Width / 2 - Px(76) - Px(6); cancel.Left = ClientSize.Width / 2 + Px(6); ok.Top = cancel.Top = ClientSize.Height - Px(50);
        AcceptButton = ok; CancelButton = cancel;
    }
}
