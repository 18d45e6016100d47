/*
 * Picks a target tab and a message to queue for it. It builds one list with the current session
 * first, but only when its id is not blank, followed by the others. The combo items share indexes
 * with this list. OK copies the chosen id, its name and the text into the properties; with an
 * empty list TargetSessionId stays null. Cancel leaves every property at its default.
 */
namespace memo_terminal;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// 닫힌 탭에 문장 예약 — '다른 창에서 큰 작업이 끝나면 여기 붙여넣기'용. 보낼 문장과 받을 탭만 골라 돌려준다.
/// </summary>
sealed class QueueDialog : Form
{
    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi
    public string? TargetSessionId { get; private set; }
    public string TargetName { get; private set; } = "";
    public string Message { get; private set; } = "";

    public QueueDialog(string curSessionId, string curName, List<(string id, string name)> others)
    {
        bool curOk = !string.IsNullOrWhiteSpace(curSessionId);
        // If others also contains the current id, that tab appears twice; the FindIndex below
        // picks the first entry.
        var list = (curOk ? new List<(string id, string name)> { (curSessionId, curName) } : new()).Concat(others).ToList();
        Text = "닫힌 탭에 문장 예약"; ClientSize = new(520, 300);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new("맑은 고딕", 9.5f);
        var s = DeviceDpi / 96f;
        int Px(int v) => (int)(v * s);

        var hint = new Label { Text = "보낼 문장과 받을 탭을 고르세요. 예약해 둔 탭이 실제로 받을 수 있게(홀드가 풀려 있고 사용자 중단 없는 상태)될 때, 문장과 줄 바꿈 하나를 붙여 넣습니다 — 예약 칸이 가득 차면 내놓은 곳의 처리하기 칸 조작을 기다리고, 그래도 안 받히면 예약을 접어 둡니다. 닫으면 이 곳 예약이 담긴 채 JSON으로 알림 폴더(메모 앱이 열려 있으면 곧 읽힘).", Left = Px(18), Top = Px(16), Width = Px(484), Height = Px(58) };
        var toL = new Label { Text = "보낼 탭:", Left = Px(18), Top = Px(80), Width = Px(484) };
        var combo = new ComboBox { Left = Px(18), Top = Px(100), Width = Px(484), DropDownStyle = ComboBoxStyle.DropDownList, Font = new("맑은 고딕", 9.5f) };
        foreach (var (_, label) in list) combo.Items.Add(label);
        // 지금 쓰는 탭을 먼저 고른다
        if (list.Count == 0) combo.Enabled = false;
        else combo.SelectedIndex = Math.Max(0, list.FindIndex(t => t.id == curSessionId));
        var mLo = new Label { Text = "보낼 문장:", Left = Px(18), Top = Px(136), Width = Px(484) };
        var msg = new TextBox { Left = Px(18), Top = Px(156), Width = Px(484), Height = Px(56), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new("맑은 고딕", 9.5f), PlaceholderText = "자동으로 붙여 넣을 문장(Enter는 줄바꿈)" };
        void OnOk(object? sender, EventArgs e)
        {
            // Max guards against a SelectedIndex of -1, and the Count check keeps the list lookup
            // in range.
            int idx = Math.Max(0, combo.SelectedIndex);
            if (list.Count > 0) { TargetSessionId = list[idx].id; TargetName = list[idx].name; }
            // The text is kept as typed, including any line breaks.
            Message = msg.Text;
        }
        Button Btn(string t, int x, bool primary, DialogResult dr)
            => new() { Text = t, Left = Px(x), Top = Px(240), Width = Px(110), Height = Px(30), FlatStyle = FlatStyle.Flat, DialogResult = dr, Font = new("맑은 고딕", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular), BackColor = primary ? Color.FromArgb(232, 240, 254) : Color.FromArgb(241, 243, 244) };
        var ok = Btn("예약 저장", 314, true, DialogResult.OK);
        var cancel = Btn("취소", 430, false, DialogResult.Cancel);
        ok.Click += OnOk;
        Shown += (_, __) => msg.Focus();
        Controls.AddRange(new Control[] { hint, toL, combo, mLo, msg, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
    }
}
