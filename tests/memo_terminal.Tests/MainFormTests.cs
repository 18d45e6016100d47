/*
 * Shared helpers drive MainForm through reflection and a hand-run message loop. Call runs methods
 * by name and argument count. Pump handles queued window messages until a condition holds or time
 * runs out. Screen and PageJs read text out of WebView2 pages. Start and NewForm give each test a
 * fresh window, and End closes it through the exit menu and then disposes each tab's pseudo
 * console. The tests here cover tabs, restarts, the local agent API, the phone server, the preview
 * pane and the Codex rollout reader.
 */
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace memo_terminal.Tests;

/// <summary>The main window as the program starts it: tabs running the agent stand-ins in the pseudo console, shown by the page.</summary>
public class MainFormTests
{
    /// <summary>
    /// Takes the first method, public or not, whose name and parameter count match. Same-count
    /// overloads are not told apart by type, so an argument of the wrong type fails at Invoke.
    /// </summary>
    internal static object? Call(object o, string name, params object?[] a) =>
        o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(m => m.Name == name && m.GetParameters().Length == a.Length).Invoke(o, a);

    internal static void Pump(Func<bool> until, int ms)
    {
        // TickCount counts milliseconds. A timeout throws nothing, so each caller checks the
        // result afterwards.
        var end = Environment.TickCount + ms;
        // DoEvents handles this thread's window messages, such as timer ticks and script
        // completions. The condition is checked before each pass, so one that is already true
        // returns at once, and the 20 ms sleep keeps the loop from spinning.
        while (!until() && Environment.TickCount < end) { Application.DoEvents(); Thread.Sleep(20); }
    }

    internal static string Screen(MainForm f, TabInfo t)
    {
        // The script walks xterm's active buffer line by line, trims each line's trailing spaces
        // and joins the lines with newlines.
        var task = (Task<string?>)Call(f, "ExecJs", t, "(function(){var b=term.buffer.active,o=[];for(var i=0;i<b.length;i++){var l=b.getLine(i);if(l)o.push(l.translateToString(true));}return o.join('\\n');})()", 3000)!;
        Pump(() => task.IsCompleted, 4000);
        // ExecJs returns the script's value as JSON text, so it is decoded. An unfinished task, a
        // null result or the text "null" all give an empty string.
        return task.IsCompleted && task.Result is { } s && s != "null" ? System.Text.Json.JsonSerializer.Deserialize<string>(s) ?? "" : "";
    }

    /// <summary>A new main window; what a failed test left open ends first, and unless it is the same test's restart the
    /// window starts with no tabs an earlier test saved, so each test starts as the program does.</summary>
    internal static MainForm NewForm(bool restart = false)
    {
        // The open forms are copied first, because ending or disposing one changes
        // Application.OpenForms during the loop.
        foreach (var old in Application.OpenForms.Cast<Form>().ToList())
            if (old is MainForm m) End(m); else old.Dispose();
        // Deleting layout.json drops tabs saved by earlier tests. A restart keeps it so that the
        // same test can check what comes back.
        if (!restart) File.Delete(Path.Combine(Program.LocalDir, "layout.json"));
        return new MainForm();
    }

    /// <summary>The main window as the program shows it, with the agent stand-ins where it looks for them.</summary>
    internal static MainForm Start(bool restart = false)
    {
        TestEnv.InstallAgents();
        UiContext.Install();
        var f = NewForm(restart);
        f.Show();
        // Waits up to 3 s for the window handle, which the calls made after Start need.
        Pump(() => f.IsHandleCreated, 3000);
        return f;
    }

    /// <summary>파일 → 끝내기. The test process goes on, so the tabs' agents end here, as they end with the program.</summary>
    internal static void End(MainForm f)
    {
        Call(f, "MenuExit_Click", null, EventArgs.Empty);
        // The tab list is copied before Dispose so the consoles can still be reached. An error
        // from a console that is already closed is ignored.
        var tabs = Tabs(f).ToList();
        f.Dispose();
        foreach (var t in tabs) try { t.Pty?.Dispose(); } catch { }
    }

