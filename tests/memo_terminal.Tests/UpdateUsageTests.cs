using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>Updates, the usage meter, the licence dialog and voice input, through MainForm's menu and windows.</summary>
public class UpdateUsageTests
{
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    static ToolStripMenuItem Menu(MainForm f, string text) =>
        F<MenuStrip>(f, "_menu").Items.OfType<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text.StartsWith(text, StringComparison.Ordinal));

    /// <summary>Answers each message box as it comes up (Yes, else OK) and keeps its text.</summary>
    internal static System.Windows.Forms.Timer Answer(List<string> boxes, Action<Form>? other = null)
    {
        var seen = new HashSet<Form>();
        var tm = new System.Windows.Forms.Timer { Interval = 30 };
        tm.Tick += (_, _) =>
        {
            foreach (var x in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!x.Visible || !seen.Add(x)) continue;
                if (!x.GetType().Name.Contains("MessageBox")) { other?.Invoke(x); continue; }
                boxes.Add(string.Join(" ", x.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(fi => fi.FieldType == typeof(string)).Select(fi => fi.GetValue(x))));
                var bs = x.Controls.OfType<Button>().ToList();
                (bs.FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.Text.Contains("Yes") || b.Text.Contains("예")) ?? bs.First()).PerformClick();
            }
        };
        tm.Start();
        return tm;
    }

    /// <summary>The folder the server stand-in of this run serves its updates from.</summary>
    static string UpdateDir()
    {
        var port = new Uri(TestEnv.ServerUrl).Port.ToString();
        foreach (var p in Directory.GetDirectories("/proc"))
        {
            string[] a;
            try { a = File.ReadAllText(Path.Combine(p, "cmdline")).Split('\0'); } catch { continue; }
            int i = Array.FindIndex(a, x => x.EndsWith("server.py"));
            if (i >= 0 && i + 2 < a.Length && a[i + 1] == port) return a[i + 2];
        }
        throw new DirectoryNotFoundException("server stand-in");
    }

    [Fact]
    public void TheUpdateCheckDownloadsTheNewerVersionWithProgressChecksItAndRefusesABadHash()
    {
        var dir = UpdateDir();
        var setup = new byte[24 << 20];
        setup[0] = (byte)'M'; setup[1] = (byte)'Z';
        File.WriteAllBytes(Path.Combine(dir, "memo_terminal-99.1.0-setup.exe"), setup);
        var f = Start();
        var boxes = new List<string>();
        var dialogs = new List<UpdateProgressDialog>();
        using var tm = Answer(boxes, x => { if (x is UpdateProgressDialog d) dialogs.Add(d); });
        void Check()
        {
            boxes.Clear();
            Menu(f, "업데이트 확인").PerformClick();   // 파일 → 업데이트 확인
            Pump(() => boxes.Count >= 2 && !F<bool>(f, "_updatePromptOpen"), 60000);
        }

        Check();
        Assert.Contains("v99.1.0", boxes[0]);   // the newer version is offered
        Assert.Contains("받기·확인만 했어요", boxes[1]);   // a test profile stops short of running the installer
        var dlg = Assert.Single(dialogs);
        Assert.Equal(1000, F<ProgressBar>(dlg, "_bar").Value);   // the download ran to the end in the progress window

        File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"99.2.0\",\"url\":\"memo_terminal-99.1.0-setup.exe\",\"sha256\":\"" + new string('0', 64) + "\"}");
        Check();
        Assert.Contains("v99.2.0", boxes[0]);
        Assert.Contains("확인값(SHA256)이 공개 값과 달라", boxes[1]);
        File.Delete(Path.Combine(dir, "version.json"));
        File.Delete(Path.Combine(dir, "memo_terminal-99.1.0-setup.exe"));
        End(f);
    }

    [Fact]
    public void TheUsageMeterShowsWhatTheAgentsLeftOnDisk()
    {
        TestEnv.InstallAgents();
        var question = string.Concat(Enumerable.Repeat("사과 ", 2000));   // long enough to show in the 5-hour budget by itself
        foreach (var (exe, args) in new[] { (Program.ClaudeExe, $"-p \"{question}\""), ("codex", "exec \"안녕\"") })
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = TestEnv.TempDir() })!;
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
        }
        var rollout = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "sessions"))
            .EnumerateFiles("rollout-*.jsonl", SearchOption.AllDirectories).OrderBy(x => x.LastWriteTimeUtc).Last();
        using var last = System.Text.Json.JsonDocument.Parse(File.ReadLines(rollout.FullName).Last(l => l.Contains("rate_limits")));
        var primary = last.RootElement.GetProperty("payload").GetProperty("rate_limits").GetProperty("primary").GetProperty("used_percent").GetDouble();

        var (snap, err) = ClaudeUsage.FetchAsync().Result;   // what UsageTick feeds the meter
        var meter = new UsageMeter();
        meter.SetData(snap, err);
        meter.SetCodex(CodexUsage.FetchAsync().Result);
        Assert.Null(err);
        Assert.True(snap!.Session > 0);
        Assert.Contains($"세션(5시간): {snap.Session:0}%", meter.Tip());
        Assert.Contains($"{CodexUsage.Name(300)}: {primary:0}%", meter.Tip());
    }

    [Fact]
    public void TheLicenceMenuOpensTheDialogAndAnEnteredKeyIsRefusedWithTheReason()
    {
        var f = Start();
        var boxes = new List<string>();
        using var tm = Answer(boxes, x =>
        {
            if (x is not LicenseDialog d) return;
            F<TextBox>(d, "_email").Text = "me@example.com";
            F<TextBox>(d, "_key").Text = "ABCD-EFGH-IJKL-MNOP";
            d.BeginInvoke(new Action(() => F<Button>(d, "_activate").PerformClick()));   // not inside this timer's tick: the answer box it opens needs the timer
        });
        var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) => { if (boxes.Count > 0) { closer.Stop(); Application.OpenForms.OfType<LicenseDialog>().FirstOrDefault()?.Close(); } };
        closer.Start();
        Menu(f, "라이선스 / 키 입력").PerformClick();   // 도움말 → 라이선스 / 키 입력… (modal until closed)
        Assert.Contains("키가 올바르지 않습니다", Assert.Single(boxes));
        Assert.False(License.IsPro);
        var off = License.DeactivateAsync();   // the run's other tests begin with no key
        Pump(() => off.IsCompleted, 10000);
        End(f);
    }

    [Fact]
    public void TheMicrophoneButtonRunsVoiceInputIntoTheBigInputWindow()
    {
        var f = Start();
        var t = (TabInfo)Call(f, "NewTab", "말하기", "default", false, "", Path.Combine(TestEnv.TempDir(), "말"), "claude", "", "", -1)!;
        Call(f, "PlaceNew", t);
        Call(f, "SwitchTo", t.Id);
        Pump(() => Screen(f, t).Contains("Claude Code stand-in"), 30000);
        var voice = typeof(MainForm).GetNestedType("VoiceInput", BindingFlags.NonPublic)!.GetProperty("On")!;

        var design = F<DesignTheme>(f, "_design").Id;
        Call(f, "ApplyDesignChoice", "office");   // a design with the top bar, where the 🎤 button sits
        F<List<Button>>(f, "_topBtns").First(b => (string)b.Tag == "🎤 말하기").PerformClick();
        Assert.True((bool)voice.GetValue(null)!);
        var w = Application.OpenForms.Cast<Form>().First(x => x.Text == "🎤 말하기 → 말하기");
        w.Controls.OfType<TextBox>().First().Text = "세어 줘 귤";   // as dictation types it into the box
        w.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().First(b => b.Text.StartsWith("보내기", StringComparison.Ordinal)).PerformClick();
        Assert.False((bool)voice.GetValue(null)!);
        Pump(() => Screen(f, t).Contains("귤"), 15000);
        Assert.Contains("귤", Screen(f, t));
        Call(f, "ApplyDesignChoice", design);
        Call(f, "CloseTab", t.Id, false);
        End(f);
    }
}
