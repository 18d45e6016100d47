/*
 * Gives MainForm the native struct shapes, a DPI property and a font-scaling helper, a WinEvent
 * callback signature, and OsInfo's OS build number. Each struct uses sequential layout, so its
 * fields must keep the order and widths of the matching Win32 structure. Pointer-sized members are
 * nint so they stay the width of a native pointer. Strings are fixed inline character buffers
 * rather than pointers.
 */
using System.Runtime.InteropServices;

namespace memo_terminal;

// The Win32 structs and callback that MainForm's P/Invokes name (x64 layouts).
sealed partial class MainForm
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        /// <summary>
        /// The field order and widths must match PROCESSENTRY32W exactly, because the native side
        /// reads and writes this memory directly.
        /// </summary>
        public uint dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// ByValTStr with SizeConst 260 marshals an inline 260-character UTF-16 buffer, and the
        /// managed string ends at the first null character.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus, TSSessionId;
        /// <summary>
        /// This marshals as a 4-byte Win32 BOOL, which keeps the native layout of RM_PROCESS_INFO.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct FLASHWINFO
    {
        public uint cbSize;
        /// <summary>
        /// The window handle is declared nint so it stays pointer-sized.
        /// </summary>
        public nint hwnd;
        public uint dwFlags, uCount, dwTimeout;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RAWINPUTDEVICE
    {
        public ushort usUsagePage, usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize, dwTime; }

    new int DeviceDpi => Compat.DeviceDpi(this);   // Mono's Windows Forms has no Control.DeviceDpi

    /// <summary>96 DPI 기준 글꼴 크기를 실제 창 DPI 에 맞춘다.</summary>
    float Sc(float v) => v * RealDpi() / 96f;

    /// <summary>
    /// Native code calls back through this delegate, so any instance handed to a hook must stay
    /// referenced for as long as the hook is installed.
    /// </summary>
    delegate void WinEventProc(nint hook, uint ev, nint hwnd, int idObject, int idChild, uint thread, uint time);
}

/// <summary>이 컴퓨터의 실행 환경 — 윈도우 빌드 번호(윈도우가 아니면 그 OS 의 버전 번호).</summary>
static class OsInfo
{
    /// <summary>
    /// This is read once at type initialization. On Windows it holds the build number.
    /// </summary>
    public static readonly int WinBuild = Environment.OSVersion.Version.Build;
}
