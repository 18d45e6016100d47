using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace memo_terminal;

/// <summary>다른 PC 의 메모 터미널 세션을 골라 여는 창. 켜진 내 Tailscale PC 마다 그 PC 의 세션을
/// 한 표에 보이고, 체크한 세션을 연다.</summary>
internal sealed class RemoteConnectDialog : Form
{
    private readonly Label _msg;
    private readonly ListView _list;
    private readonly Button _ok, _again;
    private int _scans;   // 마지막으로 시작한 찾기 — 앞선 찾기는 결과를 버린다
    /// <summary>체크해서 고른 항목 — (형제 호스트, 세션 정보).</summary>
    public List<(string host, RvSessionInfo info)> Picked { get; } = new();

    public RemoteConnectDialog(int dpi)
    {
        // Layout scale never drops below 1, so low-DPI screens keep the 96-DPI size. At 144 DPI, k
        // = 1.5 and P(760) = 1140.
        float k = Math.Max(1f, dpi / 96f);
        Text = "다른 PC 세션 열기";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(P(760), P(440));
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch { }

        _msg = new Label { Left = P(20), Top = P(16), Width = P(720), Height = P(44), ForeColor = Color.FromArgb(85, 91, 102) };
        _list = new ListView
        {
            Left = P(20), Top = P(64), Width = P(720), Height = P(308),
            View = View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false,
            HideSelection = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle,
            ShowItemToolTips = true,
        };
        _list.Columns.Add("PC", P(160)); _list.Columns.Add("세션", P(190)); _list.Columns.Add("상태", P(80)); _list.Columns.Add("폴더", P(266));

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = P(52), BackColor = Color.FromArgb(243, 244, 247) };
        _again = new Button { Text = "다시 찾기", Left = P(20), Top = P(11), Width = P(90), Height = P(30), FlatStyle = FlatStyle.System };
        var help = new Button { Text = "설정법", Left = P(118), Top = P(11), Width = P(80), Height = P(30), FlatStyle = FlatStyle.System };
        // Scans again after the setup guide closes, so changes made while following it show up at
        // once.
        help.Click += async (_, __) => { using (var dlg = new RemoteSetupDialog(dpi)) dlg.ShowDialog(this); await Scan(); };
        _ok = new Button { Text = "열기", Left = P(572), Top = P(11), Width = P(80), Height = P(30), FlatStyle = FlatStyle.System, Enabled = false };
        var cancel = new Button { Text = "취소", Left = P(660), Top = P(11), Width = P(80), Height = P(30), FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel };
        bottom.Controls.Add(_again); bottom.Controls.Add(help); bottom.Controls.Add(_ok); bottom.Controls.Add(cancel);
        Controls.Add(_msg); Controls.Add(_list); Controls.Add(bottom);
        CancelButton = cancel;
        _again.Click += async (_, __) => await Scan();
        // 안내 행(Tag 없음)은 체크도 선택도 되지 않게 한다.
        _list.ItemCheck += (_, e) => { if (_list.Items[e.Index].Tag == null) e.NewValue = e.CurrentValue; };
        // Guide rows cannot stay selected either, so only session rows ever highlight.
        _list.ItemSelectionChanged += (_, e) => { if (e.IsSelected && e.Item != null && e.Item.Tag == null) e.Item.Selected = false; };
        _list.ItemChecked += (_, __) => _ok.Enabled = _list.CheckedItems.Count > 0;
        // 체크 상자 밖, 행 아무 곳을 눌러도 체크가 바뀐다.
        _list.MouseClick += (_, e) => { var hit = _list.HitTest(e.Location); if (hit.Item != null && hit.Location != ListViewHitTestLocations.StateImage) hit.Item.Checked = !hit.Item.Checked; };
        _ok.Click += (_, __) =>
        {
            // Only rows tagged with a (host, session) tuple are taken. Guide rows have no Tag and
            // are skipped.
            foreach (ListViewItem it in _list.CheckedItems)
                if (it.Tag is ValueTuple<string, RvSessionInfo> v) Picked.Add(v);
            DialogResult = DialogResult.OK;
        };
        Shown += async (_, __) => await Scan();

