using System.Diagnostics;
using System.Runtime.InteropServices;

namespace memo_terminal;

static class Program
{
    public static readonly string ClaudeExe = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".local", "bin", "claude.exe");
    public static readonly string WorkDir = ResolveWorkDir();

    // exe가 있는 곳에서 위로 올라가며 워크스페이스 폴더를 찾는다
    private static string ResolveWorkDir()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "memo_terminal.ico"))) return d.FullName;
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    // 사용자 데이터(설정/로그) 폴더
    public static string LocalDir { get; } = InitLocalDir();

    // MEMO_TERMINAL_PROFILE — 같은 PC에서 인스턴스를 따로 띄우기 위한 프로필 이름(데이터 폴더·뮤텍스 이름에 붙는다)
    private static string Profile => Environment.GetEnvironmentVariable("MEMO_TERMINAL_PROFILE") ?? "";

    private static string InitLocalDir()
    {
        var loc = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (Profile.Length > 0) return Path.Combine(loc, "memo_terminal_" + Profile);   // 프로필이 있으면 별도 폴더
        var dst = Path.Combine(loc, "memo_terminal");
        var old = Path.Combine(loc, "memo_claude3");
        try { if (!Directory.Exists(dst) && Directory.Exists(old)) Directory.Move(old, dst); }
        catch
        {
            if (Directory.Exists(old)) return old;   // 옮기기에 실패하면 예전 폴더를 그대로 쓴다
        }
        return dst;
    }

    // 세션 폴더 — E:\Projects 가 없는 PC에서는 Documents\메모세션 을 쓴다.
    public static string SessionBaseDir()
    {
        try { if (Directory.Exists(@"E:\Projects")) return @"E:\Projects\_세션"; } catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "메모세션");
    }

    public static string ClaudeSettingsPath => Path.Combine(LocalDir, "claude-settings.json");

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--pty-test")
        {
            string cmd = args.Length > 1
                ? string.Join(' ', args[1..])
                : @"cmd.exe /c ver & echo PTY_OK & dir /b";
            PtyTest(cmd);
            return;
        }
        if (args.Length > 0 && args[0] == "--cx-remote-ready") { Environment.Exit(MainForm.CxRemoteReady()); return; }
        for (int qi = 0; qi < args.Length - 1; qi++) if (args[qi] == "--workspace") StartWorkspace = args[qi + 1];
        // 프로세스 수가 아니라 이름 붙은 뮤텍스로 단일 인스턴스를 판단한다.
        _singleton = new Mutex(true,
            "Local\\memo_terminal_singleton_" + Profile + Environment.UserName, out bool created);
        // 이미 떠 있는 인스턴스에 "앞으로 나와" 신호(이벤트) — 창이 숨겨져 있어도 깨운다.
        ShowEvent = new EventWaitHandle(false, EventResetMode.AutoReset,
            "Local\\memo_terminal_show_" + Profile + Environment.UserName);
        // 예전 이름(memo_claude3)의 인스턴스가 떠 있으면 새 창은 띄우지 않는다
        if (created && Mutex.TryOpenExisting("Local\\memo_claude3_singleton_" + Environment.UserName, out var legacy))
        {
            legacy.Dispose();
            created = false;
        }
        if (!created)
        {
            try { ShowEvent.Set(); } catch { }
            FocusRunning();
            return;
        }
        try
        {
            Directory.CreateDirectory(LocalDir);
            File.WriteAllText(ClaudeSettingsPath, "{\"theme\":\"light-daltonized\",\"tui\":\"default\"}");
        }
        catch { }
        MainForm.EnsureClaudeVoiceKey();
        ApplicationConfiguration.Initialize();
        // 라이선스 상태를 백그라운드에서 갱신
        System.Threading.Tasks.Task.Run(() => { try { License.Refresh(); } catch { } });
        Stats.Init(() => License.IsPro);
        Stats.Bump("app_launch", 1);
        Application.Run(new MainForm());
        try { Stats.FlushAsync().Wait(TimeSpan.FromSeconds(4)); } catch { }
        Stats.SaveQueue();   // 4초 안에 다 못 보냈으면 디스크에 남겨 다음 실행이 이어서 보낸다
        GC.KeepAlive(_singleton);
    }

    // 이미 실행 중인 우리 창을 앞으로
    static void FocusRunning()
    {
        try
        {
            var self = Process.GetCurrentProcess();
            foreach (var name in new[] { self.ProcessName, "memo_claude3" })
                foreach (var p in Process.GetProcessesByName(name))
                {
                    if (p.Id == self.Id) continue;
                    var hwnd = p.MainWindowHandle;
                    if (hwnd != IntPtr.Zero) { ShowWindow(hwnd, SW_RESTORE); SetForegroundWindow(hwnd); return; }
                }
        }
        catch { }
    }

    static Mutex? _singleton;     // 프로세스 수명 동안 유지
    public static EventWaitHandle? ShowEvent;   // "앞으로 나와" 신호 수신용

    // `--workspace` 인자로 받은 작업공간
    public static string? StartWorkspace;
    // 새 탭 대화상자가 먼저 고르는 에이전트
    public static string DefaultAgent => "claude";
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    private const int SW_RESTORE = 9;

    // ConPTY 셀프테스트 — 의사터미널이 제대로 작동하는지 단독 검증(결과는 로그 파일로)
    static void PtyTest(string cmd)
    {
        string log = Path.Combine(Path.GetTempPath(), "memo_terminal_pty_test.log");
        using var sw = new StreamWriter(log, false, System.Text.Encoding.UTF8) { AutoFlush = true };
        var pty = new ConPtySession();
        var done = new ManualResetEventSlim(false);
        long total = 0;
        pty.Output += (buf, len) => { total += len; sw.Write(System.Text.Encoding.UTF8.GetString(buf, 0, len)); };
        pty.Exited += () => { sw.Write("\n[EXITED]\n"); done.Set(); };
        sw.WriteLine("[PTY-TEST] " + cmd);
        try { pty.Start(cmd, WorkDir, 100, 30); }
        catch (Exception ex) { sw.WriteLine("[START-ERROR] " + ex); return; }
        done.Wait(6000);
        pty.Dispose();
        sw.WriteLine($"\n[done bytes={total}]");
    }
}
