using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace memo_terminal;

/// <summary>
/// 서버 주소 목록 — 주 서버가 막힐 수 있어 백업 서버도 둔다. 읽기는 이 목록을 차례로 훑는다.
/// </summary>
internal static class Endpoints
{
    public const string Primary = "https://memo-primary.example";
    public const string Backup = "https://memo-backup.example";
    /// <summary>
    /// The order matters: Primary is always tried before Backup.
    /// </summary>
    public static readonly string[] All = { Primary, Backup };
    /// <summary>MEMO_TERMINAL_SERVER (a base URL such as http://127.0.0.1:8791) replaces both hosts.</summary>
    static Endpoints() { if (Environment.GetEnvironmentVariable("MEMO_TERMINAL_SERVER") is { Length: > 0 } s) All = new[] { s.TrimEnd('/') }; }

    /// <summary>
    /// 목록의 서버를 차례로 시도해 처음 성공한 응답을 돌려준다. 모두 실패하면 마지막 예외를 던진다.
    /// </summary>
    public static async Task<string> GetStringAsync(HttpClient http, string path, CancellationToken ct = default)
    {
        Exception? last = null;
        foreach (var b in All)
        {
            // Any exception moves on to the next server, including cancellation. A cancelled token
            // makes the remaining attempts fail at once, so that failure is what is finally
            // thrown.
            try { return await http.GetStringAsync(b + path, ct).ConfigureAwait(false); }
            catch (Exception ex) { last = ex; }
        }
        // The fallback exception is only reached when All is empty.
        throw last ?? new InvalidOperationException("사용 가능한 엔드포인트가 없습니다.");
    }

    /// <summary>
    /// 응답 코드까지 확인하는 버전 — 성공 코드가 아니면 다음 서버로 넘어간다.
    /// </summary>
    public static async Task<string> GetCheckedAsync(HttpClient http, string path, CancellationToken ct = default)
    {
        Exception? last = null;
        foreach (var b in All)
        {
            // EnsureSuccessStatusCode turns a non-success status into an exception, so the catch
            // moves on to the next server. The response is disposed after each attempt.
            try { using var resp = await http.GetAsync(b + path, ct).ConfigureAwait(false); resp.EnsureSuccessStatusCode(); return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { last = ex; }
        }
        throw last ?? new InvalidOperationException("사용 가능한 엔드포인트가 없습니다.");
    }
}
