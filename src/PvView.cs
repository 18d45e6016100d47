/*
 * Holds the state of one preview panel around its WebView2: navigation flags and targets, a file
 * watcher, and a bounded, locked log.
 */
using System.IO;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

// 미리보기 패널 하나의 상태.
internal sealed class PvView
{
    public required TabInfo Tab;
    public required WebView2 V;
    public Task? Init;
    public bool IsText;
    public FileSystemWatcher? Watcher;
    public int Gen;
    public bool ReloadPending;
    public TaskCompletionSource<bool>? Nav;
    public bool HostNav;
    public bool HistNav;
    public int InBack;
    public int InFwd;
    public string Target = "";
    public string Want = "";
    public string Host = "";
    public string HostDir = "";
    public string UHost = "";
    public readonly List<string> Log = [];

    public string[] LogSnapshot()
    {
        lock (Log) return Log.ToArray();
    }

    // 한 줄은 1000자까지, 로그는 최근 200줄만 남긴다.
    public void AddLog(string s)
    {
        lock (Log)
        {
            Log.Add(s.Length > 1000 ? s[..1000] + "…" : s);
            // The line is added first and then the oldest one is dropped, which keeps the count at
            // 200; the same lock guards LogSnapshot's copy.
            if (Log.Count > 200) Log.RemoveAt(0);
        }
    }

    // 앞선 탐색은 false로 끝내고 새 탐색의 완료를 기다릴 Task를 돌려준다.
    public Task<bool> BeginNav()
    {
        // TrySetResult does nothing if the earlier navigation already finished; the asynchronous
        // continuation option keeps awaiting code from running inline inside whoever completes
        // Nav.
        Nav?.TrySetResult(false);
        Nav = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        return Nav.Task;
    }
}