    /// <summary>A script's answer in a page: a string's text, else the JSON as WebView2 gives it ("" without an answer).</summary>
    internal static string PageJs(Microsoft.Web.WebView2.WinForms.WebView2 view, string js)
    {
        // If the page has no CoreWebView2 yet, r is null, the wait ends at once and the answer is
        // an empty string.
        var r = view.CoreWebView2?.ExecuteScriptAsync(js);
        Pump(() => r == null || r.IsCompleted, 10000);
        // A result that starts with a quote is a JSON string and is decoded. Any other value, such
        // as true or a number, comes back as its raw JSON text.
        return r is not { IsCompletedSuccessfully: true } ? "" : r.Result.StartsWith("\"") ? System.Text.Json.JsonSerializer.Deserialize<string>(r.Result)! : r.Result;
    }

    internal static List<TabInfo> Tabs(MainForm f) => (List<TabInfo>)typeof(MainForm).GetField("_tabs", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;

    [Fact]
    public void ATabRunsTheAgentTakesTypingAndComesBackAfterARestart()
    {
        var dir = Path.Combine(TestEnv.TempDir(), "새 작업");   // a folder the program makes, so it trusts it by itself
        var f = Start();
        var t = (TabInfo)Call(f, "NewTab", "작업일", "default", false, "", dir, "claude", "", "", -1)!;
        Call(f, "MarkNewSession", t);   // as the new-tab flow does
        Call(f, "PlaceNew", t);
        Call(f, "SwitchTo", t.Id);
        string s = "";
        Pump(() => (s = Screen(f, t)).Contains("Claude Code stand-in"), 30000);
        Assert.Contains("Claude Code stand-in", s);
        // The agent prints its working folder, so finding dir on the screen shows it started
        // there.
        Assert.Contains(dir, s);

        t.Pty.Write("세어 줘 사과 배\r");   // typed into the pseudo console; the stand-in answers in the page
        Pump(() => (s = Screen(f, t)).Contains("사과"), 15000);
        Assert.Contains("사과", s);

        var flush = Stats.FlushAsync();   // a new tab counts its agent and the number of sessions at the stats service
        Pump(() => flush.IsCompleted, 10000);
        // The stats service at TestEnv.ServerUrl is asked for its counters after the flush has
        // sent them.
        var counts = new HttpClient().GetStringAsync(TestEnv.ServerUrl + "/stats");
        Pump(() => counts.IsCompleted, 10000);
        Assert.Contains("agent_claude", counts.Result);
        Assert.Contains("sesscnt_", counts.Result);   // a bucket of the open sessions

        End(f);   // 파일 → 끝내기
        var g = NewForm(restart: true);
        g.Show();
        // Saved tabs come back after the window shows, so the list is polled.
        Pump(() => Tabs(g).Any(x => x.Name == "작업일"), 15000);
        var back = Tabs(g).First(x => x.Name == "작업일");
        Assert.Equal(dir, back.WorkDir);
        Assert.Equal(t.SessionId, back.SessionId);   // the conversation goes on (--resume)
        End(g);
    }

    [Fact]
    public void TabsSwitchPinReorderRenameAndCloseAndTheWindowComesBack()
    {
        var f = Start();
        var strip = (TabStrip)typeof(MainForm).GetField("_tabStrip", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
        var a = (TabInfo)Call(f, "NewTab", "가", "default", false, "", "", "web", "about:blank", "", -1)!;
        var b = (TabInfo)Call(f, "NewTab", "나", "default", false, "", "", "web", "about:blank", "", -1)!;
        // Only these two ids are kept, so other tabs on the strip do not affect the order check.
        string[] Order() => strip.Items.Select(x => x.Id).Where(id => id == a.Id || id == b.Id).ToArray();
        Assert.Equal(new[] { a.Id, b.Id }, Order());

        Call(f, "SwitchTo", b.Id);
        Assert.Equal(b.Id, strip.SelectedId);
        Call(f, "TogglePin", a.Id);
        // Pinning must show both on the tab and on its strip item.
        Assert.True(a.Pinned && a.Item.Pinned);
        Call(f, "ReorderTabs", (IReadOnlyList<string>)new[] { b.Id, a.Id });
        Assert.Equal(new[] { b.Id, a.Id }, Order());
        Call(f, "CloseTab", b.Id, false);
        Assert.DoesNotContain(Tabs(f), x => x.Id == b.Id);
        Assert.DoesNotContain(strip.Items, x => x.Id == b.Id);

        // rename through the program's dialog, typed and confirmed while it is up
        var typer = new System.Windows.Forms.Timer { Interval = 200 };
        // The rename dialog is modal, so the timer is started before RenameTab and fires inside
        // the dialog's loop. It types the new name into the first text box and presses OK.
        typer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<RenameDialog>().FirstOrDefault() is not { } d) return;
            typer.Stop();
            d.Controls.OfType<TextBox>().First().Text = "다";
            d.Controls.OfType<Button>().First(x => x.DialogResult == DialogResult.OK).PerformClick();
        };
        typer.Start();
        Call(f, "RenameTab", a);
        Assert.Equal("다", a.Name);
        Assert.Equal("다", strip.Items.First(x => x.Id == a.Id).Title);

        // the window comes back where it was
        f.Bounds = new System.Drawing.Rectangle(40, 30, 900, 640);
        End(f);
        var g = NewForm(restart: true);
        g.Show();
        Pump(() => g.IsHandleCreated, 3000);
        Assert.Equal(new System.Drawing.Rectangle(40, 30, 900, 640), g.Bounds);
        Assert.Contains(Tabs(g), x => x.Name == "다");
        End(g);
    }

