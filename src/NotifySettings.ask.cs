using System.Text.Json;

namespace memo_terminal;

internal static partial class NotifySettings
{
    /// <summary>이웃 PC 에 알림 설정을 묻는다(N → n). 대답이 없거나 그 PC 에도 주소가 없으면 null.</summary>
    private static async Task<Cfg?> Ask(string host)
    {
        try
        {
            using var tcp = await RvProto.Connect(host, 4000, CancellationToken.None);
            var s = tcp.GetStream();
            await s.WriteAsync(RvProto.Frame(RvProto.NotifyAsk, ""));
            using var cts = new CancellationTokenSource(5000);
            while (true)
            {
                var (ft, p) = await RvProto.ReadFrame(s, RvProto.MaxFrame, cts.Token);
                // 다른 프레임은 건너뛰고 알림 설정 프레임만 기다린다.
                if (ft != RvProto.NotifyCfg) continue;
                using var d = JsonDocument.Parse(p);
                var url = (d.RootElement.GetProperty("url").GetString() ?? "").Trim();
                if (url.Length == 0) return null;
                return new Cfg(url, d.RootElement.GetProperty("token").GetString() ?? "", host, null);
            }
        }
        catch { return null; }
    }
}
