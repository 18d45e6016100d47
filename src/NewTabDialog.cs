namespace memo_terminal;

using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// 새 탭 대화상자 — 이름·에이전트·모드 선택.
/// PRO가 아니면 모드·작업폴더가 잠기고, 작업폴더는 탭 이름을 따라 자동으로 정해집니다.
/// </summary>
sealed class NewTabDialog : Form
{
    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi
    public string TabName { get; private set; } = "";
    public string Mode { get; private set; } = "";
    public bool Remote { get; private set; }
    public string? WorkDir { get; private set; }   // 비어 있으면 기본 폴더
    public string Agent { get; private set; } = "";   // claude / codex / preview / custom
    public string Custom { get; private set; } = "";  // 직접 입력 명령어 또는 미리보기 주소

    // 내부 id, 표시 이름 — id는 세션 파일(.bat)·레지스트리에 쓰이니 바꾸지 말 것
    static readonly (string Id, string Ko)[] Modes =
    {
        ("default",      "기본 · 매번 묻기 (manual)"),
        ("accept-edits", "편집 자동 허용 (accept edits)"),
        ("plan",         "⏸ 계획 모드 (plan)"),
        ("auto",         "⏵⏵ 오토 모드 (auto)"),
        ("bypass",       "모두 자동 허용 · bypass  ⚠"),
    };

    internal static readonly (string Id, string Ko)[] CodexModes =
    {
        ("codex-ro",   "읽기만 (Read Only)"),
        ("codex-ask",  "고칠 땐 묻기 · 기본 (Ask for approval)"),
        ("codex-auto", "위험한 것만 묻기 (Approve for me)"),
        ("codex-full", "모두 허용 · 폴더 밖·인터넷도 (Full Access)  ⚠"),
    };

    // 내부 id, 표시 이름
    static readonly (string Id, string Ko)[] Agents =
    {
        ("claude",   "Claude Code (기본)"),
        ("codex",    "Codex CLI · ChatGPT"),
        ("gemini",   "Gemini CLI"),
        ("copilot",  "GitHub Copilot CLI"),
        ("opencode", "opencode (여러 모델 골라 쓰기)"),
        ("qwen",     "Qwen Code"),
        ("custom",   "직접 입력 (아무 CLI 명령어)"),
        ("preview",  "🔗 세션 미리보기 (개발 중인 로컬 웹)"),
        ("web",      "🌐 웹 브라우저 (유튜브 등 일반)"),
    };

    /// <summary>별표(★) 고르기 — 미리보기·웹·직접입력은 제외한 "AI" 종류만</summary>
    public static (string Id, string Ko)[] QuickAgents
        => Agents.Where(a => a.Id is not ("preview" or "web" or "custom")).ToArray();