    [Fact]
    public void TheAgentsApiAnswersPvShAndRefusesAWrongToken()
    {
        var f = Start();
        Call(f, "NewTab", "pvtab1", "default", false, "", "", "web", "about:blank", "", -1);
        var json = Path.Combine(Program.LocalDir, "preview.json");
        // Runs pv.sh with bash, pointed at preview.json through MEMO_PV_JSON. Its tabs command
        // must list the web tab.
        var psi = new System.Diagnostics.ProcessStartInfo("bash", $"\"{Path.Combine(AppContext.BaseDirectory, "web", "pv.sh")}\" tabs") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["MEMO_PV_JSON"] = json;
        var p = System.Diagnostics.Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        Pump(() => p.HasExited && output.IsCompleted, 20000);
        Assert.Contains("pvtab1", output.Result);

        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(json));
        using var http = new HttpClient();
        // preview.json holds the local API's port, and a request with a wrong X-Pv-Token must get
        // 403.
        var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{doc.RootElement.GetProperty("port").GetInt32()}/pv/tabs");
        req.Headers.Add("X-Pv-Token", "wrong");
        var res = http.SendAsync(req);
        Pump(() => res.IsCompleted, 10000);
        Assert.Equal(403, (int)res.Result.StatusCode);
        End(f);
    }

    [Fact]
    public void ThePhoneServerServesItsPageAndTheTabsToTheTokenOnly()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        // Port 0 lets the system choose a free port. The listener is stopped so the port is free
        // for the phone server to take.
        l.Stop();
        var token = "phone-token-0123456789";
        Directory.CreateDirectory(Program.LocalDir);
        // The config is written before Start so the server finds it enabled when the window
        // starts.
        File.WriteAllText(RemoteInputConfig.PathOf, $"{{\"Enabled\":true,\"Port\":{port},\"Token\":\"{token}\"}}");
        var f = Start();
        Call(f, "NewTab", "phonetab", "default", false, "", Path.Combine(TestEnv.TempDir(), "p"), "claude", "", "", -1);
        using var http = new HttpClient();
        HttpResponseMessage Get(string path, string? bearer)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}{path}");
            if (bearer != null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            var t = http.SendAsync(req);
            Pump(() => t.IsCompleted, 15000);
            return t.Result;
        }
        // A failed connection counts as not ready, so the loop waits up to 15 s for the server to
        // come up.
        Pump(() => { try { return Get("/", null).IsSuccessStatusCode; } catch { return false; } }, 15000);
        Assert.Contains("<html", Get("/", null).Content.ReadAsStringAsync().Result, StringComparison.OrdinalIgnoreCase);
        // /tabs answers 401 both with no token and with a wrong bearer token; only the configured
        // token gets 200 and the tab list.
        Assert.Equal(401, (int)Get("/tabs", null).StatusCode);
        Assert.Equal(401, (int)Get("/tabs", "wrong-token-0123456789").StatusCode);
        var tabs = Get("/tabs", token);
        Assert.Equal(200, (int)tabs.StatusCode);
        Assert.Contains("phonetab", tabs.Content.ReadAsStringAsync().Result);
        // Deleting the config means later tests start without the phone server.
        File.Delete(RemoteInputConfig.PathOf);
        End(f);
    }

    [Fact]
    public void ThePreviewPaneShowsAPageAndGoesBack()
    {
        var f = Start();
        var dir = TestEnv.TempDir();
        File.WriteAllText(Path.Combine(dir, "a.html"), "<html><head><title>첫 쪽</title></head><body>하나</body></html>");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "둘째 글");
        var t = (TabInfo)Call(f, "NewTab", "미리", "default", false, "", dir, "claude", "", "", -1)!;
        Call(f, "SwitchTo", t.Id);
        bool Show(string target)
        {
            var task = (Task<bool>)Call(f, "PvShow", t, target, false, true)!;
            Pump(() => task.IsCompleted, 20000);
            return task.IsCompleted && task.Result;
        }
        string Text()
        {
            var task = t.Pv!.V.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
            Pump(() => task.IsCompleted, 5000);
            return task.IsCompleted && task.Result.StartsWith("\"") ? System.Text.Json.JsonSerializer.Deserialize<string>(task.Result) ?? "" : "";
        }
        Assert.True(Show(Path.Combine(dir, "a.html")));   // UTF-8 without a charset: served by the program itself (PvServeU)
        Pump(() => Text().Contains("하나"), 10000);
        Assert.Contains("하나", Text());
        Assert.True(Show(Path.Combine(dir, "b.txt")));
        // The text file is shown as text, not as a served page.
        Assert.True(t.Pv!.IsText);
        Pump(() => Text().Contains("둘째 글"), 10000);
        Assert.Contains("둘째 글", Text());
        // Each PvShow call here adds one history entry, so the two files give two.
        Assert.Equal(2, t.PvHist.Count);   // history for Back/Forward
        End(f);
    }

    [Fact]
    public void CodexProjectTrackingReadsOnPastARecordLongerThanOneRead()
    {
        var dir = TestEnv.TempDir();
        var file = Path.Combine(dir, "rollout.jsonl");
        File.WriteAllText(file, "{\"type\":\"turn_context\",\"payload\":{\"cwd\":\"" + dir + "\"}}\n");
        // CxPvState is a private nested type made through its non-public constructor. The same
        // instance goes to each read, so its Pos carries the read position from one call to the
        // next.
        var st = Activator.CreateInstance(typeof(MainForm).GetNestedType("CxPvState", BindingFlags.NonPublic)!, true)!;
        object? Read() => typeof(MainForm).GetMethod("CodexPvRead", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { file, true, dir, st });
        // The first read takes in the turn_context line and its cwd.
        Read();
        // The output record is over four million characters long and is followed by a function
        // call record.
        File.AppendAllText(file, "{\"type\":\"response_item\",\"payload\":{\"output\":\"" + new string('x', 4_000_100) + "\"}}\n"
            + "{\"type\":\"response_item\",\"payload\":{\"type\":\"function_call\",\"name\":\"shell\",\"arguments\":\"{}\"}}\n");
        Read();   // a large tool output: more than one read holds
        // The third read must return the tool call, which shows the reader moves past the long
        // line instead of stopping on it.
        Assert.NotNull(Read());   // the tool call after it is read
        // Pos equal to the file's length shows the whole file has been read.
        Assert.Equal(new FileInfo(file).Length, (long)st.GetType().GetField("Pos")!.GetValue(st)!);
    }
}
