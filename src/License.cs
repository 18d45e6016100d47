using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace memo_terminal {
    static class License {
        // 라이선스 검증 백엔드 경로
        public const string CheckUrl = "/alrebex-license/mc_check.php";
        static NasBackend _backend = new NasBackend(CheckUrl);

        static string CredFile { get { return Path.Combine(Program.LocalDir, "license.txt"); } }
        static string CacheFile { get { return Path.Combine(Program.LocalDir, "license_cache.txt"); } }
        static string PendingFile { get { return Path.Combine(Program.LocalDir, "pending_release.txt"); } }

        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);   // 오프라인 유예
        public static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(6);  // 재확인 주기

        /// <summary>
        /// Swapping the backend re-checks at once, synchronously, so IsPro reflects the new
        /// backend.
        /// </summary>
        public static void UseBackend(NasBackend b) { _backend = b; Refresh(); }

        static string _email = "";
        static string _token = "";
        static bool _cachedPro;
        static DateTime _lastCheckUtc = DateTime.MinValue;
        static readonly object _loadGate = new object();          // 파일 캐시(license.txt/license_cache.txt) I/O 경합 방지
        public static bool IsOffline { get; private set; }        // provider 오류(인터넷 없음) 시에만 true
        public static DateTime? ExpiresAt { get; private set; }   // 만료일(UTC) — 무기한/무료면 null
        public static string Email { get { EnsureLoaded(); return _email; } }
        public static string ThisDeviceId { get { return Device.Id; } }

        internal static (string Email, string Token) SavedCreds { get { EnsureLoaded(); return (_email, _token); } }
        public static bool HasCreds { get { EnsureLoaded(); return _email.Length > 0 && _token.Length > 0; } }
        public static int MaxDevices { get { return NasBackend.LastMaxDevices; } }

        public static bool IsPro {
            get {
                EnsureLoaded();
                // Pro requires both the cached flag and a successful check within OfflineGrace.
                // With a check 8 days old this is false even if the cache says "1". With MinValue
                // the span is huge, so it is false.
                return _cachedPro && (DateTime.UtcNow - _lastCheckUtc) < OfflineGrace;
            }
        }

        static volatile bool _loaded;
        static void EnsureLoaded() {
            // _loaded is volatile and set only after both files are read, so a reader that sees
            // true also sees the loaded fields.
            if (_loaded) return;                                 // fast path(로드 완료 후엔 락 없이)
            lock (_loadGate) {
                if (_loaded) return;                             // double-checked
                try {
                    string p = CredFile;
                    if (File.Exists(p)) {
                        string[] c = File.ReadAllLines(p);
                        if (c.Length >= 1) _email = c[0].Trim();
                        if (c.Length >= 2) _token = c[1].Trim();
                    }
                } catch { }
                try {
                    string p = CacheFile;
                    if (File.Exists(p)) {
                        string[] c = File.ReadAllText(p).Split('|');
                        // Cache layout is "flag|lastCheckUtc|expiresUtc". With fewer than two
                        // fields the defaults stay, which means not Pro.
                        if (c.Length >= 2) {   // 캐시는 InvariantCulture "o" 형식으로 저장되므로 로캘에 따르지 않게 고정
                            _cachedPro = c[0].Trim() == "1";
                            DateTime t;
                            if (DateTime.TryParse(c[1].Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out t))
                                _lastCheckUtc = t;
                        }
                        // An empty third field, written when there is no expiry, fails TryParse
                        // and leaves ExpiresAt null.
                        if (c.Length >= 3) {
                            DateTime ex;
                            if (DateTime.TryParse(c[2].Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out ex))
                                ExpiresAt = ex;
                        }
                    }
                } catch { }
                _loaded = true;
            }
        }

        // 키+이메일 저장 후 한 번 확인해 이 기기를 등록(프로바이더가 기기 slot 점유)합니다. 최대 3대.
        public static async Task<bool> ActivateAsync(string email, string token) {
            // Load before overwriting, so a later first-time EnsureLoaded cannot replace these new
            // credentials with the old file contents.
            EnsureLoaded(); _email = (email ?? "").Trim(); _token = (token ?? "").Trim();
            try { Directory.CreateDirectory(Program.LocalDir); File.WriteAllLines(CredFile, new[] { _email, _token }); } catch { }
            // 같은 PC에서 해제 후 바로 재활성화하면, 미반납 마킹의 반납이 방금 받은 새 라이선스를 풀어버릴 수
            // 있으므로 옛 키의 마킹은 무조건 폐기 — 최신 키가 항상 이긴다.
            try { if (File.Exists(PendingFile)) File.Delete(PendingFile); } catch { }
            await RefreshAsync().ConfigureAwait(false);   // 서버가 사용 중인 기기 수로 한도 판정
            return IsPro;                                 // 한도 초과면 서버가 거절해 false
        }

        public static async Task<bool> DeactivateAsync() {
            EnsureLoaded(); bool released = false;
            try {
                if (_email.Length > 0 && _token.Length > 0) { await _backend.ReleaseAsync(_email, _token, CancellationToken.None).ConfigureAwait(false); released = true; }
            } catch {
                // 오프라인 등 — 미반납 마킹 후 다음 온라인 시 자동 반납
            }
            // The pending file holds a single pair, so a newer unreleased pair overwrites an older
            // one.
            if (!released && _email.Length > 0 && _token.Length > 0) SavePendingRelease(_email, _token);
            // State is cleared before SaveCache, so the cache becomes "0|MinValue|" and a restart
            // loads as not Pro.
            _email = ""; _token = ""; _cachedPro = false;
            _lastCheckUtc = DateTime.MinValue; ExpiresAt = null;
            try { if (File.Exists(CredFile)) File.Delete(CredFile); } catch { }
            SaveCache(); return released;
        }

        /// <summary>
        /// This blocks the caller until the check finishes. RefreshAsync's own awaits use
        /// ConfigureAwait(false), so they do not resume on the calling thread.
        /// </summary>
        public static void Refresh() { RefreshAsync().GetAwaiter().GetResult(); }

        public static async Task RefreshAsync() {
            EnsureLoaded();
            try {
                LicenseStatus st = await _backend.CheckAsync(_email, _token, CancellationToken.None).ConfigureAwait(false);
                _cachedPro = st.IsActiveNow; _lastCheckUtc = DateTime.UtcNow; ExpiresAt = st.ExpiresAt;
                // Only the in-memory email takes the server's value. license.txt keeps what was
                // entered.
                if (!string.IsNullOrEmpty(st.Email)) _email = st.Email;
                IsOffline = false; SaveCache();
            } catch {
                // _lastCheckUtc is left unchanged, so the grace period keeps counting from the
                // last successful check.
                IsOffline = true;   // 캐시 유지: 7일 유예 내면 계속 Pro
            }
            // 미반납 기기가 있으면 자동 반납 시도
            await TryFlushPendingReleaseAsync().ConfigureAwait(false);
        }

        // 유효성 재확인(6시간 경과 시에만, 실패 시 캐시 유지). 이중 호출 방지.
        static int _refreshing;   // 0/1 — await 도중 진입한 중복 호출 방지
        public static async Task RefreshIfStaleAsync() {
            if (!HasCreds) return;
            // After deactivation or on first run, _lastCheckUtc is MinValue, so this always counts
            // as stale.
            if ((DateTime.UtcNow - _lastCheckUtc) < RecheckEvery) return;
            if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;   // 이미 진행 중
            // The flag is cleared in finally so a failed refresh does not block later ones.
            try { await RefreshAsync().ConfigureAwait(false); } catch { } finally { Volatile.Write(ref _refreshing, 0); }
        }

        // ---------- 기기 관리(백엔드 경유) ----------
        public static async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(string email, string token) {
            try { return await _backend.ListDevicesAsync((email ?? "").Trim(), (token ?? "").Trim(), CancellationToken.None).ConfigureAwait(false); }
            catch { return null; }   // null=실패(빈 리스트=정상 0대와 구분)
        }

        public static async Task<bool> ReleaseDeviceAsync(string email, string token, string deviceId) {
            try {
                await _backend.ReleaseDeviceAsync((email ?? "").Trim(), (token ?? "").Trim(), (deviceId ?? "").Trim(), CancellationToken.None).ConfigureAwait(false);
                return true;
            }
            catch { return false; }   // 타임아웃·HTTP 오류 등
        }

        static void SaveCache() {
            try {
                Directory.CreateDirectory(Program.LocalDir);
                File.WriteAllText(CacheFile, (_cachedPro ? "1" : "0") + "|" + _lastCheckUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + "|" + (ExpiresAt.HasValue ? ExpiresAt.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture) : ""));
            } catch { }
        }

        // 온라인 반납 실패(오프라인 등) 시 이메일+토큰을 마킹 — 다음 온라인 때 자동 반납
        static void SavePendingRelease(string email, string token) {
            try { Directory.CreateDirectory(Program.LocalDir); File.WriteAllLines(PendingFile, new[] { email, token }); } catch { }
        }

        static async Task TryFlushPendingReleaseAsync() {
            try {
                if (!File.Exists(PendingFile)) return;
                string[] c = File.ReadAllLines(PendingFile);
                string email = c.Length > 0 ? c[0].Trim() : "";
                string token = c.Length > 1 ? c[1].Trim() : "";
                if (email.Length == 0 || token.Length == 0) { File.Delete(PendingFile); return; }   // 불완전 마킹(손상 등)은 폐기 — 영구 잔류 방지
                await _backend.ReleaseAsync(email, token, CancellationToken.None).ConfigureAwait(false);
                // The marker is removed only after ReleaseAsync returns without throwing, so a
                // failed release is retried on the next refresh.
                File.Delete(PendingFile);
            } catch { /* 아직 오프라인 등 — 다음 온라인 통신 때 재시도 */ }
        }
    }
}
