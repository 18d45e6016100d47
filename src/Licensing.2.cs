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
    public bool IsActiveNow => Active && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);
}

internal record DeviceInfo(string Id, DateTime? LastSeen);

internal sealed class NasBackend
{
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    private readonly string _path;

    //? Dernière raison renvoyée par le serveur : sert à afficher un vrai
    // message à l'utilisateur au lieu du silence. Null si le serveur n'en
    // donne pas.
    public static string? LastReason;

    //? Dernier maxDevices renvoyé par le serveur. Sert à afficher la
    // limite correcte de l'utilisateur (3 par défaut, sinon la valeur
    // renvoyée par le serveur).
    public static int LastMaxDevices = 3;

    public NasBackend(string checkPath) => _path = checkPath;

    public async Task<LicenseStatus> CheckAsync(string email, string token, CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim();
        if (email.Length == 0 || token.Length == 0) return LicenseStatus.Free;

        string url = $"{_path}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}&device={Uri.EscapeDataString(Device.Id)}";
        string payload = await Endpoints.GetCheckedAsync(_http, url, ct);

        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        bool active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
        string plan = root.TryGetProperty("plan", out var p) ? (p.GetString() ?? "free") : "free";
        string userEmail = root.TryGetProperty("email", out var ue) && ue.ValueKind == JsonValueKind.String
            ? ue.GetString()! : email;
        LastReason = root.TryGetProperty("reason", out var r)
                   && r.ValueKind == JsonValueKind.String
                   && r.GetString()!.Length > 0
            ? r.GetString() : null;
        if (root.TryGetProperty("maxDevices", out var md)
            && md.ValueKind == JsonValueKind.Number
            && md.TryGetInt32(out var mdn)
            && mdn > 0)
        {
            LastMaxDevices = mdn;
        }

        DateTime? expiresAt = null;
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

    //? Liste les appareils enregistrés pour cette licence. Renvoie
    // IReadOnlyList<DeviceInfo> ; vide si non connecté.
    public async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(
        string email, string token, CancellationToken ct)
    {
        email = (email ?? "").Trim();
        token = (token ?? "").Trim();
        if (email.Length == 0 || token.Length == 0) return Array.Empty<DeviceInfo>();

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
        return list;
    }

    //? Libère un appareil spécifique (qui n'est pas forcément l'appareil local).
    public async Task ReleaseDeviceAsync(string email, string token, string deviceId, CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim(); deviceId = (deviceId ?? "").Trim();
        if (email.Length == 0 || token.Length == 0 || deviceId.Length == 0) return;

        string url = _path.Replace("mc_check.php", "mc_release.php")
                   + $"?email={Uri.EscapeDataString(email)}"
                   + $"&token={Uri.EscapeDataString(token)}"
                   + $"&device={Uri.EscapeDataString(deviceId)}";
        await Endpoints.GetCheckedAsync(_http, url, ct);
    }
}

internal static class License
{
    //? Chemin PHP relatif
    public const string CheckUrl = "/alrebex-license/mc_check.php";

    //? Backend actif, remplaçable via UseBackend
    private static NasBackend _backend =
        new NasBackend(CheckUrl);

    public static void UseBackend(NasBackend b)
    {
        _backend = b;
        Refresh(); // check initial dès que le backend est connu
    }

    // ---------- identifiants (license.txt) ----------

    private static string _email = "";
    private static string _token = "";
    private static string CredFile => Path.Combine(Program.LocalDir, "license.txt");

    // ---------- cache du dernier statut connu ---------------------------

    private static bool _cachedPro = false;
    private static DateTime _lastCheckUtc = DateTime.MinValue;
    public static bool IsPro
    {
        get
        {
            EnsureLoaded();
            return _cachedPro && DateTime.UtcNow - _lastCheckUtc < OfflineGrace;
        }
    }

    //? Periode d'hors-ligne pendant laquelle on garde la licence en Pro.
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);
    public static bool IsOffline { get; private set; } = false;

    private static string CacheFile => Path.Combine(Program.LocalDir, "license_cache.txt");
    private static bool _loaded;
    private static readonly object _loadGate = new();

