using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace memo_terminal;

/// Action-first layout: a big Activate button ON TOP, the (rarely-needed) manage/deactivate
/// links tucked underneath.
internal sealed class LicenseDialog : Form
{
    private const string AppName = "메모";
    private static readonly Color Accent = Color.FromArgb(37, 99, 235);

    /// License purchase page.
    private const string BuyUrl = "https://vendor.example/#pricing";

    private readonly Label _status, _device, _notice;
    private readonly TextBox _email, _key;
    private readonly Button _activate;
    private readonly LinkLabel _deactivate, _manage;
    private readonly float _sc; private readonly int _dpi;   // DeviceDialog 와 같은 DPI 스케일 방식
    private int S(int v)  // 96dpi 기준 디자인 값을 부모 폼에서 내려온 DPI 로 스케일.
    {
        return (int)Math.Round((double)(v * _sc));
    }

    public LicenseDialog(int dpi = 96)   // 기본 96 — 인자 없는 호출부는 96dpi 디자인 그대로.
    {
        _sc = dpi / 96f; _dpi = dpi;
        Text = "메모 라이선스"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        // Quiet white chrome, Malgun Gothic.
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.75f);
        AutoScaleMode = AutoScaleMode.None;
        // Width is FIXED. Only the HEIGHT adapts: initial = the no-notice design height, and when
        // the notice renders (FitHeight) the window grows to fit it.
        ClientSize = new Size(S(380), S(320));

        _status = new Label { AutoSize = true, Location = new Point(S(24), S(20)), Font = new Font("맑은 고딕", 11f, FontStyle.Bold) };   // 큰 상태 한 줄

        Controls.Add(_status);

        Controls.Add(new Label { Text = "이메일", AutoSize = true, Location = new Point(S(24), S(60)), ForeColor = Color.Gray });
        TextBox e = new TextBox();
        e.Multiline = true;         // multiline → flat edge (single-line keeps the raised frame)
        e.WordWrap = false;
        e.Bounds = new Rectangle(S(24), S(82), S(332), S(27));
        e.PlaceholderText = "you@example.com";
        _email = e;

        Controls.Add(_email);
        Controls.Add(new Label { Text = "라이선스 키", AutoSize = true, Location = new Point(S(24), S(122)), ForeColor = Color.Gray });
        TextBox k = new TextBox();
        k.Multiline = true;         // multiline → flat edge (single-line keeps the raised frame)
        k.WordWrap = false;
        k.Bounds = new Rectangle(S(24), S(144), S(332), S(27));

        k.PlaceholderText = "XXXX-XXXX-XXXX-XXXX";
        k.CharacterCasing = CharacterCasing.Upper;   // 키는 항상 대문자

        _key = k;
        Controls.Add(_key);

        // 액션이 바로 닿도록 버튼을 위로 — 위(이메일·키 다음)에 둬서 누르기 쉽게.

        Button a = new Button { Text = "활성화", Bounds = new Rectangle(S(24), S(188), S(332), S(42)) };
        a.FlatStyle = FlatStyle.Flat; a.BackColor = Accent; a.ForeColor = Color.White;
        a.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        a.Cursor = Cursors.Hand;   // hand cursor = clickable affordance
        _activate = a;
        _activate.FlatAppearance.BorderSize = 0;
        _activate.Click += OnActivate; Controls.Add(_activate);

        // Management links — plain gray text links in one row under the activate button.
        _deactivate = new LinkLabel { Text = "라이선스 해제", AutoSize = true, LinkColor = Color.Gray,
            Margin = new Padding(0, 0, S(16), 0) };   // 라이선스 해제 | 기기 관리 16px 간격
        _deactivate.LinkClicked += async (_, _) =>
        {
            string keep = _deactivate.Text; _deactivate.Enabled = false; _deactivate.Text = "해제 중…";
            bool reachable;
            try { reachable = await License.DeactivateAsync(); }
            finally { _deactivate.Enabled = true; _deactivate.Text = keep; }
            ApplyState();
            MessageBox.Show(this, reachable
                ? "라이선스를 해제했습니다. 이 기기 등록이 반납됐어요."
                : "라이선스를 해제했습니다. 기기 반납은 온라인 시 자동 처리됩니다.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        _manage = new LinkLabel { Text = "기기 관리", AutoSize = true, LinkColor = Color.Gray, Margin = new Padding(0, 0, 0, 0) };
        _manage.LinkClicked += (_, _) =>
        {
            (string em, string key) = CurrentCreds();
            if (em.Length == 0 || key.Length == 0)
            { MessageBox.Show(this, "이메일과 라이선스 키를 먼저 입력해 주세요.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            using DeviceDialog dev = new(em, key, _dpi);
            dev.ShowDialog(this);
            ApplyState();   // 반납 후 잠금 안내 갱신
        };

        // Links laid out as one inline row, anchored under the label column x=S(24).
        FlowLayoutPanel links = new FlowLayoutPanel();
        { links.AutoSize = true; links.AutoSizeMode = AutoSizeMode.GrowAndShrink; links.WrapContents = false; links.Location = new Point(S(24), S(244)); links.Margin = new Padding(0); links.Padding = new Padding(0); links.BackColor = Color.White; }
        links.Controls.Add(_deactivate);
        links.Controls.Add(_manage);
        Controls.Add(links);   // FlowLayoutPanel auto-sizes to its content
        // Purchase link, right-aligned on the link row.
        LinkLabel buy = new LinkLabel { Text = "키 구매하기 →", AutoSize = false, LinkColor = Accent, TextAlign = ContentAlignment.MiddleRight,
            Bounds = new Rectangle(ClientSize.Width - S(24) - S(140), S(242), S(140), S(26)) };   // 창 오른쪽 끝에 맞춤 — x=창폭-24-140
        Controls.Add(buy);   // RIGHT edge = ClientSize.Width-24 — the same edge line as the email field.
        buy.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true }); }
            catch { }   // 브라우저를 못 열어도 창을 닫지는 않는다.
        };

