/*
 * Builds a small fixed-size dialog whose checkbox turns sharing of this PC's sessions on or off,
 * with a status line and a button that opens setup help. Toggling the checkbox writes cfg.Enabled,
 * raises Changed, then redraws the status. Each draw asks the bound callback for the current
 * listening address. The two records only hold session and mail data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace memo_terminal;

sealed record RvSessionInfo(string sid, string name, string agent, string cwd, int state, bool busy,
    int? age = null, string ask = null, string reply = null, bool? off = null,
    string sentTo = null, string sentText = null, int? sentAgo = null,
    List<RvMail> mails = null, string ver = null, int? bossAgo = null);

sealed record RvMail(string to, int ago, string id, string text = null);

sealed class RemoteHostDialog : Form {
    public event Action? Changed;

    public RemoteHostDialog(RvHostConfig cfg, Func<string> bound, int dpi) {
        // The scale factor never drops below 1. At 144 dpi k is 1.5, so Dp(540) gives 810; below
        // 96 dpi sizes stay unscaled.
        float k = Math.Max(1f, dpi / 96f);
        int Dp(int v) => (int)(v * k);

        Text = "이 PC 세션 내주기";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Dp(540), Dp(172));
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        // If the icon fails to load, the error is swallowed and the dialog keeps the default icon.
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch { }

        int x = Dp(36), w = Dp(484);
        CheckBox on = new() {
            Text = "다른 PC 의 메모 터미널에서 이 PC 세션을 열 수 있게 하기",
            Left = Dp(20), Top = Dp(18), Width = Dp(500), Height = Dp(26),
            Checked = cfg.Enabled
        };
        Label status = new() {Left = x, Top = Dp(48), Width = w, Height = Dp(22), ForeColor = Color.FromArgb(85, 91, 102)};
        Label note = new() {Text = "같은 Tailscale 계정의 PC 는 이 PC 의 세션을 보고 조작할 수 있어요.",
            Left = x, Top = Dp(78), Width = w, Height = Dp(22), ForeColor = Color.FromArgb(138, 90, 0)};
        Panel barp = new() {Dock = DockStyle.Bottom, Height = Dp(52), BackColor = Color.FromArgb(243, 244, 247)};
        Button close = new() {Text = "닫기", Left = Dp(440), Top = Dp(11), Width = Dp(80), Height = Dp(30),
            DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System};
        Button setup = new() {Text = "설정법", Left = Dp(20), Top = Dp(11), Width = Dp(80), Height = Dp(30), FlatStyle = FlatStyle.System};
        setup.Click += (_, _) => {
            using RemoteSetupDialog dlg = new(dpi);
            dlg.ShowDialog(this);
        };
        barp.Controls.Add(setup);    // 좌하 단추 — 설정법
        barp.Controls.Add(close);
        Controls.AddRange([on, status, note, barp]);
        CancelButton = close;

        void Draw() {
            // An empty address means nothing is bound. The status then tells a missing Tailscale
            // address apart from a port that failed to open.
            string ip = bound();
            status.Text = !cfg.Enabled ? "꺼져 있어요."
                : ip.Length > 0 ? "켜져 있어요 — " + ip + " 에서 Tailscale 연결만 받아요."
                : RvProto.LocalTailscaleIp() == null
                    ? "Tailscale 주소를 찾을 수 없어요 — Tailscale 이 켜지면 저절로 시작해요."
                    : $"포트 {RvProto.Port} 을 열지 못했어요. 잠시 뒤 저절로 다시 시도해요.";
        }
        on.CheckedChanged += (_, _) => {
            // The change reaches cfg at once. Closing the dialog does not undo it.
            cfg.Enabled = on.Checked;
            Changed?.Invoke();   // 실제로 열고 닫는 것은 폼의 몫
            Draw();
        };
        // This first draw makes the status match cfg before any toggle.
        Draw();
    }
}
