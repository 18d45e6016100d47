/*
 * Reads Codex's own rate-limit figures from its rollout logs instead of computing them. Fetch
 * tries up to the five most recently written rollout files and returns the first result FromFile
 * can produce. FromFile scans a file's lines from the end, so the newest rate_limits entry with a
 * usable primary window wins. Win turns each window object into a percentage, length and reset
 * time. Every failure along the way yields null rather than an exception.
 */
using System.Text.Json;

namespace memo_terminal;

/// <summary>
/// Codex 사용량 — Codex CLI 가 기록 파일(~/.codex/sessions/YYYY/MM/DD/rollout-*.jsonl)의 token_count 마다 남기는
/// rate_limits(primary·secondary: used_percent, window_minutes, resets_at 또는 resets_in_seconds) 중 가장 최근 것.
/// </summary>
static class CodexUsage
{
    public sealed record Window(double Pct, int Minutes, DateTimeOffset? Reset);
    public sealed record Snapshot(Window Primary, Window? Secondary, DateTimeOffset LoggedAt);

    /// <summary>
    /// A non-empty CODEX_HOME replaces the home folder; sessions is always the subfolder under
    /// whichever home is chosen.
    /// </summary>
    static string SessionsDir => Path.Combine(
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } h ? h
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"), "sessions");

    /// <summary>창 길이의 이름: 300 → "5시간", 10080 → "주간", 1440 → "1일".</summary>
    public static string Name(int minutes) => minutes switch
    {
        10080 => "주간",
        <= 0 => "",
        < 60 => minutes + "분",
        _ when minutes % 1440 == 0 => (minutes / 1440) + "일",
        _ when minutes % 60 == 0 => (minutes / 60) + "시간",
        _ => $"{minutes / 60.0:0.#}시간",
    };

    public static Task<Snapshot?> FetchAsync() => Task.Run(Fetch);

    /// <summary>최근에 쓴 기록 파일부터 끝에서 거슬러 읽어 가장 새 rate_limits 를 찾는다. 없으면 null.</summary>
    internal static Snapshot? Fetch()
    {
        try
        {
            if (!Directory.Exists(SessionsDir)) return null;
            // Only the five newest files by write time are tried, which bounds the work when the
            // logs span many days.
            var files = Directory.EnumerateFiles(SessionsDir, "rollout-*.jsonl", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc).Take(5);
            foreach (var f in files)
                if (FromFile(f.FullName) is { } s) return s;
        }
        catch { }
        return null;
    }

    static Snapshot? FromFile(string file)
    {
        List<string> lines;
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // 긴 기록은 끝 2MB 만 — rate_limits 는 턴마다 새로 붙는다
            if (fs.Length > 2_000_000) fs.Seek(-2_000_000, SeekOrigin.End);
            using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
            // After a seek, the first piece may be the tail of a cut line or a split character. It
            // fails to parse and is skipped like any other bad line.
            lines = sr.ReadToEnd().Split('\n').ToList();
        }
        catch { return null; }
        // Walking backward means the first valid hit is the latest one in the file.
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            var line = lines[i];
            if (!line.Contains("\"rate_limits\"")) continue;
            try
            {
                using var d = JsonDocument.Parse(line);
                var r = d.RootElement;
                // A line without a parseable timestamp is dated now, and that time is also the
                // base for resets_in_seconds.
                var at = r.TryGetProperty("timestamp", out var ts) && DateTimeOffset.TryParse(ts.GetString(), out var t) ? t : DateTimeOffset.Now;
                // The limits may sit under payload or at the top level of the line; both shapes
                // are accepted.
                var p = r.TryGetProperty("payload", out var pl) ? pl : r;
                if (!p.TryGetProperty("rate_limits", out var rl) || rl.ValueKind != JsonValueKind.Object) continue;
                var pri = Win(rl, "primary", at);
                // A record without a primary window is skipped. A missing secondary window is
                // allowed and stays null.
                if (pri == null) continue;
                return new Snapshot(pri, Win(rl, "secondary", at), at);
            }
            catch { }
        }
        return null;
    }

    static Window? Win(JsonElement rl, string name, DateTimeOffset at)
    {
        if (!rl.TryGetProperty(name, out var w) || w.ValueKind != JsonValueKind.Object) return null;
        // A missing or non-numeric field becomes 0 instead of rejecting the window.
        double pct = w.TryGetProperty("used_percent", out var up) && up.TryGetDouble(out var v) ? v : 0;
        int mins = w.TryGetProperty("window_minutes", out var wm) && wm.TryGetInt32(out var m) ? m : 0;
        DateTimeOffset? reset = null;
        // An absolute resets_at in Unix seconds is preferred and shown in local time. Only
        // otherwise is resets_in_seconds added to the line's time, so 3600 seconds after 10:00
        // gives 11:00.
        if (w.TryGetProperty("resets_at", out var ra) && ra.TryGetInt64(out var unix) && unix > 0)
            reset = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
        else if (w.TryGetProperty("resets_in_seconds", out var ri) && ri.TryGetInt64(out var sec))
            reset = at + TimeSpan.FromSeconds(sec);
        return new Window(pct, mins, reset);
    }
}
