using System.Drawing;
using System.Windows.Forms;

namespace memo_terminal;

/// Device-management window: lists the devices registered to the license and lets the
/// user release one to free its slot.
internal sealed class DeviceDialog : Form
{
    private const string AppName = "메모";
    private readonly string _email, _token;
    private readonly float _sc;
    private int S(int v) => (int)Math.Round(v * _sc);   // same scale as LicenseDialog
    private readonly ListView _list;
    private readonly Button _release, _close;
    private readonly Label _head;

    public DeviceDialog(string email, string token, int dpi = 96)
    {
        _email = email; _token = token;
        _sc = dpi / 96f;
        Text = "메모 — 기기 관리"; FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false; BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(460), S(330));

        _head = new Label
        {
            Text = "불러오는 중…", AutoSize = true, MaximumSize = new Size(S(412), 0),
            Location = new Point(S(24), S(18)), ForeColor = Color.FromArgb(68, 74, 84),
        };
        Controls.Add(_head);

        _list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false,
            HideSelection = false, Bounds = new Rectangle(S(24), S(56), S(412), S(196)),
        };
        _list.Columns.Add("기기 ID", S(130));
        _list.Columns.Add("마지막 접속", S(160));
        _list.Columns.Add("비고", S(100));
        _list.SelectedIndexChanged += (_, _) => SyncButtons();
        Controls.Add(_list);

        _release = new Button { Text = "선택한 기기 반납", Bounds = new Rectangle(S(24), S(268), S(160), S(36)), FlatStyle = FlatStyle.Flat };
        _release.Enabled = false;
        _release.Click += OnRelease; Controls.Add(_release);
        _close = new Button { Text = "닫기", Bounds = new Rectangle(S(346), S(268), S(90), S(36)), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        Controls.Add(_close);
        CancelButton = _close;

        Shown += async (_, _) => await LoadAsync();   // fetch AFTER the modal shows — instant feel
    }

    private async Task LoadAsync()
    {
        _head.Text = "불러오는 중…"; _list.Items.Clear();
        IReadOnlyList<DeviceInfo>? devs = await License.ListDevicesAsync(_email, _token);
        if (devs is null) { _head.Text = "기기 목록을 불러오지 못했어요. 인터넷 연결과 키를 확인해 주세요."; SyncButtons(); return; }
        string mine = License.ThisDeviceId;
        foreach (DeviceInfo d in devs)
        {
            ListViewItem item = new(d.Id.Length > 8 ? d.Id[..8] : d.Id) { Tag = d.Id };
            item.SubItems.Add(d.LastSeen?.ToLocalTime().ToString("yyyy.M.d HH:mm") ?? "기록 없음");
            bool self = string.Equals(d.Id, mine, StringComparison.OrdinalIgnoreCase);
            item.SubItems.Add(self ? "이 기기" : "");
            if (self) item.Font = new Font(_list.Font, FontStyle.Bold);
            _list.Items.Add(item);
        }
        int limit = License.MaxDevices;
        _head.Text = devs.Count >= limit
            ? $"등록된 기기 {devs.Count}/{limit} — 한도가 찼어요. 안 쓰는 기기를 반납하면 이 기기가 바로 활성화됩니다."
            : $"등록된 기기 {devs.Count}/{limit} — 안 쓰는 기기는 반납해 슬롯을 비울 수 있어요.";
        SyncButtons();
    }

    private void SyncButtons() => _release.Enabled = _list.SelectedItems.Count > 0;

    private async void OnRelease(object? s, EventArgs e)
    {
        if (_list.SelectedItems.Count == 0) return;
        string sel = (string)_list.SelectedItems[0].Tag!;
        bool me = string.Equals(sel, License.ThisDeviceId, StringComparison.OrdinalIgnoreCase);
        if (MessageBox.Show(this, me
                ? "지금 쓰고 있는 이 기기를 반납할까요?\n반납하면 이 PC에서 Pro 기능이 잠깁니다."
                : "기기 " + (sel.Length > 8 ? sel[..8] : sel) + " 의 등록을 반납할까요?\n그 기기에서는 Pro 기능이 잠깁니다.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string keep = _release.Text;
        _release.Enabled = _list.Enabled = false; _release.Text = "반납 중…";
        bool ok;
        try { ok = await License.ReleaseDeviceAsync(_email, _token, sel); }
        finally { _list.Enabled = true; _release.Text = keep; }
        if (!ok) { MessageBox.Show(this, "반납하지 못했어요. 인터넷 연결을 확인하고 다시 시도해 주세요.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning); SyncButtons(); return; }
        await License.RefreshAsync();   // slot freed → maybe activates right here
        await LoadAsync();              // 목록 새로고침
    }
}
