using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace memo_terminal;

/// <summary>
/// Windows C# 판 자동 업데이트. 흐름: version.json(항상 최신) → 최신판 설치파일 받아
/// SHA256 확인 후 직접 실행.
/// </summary>
internal static class Updater
{
    public const string VersionPath = "/memo_terminal/version.json";
    public static string VersionUrl
        => "https://updates.example" + VersionPath;
    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any published version counts as
    /// newer.
    /// </summary>
    public static Version Current
        => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>테스트 전용(MEMO_TERMINAL_UPDATE_BASE): 설정되면 기본 호스트 대신 이 기준
    /// 주소에서 version.json 을 읽는다.</summary>
    private static readonly string? _testBase =
        Environment.GetEnvironmentVariable("MEMO_TERMINAL_UPDATE_BASE");
    /// <summary>테스트 전용 플래그(MEMO_TERMINAL_UPDATE_DRYRUN=1).</summary>
    public static readonly bool DryRun =
        Environment.GetEnvironmentVariable("MEMO_TERMINAL_UPDATE_DRYRUN") == "1";
    /// <summary>설치파일 다운로드 전용 클라이언트(HttpClient.Timeout 은 콘텐츠 본문 읽기까지
    /// 덮으므로 전체 타임아웃을 두지 않는다 — 구간별 감시는 시도마다 따로 건다).</summary>
    private static readonly HttpClient _dl = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>version.json 내용(version·url·notes, 추가 필드 sha256).</summary>
    public sealed record Info(Version Version, string Url, string Notes)
    {
        /// <summary>64자 16진 SHA-256. 비어 있으면 받은 설치파일을 실행하지 않는다.</summary>
        public string Sha256 { get; init; } = "";
    }

    /// <summary>다운로드 진행 — Received/Total(Total 은 콘텐츠 길이를 모르면 null),
    /// BytesPerSec: 최근 윈도우 기준 전송 속도(측정 전엔 0).
    /// Switched: 이 진행 보고부터 다른 줄에서 받는 중.</summary>
    public sealed record DownloadProgress(
        long Received, long? Total, double BytesPerSec, bool Switched);

    internal static Info ParseInfo(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var ver = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
        var notes = root.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
        // A missing sha256 is accepted here and rejected later in VerifySha256Async.
        if (url.Length == 0 || !Version.TryParse(ver, out var latest))
            throw new InvalidOperationException("version.json 형식이 올바르지 않습니다.");
        var sha = root.TryGetProperty("sha256", out var s) ? (s.GetString() ?? "").Trim() : "";
        if (sha.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(sha, "^[0-9A-Fa-f]{64}$"))
            throw new InvalidOperationException("version.json 의 sha256 형식이 올바르지 않습니다.");
        return new Info(latest, url, notes) { Sha256 = sha };
    }

    public static async Task<Info> FetchAsync()
    {
        string json;
        if (_testBase is { Length: > 0 } testBase)
            json = await _http.GetStringAsync(testBase.TrimEnd('/') + VersionPath);
        else
            json = await Endpoints.GetStringAsync(_http, VersionPath, default);
        return ParseInfo(json);
    }

    /// <summary>등록된 호스트의 주소면 원래 주소를 먼저, 이어서 같은 경로를 다른 등록 호스트에
    /// 붙인 후보를 순서대로, 그 외 주소(file://·테스트용)는 그대로 하나.</summary>
    internal static IReadOnlyList<string> CandidateUrls(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return new[] { url };
        var origin = uri.GetLeftPart(UriPartial.Authority);
        // Only registered hosts get mirror candidates. Any other URL is tried exactly as given.
        if (!Endpoints.All.Contains(origin, StringComparer.OrdinalIgnoreCase))
            return new[] { url };
        var list = new List<string> { url };
        foreach (var host in Endpoints.All)
        {
            if (!host.Equals(origin, StringComparison.OrdinalIgnoreCase))
                list.Add(host + uri.PathAndQuery);
        }
        return list;
    }

    /// <summary>스피드 바 표시용 간결 단위(KB/MB) — 설치파일 크기는 KB 로 보면 의미가 없다.</summary>
    internal static string FormatSize(long bytes)
        => bytes < 1024 * 1024
            ? $"{bytes / 1024.0:0}KB"
            : $"{bytes / (1024.0 * 1024.0):0.0}MB";

    internal static string FormatProgress(DownloadProgress p)
    {
        // Example: 5,242,880 of 10,485,760 bytes shows "5.0MB / 10.0MB (50%)". The percentage is
        // capped at 100.
        var basic = p.Total is long t && t > 0
            ? $"{FormatSize(p.Received)} / {FormatSize(t)} ({Math.Min(100, p.Received * 100 / t)}%)"
            : FormatSize(p.Received);
        return p.BytesPerSec <= 0 ? basic : $"{basic} · {FormatSize((long)p.BytesPerSec)}/s";
    }