    /// <summary>
    /// Each character that is invalid in a file name becomes an underscore, then the result is
    /// trimmed. For example, "a:b " becomes "a_b". The result is used as a folder name.
    /// </summary>
    internal static string SanitizeName(string n)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) n = n.Replace(ch, '_');
        return n.Trim();
    }

    public NewTabDialog(string defaultName, string defaultMode, string prefix = "")
    {
        bool pro = License.IsPro;
        string ProOnly(string t) => pro ? t : t + "  (PRO)";
        Text = "새 탭"; ClientSize = new(420, 362);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new("맑은 고딕", 9.5f);
        var s = DeviceDpi / 96f;
        int Px(int v) => (int)(v * s);

        var aL = new Label { Text = "에이전트:", Left = 16, Top = Px(18), Width = Px(136) };
        var agent = new ComboBox { Left = Px(136), Top = Px(14), Width = Px(260), DropDownStyle = ComboBoxStyle.DropDownList, Font = new("맑은 고딕", 9.5f) };
        foreach (var a in Agents) agent.Items.Add(a.Ko);

        var nL = new Label { Text = "이름:", Left = 20, Top = Px(58), Width = Px(120) };
        var name = new TextBox { Text = defaultName, Left = Px(136), Top = Px(52), Width = Px(260), BorderStyle = BorderStyle.FixedSingle, Multiline = true, MinimumSize = new(0, Px(58)), Font = new("맑은 고딕", 9.5f) };
        // PRO: 작업 폴더를 직접 고를 수 있음.
        var dL = new Label { Text = ProOnly("폴더 — 지정하면 이 폴더에서 씁니다:"), Left = 20, Top = Px(122), Width = Px(390) };
        var dir = new TextBox { Left = Px(136), Top = Px(116), Width = Px(144), BorderStyle = BorderStyle.FixedSingle, Multiline = true, MinimumSize = new(0, Px(50)), Font = new("맑은 고딕", 9.5f), PlaceholderText = "비워두면 탭마다 문서 하위 폴더로 자동 생성" };
        var browse = new Button { Text = "폴더 선택…", Left = Px(291), Top = Px(116), Width = Px(105), Height = Px(26), FlatStyle = FlatStyle.Flat, Font = new("맑은 고딕", 9f) };
        var mL = new Label { Text = ProOnly("권한 모드:"), Left = 20, Top = Px(188), Width = Px(120) };
        var combo = new ComboBox { Left = Px(136), Top = Px(184), Width = Px(260), DropDownStyle = ComboBoxStyle.DropDownList, Font = new("맑은 고딕", 9.5f) };
        // 에이전트가 바뀌면 대화상자는 닫지 않고 고를 수 있는 모드·원격 연결만 바꾼다 — 이름·작업 폴더·주소는 그대로 둔다
        var curModes = Modes;
        // Each list keeps its own remembered index, so switching agents and back restores the mode
        // picked before. Codex starts on codex-full.
        int claudeIdx = Modes.ToList().FindIndex(m => m.Id == defaultMode), codexIdx = Array.FindIndex(CodexModes, m => m.Id == "codex-full");   // Claude는 기본의 '이 폴더 신뢰' 쪽, Codex는 샌드박스+인터넷
        foreach (var m in Modes) combo.Items.Add(m.Ko);
        combo.SelectedIndex = Math.Max(0, claudeIdx);
        void ShowModes((string Id, string Ko)[] list, int idx)
        {
            // This compares references. The same list means there is nothing to save or rebuild.
            if (curModes == list) return;
            // Save the index before Items.Clear drops the selection.
            if (curModes == Modes) claudeIdx = combo.SelectedIndex; else codexIdx = combo.SelectedIndex;   // 돌아오면 고른 것을 유지한다
            curModes = list;
            combo.Items.Clear(); foreach (var m in list) combo.Items.Add(m.Ko);
            // Clamp keeps a remembered index inside the new list, and -1 becomes 0.
            combo.SelectedIndex = Math.Clamp(idx, 0, list.Length - 1);
        }
        // The stamp is fixed once per dialog, so the automatic folder only changes with the name.
        // For example, "a:b" gives "a_b_" plus the yyyyMMdd_HHmmss stamp under SessionBaseDir.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string AutoDir(string nm) => Path.Combine(Program.SessionBaseDir(), (SanitizeName(nm) + "_" + stamp));
        // This is set while the code itself writes the folder box, so TextChanged does not count
        // that write as a user edit.
        var dirSetting = false;
        var dirAuto = true;   // 사용자가 폴더 칸을 직접 손대기 전까지는 항상 탭 이름을 따라간다
        dir.TextChanged += (_, __) => { if (!dirSetting) dirAuto = false; };
        browse.Click += (_, __) =>
        {
            using var fb = new FolderBrowserDialog { Description = "이 탭의 작업 폴더", SelectedPath = Directory.Exists(dir.Text) ? dir.Text : Program.WorkDir, ShowNewFolderButton = true };
            if (fb.ShowDialog(this) == DialogResult.OK) dir.Text = fb.SelectedPath;
        };
        name.TextChanged += (_, __) =>
        {
            // An empty name falls back to defaultName for the folder.
            if (dirAuto) { dirSetting = true; dir.Text = AutoDir(string.IsNullOrWhiteSpace(name.Text) ? defaultName : name.Text); dirSetting = false; }
        };
        var cmdLo = new Label { Text = "명령어(직접입력 전용) — 혼자 쓰는 탭(S-Terminal·F-Terminal·LifeBoard)의 sysinfo·진단 명령은 지워도 자동으로 돌아옵니다:", Left = 20, Top = Px(240), Width = Px(390) };
        var cmd = new TextBox { Left = Px(20), Top = Px(262), Width = Px(376), Height = Px(52), BorderStyle = BorderStyle.FixedSingle, Multiline = true, Font = new("Consolas", 9.5f), PlaceholderText = "명령어 또는 http:// 주소(미리보기 전용)" };
        // Setting SelectedIndex inside the handler raises the event again. This flag makes that
        // second call return at once.
        var reverting = false;   // 이전 에이전트로 되돌릴 때 다시 타지 않게
        var lastAgentIdx = Math.Max(0, agent.SelectedIndex);   // 되돌아갈 지점 — 무료에서 미리보기를 고르면 여기로 돌린다
        var remote = new CheckBox { Text = "폰 원격 연결 (--remote-control · Claude 앱에서 이어 쓰기)", Left = 20, Top = Px(212), Width = Px(390), Checked = true, Enabled = false, AutoEllipsis = true };
        // 원격 연결은 Claude·Codex 전용 — 다른 에이전트로 가면 끄고 못 누르게 한다.
        string prevAgent = "";   // 직전 에이전트 — '다른 데서 왔을 때만' 켜 준다(켰다 껐다는 존중)
        agent.SelectedIndexChanged += (_, __) =>
        {
            if (reverting) return;
            var sel = Agents[Math.Max(0, agent.SelectedIndex)].Id;
            // lastAgentIdx is only updated after this gate, so it always points at an agent a free
            // user may pick.
            if (!pro && sel == "preview") { reverting = true; agent.SelectedIndex = lastAgentIdx; reverting = false; Stats.Bump("gate_preview"); MessageBox.Show(this, "로컬 웹 미리보기는 Pro 기능이에요.\n도움말 › 라이선스 / 키 입력에서 활성화할 수 있습니다.", "메모 Pro", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            lastAgentIdx = Math.Max(0, agent.SelectedIndex);
            var web = sel is ("preview" or "web");
            ShowModes(sel == "codex" ? CodexModes : Modes, sel == "codex" ? codexIdx : claudeIdx);   // 유료는 고를 수 있고, 무료는 보기만 한다
            combo.Enabled = pro && sel is ("claude" or "codex");   // Gemini·Copilot 등은 바꿀 모드가 없다
            // 원격 연결은 Claude·Codex(시험)만 — 보낼 수 있는 것일 때만 보이고 선택할 수 있다
            bool remoteOk = sel is ("claude" or "codex");
            remote.Enabled = remoteOk;
            remote.Text = sel == "claude" ? "폰 원격 연결 (--remote-control · Claude 앱에서 이어 쓰기)" : sel == "codex" ? "폰 원격 연결 (codex remote-control · 시험 기능)" : "폰 원격 연결 (Claude·Codex 탭 전용)";
            if (!remoteOk) remote.Checked = false;                                       // 다른 탭이면 끈다
            else if (!remote.Checked && prevAgent is not ("claude" or "codex")) remote.Checked = true;   // 다른 탭에서 왔을 때만 켠다(사용자가 켰다 껐다는 존중)
            prevAgent = sel;
            cmd.Enabled = sel is ("custom" or "preview" or "web");
            dir.Enabled = browse.Enabled = pro && !web;   // 무료는 자동 생성만 — 웹 탭은 작업 폴더가 쓰이지 않으니 막는다
            // 고르면 입력칸을 미리 채워 준다. WebView2는 서버가 아니므로 포트 검사는 없다.
            if (sel == "preview") cmd.Text = "http://localhost:3000";
            else if (sel == "web" && (cmd.Text == "" || cmd.Text == "http://localhost:3000")) cmd.Text = "https://www.google.com";   // 비어 있거나 미리보기 주소일 때만 채운다(사용자가 쓴 주소는 보존)
            // 직접 입력으로 바꾸면 채워 둔 주소(web/preview)는 치운다 — 명령어 칸에 주소가 남지 않게
            else if (sel == "custom" && cmd.Text is ("http://localhost:3000" or "https://www.google.com")) cmd.Text = "";
        };
        // [기본 에이전트] 우선 · 없으면 목록 첫 항목
        var order = Program.DefaultAgent;
        // FindIndex returns -1 when the default agent is not listed, and Max turns that into the
        // first entry.
        agent.SelectedIndex = Math.Max(0, Array.FindIndex(Agents, a => a.Id == order));
        // Free users get defaultMode and Claude. This runs after the handler is attached, so an
        // agent change here goes through it.
        if (!pro) { combo.SelectedIndex = Array.FindIndex(Modes, m => m.Id == defaultMode); combo.Enabled = false; agent.SelectedIndex = Array.FindIndex(Agents, a => a.Id == "claude"); }

        Button Btn(string t, int x, bool primary) => new() { Text = t, Left = x, Top = Px(312), Width = Px(106), Height = Px(30), FlatStyle = FlatStyle.Flat, Font = new("맑은 고딕", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular), DialogResult = primary ? DialogResult.OK : DialogResult.Cancel, BackColor = primary ? System.Drawing.Color.FromArgb(232, 240, 254) : System.Drawing.Color.FromArgb(241, 243, 244) };
        var ok = Btn("생성", 198, true); var cancel = Btn("취소", 314, false);
        cancel.Left = Px(314);
        ok.Click += (_, __) => { TabName = string.IsNullOrWhiteSpace(name.Text) ? defaultName : name.Text.Trim(); Agent = Agents[Math.Max(0, agent.SelectedIndex)].Id; Custom = cmd.Text.Trim(); if (Agent is ("preview" or "web") && Custom.Length > 0 && !Custom.Contains("://")) Custom = "http://" + Custom; Mode = pro ? curModes[Math.Max(0, combo.SelectedIndex)].Id : Agent == "codex" ? "codex-full" : defaultMode;
            Remote = remote.Checked;
            // Null means the default folder. Web tabs, an empty box and a path equal to
            // Program.WorkDir (ignoring case) all give null.
            var wd = pro ? dir.Text.Trim() : AutoDir(TabName); WorkDir = Agent is ("preview" or "web") || wd.Length == 0 || string.Equals(wd, Program.WorkDir, System.StringComparison.OrdinalIgnoreCase) ? null : wd; };
        Shown += (_, __) =>
        {
            // Select only the part after the prefix, so typing replaces the name but keeps the
            // prefix. With prefix "PC_", "PC_work" selects "work".
            if (prefix.Length > 0 && name.Text.StartsWith(prefix, System.StringComparison.Ordinal)) name.Select(prefix.Length, name.TextLength - prefix.Length);
            else name.SelectAll();
            name.Focus();
        };

        Controls.AddRange(new Control[] { aL, agent, nL, name, dL, dir, browse, mL, combo, remote, cmdLo, cmd, ok, cancel });
        AcceptButton = ok; CancelButton = cancel;
    }
}
