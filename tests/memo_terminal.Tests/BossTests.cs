/*
 * Runs the commander room features end to end through reflection. Tabs are opened the way the
 * new-tab flow opens them. Orders, team steps and handovers are started through private MainForm
 * methods or the room's page. Each test then waits with Pump until the agent's transcript,
 * terminal screen or a room file shows the result. Open, Said, Field and CmdRoot are also used by
 * MailTests through a static import. Each test pairs Start with End, so the tabs' agent processes
 * end before the next test.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>대장실: 사령관·중대장 탭, 대장실 창, 팀, 예약 작업, 인수인계 — 에이전트 stand-in 으로.</summary>
public class BossTests
{
    /// <summary>A tab as the new-tab flow opens it, waited for until its agent reports through the hooks (claude) or draws its box (codex).</summary>
    internal static TabInfo Open(MainForm f, string name, string agent, string? delay = null)
    {
        Environment.SetEnvironmentVariable("AGENT_STUB_DELAY", delay ?? "0.05");   // read by the agent when it starts
        // Call picks a method by name and argument count, so these nine arguments must match
        // NewTab's parameter count; the work folder is the tab name under a fresh temporary
        // folder.
        var t = (TabInfo)Call(f, "NewTab", name, "default", false, "", Path.Combine(TestEnv.TempDir(), name), agent, "", "", -1)!;
        Call(f, "MarkNewSession", t);
        Call(f, "PlaceNew", t);
        Call(f, "SwitchTo", t.Id);
        // Claude tabs count as ready once a hook report sets HookSeen; Codex tabs count as ready
        // when the › prompt appears on the rendered screen. The wait gives up quietly after 30 s
        // and leaves it to the caller's asserts.
        Pump(() => agent == "claude" ? t.HookSeen : Screen(f, t).Contains("›"), 30000);
        // The delay is set back after the wait, so a slow value such as "6" in the handoff test
        // only reaches the agent started for this one tab.
        Environment.SetEnvironmentVariable("AGENT_STUB_DELAY", "0.05");
        return t;
    }

    /// <summary>What the tab's Claude session has written to its transcript so far.</summary>
    internal static string Said(TabInfo t) => typeof(MainForm).GetMethod("SessionFile", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object?[] { t.SessionId }) is string p ? File.ReadAllText(p) : "";

    /// <summary>
    /// Only instance fields declared on the object's own runtime type are found. A wrong name makes
    /// GetValue run on null and throw.
    /// </summary>
    internal static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// The commander room's files live in this folder under the program's local folder; the tests
    /// read mail.jsonl, the schedule log and the job outputs from it.
    /// </summary>
    internal static string CmdRoot => Path.Combine(Program.LocalDir, "대장실");

    [Fact]
    public void CommanderAndOfficerTabsStartInTheirFoldersWithTheirGuide()
    {
        var f = Start();   // 처음 켜면 이 PC 가 사령관 PC — 중대장·사령관 탭을 연다(CmdStart)
        foreach (var role in new[] { "IsCommanderTab", "IsOfficerTab" })
        {
            TabInfo? t = null;
            // t is assigned inside the predicate, so the tab last found is still available after
            // the wait. The wait only ends early once that tab's hook has reported.
            Pump(() => (t = Tabs(f).FirstOrDefault(x => (bool)Call(f, role, x)!)) is { HookSeen: true }, 40000);
            Assert.NotNull(t);
            Assert.Contains("pv.sh", File.ReadAllText(Path.Combine(t!.WorkDir, "CLAUDE.md")));
            // BossTypeInto returns a pair; only the success flag is checked, and the second string
            // is dropped.
            var (ok, _) = ((bool, string))Call(f, "BossTypeInto", t, "지금 작업 폴더가 어디야?")!;
            Assert.True(ok);
            Pump(() => Said(t).Contains("tool_result"), 15000);   // the stand-in answers pwd from the folder it runs in
            // The cwd recorded in the transcript must equal the tab's WorkDir, which shows that
            // each role's agent runs in its own folder.
            Assert.Contains($"\"cwd\":\"{t.WorkDir}\"", Said(t));
        }
        Call(f, "ToggleOfficerSide");   // the officer drawer: 터미널 ↕ makes the terminal smaller, then bigger again
        var body = Field<SplitContainer>(f, "_offBody");
        // The drawer body must first lay out taller than 200 pixels, so the splitter has room to
        // move both ways.
        Pump(() => body.Height > 200, 5000);
        // This recursive search returns the first control, depth first, whose text is the toggle's
        // label.
        Control? Btn(Control c) => c.Text == "터미널 ↕" ? c : c.Controls.Cast<Control>().Select(Btn).FirstOrDefault(x => x != null);
        var toggle = Btn(Field<Panel>(f, "_offPanel"))!;
        int open = body.SplitterDistance;
        // OnClick is protected, so it is reached through Call, which also searches non-public
        // methods.
        Call(toggle, "OnClick", EventArgs.Empty);
        int small = body.SplitterDistance;
        // A larger splitter distance gives the first pane more room and the terminal pane less.
        Assert.True(small > open);
        Call(toggle, "OnClick", EventArgs.Empty);
        Assert.True(body.SplitterDistance < small);
        End(f);
    }

    [Fact]
    public void TheBossRoomListsThisPcsSessionsAndAnOrderReachesTheChosenOne()
    {
        var f = Start();
        var t = Open(f, "보스일", "claude");
        Call(f, "MenuCommandRoom_Click", null, EventArgs.Empty);   // 👑 대장실
        // Single holds because NewForm disposed any forms left open by earlier tests, so only this
        // room window is open.
        var room = Application.OpenForms.OfType<BossRoomForm>().Single();
        var view = Field<WebView2>(room, "_view");
        string Js(string js) => PageJs(view, js);
        // The page fills the session list on its own, so its text is polled until the tab name
        // shows up.
        Pump(() => Js("document.getElementById('list').textContent").Contains("보스일"), 30000);
        Assert.Contains("보스일", Js("document.getElementById('list').textContent"));
        // One script selects the tab's row, fills the text box and presses send, so the order goes
        // to the chosen session.
        Js("[...document.querySelectorAll('#list .s')].find(r => r.textContent.includes('보스일')).click();" +
           "document.getElementById('text').value = '사과 세 개 세어 줘'; document.getElementById('send').click();");
        Pump(() => Said(t).Contains("사과 세 개 세어 줘"), 20000);
        Assert.Contains("사과 세 개 세어 줘", Said(t));
        room.Close();
        End(f);
    }

    [Fact]
    public void ATeamOfAClaudeAndACodexTabRunsAJobFromWorkToReviewToAReport()
    {
        var f = Start();
        var w = Open(f, "짝", "claude");
        var other = Open(f, "둘째", "claude");
        string review = "";
        // WhenUp is set up before TeamPickFlow because the dialog is modal. The callback reads the
        // last combo box, which is the review seat, and then cancels, so this dialog saves no
        // team.
        MenuTests.WhenUp(d => d.Text == "팀 정하기", d => { review = d.Controls.OfType<ComboBox>().Last().Text; d.DialogResult = DialogResult.Cancel; });
        Call(f, "TeamPickFlow", w);   // 팀 정하기… with two Claude tabs and no Codex tab: the other Claude tab is proposed for review
        Assert.EndsWith("둘째", review);
        // The cast keeps null as a single argument. A bare null would be taken as the params array
        // itself and match no one-parameter method.
        Assert.Null(Call(f, "TeamTab", (string?)null));   // a team seat with no session id has no tab
        var r = Open(f, "짝", "codex");
        Pump(() => ((List<TeamDef>)Call(f, "Teams")!).Any(d => d.WorkSid == w.SessionId), 45000);   // 같은 이름의 클로드·코덱스는 저절로 팀으로
        var team = ((List<TeamDef>)Call(f, "Teams")!).Single(d => d.WorkSid == w.SessionId);
        Assert.Equal(r.SessionId, team.ReviewSid);
        // BossMsgRun takes the same JSON message the room's page sends. The team is named between
        // 팀 and the colon.
        var order = (Task<string>)Call(f, "BossMsgRun", JsonSerializer.Serialize(new { k = "order", text = $"팀 {team.Name}: 사과를 세어 줘" }))!;   // 대장실의 명령
        Pump(() => order.IsCompleted, 10000);
        Assert.Contains("\"ok\":true", order.Result);
        // The job the order made is looked up in the private job list by its team name.
        var job = Field<List<TeamJob>>(f, "_teamJobs").Single(j => j.Team == team.Name);

        Pump(() => Said(w).Contains("사과를 세어 줘"), 30000);   // 작업 편지가 클로드 탭에
        // The work report is written into the job folder as work-1.md, as an agent would write it,
        // before TeamDone reports stage work, round 1.
        File.WriteAllText(Path.Combine(job.Dir, "work-1.md"), "사과 세 개를 셌어요\n끝");
        Assert.Contains("\"ok\":true", (string)Call(f, "TeamDone", w.SessionId, job.Id, "work", "1")!);
        // LetterOk holds the last confirmed letter as id|stage|round, so review|1 shows the review
        // letter was delivered.
        Pump(() => job.LetterOk == $"{job.Id}|review|1", 60000);   // 검토 편지가 코덱스 탭에 들어감(기록으로 확인)
        Assert.Contains("검토", Screen(f, r));
        File.WriteAllText(Path.Combine(job.Dir, "review-1.md"), "통과\n끝");
        Assert.Contains("\"ok\":true", (string)Call(f, "TeamDone", r.SessionId, job.Id, "review", "1")!);
        // The stage is already done when TeamDone returns; only sending the report happens later,
        // through the outbox.
        Assert.Equal("done", job.Stage);
        Pump(() => job.Outbox.Count == 0, 30000);   // 결과 보고가 보고 받는 곳(중대장)에 넘어감
        Assert.Empty(job.Outbox);
        Assert.Contains($"[팀 {team.Name} 결과", File.ReadAllText(Path.Combine(CmdRoot, "mail.jsonl")));

        order = (Task<string>)Call(f, "BossMsgRun", JsonSerializer.Serialize(new { k = "order", text = $"팀 {team.Name}: 배를 세어 줘" }))!;
        Pump(() => order.IsCompleted, 10000);
        // The second order makes a new job for the same team, told apart from the finished one by
        // reference.
        var busy = Field<List<TeamJob>>(f, "_teamJobs").Single(j => j.Team == team.Name && j != job);
        var asked = new List<string>();
        // Answer records each question asked into the list and answers yes while the using block
        // lasts, so the split runs inside it.
        using (UpdateUsageTests.Answer(asked)) Call(f, "TeamStripSplit", team.Name);   // 팀 분리하기 on a working team: asked, answered 예
        Assert.Contains("멈추고 팀을 분리할까요?", Assert.Single(asked));
        Assert.Equal(("stopped", "팀 해체로 멈춤"), (busy.Stage, busy.Result));
        Assert.DoesNotContain((List<TeamDef>)Call(f, "Teams")!, d => d.Name == team.Name);
        // Splitting removes the team but leaves its tabs open.
        Assert.Contains(w, Tabs(f));
        End(f);
    }

    [Fact]
    public void AScheduledJobRunsAtItsTimeAndWritesItsLog()
    {
        var f = Start();
        var dir = TestEnv.TempDir();
        // The first six hex digits of a new GUID give the job a unique id and name, since the
        // schedule is loaded from and saved to storage that outlives a run.
        var id = "t" + Guid.NewGuid().ToString("N")[..6];
        var jobs = (List<SchedJob>)Call(f, "SchedLoad")!;
        // At is one minute before now, so the job is already due when the tick checks it.
        jobs.Add(new SchedJob { Id = id, Name = "아침" + id, Dir = dir, Prompt = "'좋은 아침' 한 줄로", At = DateTime.Now.AddMinutes(-1).ToString("HH:mm") });
        Call(f, "SchedSave", jobs);
        typeof(MainForm).GetField("_schedTick", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(f, 0L);   // the 30-second check is due
        Call(f, "SchedTick");
        SchedJob? done = null;
        // The schedule is loaded again on each pass because the run writes its result back there.
        // LastMsg stays empty until the run has finished.
        Pump(() => (done = ((List<SchedJob>)Call(f, "SchedLoad")!).Single(j => j.Id == id)).LastMsg.Length > 0, 30000);
        Assert.True(done!.LastOk);
        Assert.Equal("좋은 아침", done.LastMsg);
        // The schedule log records each finished run as its name, ok flag and reply.
        Assert.Contains($"끝: 아침{id} ok=True 좋은 아침", File.ReadAllText(Path.Combine(CmdRoot, "예약.log")));
        // Each job's output goes into a folder named after the job under 예약; that folder must hold
        // exactly one file, and it contains the reply.
        Assert.Contains("좋은 아침", File.ReadAllText(Directory.GetFiles(Path.Combine(CmdRoot, "예약", "아침" + id)).Single()));
        Call(f, "SchedTick");   // ran today: not again
        End(f);
    }

    [Fact]
    public void AHandoffNoteIsWrittenAndSentToThePickedSession()
    {
        var f = Start();
        var to = Open(f, "받는쪽", "claude");
        var src = Open(f, "넘기는쪽", "claude", "6");   // a slow turn, so the flow sees it working
        // The handover dialog is modal, so this timer is started before the menu click and fires
        // inside the dialog's own loop. It waits for a form whose title begins with 인수인계, selects
        // the receiving row and presses OK.
        var picker = new System.Windows.Forms.Timer { Interval = 200 };
        picker.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<Form>().FirstOrDefault(x => x.Text.StartsWith("인수인계")) is not { } d) return;
            picker.Stop();
            var lv = d.Controls.OfType<ListView>().Single();
            lv.SelectedItems.Clear();
            // SubItems[1] holds the tab name, and exactly one row must match it.
            lv.Items.Cast<ListViewItem>().Single(i => i.SubItems[1].Text == "받는쪽").Selected = true;
            d.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
        };
        picker.Start();
        Call(f, "MenuHandover_Click", null, EventArgs.Empty);   // 인수인계
        var ask = System.Text.RegularExpressions.Match.Empty;
        // The flow asks the source agent to save a note at a .md path. The lazy match ends at the
        // first .md after the prompt text.
        Pump(() => (ask = System.Text.RegularExpressions.Regex.Match(Said(src), @"저장해 주세요: (\S+?\.md)")).Success, 30000);
        Assert.True(ask.Success);
        // The note has to exist before it can be passed on; the picked session's transcript must
        // then show its text.
        File.WriteAllText(ask.Groups[1].Value, "# 인수인계서\n사과 세기를 이어서 하세요");   // as the agent writes it
        Pump(() => Said(to).Contains("사과 세기를 이어서"), 60000);
        Assert.Contains("[인수인계]", Said(to));
        End(f);
    }
}