    /// <summary>다운로드 튜닝 값 묶음(DownloadFileAsync 에 tuning 으로 넘겨 교체 가능 — 기본값은
    /// Default, 호출부는 변경 없음).</summary>
    internal sealed record DownloadTuning(
        long MinBytesPerSec, TimeSpan SpeedWindow, TimeSpan HeaderTimeout, TimeSpan StallTimeout)
    {
        /// <summary>프로덕션 기본값: 256KB/s 미만이 창 하나(5 초) 지속되면 "너무 느림",
        /// 20 초 안에 헤더가 없으면 "응답 없음", 읽기 한 블록(81920B)이 60 초 안에 안
        /// 오면 역시 "응답 없음."</summary>
        public static readonly DownloadTuning Default = new(
            MinBytesPerSec: 262144, // 256 KB/s
            SpeedWindow: TimeSpan.FromSeconds(5),
            HeaderTimeout: TimeSpan.FromSeconds(20),
            StallTimeout: TimeSpan.FromSeconds(60));
    }

    private sealed class TooSlowException(double rate)
        : Exception($"다운로드가 너무 느립니다 ({FormatSize((long)rate)}/s)");

    /// <summary>본문을 dest 에 받는다. 속도가 창 하나 동안 256KB/s 미만이거나 헤더가 20 초
    /// 안에 안 오면 다음 줄로 넘어간다(최대 두 바퀴 — 처음부터 다시, 두 번째 바퀴는
    /// 속도 제한 없이 기록된 속도가 높은 줄부터).</summary>
    internal static async Task DownloadFileAsync(
        HttpClient http,
        IReadOnlyList<string> urls,
        string dest,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct,
        DownloadTuning? tuning = null)
    {
        var t = tuning ?? DownloadTuning.Default;
        var rates = new Dictionary<string, double>();
        Exception? last = null;
        var switched = false;
        // With one URL or none, the speed-limited pass is skipped, so a lone URL is tried once
        // with only the stall timeout. With no URLs the loop finds nothing and the "no address"
        // exception is thrown.
        for (var pass = urls.Count <= 1 ? 1 : 0; pass < 2; pass++)
        {
            var limit = pass == 0;
            var list = limit
                ? urls
                : (IReadOnlyList<string>)urls.OrderByDescending(
                    u => rates.GetValueOrDefault(u)).ToList();
            foreach (var url in list)
            {
                try
                {
                    await DownloadOnceAsync(
                        http, url, dest, limit, switched, progress,
                        r => rates[url] = r, t, ct).ConfigureAwait(false);
                    return;
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    last = e;
                    // Every report from later attempts carries Switched = true.
                    switched = true;
                }
            }
        }
        throw last ?? new InvalidOperationException("받을 주소가 없습니다.");
    }

