/*
 * Talks to a licence server over HTTP. CheckAsync sends the email, token and this machine's
 * Device.Id to the check path and turns the JSON reply into a LicenseStatus, storing the server's
 * reason and device limit in static fields as a side effect. The device list and release calls
 * build their URLs by swapping "mc_check.php" in the same path for another script name. A blank
 * email or token makes each call return early without a request. One static HttpClient is shared
 * by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace memo_terminal;

internal record LicenseStatus(bool Active, DateTime? ExpiresAt, string Plan, string Email)
{
    public static readonly LicenseStatus Free = new(false, null, "free", "");
    /// <summary>
    /// Active only counts while unexpired, and a null ExpiresAt means no end date. For example,
    /// Active true with ExpiresAt yesterday gives false.
    /// </summary>
    public bool IsActiveNow => Active && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);
}

internal record DeviceInfo(string Id, DateTime? LastSeen);

internal sealed class NasBackend
{
    /// <summary>
    /// Static, so every instance and call reuses it; the 8-second timeout bounds each request.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    private readonly string _path;

    // The last reason the server sent back: lets the user see a real
    // message instead of silence. Null when the server gives none.
    public static string? LastReason;

    // The last maxDevices the server sent back. Shows the user's real
    // limit (3 by default, otherwise the server's value).
    public static int LastMaxDevices = 3;

    public NasBackend(string checkPath) => _path = checkPath;

    public async Task<LicenseStatus> CheckAsync(string email, string token, CancellationToken ct)
    {
        // Trimming first makes whitespace-only credentials count as empty.
        email = (email ?? "").Trim(); token = (token ?? "").Trim();
        if (email.Length == 0 || token.Length == 0) return LicenseStatus.Free;

        string url = $"{_path}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}&device={Uri.EscapeDataString(Device.Id)}";
        string payload = await Endpoints.GetCheckedAsync(_http, url, ct);

        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        // Only a JSON true counts, so "true" as a string or 1 gives false.
        bool active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
        string plan = root.TryGetProperty("plan", out var p) ? (p.GetString() ?? "free") : "free";
        // When the reply has no string email, the email the caller sent is used.
        string userEmail = root.TryGetProperty("email", out var ue) && ue.ValueKind == JsonValueKind.String
            ? ue.GetString()! : email;
        // This is overwritten on every parsed reply, so an older reason is cleared when the new
        // reply has none or an empty one.
        LastReason = root.TryGetProperty("reason", out var r)
                   && r.ValueKind == JsonValueKind.String
                   && r.GetString()!.Length > 0
            ? r.GetString() : null;
        // Only a positive Int32 replaces the limit. Zero, negative, fractional or missing values
        // keep the previous value, which starts at 3.
        if (root.TryGetProperty("maxDevices", out var md)
            && md.ValueKind == JsonValueKind.Number
            && md.TryGetInt32(out var mdn)
            && mdn > 0)
        {
            LastMaxDevices = mdn;
        }

        DateTime? expiresAt = null;
        // A timestamp without a zone is read as UTC and kept in UTC, matching the DateTime.UtcNow
        // comparison in IsActiveNow. An unparsable value leaves null, which means no expiry.
        if (root.TryGetProperty("expiresAt", out var ex)
            && ex.ValueKind == JsonValueKind.String
            && DateTime.TryParse(ex.GetString(), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal
              | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            expiresAt = parsed;
        }

        return new LicenseStatus(active, expiresAt, plan, userEmail);
    }

    public async Task ReleaseAsync(string email, string token, CancellationToken ct)
        => await ReleaseDeviceAsync(email, token, Device.Id, ct);

    // Lists the devices registered for this licence. Returns
    // IReadOnlyList<DeviceInfo>; empty when not signed in.
    public async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(
        string email, string token, CancellationToken ct)
    {
        email = (email ?? "").Trim();
        token = (token ?? "").Trim();
        if (email.Length == 0 || token.Length == 0) return Array.Empty<DeviceInfo>();

        // Unlike the check, no device parameter is sent here.
        string url = _path.Replace("mc_check.php", "mc_devices.php")
                   + $"?email={Uri.EscapeDataString(email)}"
                   + $"&token={Uri.EscapeDataString(token)}";
        string payload = await Endpoints.GetCheckedAsync(_http, url, ct);

        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        var list = new List<DeviceInfo>();
        if (root.TryGetProperty("devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in devs.EnumerateArray())
            {
                string id = d.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                    ? i.GetString() ?? "" : "";
                // Entries without a non-empty string id are skipped, so the result can be shorter
                // than the array.
                if (id.Length == 0) continue;

                DateTime? lastSeen = null;
                if (d.TryGetProperty("lastSeen", out var ls) && ls.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(ls.GetString(), null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                      | System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var parsed))
                {
                    lastSeen = parsed;
                }
                list.Add(new DeviceInfo(id, lastSeen));
            }
        }
        // A missing or non-array "devices" gives an empty list.
        return list;
    }

    // Releases one given device (not necessarily this one).
    public async Task ReleaseDeviceAsync(string email, string token, string deviceId, CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim(); deviceId = (deviceId ?? "").Trim();
        // Nothing is sent if any of the three values is blank.
        if (email.Length == 0 || token.Length == 0 || deviceId.Length == 0) return;

        string url = _path.Replace("mc_check.php", "mc_release.php")
                   + $"?email={Uri.EscapeDataString(email)}"
                   + $"&token={Uri.EscapeDataString(token)}"
                   + $"&device={Uri.EscapeDataString(deviceId)}";
        // The reply body is discarded.
        await Endpoints.GetCheckedAsync(_http, url, ct);
    }
}
