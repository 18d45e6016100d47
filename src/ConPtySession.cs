using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace memo_terminal;

/// <summary>A tab's terminal: a local pseudo console (ConPtySession) or another PC's session (RemotePty).</summary>
interface ITermPty : IDisposable
{
    /// <summary>Raised on a reader thread with a fresh buffer and the count of bytes in it.</summary>
    event Action<byte[], int>? Output;
    event Action? Exited;
    /// <summary>The local process the terminal runs, or 0 when there is none.</summary>
    int ProcessId { get; }
    void Write(byte[] data);
    void Resize(short cols, short rows);
}

static class TermPtyText
{
    /// <summary>Types text into the terminal as UTF-8.</summary>
    public static void Write(this ITermPty p, string s) => p.Write(Encoding.UTF8.GetBytes(s));
}

/// <summary>
/// A command line run in a Windows pseudo console (ConPTY): input goes in through one pipe, the
/// screen's VT output comes back through another. Off Windows, stubs/win32 answers the kernel32 calls.
/// </summary>
sealed class ConPtySession : ITermPty
{
    public event Action<byte[], int>? Output;
    public event Action? Exited;
    public int ProcessId { get; private set; }

    nint _pc, _in, _out, _proc;          // console, input-pipe write end, output-pipe read end, process
    readonly object _lock = new();
    volatile bool _gone, _disposed;      // gone: the process ended or the session was disposed
    Thread? _reader, _waiter;

    /// <summary>Runs cmd in dir on a new cols x rows console. Throws Win32Exception on failure.</summary>
    public void Start(string cmd, string dir, short cols, short rows)
    {
        nint inRead = 0, outWrite = 0, attrs = 0, env = 0;
        try
        {
            if (!CreatePipe(out inRead, out _in, 0, 0) || !CreatePipe(out _out, out outWrite, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreatePipe");
            int hr = CreatePseudoConsole(new COORD { X = cols, Y = rows }, inRead, outWrite, 0, out _pc);
            if (hr != 0) throw new Win32Exception(hr, "CreatePseudoConsole");
            nint size = 0;
            InitializeProcThreadAttributeList(0, 1, 0, ref size);   // asks for the size only
            attrs = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attrs, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attrs, 0, PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, _pc, IntPtr.Size, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "ProcThreadAttributeList");
            var si = new STARTUPINFOEXW { cb = Marshal.SizeOf<STARTUPINFOEXW>(), lpAttributeList = attrs };
            env = Marshal.StringToHGlobalUni(EnvironmentBlock());
            if (!CreateProcessW(null, new StringBuilder(cmd), 0, 0, false,
                    EXTENDED_STARTUPINFO_PRESENT | CREATE_UNICODE_ENVIRONMENT, env, dir, ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcess: " + cmd);
            CloseHandle(pi.hThread);
            _proc = pi.hProcess;
            ProcessId = pi.dwProcessId;
        }
        catch { Dispose(); throw; }
        finally
        {
            // The console holds its own copies of its pipe ends.
            if (inRead != 0) CloseHandle(inRead);
            if (outWrite != 0) CloseHandle(outWrite);
            if (attrs != 0) { DeleteProcThreadAttributeList(attrs); Marshal.FreeHGlobal(attrs); }
            if (env != 0) Marshal.FreeHGlobal(env);
        }
        (_reader = new Thread(ReadLoop) { IsBackground = true, Name = "pty-read" }).Start();
        (_waiter = new Thread(WaitLoop) { IsBackground = true, Name = "pty-wait" }).Start();
        // The console ends with the program: Mono waits at exit for a thread still blocked in ReadFile.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    /// <summary>Sends bytes to the program; false when the process has ended or the session is disposed.</summary>
    public bool TryWrite(byte[] data)
    {
        lock (_lock)
            return !_gone && _in != 0 && WriteFile(_in, data, data.Length, out _, 0);
    }

    public void Write(byte[] data) => TryWrite(data);

    public void Resize(short cols, short rows)
    {
        if (!_gone && _pc != 0) ResizePseudoConsole(_pc, new COORD { X = cols, Y = rows });
    }

    /// <summary>Closes the console, which ends its processes; safe to call more than once.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = _gone = true;
        if (_pc != 0) ClosePseudoConsole(_pc);   // also ends a write blocked on a full pipe
        lock (_lock) { if (_in != 0) CloseHandle(_in); _in = 0; }
        if (_reader == null && _out != 0) CloseHandle(_out);
        if (_waiter == null && _proc != 0) CloseHandle(_proc);
    }

    void ReadLoop()
    {
        while (true)
        {
            var buf = new byte[16384];
            if (!ReadFile(_out, buf, buf.Length, out int n, 0) || n <= 0) break;
            try { Output?.Invoke(buf, n); } catch { }
        }
        CloseHandle(_out);
    }

    void WaitLoop()
    {
        while (WaitForSingleObject(_proc, 500) == WAIT_TIMEOUT && !_disposed) { }
        // Disposed: the closed console tells the process to end; after 5 s it is ended here.
        if (_disposed && WaitForSingleObject(_proc, 5000) == WAIT_TIMEOUT
            && GetExitCodeProcess(_proc, out int code) && code == STILL_ACTIVE) TerminateProcess(_proc, 1);
        CloseHandle(_proc);
        if (_disposed) return;
        _gone = true;
        _reader?.Join(500);                      // lets the last output through before Exited
        try { Exited?.Invoke(); } catch { }
    }

    /// <summary>This process's environment as a sorted Windows block: "k=v\0" entries, then "\0".</summary>
    static string EnvironmentBlock()
    {
        var vars = Environment.GetEnvironmentVariables();
        var sb = new StringBuilder();
        foreach (var k in vars.Keys.Cast<string>().OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            sb.Append(k).Append('=').Append(vars[k]).Append('\0');
        return sb.Append('\0').ToString();
    }

    const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000, CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    const uint WAIT_TIMEOUT = 0x102;
    const int STILL_ACTIVE = 259;
    const nint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;

    [StructLayout(LayoutKind.Sequential)]
    struct COORD { public short X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct STARTUPINFOEXW
    {
        public int cb;
        nint lpReserved, lpDesktop, lpTitle;
        int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        short wShowWindow, cbReserved2;
        nint lpReserved2, hStdInput, hStdOutput, hStdError;
        public nint lpAttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CreatePipe(out nint read, out nint write, nint attrs, int size);
    [DllImport("kernel32.dll")]
    static extern int CreatePseudoConsole(COORD size, nint input, nint output, uint flags, out nint pc);
    [DllImport("kernel32.dll")]
    static extern int ResizePseudoConsole(nint pc, COORD size);
    [DllImport("kernel32.dll")]
    static extern void ClosePseudoConsole(nint pc);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool InitializeProcThreadAttributeList(nint list, int count, int flags, ref nint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool UpdateProcThreadAttribute(nint list, uint flags, nint attr, nint value, nint size, nint prev, nint retSize);
    [DllImport("kernel32.dll")]
    static extern void DeleteProcThreadAttributeList(nint list);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateProcessW(string? app, StringBuilder cmdLine, nint procAttrs, nint threadAttrs, bool inherit,
        uint flags, nint env, string dir, ref STARTUPINFOEXW si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadFile(nint h, byte[] buf, int count, out int read, nint overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool WriteFile(nint h, byte[] buf, int count, out int written, nint overlapped);
    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll")]
    static extern bool GetExitCodeProcess(nint h, out int code);
    [DllImport("kernel32.dll")]
    static extern bool TerminateProcess(nint h, int code);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);
}
