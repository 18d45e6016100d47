/*
 * Shows the device registrations for the given email and key and lets the user release one of
 * them. Nothing loads until the form is first shown; then LoadAsync fills the list and the header.
 * Selection changes feed SyncButtons. OnRelease asks for confirmation, calls
 * License.ReleaseDeviceAsync, refreshes the licence and reloads the list. Every pixel size passes
 * through S, so the layout scales with the dpi argument.
 */
using System.Windows.Forms;

namespace memo_terminal;

// "메모 기기 관리" — 등록 한도(License.MaxDevices) 가운데 지금 몇 대가 등록돼 있는지 보여 주고,
// 고른 기기를 반납(Release)할 수 있는 창. 창은 이메일과 키 두 값만 넘겨받는다.
internal sealed class DeviceDialog : Form
{
    private const string AppName = "메모";

    private readonly string _email, _token;
    private readonly ListView _list;
    private readonly Button _release, _close;
    private readonly Label _head;
    private readonly float _sc;

    /// <summary>
    /// Scales a size given at 96 DPI and rounds it; at dpi 144, _sc is 1.5, so S(460) gives 690.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * _sc);

    public DeviceDialog(string email, string token, int dpi = 96)
    {
        _email = email;
        _token = token;
        _sc = dpi / 96f;

        Text = $"{AppName} — 기기 관리";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        // Automatic scaling is off because every size is already scaled by hand through S.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(460), S(330));

        _head = new Label
        {
            Text = "불러오는 중…", AutoSize = true,
            MaximumSize = new Size(S(460 - 48), 0),
            Location = new Point(S(24), S(18)), ForeColor = Color.FromArgb(68, 74, 84),
        };
        Controls.Add(_head);

        _list = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Bounds = new Rectangle(S(24), S(56), S(412), S(196)),
        };
        _list.Columns.Add("기기 ID", S(130));
        _list.Columns.Add("마지막 접속", S(160));
        _list.Columns.Add("비고", S(100));
        _list.SelectedIndexChanged += (_, _) => SyncButtons();
        Controls.Add(_list);

        _release = new Button
        {
            Text = "선택한 기기 반납", FlatStyle = FlatStyle.Flat, Enabled = false,
            Bounds = new Rectangle(S(24), S(268), S(160), S(36)),
        };
        _release.Click += OnRelease;
        Controls.Add(_release);

        _close = new Button
        {
            Text = "닫기", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat,
            Bounds = new Rectangle(S(346), S(268), S(90), S(36)),
        };
        Controls.Add(_close);
        CancelButton = _close;

        // Loading waits for Shown, so the window is already visible with the loading text while
        // the request runs.
        Shown += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _head.Text = "불러오는 중…";
        _list.Items.Clear();

        var devices = await License.ListDevicesAsync(_email, _token);
        if (devices == null)
        {
            _head.Text = "기기 목록을 불러오지 못했어요. 인터넷 연결과 키를 확인해 주세요.";
            SyncButtons();
            return;
        }

        var me = License.ThisDeviceId;
        foreach (var d in devices)
        {
            // The visible ID is cut to its first 8 characters, and the full ID goes in Tag; a
            // 12-character ID shows only its first 8.
            var row = new ListViewItem(d.Id.Length > 8 ? d.Id[..8] : d.Id) { Tag = d.Id };
            // LastSeen is shown in local time; a null value shows the "no record" text instead.
            row.SubItems.Add(d.LastSeen?.ToLocalTime().ToString("yyyy.M.d HH:mm") ?? "기록 없음");
            // The match is case-insensitive, so the current machine's row gets bold text and the
            // "this device" note even when the IDs differ in case.
            var mine = string.Equals(d.Id, me, StringComparison.OrdinalIgnoreCase);
            row.SubItems.Add(mine ? "이 기기" : "");
            if (mine) row.Font = new Font(_list.Font, FontStyle.Bold);
            _list.Items.Add(row);
        }

        var max = License.MaxDevices;
        // At or over the limit the header says the limit is full; for example, 3 devices with
        // MaxDevices 3 shows "3/3" with that message.
        _head.Text = devices.Count >= max
            ? $"등록된 기기 {devices.Count}/{max} — 한도가 찼어요. 안 쓰는 기기를 반납하면 이 기기가 바로 활성화됩니다."
            : $"등록된 기기 {devices.Count}/{max} — 안 쓰는 기기는 반납해 슬롯을 비울 수 있어요.";
        SyncButtons();
    }

    /// <summary>
    /// Release is enabled only while a row is selected, so an empty or freshly reloaded list leaves
    /// it disabled.
    /// </summary>
    private void SyncButtons() => _release.Enabled = _list.SelectedItems.Count > 0;

    private async void OnRelease(object? s, EventArgs e)
    {
        if (_list.SelectedItems.Count == 0) return;
        // The full ID comes from Tag, not from the truncated text in the row.
        var id = (string)_list.SelectedItems[0].Tag!;
        var mine = string.Equals(id, License.ThisDeviceId, StringComparison.OrdinalIgnoreCase);

        // 반납한 기기에서는 Pro 기능이 잠긴다 — 이 기기인지 다른 기기인지에 따라 안내 문장을 달리한다.
        var about = mine
            ? "지금 쓰고 있는 이 기기를 반납할까요?\n반납하면 이 PC에서 Pro 기능이 잠깁니다."
            : $"기기 {(id.Length > 8 ? id[..8] : id)} 의 등록을 반납할까요?\n그 기기에서는 Pro 기능이 잠깁니다.";
        if (MessageBox.Show(this, about, AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            != DialogResult.Yes)
            return;

        var keep = _release.Text;
        // The list is disabled during the request so the selection cannot change mid-call; the
        // finally block restores the list and the caption even if the call throws.
        _release.Enabled = _list.Enabled = false;
        _release.Text = "반납 중…";
        bool ok;
        try { ok = await License.ReleaseDeviceAsync(_email, _token, id); }
        finally { _list.Enabled = true; _release.Text = keep; }

        if (!ok)
        {
            MessageBox.Show(this, "반납하지 못했어요. 인터넷 연결을 확인하고 다시 시도해 주세요.",
                AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SyncButtons();
            return;
        }

        // The refresh runs before the reload, so the reloaded header reads the updated License
        // state.
        await License.RefreshAsync();   // 이 기기를 반납했으면 Pro가 꺼진다
        await LoadAsync();
    }
}
