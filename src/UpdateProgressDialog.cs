/*
 * Shows download progress for an update in a fixed dialog, with dimensions scaled from the given
 * DPI and the window centred on the owner form. Closing it by the cancel button, Esc or the title
 * bar raises FormClosing, which calls the supplied cancel action. Report switches the bar between
 * marquee and continuous and writes the formatted status line.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace memo_terminal;

// 내려받는 동안의 진행창 — 진도(총량·속도·남은시간)를 보여 준다.
// 진행창은 앱 창 가운데에 둔다. 닫거나 취소(버튼·Esc)하면 받기를 멈춘다.
sealed class UpdateProgressDialog : Form
{
    readonly Label _status;
    readonly ProgressBar _bar;

    public UpdateProgressDialog(Form owner, string version, int dpi, Action cancel)
    {
        // DIP로 한 벌의 치수 — 96dpi 기준
        float s = Math.Max(1f, dpi / 96f);
        // Scales a 96-dpi size: at 144 dpi, s is 1.5, so D(420) gives 630; s never falls below 1.
        int D(int v) => (int)(v * s);

        Text = "업데이트 v" + version;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(D(420), D(116));
        BackColor = Color.White; Font = new Font("맑은 고딕", 9.5f);
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch {}
        StartPosition = FormStartPosition.Manual;
        // The outer Width and Height are read after ClientSize is set, so the borders are included
        // in the centring.
        Location = new Point(owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2);

        var lb = new Label { Text = "다 받으면 앱이 닫히고 설치가 시작돼요.", Left = D(16), Top = D(12), Width = D(388), Height = D(20) };
        _bar = new ProgressBar { Left = D(16), Top = D(36), Width = D(388), Height = D(16), Style = ProgressBarStyle.Marquee, Maximum = 1000 };
        _status = new Label { Text = "연결하는 중…", Left = D(16), Top = D(58), Width = D(388), Height = D(20) };
        var cancelBtn = new Button { Text = "취소", Left = D(330), Top = D(82), Width = D(74), FlatStyle = FlatStyle.System };
        cancelBtn.Click += (_, __) => Close();
        Controls.Add(lb); Controls.Add(_bar); Controls.Add(_status); Controls.Add(cancelBtn);
        CancelButton = cancelBtn;
        // 창이 닫히면 받기도 멈춘다
        FormClosing += (_, __) => cancel();
    }

    /// <summary>진도 보고 — 총량을 모르는 구간은 띠처럼 흐른다.</summary>
    public void Report(Updater.DownloadProgress p)
    {
        if (IsDisposed) return;
        if (p.Total is > 0)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            // The bar runs 0–1000: 5 MB of 20 MB gives 250, and Min keeps an over-count within
            // Maximum.
            _bar.Value = (int)Math.Min(1000, p.Received * 1000 / p.Total.Value);
        }
        else _bar.Style = ProgressBarStyle.Marquee;
        var line = Updater.FormatProgress(p);
        _status.Text = p.Switched ? "다른 경로로 받는 중 · " + line : line;
    }
}
