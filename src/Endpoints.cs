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

/// <summary>지역 지도 그래프 — 노드=주제·파일, 엣지=연관.</summary>
sealed class KmNode { public string Id = ""; public string Type = ""; public string Label = ""; public string Desc = ""; public int Count; public string Path = ""; public string Mtime = ""; public string Sid = ""; public List<string> Asks = new(); public string Parent = ""; }   // asks=달라붙은 변경요청 / parent=담은 폴더·작업 노드(map.json 에도 저장 — 불러온 지도의 검색 범위·주제 상속이 쓴다)
sealed class KmEdge { public string A = ""; public string B = ""; public string Why = ""; }
sealed class KmMap
{
    public int Unsorted; public bool Sorted; public string Built = ""; public List<KmNode> Nodes = new();
    public List<KmEdge> Edges = new();
    public List<KmNode> Docs = new();   // 지도에 그리지 않고 검색만 되는 나머지 파일들
}

/// <summary>지도 설정 — Roots: 읽을 자료 폴더들, Auto: 자동 다시 만들기 ON/OFF</summary>
sealed class KmSettings
{
    public bool AutoDone;        // 첫 머지 완료됨
    /// <summary>
    /// Null means the setting was never saved, which is distinct from off.
    /// </summary>
    public bool? Auto;           // 자동 다시 만들기 ON/OFF
    public List<string> Roots = new();
}

/// <summary>
/// 주제를 대주제(묶음)로 묶는 데이터.
/// </summary>
sealed class KmTopic { public string Id = ""; public string Name = ""; public string Desc = ""; }
sealed class KmTopics
{
    public string Built = "";   // 반영 시각
    public List<KmTopic> Topics = new();                              // 대주제 = 횡단 카테고리 노드
    public Dictionary<string, List<string>> Assign = new();           // 노드 id → 주제 id들(여러 개 가능)
}
