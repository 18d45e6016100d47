using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>Starting the program: its self tests, one instance a profile, and --workspace.</summary>
public class StartTests
{
    static readonly string Exe = Path.Combine(TestEnv.Repo, "src/bin/Debug/net48/memo_terminal.exe");

    static Process Start(string args, string profile)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MEMO_TERMINAL_PROFILE"] = profile;
        psi.EnvironmentVariables["PATH"] = Path.Combine(TestEnv.Repo, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi)!;
    }

    [Fact]
    public void ThePtyAndCodexSelfTestsAnswerAndASecondStartLeavesTheFirstAlone()
    {
        typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { new[] { "--pty-test", "echo", "PTY_OK" } });
        var log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "memo_terminal_pty_test.log"));
        Assert.Contains("PTY_OK", log);
        Assert.Contains("[EXITED]", log);

        var cx = Start("--cx-remote-ready", "cx" + Process.GetCurrentProcess().Id);   // the codex stand-in offers no --remote: 1, not 2 (no codex)
        Assert.True(cx.WaitForExit(30000));
        Assert.Equal(1, cx.ExitCode);

        var profile = "once" + Process.GetCurrentProcess().Id;
        var first = Start("", profile);
        try
        {
            var dir = Path.Combine(Path.GetDirectoryName(Program.LocalDir)!, "memo_terminal_" + profile, "claude-settings.json");
            for (int i = 0; i < 300 && !File.Exists(dir) && !first.HasExited; i++) Thread.Sleep(100);
            var second = Start("", profile);
            Assert.True(second.WaitForExit(20000));   // it hands over to the running one and ends
            Assert.False(first.HasExited);
        }
        finally
        {
            try { first.Kill(); } catch { }
            Process.Start("pkill", $"-f memo_terminal_{profile}")?.WaitForExit();
        }
    }

    [Fact]
    public void WorkspaceAtTheStartStaysBehindTheProGate()
    {
        UiContext.Install();
        var ws = Path.Combine(Program.LocalDir, "workspaces");
        Directory.CreateDirectory(ws);
        File.WriteAllText(Path.Combine(ws, "오전.json"), "{\"Cols\":1,\"Rows\":1,\"Panes\":[{\"Name\":\"문서\",\"Agent\":\"web\",\"Custom\":\"about:blank\",\"Mode\":\"default\"}]}");
        Program.StartWorkspace = "오전";
        try
        {
            var gate = false;
            MenuTests.WhenUp(d => d is ProDialog, d => { gate = true; d.Close(); });   // the free plan: the Pro window, closed
            var f = NewForm();
            f.Show();
            Pump(() => gate, 15000);
            Assert.True(gate);
            Assert.DoesNotContain(Tabs(f), x => x.Name == "문서");
            End(f);
        }
        finally { Program.StartWorkspace = null; }
    }
}
