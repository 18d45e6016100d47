/*
 * Exercises the preview pane in two ways. The first test calls MainForm's private Pv methods by
 * reflection on a shell tab's folder, then checks the pane's list view and page text. The second
 * runs web/pv.sh through bash on behalf of a tab, then checks that tab's pane, a screenshot and a
 * message delivered to another tab.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>The preview pane beside a tab, and the agents' /pv API through web/pv.sh over the real listener.</summary>
public class PreviewApiTests
{
    [Fact]
    public void ThePaneListsTheFolderMakesRenamesAndDeletesReloadsAndGoesBackAndForth()
    {
        var f = Start();
        var dir = TestEnv.TempDir();
        File.WriteAllText(Path.Combine(dir, "a.txt"), "처음 글");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "지울 글");
        var t = (TabInfo)Call(f, "NewTab", "미리판", "default", false, "", dir, "shell", "", "", -1)!;
        Call(f, "SwitchTo", t.Id);
        // The pane is opened before anything is shown in it.
        Call(f, "PvSetOpen", true, t);
        var list = (ListView)typeof(MainForm).GetField("_pvList", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
        bool Show(string target)
        {
            // A task not done within the wait counts as false.
            var task = (Task<bool>)Call(f, "PvShow", t, target, false, true)!;
            Pump(() => task.IsCompleted, 20000);
            return task.IsCompleted && task.Result;
        }
        // Each row's Tag is a (string, bool) pair whose string is the full path, and only the file
        // name part is compared.
        string[] Names() => list.Items.Cast<ListViewItem>().Select(x => Path.GetFileName((((string, bool))x.Tag!).Item1)).ToArray();
        ListViewItem Item(string name) => list.Items.Cast<ListViewItem>().First(x => Path.GetFileName((((string, bool))x.Tag!).Item1) == name);
        string Text()
        {
            var task = t.Pv!.V.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
            Pump(() => task.IsCompleted, 5000);
            // ExecuteScriptAsync returns the script's value as JSON, so a string arrives quoted
            // and is deserialized. Anything else counts as empty.
            return task.IsCompleted && task.Result.StartsWith("\"") ? JsonSerializer.Deserialize<string>(task.Result) ?? "" : "";
        }

        Assert.True(Show(dir));   // the tab's folder in the list
        Assert.True(list.Visible);
        Assert.Contains("a.txt", Names());
        Call(f, "PvRename", Item("a.txt"), "c.txt");
        Assert.True(File.Exists(Path.Combine(dir, "c.txt")));
        Assert.Contains("c.txt", Names());
        Call(f, "PvDelete", new List<string> { Path.Combine(dir, "b.txt") });
        Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
        Assert.DoesNotContain("b.txt", Names());

        Assert.True(Show(Path.Combine(dir, "c.txt")));
        Pump(() => Text().Contains("처음 글"), 10000);
        File.WriteAllText(Path.Combine(dir, "c.txt"), "고친 글");   // the pane reloads by itself
        Pump(() => Text().Contains("고친 글"), 15000);
        Assert.Contains("고친 글", Text());

        Call(f, "PvHistGo", t, -1);   // back to the folder
        Pump(() => list.Visible, 5000);
        Assert.True(list.Visible);
        Thread.Sleep(350);
        Call(f, "PvHistGo", t, 1);   // and forward to the file
        // Forward must hide the list again and show the file's latest text.
        Pump(() => !list.Visible && Text().Contains("고친 글"), 10000);
        Assert.False(list.Visible);

        Thread.Sleep(350);
        Call(f, "PvHistGo", t, -1);
        Pump(() => list.Visible, 5000);
        Call(f, "PvNewFolder");   // last: it leaves the new row in rename
        Assert.True(Directory.Exists(Path.Combine(dir, "새 폴더")));
        Assert.Contains("새 폴더", Names());
        End(f);
    }

    [Fact]
    public void PvShOpensAFileTakesAShotAndMailsAnotherTab()
    {
        TestEnv.InstallAgents();
        var f = Start();
        var dir = TestEnv.TempDir();
        // #c00 is CSS shorthand for rgb(204, 0, 0), the colour the screenshot's centre pixel is
        // checked against.
        File.WriteAllText(Path.Combine(dir, "p.html"), "<html><body style='background:#c00'>빨강</body></html>");
        var from = (TabInfo)Call(f, "NewTab", "보낸탭", "default", false, "", Path.Combine(dir, "a"), "claude", "", "", -1)!;
        var to = (TabInfo)Call(f, "NewTab", "받는탭", "default", false, "", Path.Combine(dir, "b"), "claude", "", "", -1)!;
        Call(f, "SwitchTo", from.Id);
        // Waits for the receiving tab's agent and for the sender to have a session id, which is
        // passed to pv.sh.
        Pump(() => Screen(f, to).Contains("Claude Code stand-in") && from.SessionId.Length > 0, 30000);
        string Pv(params string[] args)
        {
            // The script path and each argument are wrapped in double quotes for bash. Stdout is
            // read asynchronously while Pump waits for both the exit and the end of output.
            var psi = new System.Diagnostics.ProcessStartInfo("bash", $"\"{Path.Combine(AppContext.BaseDirectory, "web", "pv.sh")}\" " + string.Join(" ", args.Select(x => "\"" + x + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            // Points the script at preview.json in the program's local folder.
            psi.EnvironmentVariables["MEMO_PV_JSON"] = Path.Combine(Program.LocalDir, "preview.json");
            psi.EnvironmentVariables["MEMO_PV_SID"] = from.SessionId;   // called from outside a tab: the caller's session
            var p = System.Diagnostics.Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            Pump(() => p.HasExited && output.IsCompleted, 60000);
            return output.Result;
        }

        // open with show must open the sending tab's pane on the file.
        Assert.Contains("\"ok\":true", Pv("open", Path.Combine(dir, "p.html"), "show"));
        Assert.True(from.PvOpen);
        Assert.Equal(Path.Combine(dir, "p.html"), from.PvTarget);
        var png = Path.Combine(dir, "shot.png");
        Pv("shot", png);
        using (var bmp = new System.Drawing.Bitmap(png))
            Assert.Equal(System.Drawing.Color.FromArgb(204, 0, 0), bmp.GetPixel(bmp.Width / 2, bmp.Height / 2));   // the page's own red

        // mail names the receiving tab, and the message appears on its screen after the sender and
        // receiver names.
        Assert.Contains("\"ok\":true", Pv("mail", "받는탭", "편지 왔어요 사과"));
        Pump(() => Screen(f, to).Contains("보낸탭 → 받는탭] 편지 왔어요 사과"), 30000);
        Assert.Contains("보낸탭 → 받는탭] 편지 왔어요 사과", Screen(f, to));
        End(f);
    }
}
