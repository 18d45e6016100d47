/*
 * Works out where notifications go: this PC's remote-input file if it names a URL, otherwise
 * settings fetched from a peer and cached. Get checks Own first, then a peer result younger than
 * 30 minutes, then a failed lookup younger than a minute. Only after that does it ask the hosts,
 * one at a time, behind a single-entry semaphore. Answer sends this PC's own URL and token to a
 * peer that asks.
 */
using System.IO;
using System.Text.Json;

namespace memo_terminal;

// 알림 보낼 곳(URL·토큰) — 이 PC의 원격 입력 설정에 있으면 그것을, 없으면 이웃 PC에 물어 받은 것을 쓴다.
internal static partial class NotifySettings
{
    public sealed record Cfg(string Url, string Token, string From, int? LocalPort);

    private const long PeerTtlMs = 30 * 60 * 1000;
    private const long MissTtlMs = 60 * 1000;

    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static Cfg? _peer;
    private static long _peerAt;
    private static long _missAt;

    public static Cfg? Own()
    {
        try
        {
            if (!File.Exists(RemoteInputConfig.PathOf)) return null;
            var cfg = JsonSerializer.Deserialize<RemoteInputConfig>(File.ReadAllText(RemoteInputConfig.PathOf),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.NotifyUrl)) return null;
            // LocalPort is filled in only when remote input is enabled and the token has at least
            // 16 characters.
            var local = cfg.Enabled && cfg.Token.Length >= 16;
            return new Cfg(cfg.NotifyUrl.Trim(), cfg.NotifyToken ?? "", "이 PC", local ? cfg.Port : (int?)null);
        }
        catch
        {
            return null;
        }
    }

    public static async Task<Cfg?> Get()
    {
        var own = Own();
        if (own != null) return own;

        var now = Environment.TickCount64;
        if (_peer != null && now - _peerAt < PeerTtlMs) return _peer;
        // After a failed round of asking, callers get null for 60 seconds without contacting any
        // host.
        if (_peer == null && _missAt != 0 && now - _missAt < MissTtlMs) return null;

        await _gate.WaitAsync();
        try
        {
            // Checked again after taking the lock, because another caller may have stored a peer
            // result while this one waited.
            now = Environment.TickCount64;
            if (_peer != null && now - _peerAt < PeerTtlMs) return _peer;

            foreach (var (host, label) in await Hosts())
            {
                var got = await Ask(host);
                if (got == null) continue;
                // The first host that answers wins, and its label replaces From.
                _peer = got with { From = label };
                _peerAt = Environment.TickCount64;
                MainForm.RvLog($"알림 설정을 {label}({host}) 에서 받음");
                return _peer;
            }

            _peer = null;
            _missAt = Environment.TickCount64;
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<List<(string Host, string Label)>> Hosts()
    {
        var env = Environment.GetEnvironmentVariable("MEMO_TERMINAL_NOTIFY_PEER");
        // The environment variable skips peer discovery and serves as both host and label.
        if (!string.IsNullOrWhiteSpace(env))
            return [(env.Trim(), env.Trim())];
        return await RvIdentity.Peers(true);
    }

    public static byte[] Answer()
    {
        var own = Own();
        // With no own settings, empty strings are sent for the URL and token.
        return RvProto.Frame(RvProto.NotifyCfg, JsonSerializer.Serialize(new { url = own?.Url ?? "", token = own?.Token ?? "" }));
    }
}
