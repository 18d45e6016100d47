/*
 * Shows a step-by-step guide for connecting to sessions on another PC, and marks each step as
 * finished, pending or neutral from this PC's current state. The constructor builds a scrolling
 * list of labels plus a bottom button bar, and stores each step's title and note label in `_title`
 * and `_note` by step index. `Check` runs when the dialog is first shown and again on each "check
 * again" click. It reads the networking status and the host config, then calls `Mark` for all four
 * steps to rewrite those labels in place.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace memo_terminal;

/// <summary>
/// 다른 PC 세션 연결을 위한 설정 안내. 원격 연결은 Tailscale 로 이뤄지므로 그 설치·로그인 순서를 단계별로 설명하고,
/// 이 PC 상태를 확인해 끝난 단계 제목 앞에 ✓ 를 붙인다.
/// </summary>
sealed class RemoteSetupDialog : Form
{
    const string DownloadUrl = "https://tailscale.com/download/windows";

    static readonly Color Done = Color.FromArgb(0x1F, 0x8A, 0x3F);
    static readonly Color Todo = Color.FromArgb(0xC2, 0x6A, 0x00);
    static readonly Color Info = Color.FromArgb(0x44, 0x4A, 0x55);

    /// <summary>
    /// Parallel arrays indexed by step 0–3; they are filled by `Step` in the constructor and
    /// rewritten by `Mark`, so the indices must match `_titles`.
    /// </summary>
    readonly Label[] _title, _note;
    readonly string[] _titles =
    {
        "1단계. Tailscale 설치 — 두 PC 모두",
        "2단계. 같은 계정으로 로그인 — 두 PC 모두",
        "3단계. 세션이 있는 PC 는 메모 터미널을 켜 두기",
        "4단계. 보는 PC 에서 세션 열기",
    };

    public RemoteSetupDialog(int dpi)
    {
        _title = new Label[4];
        _note = new Label[4];
        // Scale factor is never below 1. For example, 144 dpi gives k = 1.5, so `P(600)` = 900,
        // while 72 dpi still gives k = 1.
        var k = Math.Max(1f, dpi / 96f);
        int P(int v) => (int)(v * k);

        Text = "다른 PC 세션 연결 — 설정법";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        // 내용이 길어질 수 있으니 화면 높이에 맞춘다.
        var wa = Screen.PrimaryScreen?.WorkingArea.Height - P(60) ?? P(640);
        ClientSize = new Size(P(600), Math.Min(P(640), wa));
        MinimumSize = new Size(P(600), P(300));
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 9.5f);
        // A missing or unreadable icon file is ignored and the form keeps its default icon.
        try { Icon = new Icon(Path.Combine(Program.WorkDir, "memo_terminal.ico")); } catch { }

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = P(48), BackColor = Color.FromArgb(0xF3, 0xF4, 0xF7) };
        var btnCheck = new Button { Text = "다시 확인", Width = P(86), Height = P(28), Top = P(10), Left = P(422), FlatStyle = FlatStyle.Flat };
        btnCheck.Click += async (_, __) => await Check();
        var btnClose = new Button { Text = "닫기", Width = P(68), Height = P(28), Top = P(10), Left = P(516),
                                    DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat };
        bottom.Controls.Add(btnCheck); bottom.Controls.Add(btnClose);
        // Lets Esc close the dialog through the close button's Cancel result.
        CancelButton = btnClose;

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(P(16), P(12), P(8), P(12)),
        };
        var wrap = new Size(P(540), 0);
        var bold = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        // AutoSize with a maximum height of 0 makes the label wrap at the maximum width. Indented
        // lines narrow that width, so at k = 1 an indent of 8 wraps at 532.
        Label Txt(string text, Color col, int gapBelow = 2, int indent = 0, Font f = null) => new()
        {
            Text = text, AutoSize = true, MaximumSize = new Size(wrap.Width - P(indent), 0),
            ForeColor = col, Font = f ?? Font, Margin = new Padding(P(indent), 0, 0, P(gapBelow)),
        };
        // The note label starts empty; `Mark` later fills it and shows it only when its text is
        // non-empty.
        void Step(int i, string[] lines, Button extra = null)
        {
            _title[i] = Txt(_titles[i], Color.Black, 2, 0, bold);
            _note[i] = Txt("", Info, 4);
            flow.Controls.Add(_title[i]); flow.Controls.Add(_note[i]);
            foreach (var l in lines) flow.Controls.Add(Txt(l, Info, 3, 8));
            if (extra != null) { extra.Margin = new Padding(P(8), P(4), 0, 0); flow.Controls.Add(extra); }
            // Fixed-size empty label used as vertical space between steps.
            flow.Controls.Add(new Label { Height = P(12), Width = P(10), Margin = Padding.Empty });
        }

        flow.Controls.Add(Txt("다른 PC 에서 돌고 있는 세션을 이 창의 탭처럼 보고 조작하는 기능이에요. " +
            "처음 한 번만 설정하면 돼요.\n아래 순서대로 하세요. 이 창은 지금 이 PC 상태를 확인해 끝난 단계에 ✓ 를 붙여 줘요.", Info));

        var btnDl = new Button { Text = "Tailscale 내려받기 (공식 페이지 열기)", Width = P(280), Height = P(30), FlatStyle = FlatStyle.Flat };
        // Shell execution opens the page in the default handler; a failure to launch is silently
        // ignored.
        btnDl.Click += (_, __) => { try { Process.Start(new ProcessStartInfo(DownloadUrl) { UseShellExecute = true }); } catch { } };
        Step(0, new[]
        {
            "① 아래 버튼을 눌러 Tailscale 공식 페이지를 열어요.",
            "② 페이지에서 Windows 용 내려받기 버튼을 눌러 설치 파일을 받아요.",
            "③ 받은 파일을 실행하고 안내대로 설치해요. \"이 앱이 디바이스를 변경하도록 허용할까요?\" 가 뜨면 [예] 를 눌러요.",
            "④ 다른 PC 에서도 똑같이 설치해요. Tailscale 은 PC 끼리 안전하게 이어 주는 프로그램이고, 개인 사용은 무료예요.",
        }, btnDl);
        Step(1, new[]
        {
            "① 화면 오른쪽 아래 작업 표시줄에서 Tailscale 아이콘을 찾아요. 안 보이면 ^ 를 눌러 숨은 아이콘에서 찾아요.",
            "② 아이콘을 눌러 메뉴에서 로그인(Log in) 을 골라요. 브라우저가 열려요.",
            "③ 브라우저에서 쓸 계정(구글 등)으로 로그인하고, 기기를 연결할지 물으면 연결을 눌러요.",
            "④ 다른 PC 에서도 똑같이 하되, 반드시 같은 계정으로 로그인해요. 계정이 다르면 서로 안 보여요.",
            "⑤ 끝나면 아래 [다시 확인] 을 눌러요. 위에 계정이 나오면 된 거예요.",
        });
        Step(2, new[]
        {
            "① 세션이 돌고 있는 PC 에서 메모 터미널을 켜 두면 돼요. 세션 내주기는 처음부터 켜져 있어요.",
            "② 확인하려면 메뉴 [파일] → [이 PC 세션 내주기…] 에서 맨 위 칸이 체크돼 있는지 봐요.",
            "③ 이 PC 의 세션을 내주기 싫으면 그 칸을 꺼요. 끄면 앱이나 PC 를 다시 켜도 꺼진 채로 있어요.",
            "※ 켜져 있으면 같은 Tailscale 계정의 PC 는 이 PC 의 세션을 보고 조작할 수 있어요. 다른 계정은 열 수 없어요.",
        });
        Step(3, new[]
        {
            "① 보는 PC 의 메모 터미널에서 메뉴 [파일] → [다른 PC 세션 열기…] 를 눌러요.",
            "② 잠시 기다리면 켜져 있는 내 PC 와 세션 목록이 나와요.",
            "③ 열 세션을 체크하고 [열기] 를 눌러요. 보라색 탭으로 열려요.",
            "④ 이제 평소 탭처럼 입력하면 돼요. 탭을 닫아도 연결만 끊기고, 세션은 그 PC 에서 계속 돌아요.",
        });
        flow.Controls.Add(Txt("안 될 때", Color.Black, 2, 0, bold));
        foreach (var l in new[]
        {
            "· 목록에 그 PC 가 없어요 → 그 PC 가 켜져 있는지, 2단계 계정이 같은지 확인하고 [다시 찾기] 를 눌러요.",
            "· 응답 없음 이라고 나와요 → 그 PC 에서 메모 터미널이 실행 중인지, 최신 버전인지, 내주기가 꺼져 있지 않은지 확인해요.",
            "· 두 PC 모두 메모 터미널이 1.15.50 이상이면 좋아요. 메뉴 [파일] → [업데이트 확인] 으로 올려요.",
            "· 맥과 휴대폰의 세션은 열 수 없어요. 윈도우 PC 끼리만 돼요.",
        }) flow.Controls.Add(Txt(l, Info, 3, 8));
        flow.Controls.Add(new Label { Height = P(16), Width = P(10), Margin = Padding.Empty });

        // WinForms docks controls in reverse z-order, so with `flow` added first, `bottom` takes
        // the bottom strip and `flow` fills what is left.
        Controls.Add(flow);
        Controls.Add(bottom);
        // Running the check only after the dialog is shown lets it appear immediately while the
        // status is still being fetched.
        Shown += async (_, __) => await Check();
    }

    /// <summary>
    /// `ok` is three-state: true adds ✓ and shows green, false shows the note in orange, and null
    /// leaves it neutral. An empty note hides the note label.
    /// </summary>
    void Mark(int i, bool? ok, string note)
    {
        _title[i].Text = (ok == true ? "✓ " : "") + _titles[i];
        _title[i].ForeColor = ok == true ? Done : Color.Black;
        _note[i].Text = note;
        _note[i].Visible = note.Length > 0;
        _note[i].ForeColor = ok == true ? Done : ok == false ? Todo : Info;
    }

    async Task Check()
    {
        var (state, account) = await RvIdentity.Status();
        // The dialog may have been closed while the status was awaited, and its labels must not be
        // touched after disposal.
        if (IsDisposed) return;

        bool installed = state != RvIdentity.TsState.NotInstalled;
        bool ready = state == RvIdentity.TsState.Ready;
        Mark(0, installed, installed
            ? "이 PC 에는 설치돼 있어요. 다른 PC 도 설치했는지 확인하세요."
            : "▶ 이 PC 에 아직 없어요. 여기부터 하세요.");
        // If the tool is not installed, step 2 stays neutral with an empty, hidden note. If it is
        // installed, step 2 is true or false depending on the Ready state.
        Mark(1, installed ? ready : (bool?)null,
            ready ? "이 PC 계정: " + account + " — 다른 PC 도 이 계정으로 로그인하세요."
                : installed ? "▶ 이 PC 는 아직 로그인 전이에요. 여기부터 하세요." : "");

        bool on = RvHostConfig.Load().Enabled;
        // Off is shown as neutral rather than as a problem, because turning sharing off is a valid
        // choice.
        Mark(2, on ? true : (bool?)null, on ? "이 PC 는 켜져 있어요." : "이 PC 는 꺼져 있어요.");
        Mark(3, null, "");   // 이 단계는 끝낼 기준이 없다 — 화살표도 ✓ 도 붙이지 않는다.
    }
}
