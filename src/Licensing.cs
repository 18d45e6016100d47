using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace memo_terminal;
/// <summary>Stato abbonamento. Free = nessun token valido.</summary>
internal record LicenseStatus(bool Active, DateTime? ExpiresAt, string Plan, string Email)
{
    public static readonly LicenseStatus Free = new(false, null, "free", "");
    /// <summary>True se la licenza e' attiva e non scaduta (senza scadenza = attiva).</summary>
    public bool IsActiveNow => Active && (ExpiresAt is not { } e || e > DateTime.UtcNow);
}

sealed class NasBackend
{
    private readonly string _path;
    /// <summary>Ultimo `reason` restituito dal server (null se assente o vuoto).</summary>
    public static string? LastReason;
    /// <summary>
    /// Keeps its last value unless the server sends a positive integer.
    /// </summary>
    public static int LastMaxDevices = 3;
    /// <summary>
    /// One client for all requests, with an 8 second timeout per request.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };

    public NasBackend(string checkPath) { _path = checkPath; }

    public async Task<LicenseStatus> CheckAsync(string email, string token, System.Threading.CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim();
        // Missing credentials give Free without any request.
        if (email.Length == 0 || token.Length == 0) return LicenseStatus.Free;
        string url = $"{_path}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}&device={Uri.EscapeDataString(Device.Id)}";
        using var doc = JsonDocument.Parse(await Endpoints.GetCheckedAsync(_http, url, ct));
        var root = doc.RootElement;
        // Only a JSON literal true counts. A string "true" or the number 1 gives inactive.
        bool active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
        // A JSON null plan maps to "free".
        string plan = root.TryGetProperty("plan", out var p) ? p.GetString() ?? "free" : "free";
        // Falls back to the submitted email when the server omits it or sends a non-string.
        string? outEmail = root.TryGetProperty("email", out var e2) && e2.ValueKind == JsonValueKind.String ? e2.GetString() : email;
        LastReason = root.TryGetProperty("reason", out var rr) && rr.ValueKind == JsonValueKind.String && rr.GetString()!.Length > 0 ? rr.GetString() : null;
        if (root.TryGetProperty("maxDevices", out var md) && md.ValueKind == JsonValueKind.Number && md.TryGetInt32(out var mv) && mv > 0) LastMaxDevices = mv;
        DateTime? exp = null;
        // A time without a zone is read as UTC and then normalised to UTC. An unparseable value
        // leaves no expiry, which IsActiveNow treats as active.
        if (root.TryGetProperty("expiresAt", out var x) && x.ValueKind == JsonValueKind.String
            && DateTime.TryParse(x.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)) exp = d;
        return new LicenseStatus(active, exp, plan, outEmail!);
    }

    /// <summary>Slega questo device dal token.</summary>
    public Task ReleaseAsync(string email, string token, System.Threading.CancellationToken ct)
        => ReleaseDeviceAsync(email, token, Device.Id, ct);

    /// <summary>Elenca i device collegati al token con il rispettivo lastSeen.</summary>
    public async Task<System.Collections.Generic.IReadOnlyList<DeviceInfo>> ListDevicesAsync(string email, string token, System.Threading.CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim();
        if (email.Length == 0 || token.Length == 0) return Array.Empty<DeviceInfo>();
        // The device list endpoint comes from swapping the script name in the check path.
        string url = $"{_path.Replace("mc_check.php", "mc_devices.php")}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}";
        using var doc = JsonDocument.Parse(await Endpoints.GetCheckedAsync(_http, url, ct));
        var list = new System.Collections.Generic.List<DeviceInfo>();
        if (doc.RootElement.TryGetProperty("devices", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
            {
                string id = item.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String ? (i.GetString() ?? "") : "";
                // Entries without a string id are skipped.
                if (id.Length == 0) continue;
                DateTime? ls = null;
                if (item.TryGetProperty("lastSeen", out var l) && l.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(l.GetString(), null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)) ls = d;
                list.Add(new DeviceInfo(id, ls));
            }
        return list;
    }

    /// <summary>Slega un device specifico dal token.</summary>
    public async Task ReleaseDeviceAsync(string email, string token, string deviceId, System.Threading.CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim(); deviceId = (deviceId ?? "").Trim();
        // Does nothing if any argument is empty after trimming.
        if (email.Length == 0 || token.Length == 0 || deviceId.Length == 0) return;
        string url = $"{_path.Replace("mc_check.php", "mc_release.php")}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}&device={Uri.EscapeDataString(deviceId)}";
        // The response body is not used.
        await Endpoints.GetCheckedAsync(_http, url, ct);
    }
}
internal record DeviceInfo(string Id, DateTime? LastSeen);