    private static async Task DownloadOnceAsync(
        HttpClient http,
        string url,
        string dest,
        bool limit,
        bool switched,
        IProgress<DownloadProgress>? progress,
        Action<double> measured,
        DownloadTuning t,
        CancellationToken ct)
    {
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This first deadline covers the response headers and opening the body stream.
        attempt.CancelAfter(t.HeaderTimeout);
        using var resp = await http.GetAsync(
            url, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;
        using var src = await resp.Content.ReadAsStreamAsync(attempt.Token).ConfigureAwait(false);
        var readTimeout = limit ? t.SpeedWindow : t.StallTimeout;
        var buf = new byte[81920];
        var magic = new byte[2];
        long received = 0, windowBytes = 0, reportedAt = -1;
        double rate = 0;
        var clock = Stopwatch.StartNew();
        var windowStart = TimeSpan.Zero;
        // 첫 바이트 전에도 0 보고로 화면 멈춤과 구분
        progress?.Report(new DownloadProgress(0, total, 0, switched));
        using (var dst = File.Create(dest))
        {
            while (true)
            {
                // Each CancelAfter restarts the timer, so the limit applies to each read, not the
                // whole body. In the limited pass a single block must arrive within one speed
                // window.
                attempt.CancelAfter(readTimeout); // 읽기 한 블록 타임아웃 갱신
                var n = await src.ReadAsync(buf, attempt.Token).ConfigureAwait(false);
                if (n == 0) break;
                // Copies the first two bytes of the file even when they arrive in separate reads,
                // because i is an absolute offset. A first read of 1 byte fills magic[0], and the
                // next read's buf[0] fills magic[1].
                for (var i = received; i < magic.Length && i - received < n; i++)
                    magic[i] = buf[i - received];
                await dst.WriteAsync(buf.AsMemory(0, n), attempt.Token).ConfigureAwait(false);
                received += n;
                windowBytes += n;
                var span = clock.Elapsed - windowStart;
                if (span >= t.SpeedWindow)
                {
                    // 도착 간격이 창 경계를 넘겨 늘어도 창 길이로 나누지 않는다
                    rate = windowBytes / span.TotalSeconds;
                    // The rate is recorded before the too-slow throw, so the second pass can still
                    // rank this URL.
                    measured(rate);
                    if (limit && rate < t.MinBytesPerSec) throw new TooSlowException(rate);
                    windowStart = clock.Elapsed;
                    windowBytes = 0;
                }
                if (clock.ElapsedMilliseconds - reportedAt >= 200)
                {
                    reportedAt = clock.ElapsedMilliseconds;
                    progress?.Report(new DownloadProgress(received, total, rate, switched));
                }
            }
        }
        // Catches a body cut short when the server sent a Content-Length. Without that header no
        // length check is possible.
        if (total is { } expect && received != expect)
            throw new IOException($"파일이 덜 받아졌습니다 ({received}/{expect} 바이트)");
        // A file shorter than two bytes leaves zeros here and is rejected.
        if (magic[0] != 'M' || magic[1] != 'Z') // Windows 실행 파일은 PE → "MZ"
            throw new InvalidDataException("받은 파일이 설치 파일이 아닙니다."); // HTML 에러 페이지 받음 방지
        // 종료 보고 — 마지막(REPORT 간격 안 맞은) 바이트까지 진행 바에 반영
        progress?.Report(new DownloadProgress(received, total, rate, switched));
    }

    /// <summary>받은 파일의 SHA256 을 공개 값과 비교한다. 값이 없거나 다르면 파일을 지우고
    /// 실행하지 않도록 예외를 던진다.</summary>
    internal static async Task VerifySha256Async(string file, string sha256, CancellationToken ct = default)
    {
        // A missing hash deletes the file too, so an unverified installer is never left to run.
        if (sha256.Length == 0)
        {
            try { File.Delete(file); } catch { }
            throw new InvalidDataException("업데이트 정보에 설치 파일 확인값(SHA256)이 없어 실행하지 않았어요");
        }
        string got;
        using (var fs = File.OpenRead(file))
            got = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
        if (got.Equals(sha256, StringComparison.OrdinalIgnoreCase)) return;
        try { File.Delete(file); } catch { }
        throw new InvalidDataException(
            $"받은 설치 파일의 확인값(SHA256)이 공개 값과 달라 실행하지 않았어요 ({got.Substring(0, 12)}… ≠ {sha256.Substring(0, Math.Min(12, sha256.Length))}…)");
    }

    /// <summary>받기·확인에 %TEMP%\memo_terminal_update(시험 프로필이면 …_test_프로필)를 쓴다.
    /// 시험 프로필(MEMO_TERMINAL_PROFILE)에선 설치파일을 실행하지 않는다(다른 창까지 닫힘).</summary>
    public static async Task<bool> DownloadAndApplyAsync(
        string url,
        Action? beforeLaunch = null,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default,
        bool launch = true,
        string sha256 = "")
    {
        var profile = Environment.GetEnvironmentVariable("MEMO_TERMINAL_PROFILE");
        // Only ASCII letters and digits are kept, so the profile cannot add path separators to the
        // folder name. An all-filtered value becomes "x".
        var prof = profile is { Length: > 0 }
            ? new string(profile.Where(char.IsAsciiLetterOrDigit).ToArray())
            : null;
        var dir = Path.Combine(Path.GetTempPath(),
            prof == null ? "memo_terminal_update" : "memo_terminal_update_test_" + (prof.Length > 0 ? prof : "x"));
        try
        {
            // Clears files from earlier runs. A locked folder is left as is, and File.Create then
            // overwrites the installer.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        catch
        {
        }
        Directory.CreateDirectory(dir);
        var setup = Path.Combine(dir, "memo_terminal3_setup.exe");
        await DownloadFileAsync(_dl, CandidateUrls(url), setup, progress, ct);
        ct.ThrowIfCancellationRequested();
        await VerifySha256Async(setup, sha256, ct);
        // With launch off, the installer is only downloaded and verified, then success is
        // reported.
        if (!launch) return true;
        // Test profiles throw instead of returning, so the caller sees why nothing was run.
        if (prof != null)
            throw new InvalidOperationException("시험 프로필에선 설치 파일을 실행하지 않아요(다른 메모 터미널까지 닫혀요). 받기·확인만 했어요.");
        beforeLaunch?.Invoke();
        Process.Start(new ProcessStartInfo { FileName = setup, UseShellExecute = true });
        return true;
    }
}
