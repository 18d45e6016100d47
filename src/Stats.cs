/*
 * Collects usage counts by event name in a locked in-memory dictionary and sends them in batches.
 * `Init` reloads counts left in a local JSON queue file, and `Bump` and its bucketing helpers add
 * to the counts. `FlushAsync` takes a snapshot, sends one request per name, merges failed names
 * back and rewrites the queue file.
 */
using System.Text.Json;

namespace memo_terminal;

/// <summary>
/// 사용 통계. 어떤 기능이 자주 쓰이는지만 센다 — 입력 내용·명령어는 보내지 않는다.
/// 호출이 생길 때마다 보내지 않고, 메모리에 모았다가 stat.php 로 한꺼번에 보낸다. 보내지 못한 것은 다시 합쳐 둔다.
/// </summary>
static class Stats
{
    const string StatPath = "/alrebex-license/stat.php";

    static readonly Dictionary<string, int> _pending = new();
    static readonly object _lk = new();
    static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };

    static string QueueFile => System.IO.Path.Combine(Program.LocalDir, "stats_queue.json");

    public static void Init(Func<bool> isPro)
    {
        _isPro = isPro;
        try
        {
            if (!File.Exists(QueueFile)) return;
            var saved = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(QueueFile));
            if (saved == null) return;
            // A saved count replaces, rather than adds to, any count already pending under the
            // same key.
            lock (_lk)
                foreach (var kv in saved)
                    _pending[kv.Key] = kv.Value;
        }
        catch { }
    }

    static Func<bool> _isPro;

    public static void Bump(string name, int n = 1)
    {
        // A name not yet pending starts from 0.
        lock (_lk) { _pending[name] = (_pending.TryGetValue(name, out var c) ? c : 0) + n; }
    }

    /// <summary>동시 세션 수로 사용 강도를 본다. 정확한 수를 쌓지 않고 구간만 센다.</summary>
    public static void BumpSessionCount(int n)
    {
        // Buckets the session count, so n = 3 yields "sesscnt_3_4", and n of 0 or less falls into
        // "sesscnt_1".
        Bump(n <= 1 ? "sesscnt_1" : n == 2 ? "sesscnt_2" : n <= 4 ? "sesscnt_3_4"
            : n <= 7 ? "sesscnt_5_7" : "sesscnt_8p");
    }

    /// <summary>탭의 제공자별 사용. 무엇을 시켰는지가 아니라, 어떤 도구를 썼는가만 센다.</summary>
    public static void BumpAgent(string agent)
    {
        // Names outside the fixed set are dropped, so arbitrary text never becomes a counter key.
        if (Agents.Contains(agent)) Bump("agent_" + agent);
    }
    static readonly HashSet<string> Agents = new() { "claude", "codex", "gemini", "copilot", "opencode", "qwen", "custom", "preview", "web" };

    public static void SaveQueue()
    {
        try { lock (_lk) File.WriteAllText(QueueFile, JsonSerializer.Serialize(_pending)); }
        catch { }
    }

    static string Ver()
    {
        // Cuts build metadata after '+', so "1.2.3+abc" becomes "1.2.3". A '+' at index 0 leaves
        // the string unchanged.
        try { var v = System.Windows.Forms.Application.ProductVersion; var i = v.IndexOf('+'); return i > 0 ? v[..i] : v; }
        catch { return ""; }
    }

    public static async Task FlushAsync()
    {
        Dictionary<string, int> batch;
        lock (_lk)
        {
            // Snapshotting and clearing under the lock means bumps made while sending go into a
            // fresh count instead of being lost.
            if (_pending.Count == 0) return;
            batch = new Dictionary<string, int>(_pending);
            _pending.Clear();
        }
        // If `Init` was never called, `_isPro` is null and the plan is reported as "free".
        var plan = (_isPro?.Invoke() ?? false) ? "pro" : "free";
        var ver = Uri.EscapeDataString(Ver());
        foreach (var kv in batch)
        {
            var url = StatPath + "?e=ev&app=memoterminal&name=" + kv.Key
                    + "&device=" + Uri.EscapeDataString(Device.Id)
                    + "&plan=" + plan + "&ver=" + ver + "&n=" + kv.Value;
            try { await Endpoints.GetStringAsync(_http, url).ConfigureAwait(false); }
            catch { lock (_lk) _pending[kv.Key] = (_pending.TryGetValue(kv.Key, out var c) ? c : 0) + kv.Value; }
        }
        // The file is rewritten after every flush, so it holds only the counts that still failed
        // plus any new bumps.
        SaveQueue();
    }
}
