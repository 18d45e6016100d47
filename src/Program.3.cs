using System.Diagnostics;
using System.Text;

namespace memo_terminal;

static class Program
{
    private static void PtyTest(string cmd)
    {
        string logPath = Path.Combine(Path.GetTempPath(), "memo_terminal_pty_test.log");
        using var sw = new StreamWriter(logPath, false, Encoding.UTF8) { AutoFlush = true };
        var p = new ConPtySession();
        var done = new ManualResetEventSlim(false);
        long bytes = 0;
        p.Output += (buf, len) => { bytes += len; sw.Write(Encoding.UTF8.GetString(buf, 0, len)); };
        p.Exited += () => { sw.Write("\n[EXITED]\n"); done.Set(); };
        sw.WriteLine("[PTY-TEST] " + cmd);
        try
        {
            p.Start(cmd, Program.WorkDir, 100, 30);
        }
        catch (Exception e) { sw.WriteLine("[START-ERROR] " + e); return; }
        done.Wait(6000);
        p.Dispose();
        sw.WriteLine($"\n[done bytes={bytes}]");
    }

    public static readonly string ClaudeExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude.exe");

    public static readonly string WorkDir = ResolveWorkDir();

    public static string LocalDir { get; } = InitLocalDir();

    public static string SessionBaseDir()
    {
        bool hasDrive;
        try { hasDrive = Directory.Exists(@"E:\Projects"); } catch { hasDrive = false; }
        return hasDrive
            ? @"E:\Projects\_세션"
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "메모세션");
    }

    private static string ResolveWorkDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "memo_terminal.ico")))
                return d.FullName;
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>
    /// 단독 실행 보장용 이름 있는 뮤텍스.
    /// </summary>
    static System.Threading.Mutex? _singleton;

    /// <summary>Signalled by a second launch; the running instance brings itself forward.</summary>
    public static System.Threading.EventWaitHandle? ShowEvent;

    /// <summary>Workspace passed on the command line with --workspace.</summary>
    public static string? StartWorkspace;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr h);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr h, int cmd);

    private static string InitLocalDir()
    {
        string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string root = Path.Combine(la, "memo_terminal");

        // 이름 변경(memo_claude3 → memo_terminal) 전의 옛 폴더가 있으면 새 이름으로 옮긴다.
        string oldDir = Path.Combine(la, "memo_claude3");
        try
        {
            if (!Directory.Exists(root) && Directory.Exists(oldDir))
                Directory.Move(oldDir, root);
        }
        catch
        {
            if (Directory.Exists(oldDir)) return oldDir;
        }
        return root;
    }

    public static string ClaudeSettingsPath => Path.Combine(LocalDir, "claude-settings.json");

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--pty-test")
        {
            PtyTest(args.Length > 1 ? string.Join(' ', args[1..]) : "cmd.exe /c ver & echo PTY_OK & dir /b");
            return;
        }
        // --workspace: workspace to open on startup.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--workspace") StartWorkspace = args[i + 1];

        // Single-instance guard (named mutex). 옛 이름(memo_claude3)으로 떠 있는 인스턴스도 함께 확인한다.
        bool first;
        _singleton = new System.Threading.Mutex(true, "Local\\memo_terminal_singleton_" + Environment.UserName, out first);
        ShowEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
            "Local\\memo_terminal_show_" + Environment.UserName);

        if (first && System.Threading.Mutex.TryOpenExisting(
                "Local\\memo_claude3_singleton_" + Environment.UserName, out var legacy))
        {
            legacy.Dispose();
            first = false;
        }
        if (!first)
        {
            // 이미 떠 있음 — 새로 띄우지 않고 그 창을 앞으로 가져온다.
            try { ShowEvent.Set(); } catch { }
            FocusRunning();
            return;
        }
        try
        {
            Directory.CreateDirectory(LocalDir);
            File.WriteAllText(ClaudeSettingsPath, "{\"theme\":\"light-daltonized\"}");
        }
        catch { }

        ApplicationConfiguration.Initialize();

        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { License.Refresh(); }
            catch { }
        });

        Stats.Init(() => License.IsPro);
        Stats.Bump("app_launch");

        Application.Run(new MainForm());
        try { Stats.FlushAsync().Wait(TimeSpan.FromSeconds(4)); } catch { }
        Stats.SaveQueue();
        GC.KeepAlive(_singleton);
    }

    /// <summary>
    /// Brings the already running window — under the current or the legacy exe name —
    /// back into view and to the foreground.
    /// </summary>
    private static void FocusRunning()
    {
        try
        {
            var me = Process.GetCurrentProcess();
            foreach (var name in new[] { me.ProcessName, "memo_claude3" })
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    if (p.Id == me.Id) continue;
                    IntPtr h2 = p.MainWindowHandle;
                    if (h2 != IntPtr.Zero)
                    {
                        const int SW_RESTORE = 9;
                        ShowWindow(h2, SW_RESTORE);
                        SetForegroundWindow(h2);
                        return;
                    }
                }
            }
        }
        catch { }
    }
}