        _device = new Label { AutoSize = true, Location = new Point(S(24), S(280)), ForeColor = Color.Silver, Font = new Font("맑은 고딕", 8.5f) };   // footer 메타 텍스트: 8.5pt, 회색

        Controls.Add(_device);

        // Lock notice banner below the device line: laid out OUTSIDE the fixed 320 box —
        // FitHeight grows the window to fit it, so it never stacks on the activate button.
        _notice = new Label
        {
            AutoSize = true, MaximumSize = new Size(S(332), 0), Location = new Point(S(24), S(304)),
            Padding = new Padding(S(10), S(8), S(10), S(8)),
            BackColor = Color.FromArgb(255, 244, 224), ForeColor = Color.FromArgb(134, 83, 0),
            Font = new Font("맑은 고딕", 9f), Visible = false,
        };
        Controls.Add(_notice);

        AcceptButton = _activate;
        ApplyState();
    }

    /// Saved credentials first; otherwise whatever is typed in the email/key boxes.
    private (string Email, string Key) CurrentCreds()
    {
        var (email, key) = License.SavedCreds;
        if (email.Length > 0 && key.Length > 0) return (email, key);
        return (_email.Text.Trim(), _key.Text.Trim());
    }

    private void ApplyState()
    {
        bool ok = License.IsPro;
        _status.Text = ok
            ? (License.ExpiresAt is { } ex ? $"✓ 이용 중 — {ex.ToLocalTime():yyyy.M.d}까지" : "✓ 이용 중")
            : "무료 사용 중";
        _status.ForeColor = ok ? Color.FromArgb(26, 127, 55) : Color.FromArgb(153, 85, 0);  // 색으로만 구분 금지 — 텍스트가 한다
        if (License.Email.Length > 0) _email.Text = License.Email;
        _deactivate.Visible = ok;
        _activate.Text = ok ? "키 다시 적용" : "활성화";
        string id = License.ThisDeviceId;
        _device.Text = "기기 ID " + (id.Length > 8 ? id[..8] : id);
        string? nas = Pro.LockNotice(true);
        _notice.Visible = nas != null;
        _notice.Text = nas ?? "";
        FitHeight();
    }

    /// The notice grows the window downward only (width fixed). The ClientSize
    /// assignment is guarded against a no-change resize.
    private void FitHeight()
    {
        PerformLayout();   // AutoSize 라벨을 먼저 측정한 뒤 읽는다
        int want = _notice.Visible ? Math.Max(S(320), _notice.Bottom + S(16)) : S(320);   // 320: 기본 높이
        if (ClientSize.Height != want)
        {
            ClientSize = new Size(ClientSize.Width, want);   // CenterParent 는 처음 한 번만 가운데에 맞추므로
            if (Owner is not null) CenterToParent();      // 높이가 변하는 시점에도 부모 중앙에 다시 맞춘다
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        FitHeight();   // 표시 직전에 높이를 다시 맞춘다
    }

    private async void OnActivate(object? s, EventArgs e)
    {
        string keep = _activate.Text;
        _email.Enabled = _key.Enabled = _activate.Enabled = false; _activate.Text = "확인 중…";
        bool ok;
        try { ok = await License.ActivateAsync(_email.Text, _key.Text); }
        finally { _email.Enabled = _key.Enabled = _activate.Enabled = true; _activate.Text = keep; }
        // Failure message reflects the real cause.
        bool offline = !ok && License.IsOffline;
        string msg = ok ? "활성화됐어요! 🎉"
            : offline ? "지금 오프라인이에요. 키는 저장됐고, 인터넷이 연결되면 자동 적용됩니다."
            : NasBackend.LastReason switch
            {
                "device_limit" => $"기기 한도를 초과했어요 (최대 {License.MaxDevices}대). 다른 기기에서 '라이선스 해제'를 한 뒤 다시 시도해 주세요.",
                "expired" => "구독이 만료됐어요. 갱신 후 다시 시도해 주세요.",
                "inactive" => "비활성 상태인 라이선스예요. 문의해 주세요.",
                _ => "키가 올바르지 않습니다. 이메일과 키를 다시 확인해 주세요.",
            };
        // Offline success = neutral notice (the key is saved & will validate on reconnect);
        // errors stay warnings.
        MessageBox.Show(this, msg, AppName,
            MessageBoxButtons.OK, (ok || offline) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        ApplyState();
        if (ok) { DialogResult = DialogResult.OK; Close(); }
    }
}
