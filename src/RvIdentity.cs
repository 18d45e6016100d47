/*
 * Runs the tailscale command-line tool and reads its JSON output to answer a few questions:
 * whether a peer address belongs to this PC's own login, whether it is a same-account iOS/Android
 * device, what the local install and login state is, and which same-account Windows (and
 * optionally macOS) peers exist. Each query goes through Run, which returns an empty string on
 * failure, so parsing it fails and the callers fall back to false, empty or NeedsLogin. The own
 * login name is cached once found, and phone checks are cached per IP for a minute.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;

namespace memo_terminal;

// 이 PC 가 붙는 Tailscale tailnet 의 로그인 신원. 원격 접속은 이 신원의 기기끼리만 이루어진다.
static class RvIdentity
{
    public enum TsState { NotInstalled, NeedsLogin, Ready }

    // 설치에서 `tailscale up` 이 PATH 갱신 전에 실행돼 단독으로는 못 찾는 경우가 있다 — 고정 경로로 보강
    static string Exe => File.Exists(@"C:\Program Files\Tailscale\tailscale.exe") ? @"C:\Program Files\Tailscale\tailscale.exe" : "tailscale";

    /// <summary>
    /// Output comes back only on exit code 0. The 5-second token covers both reading and waiting,
    /// and on timeout or any error the process is killed. A failure inside Process.Start happens
    /// before the try and propagates to the caller.
    /// </summary>
    public static async Task<string> Run(string args)          // 빈 문자열이면 실패
    {
        var psi = new ProcessStartInfo(Exe, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 };
        using var pr = Process.Start(psi) ?? throw new InvalidOperationException();
        using var cts = new CancellationTokenSource(5_000);
        try
        {
            var read = pr.StandardOutput.ReadToEndAsync(cts.Token);   // 먼저 시작 — WaitForExitAsync 전에 내용을 읽어야 파이프가 막히지 않는다
            // Stderr is drained and discarded so that a full error pipe cannot stall the process.
            _ = pr.StandardError.ReadToEndAsync(cts.Token);
            await pr.WaitForExitAsync(cts.Token);
            return pr.ExitCode == 0 ? await read : "";
        }
        catch { try { pr.Kill(); } catch { } return ""; }
    }

    /// <summary>
    /// An empty value means the login name is not yet known. Failures are not stored, so the next
    /// call asks the tool again.
    /// </summary>
    static string _self = "";
    static async Task<string> SelfLogin()
    {
        if (_self.Length > 0) return _self;
        // The raw JSON text of Self.UserID is used as the key into the User object to find this
        // PC's LoginName.
        try { using var d = JsonDocument.Parse(await Run("status --json")); var r = d.RootElement; return _self = r.GetProperty("User").GetProperty(r.GetProperty("Self").GetProperty("UserID").GetRawText()).GetProperty("LoginName").GetString() ?? ""; }
        catch { return _self; }
    }

    // 상대 IP 의 Tailscale 로그인이 이 PC 의 로그인과 같은지 본다.
    public static async Task<bool> IsMine(string ip)
    {
        // Anything that does not parse or is outside the Tailscale range is rejected before the
        // tool is run.
        if (!IPAddress.TryParse(ip, out var a) || !RvProto.IsTailscale(a)) return false;
        var me = await SelfLogin(); if (me.Length == 0) return false;
        try { using var d = JsonDocument.Parse(await Run("whois --json " + a)); return string.Equals(d.RootElement.GetProperty("UserProfile").GetProperty("LoginName").GetString() ?? "", me, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // 같은 계정의 휴대폰(iOS/Android) 판정 — 1분 캐시, 기기 이름도 함께 둔다
    private static readonly Dictionary<string, (bool Mine, long At, string Name)> _phone = [];
    public static string DeviceName(string ip) { lock (_phone) return _phone.TryGetValue(ip, out var e) ? e.Name : ""; }
    public static async Task<bool> IsMyPhone(string ip)
    {
        if (!IPAddress.TryParse(ip, out var a) || !RvProto.IsTailscale(a)) return false;
        // A cached entry is reused for 60,000 ms. For example, with an entry stored at 1,000 it is
        // reused at 50,000 and queried again at 70,000.
        lock (_phone) if (_phone.TryGetValue(ip, out var e0) && Environment.TickCount64 - e0.At < 60_000) return e0.Mine;
        var ok = false; var name = "";
        try
        {
            using var d = JsonDocument.Parse(await Run("status --json"));
            var r = d.RootElement;
            var me = r.GetProperty("Self").GetProperty("UserID").GetRawText();
            foreach (var p in r.GetProperty("Peer").EnumerateObject())
            {
                var v = p.Value;
                // Only the first peer listing this exact address decides the result, because the
                // loop breaks after it.
                if (!v.TryGetProperty("TailscaleIPs", out var ips) || !ips.EnumerateArray().Any(x => x.GetString() == ip)) continue;
                var os = v.TryGetProperty("OS", out var o) ? o.GetString() ?? "" : "";
                // The name has the form HostName(OS), or just HostName when the OS is missing.
                name = (v.TryGetProperty("HostName", out var h) ? h.GetString() ?? "" : "") + (os.Length > 0 ? "(" + os + ")" : "");
                ok = v.TryGetProperty("UserID", out var u) && u.GetRawText() == me && (os.Equals("iOS", StringComparison.OrdinalIgnoreCase) || os.Equals("android", StringComparison.OrdinalIgnoreCase));
                break;
            }
        }
        catch { }
        // Negative results and results after an exception are cached too, so a failing tool is
        // asked at most once a minute per IP.
        lock (_phone) _phone[ip] = (ok, Environment.TickCount64, name);
        return ok;
    }

    // Tailscale 설치·로그인 상태와 로그인 이름
    public static async Task<(TsState state, string user)> Status()
    {
        // If Run throws, the state is NotInstalled. If Run returns an empty string, the parse
        // below fails and the state is NeedsLogin.
        string json; try { json = await Run("status --json"); } catch { return (TsState.NotInstalled, ""); }
        try
        {
            using var d = JsonDocument.Parse(json);
            var root = d.RootElement;
            if (root.GetProperty("BackendState").GetString() != "Running") return (TsState.NeedsLogin, "");
            var me = root.GetProperty("Self").GetProperty("UserID").GetRawText();
            return (TsState.Ready, root.GetProperty("User").GetProperty(me).GetProperty("LoginName").GetString() ?? "");
        }
        catch { return (TsState.NeedsLogin, ""); }
    }

    // 같은 계정의 온라인 PC 들
    public static async Task<List<(string host, string name)>> Peers(bool withMac = false)
        => (await PeersAll(withMac)).Where(p => p.online).Select(p => (p.ip, p.name)).ToList();

    // 같은 계정의 Windows(선택적으로 macOS) 기기 목록 — 온라인 여부 포함
    public static async Task<List<(string ip, string name, bool online, bool mac)>> PeersAll(bool withMac = false)
    {
        var res = new List<(string, string, bool, bool)>();
        try
        {
            using var d = JsonDocument.Parse(await Run("status --json"));
            var root = d.RootElement;
            var me = root.GetProperty("Self").GetProperty("UserID").GetRawText();
            foreach (var p in root.GetProperty("Peer").EnumerateObject())
            {
                var v = p.Value;
                // A peer with no Online field counts as offline.
                var online = v.TryGetProperty("Online", out var o) && o.ValueKind == JsonValueKind.True;
                if (!v.TryGetProperty("OS", out var os)) continue;
                var os0 = os.GetString() ?? "";
                var mac = os0.Equals("macOS", StringComparison.OrdinalIgnoreCase);
                if (!os0.Equals("windows", StringComparison.OrdinalIgnoreCase) && !(withMac && mac)) continue;
                if (!v.TryGetProperty("UserID", out var u) || u.GetRawText() != me) continue;       // 다른 계정의 기기 — 세션을 보내지 않는다
                var ips = v.GetProperty("TailscaleIPs");
                // The first address containing a dot is taken, which is the IPv4 one. A peer
                // without one is skipped.
                var ip = ips.EnumerateArray().Select(x => x.GetString() ?? "").FirstOrDefault(x => x.Contains('.')) ?? "";
                if (ip.Length == 0) continue;
                // If HostName is missing, the IP is used as the display name.
                res.Add((ip, v.TryGetProperty("HostName", out var h) ? h.GetString() ?? ip : ip, online, mac));
            }
        }
        catch { /* tailscale 미설치·미로그인 — 빈 목록으로 둔다 */ }
        return res;
    }
}
