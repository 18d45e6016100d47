/*
 * Drives the main form's menus and top-bar buttons the way a user would, then checks the results
 * in the form's private fields and in ui.json, which each check reads again from disk. Menu finds
 * an item anywhere in the menu tree by its visible text. Click refreshes the bar and then clicks
 * the item. WhenUp arms a UI-thread timer that answers a modal dialog a later click opens, so it
 * has to be called before the Click it belongs to. Each test opens its form with Start and closes
 * it with End.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>The menu items and top-bar buttons as the program builds them, clicked.</summary>
public class MenuTests
{
    /// <summary>
    /// Reads a private instance field of MainForm by name. With a wrong name GetField returns null
    /// and the call throws a NullReferenceException instead of giving a default.
    /// </summary>
    static T Field<T>(MainForm f, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;

    /// <summary>The item of the form's menu whose text (without the mnemonic) starts with text.</summary>
    static ToolStripMenuItem Menu(MainForm f, string text)
    {
        // Flattens the tree depth-first, with each item placed before its own drop-down items, so
        // a parent whose text has the prefix is found before its children. OfType skips separators
        // and other non-menu items.
        IEnumerable<ToolStripMenuItem> All(ToolStripItemCollection c) => c.OfType<ToolStripMenuItem>().SelectMany(m => All(m.DropDownItems).Prepend(m));
        // Ampersands are removed before the prefix test, so "&File" matches "File". First takes
        // the earliest match in that order and throws when nothing matches.
        return All(Field<MenuStrip>(f, "_menu").Items).First(m => m.Text.Replace("&", "").StartsWith(text));
    }

    /// <summary>As the user does: the menu bar is activated (checks and enables refreshed), then the item clicked.</summary>
    static void Click(MainForm f, string text)
    {
        // OnMenuActivate is protected, so it is invoked by reflection. It runs before the lookup
        // and the click, so any handler that rebuilds or re-checks items has already run when the
        // item is found.
        typeof(MenuStrip).GetMethod("OnMenuActivate", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Field<MenuStrip>(f, "_menu"), new object[] { EventArgs.Empty });
        Menu(f, text).PerformClick();
    }

    /// <summary>Once a modal dialog matching is up, act on it (the click that opened it waits for it).</summary>
    internal static void WhenUp(Func<Form, bool> match, Action<Form> act)
    {
        // A WinForms timer ticks on the UI thread through whatever message loop is running,
        // including the one a modal ShowDialog runs. So it fires while the Click that opened the
        // dialog is still blocked. It polls every 150 ms.
        var tm = new System.Windows.Forms.Timer { Interval = 150 };
        tm.Tick += (_, _) =>
        {
            // Takes the last visible open form that matches, so a newer dialog wins over an older
            // one. While none is up, the tick returns and the timer keeps polling.
            if (Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && match(x)) is not { } d) return;
            // Stopped before act runs, so the timer acts on one dialog only, once.
            tm.Stop();
            act(d);
        };
        tm.Start();
    }

    /// <summary>
    /// Parses ui.json afresh on each call, so an assertion sees what the program wrote to disk
    /// rather than its in-memory settings. The file must exist by then, or ReadAllText throws.
    /// </summary>
    static JsonElement Ui() => JsonDocument.Parse(File.ReadAllText(Path.Combine(Program.LocalDir, "ui.json"))).RootElement;

    [Fact]
    public void FontBiggerSmallerAndResetKeepTheSize()
    {
        var f = Start();
        // Resets first so the steps start from a known 12, whatever an earlier test left. Each
        // step is one point: two steps up give 14, one down gives 13, and reset gives 12 again.
        Click(f, "기본 크기");
        Assert.Equal(12, Ui().GetProperty("FontSize").GetInt32());
        Click(f, "글꼴 크게");
        Click(f, "글꼴 크게");
        Assert.Equal(14, Ui().GetProperty("FontSize").GetInt32());
        Click(f, "글꼴 작게");
        Assert.Equal(13, Ui().GetProperty("FontSize").GetInt32());
        Click(f, "기본 크기");
        Assert.Equal(12, Ui().GetProperty("FontSize").GetInt32());
        End(f);
    }

    [Fact]
    public void ViewTogglesAndTheCoverNoteAreKept()
    {
        var f = Start();
        foreach (var (label, key) in new[] { ("포커스 잃으면 가리기", "CoverEnabled"), ("세션 완료 알림", "NotifyDone"), ("닫기 버튼 = 최소화", "CloseToTray"),
                     ("가림막에 메모 표시", "DecoyEnabled"), ("윈도우 시작할 때 자동 실행", "WinStartup") })
        {
            // The value before the click comes from ui.json when the file has the key, otherwise
            // from a fresh UiSettings read by reflection. The click must flip it both on disk and
            // in the item's Checked mark, which Menu reads after Click has refreshed the bar.
            var before = File.Exists(Path.Combine(Program.LocalDir, "ui.json")) && Ui().TryGetProperty(key, out var v) ? v.GetBoolean() : (bool)typeof(UiSettings).GetProperty(key)!.GetValue(new UiSettings())!;
            Click(f, label);
            Assert.Equal(!before, Ui().GetProperty(key).GetBoolean());
            Assert.Equal(!before, Menu(f, label).Checked);
        }
        // Armed before the Click below, because that Click does not return until the dialog
        // closes. The first text box gets the note, and the button whose DialogResult is OK
        // accepts it.
        WhenUp(d => d is DecoyEditDialog, d =>
        {
            d.Controls.OfType<TextBox>().First().Text = "장보기 목록";
            d.Controls.OfType<Button>().First(b => b.DialogResult == DialogResult.OK).PerformClick();
        });
        Click(f, "가림막 메모 내용 편집");
        Assert.Equal("장보기 목록", Ui().GetProperty("DecoyText").GetString());
        End(f);
    }

    [Fact]
    public void SessionItemsStepDuplicateRenameReaddressAndClose()
    {
        var f = Start();
        // Two web tabs on about:blank, so the session steps have at least two sessions to move
        // between.
        var a = (TabInfo)Call(f, "NewTab", "가", "default", false, "", "", "web", "about:blank", "", -1)!;
        var b = (TabInfo)Call(f, "NewTab", "나", "default", false, "", "", "web", "about:blank", "", -1)!;
        TabInfo? Cur() => Field<TabInfo?>(f, "_cur");
        Call(f, "SwitchTo", a.Id);
        // The next session is only checked to differ from a, since which tab follows depends on
        // the tabs already open. Previous must then bring back a, and the toggle must return to
        // the session that was next.
        Click(f, "다음 세션");
        var next = Cur();
        Assert.NotSame(a, next);
        Click(f, "이전 세션");
        Assert.Same(a, Cur());
        Click(f, "직전 세션 토글");
        Assert.Same(next, Cur());
        Call(f, "SwitchTo", b.Id);

        Click(f, "세션 복제");   // same folder, same agent
        var dup = Cur()!;
        // The copy becomes current, takes b's name with -2 appended, and keeps b's agent and
        // address.
        Assert.Equal("나-2", dup.Name);
        Assert.Equal(("web", "about:blank"), (dup.Agent, dup.Custom));
        WhenUp(d => d.Text == "브라우저 주소 바꾸기", d =>
        {
            d.Controls.OfType<TextBox>().First().Text = new Uri(TestEnv.ServerUrl).Authority + "/page";   // this machine's server stand-in
            d.Controls.OfType<Button>().First(x => x.DialogResult == DialogResult.OK).PerformClick();
        });
        Click(f, "브라우저 주소 바꾸기");
        Assert.Equal("https://" + new Uri(TestEnv.ServerUrl).Authority + "/page", dup.Custom);
        // Closing acts on the current tab, which is still the copy.
        Click(f, "탭 닫기");
        Assert.DoesNotContain(dup, Tabs(f));

        Call(f, "SwitchTo", a.Id);
        // The prefix dialog gets the whole new name. The tab takes it as typed, and ui.json keeps
        // only the part in front of the old name 가, which is 집PC_.
        WhenUp(d => d is PrefixDialog, d =>
        {
            d.Controls.OfType<TextBox>().First().Text = "집PC_가";
            d.Controls.OfType<Button>().First(x => x.DialogResult == DialogResult.OK).PerformClick();
        });
        Click(f, "세션 이름 접두사");
        Assert.Equal("집PC_가", a.Name);
        Assert.Equal("집PC_", Ui().GetProperty("SessionPrefix").GetString());
        End(f);
    }

    [Fact]
    public void TheCommandPaletteShowsMenuLabelsAndRunsTheChosenItem()
    {
        var f = Start();
        var notify = Menu(f, "세션 완료 알림");
        bool was = notify.Checked;
        Click(f, "명령 팔레트");
        var pal = Application.OpenForms.Cast<Form>().First(x => x.Text == "명령 팔레트");
        // Delivers Enter by invoking the protected Control.OnKeyDown on the palette's first text
        // box, which raises its KeyDown handlers without a real key press.
        void Enter() => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(pal.Controls.OfType<TextBox>().First(), new object[] { new KeyEventArgs(Keys.Enter) });
        pal.Controls.OfType<TextBox>().First().Text = "없는명령없는명령";
        Enter();   // nothing matches: nothing runs, and the palette still takes the next Enter
        pal.Controls.OfType<TextBox>().First().Text = "세션 완료 알림";
        var lb = pal.Controls.OfType<ListBox>().First();
        // Each row shows the menu path and the label joined by ›, and the matching item comes
        // first.
        Assert.Equal("보기 › 세션 완료 알림", lb.GetItemText(lb.Items[0]));
        Enter();
        // The mark is polled rather than read at once, and ui.json is checked only after it has
        // flipped.
        Pump(() => notify.Checked != was, 3000);
        Assert.Equal(!was, Ui().GetProperty("NotifyDone").GetBoolean());
        End(f);
    }

    [Fact]
    public void AClaudeTabTakesLoginModelPermissionExportAndANewConversationFromTheMenu()
    {
        TestEnv.InstallAgents();
        var f = Start();
        // A claude-agent tab in its own temporary folder, made current so the menu items below act
        // on it.
        var t = (TabInfo)Call(f, "NewTab", "메뉴", "default", false, "", Path.Combine(TestEnv.TempDir(), "메뉴"), "claude", "", "", -1)!;
        Call(f, "SwitchTo", t.Id);
        string s = "";
        // Stores each screen read in s and returns whether the last one holds the text.
        bool Sees(string what) { Pump(() => (s = Screen(f, t)).Contains(what), 20000); return s.Contains(what); }
        Assert.True(Sees("Claude Code stand-in"));
        // The trailing \r ends the line as Enter would, so the prompt goes to the agent.
        t.Pty.Write("세어 줘 사과 배\r");
        Assert.True(Sees("받았어요"));   // the answer: the turn is in the transcript

        var file = Path.Combine(TestEnv.TempDir(), "대화.md");
        // The export dialog's file box starts on a name beginning with the tab name and an
        // underscore. It is replaced with a full path and the dialog's AcceptButton saves. The
        // file must then hold the prompt and a "## 답" heading.
        WhenUp(d => d.Text == "대화 내보내기", d =>
        {
            d.Controls.OfType<ComboBox>().First(c => c.Text.StartsWith("메뉴_")).Text = file;
            ((Button)d.AcceptButton).PerformClick();
        });
        Click(f, "대화 내보내기");
        Pump(() => File.Exists(file), 10000);
        Assert.Contains("세어 줘 사과 배", File.ReadAllText(file));
        Assert.Contains("## 답", File.ReadAllText(file));

        var models = Menu(f, "모델");
        // ShowDropDown opens the model submenu before an item in it is clicked. The choice must
        // reach the tab both as the agent's output and as t.Model.
        models.ShowDropDown();
        models.DropDownItems.OfType<ToolStripMenuItem>().First(x => x.Text.StartsWith("Opus")).PerformClick();
        Assert.True(Sees("Set model to opus"));
        Assert.Equal("opus", t.Model);

        Click(f, "⏸ 계획 모드");
        Assert.Equal("plan", t.Mode);
        Assert.True(Menu(f, "⏸ 계획 모드").Checked);

        // The confirmation is answered by setting DialogResult, which closes a modal form in
        // WinForms.
        WhenUp(d => d.Text == "대화 새로 시작", d => d.DialogResult = DialogResult.OK);
        Click(f, "이 탭 대화 새로 시작");
        Assert.True(Sees("> /clear"));

        // Login runs in the tab's terminal, and only its output appearing there is checked.
        Click(f, "🔑 Claude 로그인");
        Assert.True(Sees("Browser didn't open"));
        End(f);
    }

    [Fact]
    public void TheQuestionColourReachesThePageAndGoesBackToTheDefault()
    {
        TestEnv.InstallAgents();
        var f = Start();
        var t = (TabInfo)Call(f, "NewTab", "색", "default", false, "", Path.Combine(TestEnv.TempDir(), "색"), "claude", "", "", -1)!;
        Call(f, "SwitchTo", t.Id);
        Pump(() => Screen(f, t).Contains("Claude Code stand-in"), 20000);
        t.Pty.Write("빨간 질문\r");
        Pump(() => Screen(f, t).Contains("받았어요"), 20000);
        bool Red()
        {
            // Runs script in the tab's page asking whether the terminal rows' HTML contains the
            // colour. A task not done within the wait, or any result other than the string "true",
            // counts as not red.
            var task = (Task<string?>)Call(f, "ExecJs", t, "document.querySelector('.xterm-rows').innerHTML.indexOf('d03030') >= 0", 3000)!;
            Pump(() => task.IsCompleted, 4000);
            return task.IsCompleted && task.Result == "true";
        }
        Assert.False(Red());
        typeof(UiSettings).GetProperty("QuestionColor")!.SetValue(Field<UiSettings>(f, "_ui"), "#d03030");   // the colour the dialog opens on
        // Any modal form is accepted with OK, so the colour the dialog opened on is the one saved.
        WhenUp(d => d.Modal, d => d.DialogResult = DialogResult.OK);
        Click(f, "내 질문 색 바꾸기");
        Assert.Equal("#d03030", Ui().GetProperty("QuestionColor").GetString());
        Pump(Red, 5000);
        Assert.True(Red());
        Click(f, "내 질문 색 기본으로");
        Pump(() => !Red(), 5000);
        Assert.False(Red());
        // Going back to the default stores null for the colour rather than removing the key.
        Assert.Equal(JsonValueKind.Null, Ui().GetProperty("QuestionColor").ValueKind);
        End(f);
    }

    [Fact]
    public void ASavedWorkspaceFromTheMenuStaysBehindTheProGate()
    {
        var f = Start();
        Directory.CreateDirectory(Path.Combine(Program.LocalDir, "workspaces"));
        // A saved 2×1 workspace with one web pane named ws탭 on about:blank. It is written after
        // Start, and the drop-down shown next lists it.
        File.WriteAllText(Path.Combine(Program.LocalDir, "workspaces", "오전.json"),
            "{\"Cols\":2,\"Rows\":1,\"Panes\":[{\"Col\":0,\"Row\":0,\"ColSpan\":1,\"RowSpan\":1,\"Name\":\"ws탭\",\"Mode\":\"default\",\"Agent\":\"web\",\"Custom\":\"about:blank\"}]}");
        var ws = Menu(f, "워크스페이스");
        ws.ShowDropDown();
        var gate = false;
        WhenUp(d => d is ProDialog, d => { gate = true; d.Close(); });   // the free plan: the Pro window, closed
        // The item text is the file name without .json, followed by the (PRO) mark. On the free
        // plan the click must open the Pro window and open no pane, so no tab named ws탭 appears.
        ws.DropDownItems.OfType<ToolStripMenuItem>().First(x => x.Text == "📂 오전   (PRO)").PerformClick();
        Assert.True(gate);
        Assert.DoesNotContain(Tabs(f), x => x.Name == "ws탭");
        End(f);
    }

    [Fact]
    public void TheWindowIsRememberedRestoredAndGoesFullScreen()
    {
        var f = Start();
        // Normal state is set first, so the bounds set next are the window's own.
        f.WindowState = FormWindowState.Normal;
        f.Bounds = new System.Drawing.Rectangle(50, 40, 900, 600);
        Click(f, "현재 창 위치·크기 기억");
        f.Bounds = new System.Drawing.Rectangle(10, 10, 700, 500);
        Click(f, "기억한 위치·크기로");
        Assert.Equal(new System.Drawing.Rectangle(50, 40, 900, 600), f.Bounds);
        var border = f.FormBorderStyle;
        // Full screen removes the border, and the same item again gives back the border style
        // saved just before.
        Click(f, "전체 화면");
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);   // maximized too where a window manager does it
        Click(f, "전체 화면");
        Assert.Equal(border, f.FormBorderStyle);
        End(f);
    }

    [Fact]
    public void TheTopBarComesWithItsDesignsAndItsButtonsWork()
    {
        var f = Start();
        // This design shows the private top bar and hides the menu strip. The bar's buttons are
        // found by their Tag text.
        Click(f, "깔끔 (밝게)");
        var bar = Field<Panel>(f, "_topBar");
        var menu = Field<MenuStrip>(f, "_menu");
        Assert.True(bar.Visible);
        Assert.False(menu.Visible);
        Button Btn(string text) => Field<List<Button>>(f, "_topBtns").First(b => (string)b.Tag == text);
        // The ☰ button shows the menu strip again.
        Btn("☰").PerformClick();
        Assert.True(menu.Visible);
        var t = (TabInfo)Call(f, "NewTab", "미리", "default", false, "", TestEnv.TempDir(), "web", "about:blank", "", -1)!;
        Call(f, "SwitchTo", t.Id);
        bool pv = t.PvOpen;
        // The preview button flips PvOpen on the current tab, the one just made current.
        Btn("◧ 미리보기").PerformClick();
        Assert.NotEqual(pv, t.PvOpen);

        // The classic design hides the bar and shows the menu strip again.
        Click(f, "클래식 (메뉴 줄)");
        Assert.False(bar.Visible);
        Assert.True(menu.Visible);
        End(f);
    }
}
