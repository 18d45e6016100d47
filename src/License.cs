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

    /// <summary>라이선스 활성화/상태 대화상자.</summary>
    internal sealed class LicenseDialog : Form {
        const string AppName = "메모";
        const string BuyUrl = "https://store.example/note-app/#pricing";
        static readonly Color Accent = Color.FromArgb(37, 99, 235);
        readonly Label _status, _device, _notice;
        readonly TextBox _email, _key;
        readonly Button _activate;
        readonly LinkLabel _deactivate, _manage;
        readonly float _sc;
        readonly int _dpi;
        /// <summary>
        /// Layout values are written for 96 DPI. At dpi 144, _sc is 1.5 and S(320) is 480.
        /// </summary>
        int S(int v) { return (int)Math.Round(v * _sc); }

        public LicenseDialog(int dpi = 96) {
            _sc = dpi / 96f; _dpi = dpi;
            Text = AppName + " 라이선스";
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; BackColor = Color.White;
            Font = new Font("맑은 고딕", 9.75f);
            // Scaling is done only through S(). Automatic scaling is off so sizes are not scaled
            // twice.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(380), S(320));
            _status = new Label { AutoSize = true, Location = new Point(S(24), S(20)), Font = new Font("맑은 고딕", 11f, FontStyle.Bold) };
            Controls.Add(_status);
            Controls.Add(new Label { Text = "이메일", AutoSize = true, Location = new Point(S(24), S(60)), ForeColor = Color.Gray });
            // Multiline lets Bounds set the 27px height, which a single-line TextBox sizes from
            // its font. WordWrap false keeps the text on one line.
            _email = new TextBox { Multiline = true, WordWrap = false, Bounds = new Rectangle(S(24), S(82), S(332), S(27)), PlaceholderText = "you@example.com" };
            Controls.Add(_email);
            Controls.Add(new Label { Text = "라이선스 키", AutoSize = true, Location = new Point(S(24), S(122)), ForeColor = Color.Gray });
            _key = new TextBox { Multiline = true, WordWrap = false, Bounds = new Rectangle(S(24), S(144), S(332), S(27)), PlaceholderText = "XXXX-XXXX-XXXX-XXXX", CharacterCasing = CharacterCasing.Upper };
            Controls.Add(_key);
            _activate = new Button { Text = "활성화", Bounds = new Rectangle(S(24), S(188), S(332), S(42)), FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            _activate.FlatAppearance.BorderSize = 0;
            _activate.Click += OnActivate;
            Controls.Add(_activate);
            _deactivate = new LinkLabel { Text = "라이선스 해제", AutoSize = true, Margin = new Padding(0, 0, S(16), 0), LinkColor = Color.Gray };
            _deactivate.LinkClicked += async (_, __) => {
                string keep = _deactivate.Text;
                _deactivate.Enabled = false;
                _deactivate.Text = "해제 중…";
                // finally restores the link even if DeactivateAsync throws.
                bool released; try { released = await License.DeactivateAsync(); } finally { _deactivate.Enabled = true; _deactivate.Text = keep; }
                ApplyState();
                MessageBox.Show(this, released ? "라이선스를 해제했습니다. 이 기기 등록이 반납됐어요." : "라이선스를 해제했습니다. 기기 반납은 온라인 시 자동 처리됩니다.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            _manage = new LinkLabel { Text = "기기 관리", AutoSize = true, Margin = new Padding(0), LinkColor = Color.Gray };
            _manage.LinkClicked += (_, __) => {
                var (email, token) = CurrentCreds();
                if (email.Length == 0 || token.Length == 0) {
                    MessageBox.Show(this, "이메일과 라이선스 키를 먼저 입력해 주세요.", AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                using (var dlg = new DeviceDialog(email, token, _dpi)) {
                    dlg.ShowDialog(this);
                    ApplyState();
                }
            };
            var links = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Location = new Point(S(24), S(244)), Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.White };
            links.Controls.Add(_deactivate);
            links.Controls.Add(_manage);
            Controls.Add(links);
            var buy = new LinkLabel { Text = "키 구매하기 →", AutoSize = false, LinkColor = Accent, TextAlign = ContentAlignment.MiddleRight,
                Bounds = new Rectangle(ClientSize.Width - S(24) - S(140), S(242), S(140), S(26)) };
            Controls.Add(buy);
            buy.LinkClicked += (_, __) => { try { Process.Start(new ProcessStartInfo(BuyUrl) { UseShellExecute = true }); } catch { } };
            _device = new Label { AutoSize = true, Location = new Point(S(24), S(280)), ForeColor = Color.Silver, Font = new Font("맑은 고딕", 8.5f) };
            Controls.Add(_device);
            // 안내 라벨 — 표시 여부는 Pro.LockNotice가 결정
            Controls.Add(_notice = new Label { AutoSize = true, MaximumSize = new Size(S(332), 0), Location = new Point(S(24), S(304)), Padding = new Padding(S(10), S(8), S(10), S(8)), BackColor = Color.FromArgb(255, 244, 224), ForeColor = Color.FromArgb(134, 83, 0), Font = new Font("맑은 고딕", 9f), Visible = false });
            AcceptButton = _activate;
            ApplyState();
        }

        // 저장된 이메일/키가 있으면 그것을, 없으면 입력란의 값을 사용
        (string, string) CurrentCreds() {
            // Saved credentials take precedence over whatever is currently typed in the boxes.
            var (email, token) = License.SavedCreds;
            if (email.Length > 0 && token.Length > 0) return (email, token);
            return (_email.Text.Trim(), _key.Text.Trim());
        }

        void ApplyState() {
            bool pro = License.IsPro;
            // ExpiresAt is stored in UTC and shown in local time.
            _status.Text = pro ? (License.ExpiresAt.HasValue ? $"✓ 이용 중 — {License.ExpiresAt.Value.ToLocalTime():yyyy.M.d}까지" : "✓ 이용 중") : "무료 사용 중";
            _status.ForeColor = pro ? Color.FromArgb(26, 127, 55) : Color.FromArgb(153, 85, 0);
            if (License.Email.Length > 0) _email.Text = License.Email;          // 저장된 값을 보여 다시 입력할 필요 없게
            _deactivate.Visible = pro;
            _activate.Text = pro ? "키 다시 적용" : "활성화";
            // Only the first 8 characters of the device ID are shown.
            _device.Text = "기기 ID " + (License.ThisDeviceId.Length > 8 ? License.ThisDeviceId.Substring(0, 8) : License.ThisDeviceId);
            string locked = Pro.LockNotice(true);
            // A null notice hides the label.
            _notice.Visible = locked != null;
            _notice.Text = locked ?? "";
            FitHeight();
        }

        // 안내 라벨 표시 여부·길이에 맞춰 높이를 조정(축소도 허용)
        void FitHeight() {
            // Layout runs first so the AutoSize notice label has its final size before Bottom is
            // read.
            PerformLayout();
            // The height is at least S(320) and grows to fit the notice. At 96 DPI, a notice
            // ending at 380 gives 396.
            int h = _notice.Visible ? Math.Max(S(320), _notice.Bottom + S(16)) : S(320);
            if (ClientSize.Height == h) return;
            ClientSize = new Size(ClientSize.Width, h);
            // Recentering happens only when there is an owner, so a dialog without a parent keeps
            // its position.
            if (Owner != null) CenterToParent();
        }
        /// <summary>
        /// Fit again once shown. The constructor's pass ran before the form had an owner or was
        /// displayed.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); FitHeight(); }

        async void OnActivate(object s, EventArgs e) {
            string keep = _activate.Text;
            _email.Enabled = _key.Enabled = _activate.Enabled = false;
            _activate.Text = "확인 중…";
            // 활성화/덮어쓰기는 항상 온라인 검사
            bool ok; try { ok = await License.ActivateAsync(_email.Text, _key.Text); } finally { _email.Enabled = _key.Enabled = _activate.Enabled = true; _activate.Text = keep; }
            // IsOffline was set by the RefreshAsync call inside ActivateAsync.
            bool netFail = !ok && License.IsOffline;
            string msg;
            if (ok) msg = "활성화됐어요! 🎉";
            else if (netFail) msg = "지금 오프라인이에요. 키는 저장됐고, 인터넷이 연결되면 자동 적용됩니다.";
            else switch (NasBackend.LastReason) {
                case "device_limit": msg = "기기 한도를 초과했어요 (최대 3대). 다른 기기에서 '라이선스 해제'를 한 뒤 다시 시도해 주세요."; break;
                case "expired": msg = "구독이 만료됐어요. 갱신 후 다시 시도해 주세요."; break;
                case "inactive": msg = "비활성 상태인 라이선스예요. 문의해 주세요."; break;
                default: msg = "키가 올바르지 않습니다. 이메일과 키를 다시 확인해 주세요."; break;
            }
            MessageBox.Show(this, msg, AppName, MessageBoxButtons.OK, ok || netFail ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            ApplyState();
            // Only success closes the dialog. On failure it stays open so the input can be
            // corrected.
            if (ok) { DialogResult = DialogResult.OK; Close(); }
        }
    }
}