    private static void EnsureLoaded()
    {
        if (Volatile.Read(ref _loaded)) return;
        lock (_loadGate)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(CredFile))
                {
                    var l = File.ReadAllLines(CredFile);
                    if (l.Length >= 1) _email = l[0].Trim();
                    if (l.Length >= 2) _token = l[1].Trim();
                }
            }
            catch { /* licence vide */ }
            try
            {
                if (File.Exists(CacheFile))
                {
                    var bits = File.ReadAllText(CacheFile).Split('|');
                    if (bits.Length >= 2)
                    {
                        _cachedPro = bits[0].Trim() == "1";
                        if (DateTime.TryParse(bits[1].Trim(),
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AdjustToUniversal |
                                System.Globalization.DateTimeStyles.AssumeUniversal,
                                out var ts)) _lastCheckUtc = ts;
                    }
                    if (bits.Length >= 3 &&
                        DateTime.TryParse(bits[2].Trim(),
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal |
                            System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var exp))
                        ExpiresAt = exp;
                }
            }
            catch { /* cache manquant ou illisible */ }
            Volatile.Write(ref _loaded, true);
        }
    }

    public static DateTime? ExpiresAt { get; private set; }
    public static string Email
    {
        get { EnsureLoaded(); return _email; }
    }

    public static string ThisDeviceId => Device.Id;

    internal static (string email, string token) SavedCreds
    {
        get { EnsureLoaded(); return (_email, _token); }
    }

    public static bool HasCreds
    {
        get { EnsureLoaded(); return _email.Length > 0 && _token.Length > 0; }
    }

    //? Limite d'appareils remontée depuis le serveur (3 par défaut).
    // Mise à jour à chaque check.
    public static int MaxDevices => NasBackend.LastMaxDevices;

    /// <summary>Enregistre email/token, persiste, et refait un check immédiat.</summary>
    public static async Task<bool> ActivateAsync(string email, string token)
    {
        EnsureLoaded();
        _email = (email ?? "").Trim();
        _token = (token ?? "").Trim();

        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            File.WriteAllLines(CredFile, new[] { _email, _token });
        }
        catch { /* non bloquant : check quand même */ }

        // Une nouvelle activation annule le besoin de relâcher l'ancien token.
        try { if (File.Exists(PendingFile)) File.Delete(PendingFile); } catch { }

        await RefreshAsync().ConfigureAwait(false);
        return IsPro;
    }

    /// <summary>Efface la licence, libère le device côté serveur (si en ligne).</summary>
    public static async Task<bool> DeactivateAsync()
    {
        EnsureLoaded();

        // Liberer le device côté serveur avant d'effacer le token en local.
        bool released = false;
        try
        {
            if (_email.Length > 0 && _token.Length > 0)
            {
                await _backend.ReleaseAsync(_email, _token, CancellationToken.None)
                              .ConfigureAwait(false);
                released = true; // serveur a accuse reception
            }
        }
        catch { /* hors-ligne : on ne bloque pas la deconnexion locale */ }

        // Hors-ligne : on memorise le token a relâcher pour la prochaine fois
        // qu'on sera en ligne.
        if (!released && _email.Length > 0 && _token.Length > 0)
            SavePendingRelease(_email, _token);

        _email = ""; _token = "";
        _cachedPro = false; _lastCheckUtc = DateTime.MinValue; ExpiresAt = null;
        try { if (File.Exists(CredFile)) File.Delete(CredFile); } catch { }
        SaveCache();
        return released;
    }

    public static void Refresh()
    {
        RefreshAsync().GetAwaiter().GetResult();
    }

    public static async Task RefreshAsync()
    {
        EnsureLoaded();
        try
        {
            var s = await _backend.CheckAsync(_email, _token, CancellationToken.None).ConfigureAwait(false);
            _cachedPro     = s.IsActiveNow;
            _lastCheckUtc  = DateTime.UtcNow;
            ExpiresAt      = s.ExpiresAt;
            if (!string.IsNullOrEmpty(s.Email)) _email = s.Email;
            IsOffline      = false;
            SaveCache();
        }
        catch
        {
            // Hors-ligne : on RESTE PRO, on ne touche pas au cache.
            IsOffline = true;
        }
        // Tente de liberer un éventuel device en attente (logout hors-ligne). Silencieux, non bloquant.
        await TryFlushPendingReleaseAsync().ConfigureAwait(false);
    }

    // ────────── Multi-device dashboard ──────────

    //? Liste les appareils autorisés pour cette licence. Renvoie null si erreur.
    public static async Task<IReadOnlyList<DeviceInfo>?> ListDevicesAsync(string email, string token)
    {
        try { return await _backend.ListDevicesAsync(
                ((email ?? "").Trim()), ((token ?? "").Trim()),
                CancellationToken.None).ConfigureAwait(false); }
        catch { return null; }
    }

    //? Supprime un appareil spécifique de la liste autorisée. Libère une place immédiate.
    public static async Task<bool> ReleaseDeviceAsync(string email, string token, string deviceId)
    {
        try { await _backend.ReleaseDeviceAsync(((email ?? "").Trim()), ((token ?? "").Trim()),
                ((deviceId ?? "").Trim()), CancellationToken.None).ConfigureAwait(false);
              return true; }
        catch { return false; }
    }

    private static void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            File.WriteAllText(CacheFile,
                (_cachedPro ? "1" : "0") + "|" +
                _lastCheckUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                ExpiresAt?.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
    }

    // ────────── Release différé (logout hors-ligne) ──────────

    //? Note l'email+token d'un logout fait hors-ligne : on le libérera au
    // prochain check serveur qui passera (en RefreshAsync).
    private static void SavePendingRelease(string email, string token)
    {
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            File.WriteAllLines(PendingFile, new[] { email, token });
        }
        catch { }
    }

    //? Tente le release différé s'il y a un fichier pending_release.txt.
    // Appelé en silence depuis RefreshAsync. En cas de succès, le fichier
    // est supprimé. Sinon, on le laisse pour réessayer plus tard.
    private static async Task TryFlushPendingReleaseAsync()
    {
        try
        {
            if (!File.Exists(PendingFile)) return;
            var lines = File.ReadAllLines(PendingFile);
            string pe = lines.Length > 0 ? lines[0].Trim() : "";
            string pt = lines.Length > 1 ? lines[1].Trim() : "";
            if (pe.Length == 0 || pt.Length == 0) { File.Delete(PendingFile); return; }
            await _backend.ReleaseAsync(pe, pt, CancellationToken.None).ConfigureAwait(false);
            File.Delete(PendingFile);
        }
        catch { /* encore hors-ligne → on retente plus tard */ }
    }

    private static string PendingFile => Path.Combine(Program.LocalDir, "pending_release.txt");
}