        int P(int v) => (int)(v * k);
    }

    /// <summary>형제에게 명령 프레임을 보내고 형제 메모 터미널이 돌려준 ack 를 기다린다.
    /// close·update 는 45초, 그 밖에는 6초까지 기다린다.</summary>
    public static async Task<(bool ok, string msg)> Command(string host, string sid, string name, string text,
        bool queue = false, string? op = null, string? arg = null, List<string>? images = null, bool direct = false)
    {
        try
        {
            // The connect itself cannot be cancelled. The timeouts below cover only the wait for a
            // reply.
            using var tcp = await RvProto.Connect(host, 4000, CancellationToken.None);
            var s = tcp.GetStream();
            // Body shape by priority: op wins over direct, and direct over images. Only the op
            // form carries arg, and the direct form sends images even when null.
            var body = op != null
                ? JsonSerializer.Serialize(new { sid, name, text, queue, op, arg })
                : direct ? JsonSerializer.Serialize(new { sid, name, text, queue, images, direct = true })
                : images != null ? JsonSerializer.Serialize(new { sid, name, text, queue, images })
                : JsonSerializer.Serialize(new { sid, name, text, queue });
            await s.WriteAsync(RvProto.Frame(RvProto.Command, body));
            // The clock starts after the frame is written.
            var to = op is "close" or "update" ? 45000 : 6000; // close·update 는 오래 걸린다
            using var cts = new CancellationTokenSource(to);
            // Frames other than 'k' and 'e' are ignored until one arrives or the timeout cancels
            // the read.
            while (true)
            {
                var (ft, p) = await RvProto.ReadFrame(s, RvProto.MaxFrame, cts.Token);
                // The reply must hold "ok" and "msg". If either is missing, the throw is reported
                // as an unreachable PC. A null msg becomes "".
                if (ft == RvProto.CommandResult) { using var doc = JsonDocument.Parse(p); var e = doc.RootElement; return (e.GetProperty("ok").GetBoolean(), e.GetProperty("msg").GetString() ?? ""); }
                if (ft == RvProto.Error) return (false, Encoding.UTF8.GetString(p));
            }
        }
        catch (OperationCanceledException) { return (false, "그 PC 가 대답이 없어요. 그 PC 메모 터미널이 1.15.58 보다 옛 버전이면 명령을 못 받아요."); }
        catch (Exception e) { return (false, "그 PC 에 닿지 않았어요: " + e.Message); }
    }

    /// <summary>형제에게 목록 요청 프레임을 보내 세션 목록을 받아 온다. detail 이면 "d" 를 실어
    /// 자세한 목록을 청한다. 대답이 없으면 null.</summary>
    public static async Task<List<RvSessionInfo>?> Ask(string host, bool detail = false)
    {
        try
        {
            using var tcp = await RvProto.Connect(host, 4000, CancellationToken.None);
            var s = tcp.GetStream();
            await s.WriteAsync(RvProto.Frame(RvProto.List, detail ? "d" : ""));
            // Five seconds covers the whole wait loop, not each frame.
            using var cts = new CancellationTokenSource(5000);
            while (true)
            {
                var (ft, p) = await RvProto.ReadFrame(s, RvProto.MaxFrame, cts.Token);
                // 다른 프레임은 건너뛰고 목록 프레임만 기다린다.
                if (ft == RvProto.ListResult)
                    return JsonSerializer.Deserialize<List<RvSessionInfo>>(p);
            }
        }
        catch { return null; }
    }

    /// <summary>켜진 내 Tailscale PC 를 모두 찾아 각 PC 의 세션을 한 표에 보인다. 세션이 없거나
    /// 응답이 없는 PC 는 회색 안내 행으로 남긴다.</summary>
    private async Task Scan()
    {
        var mine = ++_scans;
        _again.Enabled = false;
        _ok.Enabled = false;
        _list.Items.Clear(); _msg.Text = "내 Tailscale PC 들을 찾는 중…";
        var peers = await RvIdentity.Peers(true);
        // 각 PC 는 (호스트, 표시 이름)
        var rows = await Task.WhenAll(peers.Select(async p => (p, list: await Ask(p.host, false))));
        // The dialog may have closed during the scan, so its controls must not be touched.
        // A scan started after this one (the setup guide closed meanwhile) fills the list instead.
        if (IsDisposed || mine != _scans) return;
        Color dim = Color.FromArgb(138, 143, 150);
        int shown = 0;
        // Row order: PCs with sessions first, then PCs with no sessions, then PCs that gave no
        // answer, each group in peer order.
        foreach (var (p, list) in rows.Where(r => r.list is { Count: > 0 }))
            foreach (var info in list!)
            {
                // State 3 takes precedence over busy.
                var state = info.state == 3 ? "확인 필요" : info.busy ? "작업 중" : "대기";
                _list.Items.Add(new ListViewItem(new[] { p.name, info.name, state, info.cwd })
                    { Tag = (p.host, info), ToolTipText = info.cwd });
                shown++;
            }
        foreach (var (p, list) in rows.Where(r => r.list is { Count: 0 }))
            AddInfo(p.name, "열린 세션 없음");
        foreach (var (p, list) in rows.Where(r => r.list == null))
            AddInfo(p.name, "응답 없음", "메모 터미널 꺼짐·옛 버전·내주기 꺼짐 중 하나예요");
        // Message priority: no peers, then sessions found, then some peer answered, then none
        // answered.
        _msg.Text = peers.Count == 0
            ? "켜져 있는 내 Tailscale PC 를 못 찾았어요. 처음이면 [설정법] 을 보세요."
            : shown > 0 ? $"세션 {shown}개를 찾았어요. 열 세션을 체크하고 [열기] 를 누르세요."
            : rows.Any(r => r.list != null) ? "연결된 PC 에 열린 세션이 없어요."
            : $"켜진 PC {peers.Count}대가 모두 응답하지 않아요. 그 PC 에서 메모 터미널을 최신 버전으로 켜 두세요. 처음이면 [설정법] 을 보세요.";
        _again.Enabled = true;

        void AddInfo(string pc, string what, string why = "")
        {
            var it = new ListViewItem(new[] { pc, what, "", why }) { ForeColor = dim, ToolTipText = why };
            _list.Items.Add(it);
        }
    }
}
