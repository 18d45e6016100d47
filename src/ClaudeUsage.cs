/*
 * Estimates Claude usage from local session logs. Fetch walks every .jsonl file under the projects
 * folder, skipping files untouched for a week. Scan collects (time, tokens) pairs from assistant
 * lines and tracks whether the newest assistant line across all files was an authentication
 * failure. Fetch then sums the pairs inside the 5-hour and 7-day spans against the token budgets
 * to get percentages and reset times. FetchAsync only moves this file work onto the thread pool.
 */
using System.Text.Json;

namespace memo_terminal;

/// <summary>
/// Claude 사용량 — 5시간 세션 창과 주간 창에서 쓴 몫(%)과 초기화 시각.
/// 이 PC 의 Claude Code 세션 기록(~/.claude/projects/*/*.jsonl)의 답마다 붙는 usage(토큰)를 모아 센다.
/// 창은 그 안의 첫 답부터 시작하고(세션 5시간·주간 7일), 한도는 MEMO_CLAUDE_SESSION_TOKENS / MEMO_CLAUDE_WEEK_TOKENS.
/// 가장 최근 답이 인증 실패면 "로그인 만료", 기록 폴더가 없으면 "이용 불가".
/// </summary>
static class ClaudeUsage
{
    public sealed record Snapshot(double Session, double Week, DateTimeOffset? SessionReset, DateTimeOffset? WeekReset, DateTimeOffset FetchedAt);

    static readonly TimeSpan SessionSpan = TimeSpan.FromHours(5);
    static readonly TimeSpan WeekSpan = TimeSpan.FromDays(7);

    /// <summary>
    /// A budget comes from the environment only when it parses as a positive long. A missing,
    /// malformed, zero or negative value falls back to the default, so
    /// MEMO_CLAUDE_SESSION_TOKENS=abc gives 200,000.
    /// </summary>
    static long Budget(string name, long def)
        => long.TryParse(Environment.GetEnvironmentVariable(name), out var v) && v > 0 ? v : def;
    static long SessionBudget => Budget("MEMO_CLAUDE_SESSION_TOKENS", 200_000);
    static long WeekBudget => Budget("MEMO_CLAUDE_WEEK_TOKENS", 2_000_000);

    static string ProjectsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");

    /// <summary>초기화까지 남은 시간을 짧게: "2시간 5분", "3일 4시간", "12분". 모르면 "".</summary>
    public static string Left(DateTimeOffset? reset)
    {
        if (reset is not { } r) return "";
        var d = r - DateTimeOffset.Now;
        if (d <= TimeSpan.Zero) return "곧 초기화";
        // Once a day or more remains, whole days and hours are shown and minutes are dropped, not
        // rounded. For example, 3 days 4 hours 40 minutes shows as "3일 4시간".
        if (d.TotalDays >= 1) return $"{(int)d.TotalDays}일 {d.Hours}시간";
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours}시간 {d.Minutes}분";
        // Under an hour, minutes are rounded up with a floor of one, so 30 seconds left shows "1분"
        // rather than "0분".
        return $"{Math.Max(1, (int)Math.Ceiling(d.TotalMinutes))}분";
    }

    /// <summary>지금 사용량 — 스냅숏 또는 오류 글(로그인 만료 / 이용 불가) 중 하나.</summary>
    public static Task<(Snapshot? Snap, string? Error)> FetchAsync() => Task.Run(Fetch);

    internal static (Snapshot? Snap, string? Error) Fetch()
    {
        var now = DateTimeOffset.Now;
        if (!Directory.Exists(ProjectsDir)) return (null, "이용 불가");
        var uses = new List<(DateTimeOffset At, long Tokens)>();
        DateTimeOffset lastAt = DateTimeOffset.MinValue;
        bool lastAuthFail = false;
        try
        {
            foreach (var f in Directory.EnumerateFiles(ProjectsDir, "*.jsonl", SearchOption.AllDirectories))
            {
                // 한 주보다 오래 손대지 않은 기록에는 창 안의 답이 없다
                try { if (File.GetLastWriteTime(f) < now.LocalDateTime - WeekSpan) continue; } catch { continue; }
                // An error while opening or reading a file escapes Scan and ends as "이용 불가"
                // through the outer catch, while a bad JSON line is only skipped inside Scan.
                Scan(f, now, uses, ref lastAt, ref lastAuthFail);
            }
        }
        catch { return (null, "이용 불가"); }
        // An expired login takes priority over usage figures: no snapshot is returned even when
        // tokens were counted.
        if (lastAuthFail) return (null, "로그인 만료");
        (double pct, DateTimeOffset? reset) Window(TimeSpan span, long budget)
        {
            // A use counts only when it is strictly newer than now minus the span. For example,
            // with a budget of 200,000 and answers of 40,000, 60,000 and 20,000 tokens in the last
            // five hours, the session share is 60.0% (capped at 100), and it resets five hours
            // after the earliest of the three.
            var w = uses.Where(u => u.At > now - span).ToList();
            // With nothing in the window the share is 0 and the reset is null, which Left shows as
            // an empty string.
            if (w.Count == 0) return (0, null);
            double pct = Math.Min(100, 100.0 * w.Sum(u => u.Tokens) / budget);
            return (Math.Round(pct, 1), w.Min(u => u.At) + span);
        }
        var (s, sr) = Window(SessionSpan, SessionBudget);
        var (wk, wr) = Window(WeekSpan, WeekBudget);
        return (new Snapshot(s, wk, sr, wr, now), null);
    }

    static void Scan(string file, DateTimeOffset now, List<(DateTimeOffset, long)> uses, ref DateTimeOffset lastAt, ref bool lastAuthFail)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // This substring test skips most lines without paying for JSON parsing; the parsed
            // type field still makes the final decision.
            if (!line.Contains("\"assistant\"")) continue;
            try
            {
                using var d = JsonDocument.Parse(line);
                var r = d.RootElement;
                if (!r.TryGetProperty("type", out var ty) || ty.GetString() != "assistant") continue;
                if (!r.TryGetProperty("timestamp", out var ts) || !DateTimeOffset.TryParse(ts.GetString(), out var at)) continue;
                bool fail = r.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String && er.GetString() == "authentication_failed";
                // lastAt and lastAuthFail are shared across all files through ref, so the flag
                // ends up describing the newest assistant line wherever it was found. When two
                // timestamps are equal, the line read later wins.
                if (at >= lastAt) { lastAt = at; lastAuthFail = fail; }
                // Lines a week old or older still update the login flag above but add no usage.
                if (at <= now - WeekSpan || !r.TryGetProperty("message", out var m) || !m.TryGetProperty("usage", out var u)) continue;
                // Only input, output and cache-creation tokens are added; cache reads are not
                // counted. A line whose total is zero is left out.
                long n = MainForm.TokenCount(u, "input_tokens") + MainForm.TokenCount(u, "output_tokens") + MainForm.TokenCount(u, "cache_creation_input_tokens");
                if (n > 0) uses.Add((at, n));
            }
            catch { }
        }
    }
}
