namespace memo_terminal;

// 업데이트 확인(수동)·자동 설치 토글, 사용량 미터(Claude·Codex), 라이선스 재확인, 말하기(음성 입력).
sealed partial class MainForm
{
    System.Windows.Forms.Timer? _meterTimer;                             // 사용량 미터 갱신(15초마다 때를 본다)
    System.Windows.Forms.Timer? _licTimer;                               // 라이선스 재확인(RefreshIfStaleAsync)
    const int UsageEveryMs = 120_000;                                    // Claude 사용량 다시 세기
    const int CodexEveryMs = 60_000;                                     // Codex 기록 다시 읽기

    // ───────────────────────────── 업데이트 ─────────────────────────────

    /// <summary>업데이트 확인 — 새 판이 있으면 묻고, 진행창을 띄워 받고 SHA-256 을 확인한 뒤 설치 파일을 실행한다.</summary>
    async void MenuCheckUpdate_Click(object? sender, EventArgs e)
    {
        if (IsUpdating || _updating) { ShowUpdatingDialog(); return; }
        if (_remoteUpdating || _updatePromptOpen || _autoRunning) { FlashStatus("이미 업데이트를 확인하는 중이에요"); return; }
        _updatePromptOpen = true;
        try
        {
            FlashStatus("새 버전을 확인하는 중…");
            Updater.Info info;
            try { info = await Updater.FetchAsync(); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "새 버전 정보를 받지 못했어요.\n" + ex.Message, "업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var nv = info.Version.ToString(3);
            if (info.Version <= Updater.Current)
            {
                MessageBox.Show(this, $"이미 최신 버전이에요 (v{AppVer}).", "업데이트 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\n" + (info.Notes.Length > 600 ? info.Notes[..600] + " …" : info.Notes);
            if (MessageBox.Show(this, $"새 버전 v{nv} 이 나왔어요 (지금 v{AppVer}).{notes}\n\n지금 받아 설치할까요?\n설치하면 잠깐 꺼졌다 다시 켜져요(탭·대화는 그대로, 하던 일은 끊김).",
                    "업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                _updateAskedThisRun = nv;                               // 이번 실행에선 이 판을 다시 묻지 않는다
                return;
            }
            await ManualInstall(info);
        }
        finally { _updatePromptOpen = false; }
    }

    /// <summary>진행창과 함께 받기 → 확인 → 실행. 창을 닫거나 취소하면 받기를 멈춘다.</summary>
    async Task ManualInstall(Updater.Info info)
    {
        var nv = info.Version.ToString(3);
        var cts = new CancellationTokenSource();
        var dlg = new UpdateProgressDialog(this, nv, RealDpi(), () => { try { cts.Cancel(); } catch { } });
        // Progress 는 만든 곳(UI 쓰레드)으로 보고를 넘긴다
        var progress = new Progress<Updater.DownloadProgress>(p => { try { dlg.Report(p); } catch { } });
        var dry = Updater.DryRun;
        // 받는 동안 창을 닫으려 하면 ShowUpdatingDialog 가 기다리라고 한다(IsUpdating)
        _remoteUpdating = true;
        AutoLog("수동 업데이트: v" + AppVer + " → v" + nv);
        dlg.Show(this);
        try
        {
            var ok = await Updater.DownloadAndApplyAsync(info.Url, () => { _updating = !dry; MarkUpdateRestart(); }, progress, cts.Token, !dry, info.Sha256);
            if (dry)
            {
                _remoteUpdating = false;
                AutoLog("시험(DRYRUN): v" + nv + " 받았고 확인했음 — 실행은 건너뜀");
                CloseDlg();
                MessageBox.Show(this, $"시험 모드: v{nv} 설치 파일을 받고 확인값(SHA-256)까지 맞췄어요. 실행은 건너뜀.", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (ok)
            {
                AutoLog("설치 파일 실행 → 앱 종료");
                CloseDlg();
                _reallyExit = true;
                Application.Exit();
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _remoteUpdating = false; _updating = false;
            AutoLog("수동 업데이트 취소");
            FlashStatus("업데이트를 취소했어요");
        }
        catch (Exception ex)
        {
            _remoteUpdating = false; _updating = false;
            AutoLog("수동 업데이트 실패: " + ex.Message);
            CloseDlg();
            MessageBox.Show(this, "업데이트하지 못했어요 — v" + AppVer + " 그대로예요.\n" + ex.Message, "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { CloseDlg(); }

        void CloseDlg()
        {
            if (dlg.IsDisposed) return;
            try { dlg.Close(); dlg.Dispose(); } catch { }
        }
    }

    /// <summary>파일 메뉴의 '자동 설치' 토글 — UiSettings.AutoInstall. 켜면 바로 한 번 확인한다.</summary>
    ToolStripMenuItem AutoInstallMenu()
    {
        ToolStripMenuItem? it = null;
        it = Item("새 버전 자동 설치 (일하지 않을 때)", (_, _) =>
        {
            _ui.AutoInstall = !_ui.AutoInstall;
            SaveUi();
            it!.Checked = _ui.AutoInstall;
            if (_ui.AutoInstall)
            {
                FlashStatus("자동 설치 켬 — 새 버전이 나오면 일하지 않을 때 저절로 설치해요");
                _ = AutoInstallCheck(true);
            }
            else
            {
                AutoStop();
                FlashStatus("자동 설치 끔 — 파일 → 업데이트 확인으로 직접 설치해요");
            }
        }, Keys.None);
        it.Checked = _ui.AutoInstall;
        return it;
    }

    // ───────────────────────────── 사용량 미터 ─────────────────────────────

    /// <summary>사용량 미터를 보이나 — Pro 이고 설정(UiSettings.UsageMeter)이 켜져 있을 때.</summary>
    bool UsageMeterOn => _ui.UsageMeter && License.IsPro;

    /// <summary>상태줄에 사용량 미터를 달고 갱신을 시작한다(InitApp 이 한 번 부른다).</summary>
    void StartUsageMeter()
    {
        if (_meterTimer != null) return;
        _usage.Dock = DockStyle.Right;
        _usage.Font = StatusFont;
        _usage.DpiOf = RealDpi;
        if (!_statusBar.Controls.Contains(_usage))
        {
            _statusBar.Controls.Add(_usage);
            // 도킹은 뒤(큰 번호)부터: 오른쪽 글(_rightLbl)이 가장 바깥, 그 안에 미터, 상태 글(Fill)은 맨 앞(0)이라 남는 자리
            _statusBar.Controls.SetChildIndex(_usage, 0);
            _stateLbl.BringToFront();
        }
        _usage.Click += (_, _) => { _usageDue = 0; _codexDue = 0; UsageTick(); };
        _statusBar.Resize += (_, _) => FitUsage();
        _meterTimer = new System.Windows.Forms.Timer { Interval = 15_000 };
        _meterTimer.Tick += (_, _) => UsageTick();
        _meterTimer.Start();
        FormClosed += (_, _) => _meterTimer?.Stop();
        ApplyUsageMeter();
    }

    /// <summary>설정·라이선스에 맞춰 미터를 보이거나 숨기고, 보이면 바로 갱신.</summary>
    void ApplyUsageMeter()
    {
        bool on = UsageMeterOn;
        if (_usageMenuItem != null) _usageMenuItem.Checked = on;
        if (_usage.Visible != on) _usage.Visible = on;
        if (on) { _usageDue = 0; _codexDue = 0; UsageTick(); FitUsage(); }
    }

    void MenuUsage_Click(object? sender, EventArgs e)
    {
        bool want = !UsageMeterOn;
        if (want && !Pro.Gate(this, "Claude 사용량 표시", "5시간 세션·주간 한도와 초기화까지 남은 시간을 상태줄에 보여 줘요.", RealDpi())) return;
        RefreshProBadges();
        _ui.UsageMeter = want;
        _ui.UsageMeterSet = true;
        SaveUi();
        ApplyUsageMeter();
    }

    /// <summary>usage 의 토큰 수 한 칸(없거나 숫자가 아니면 0) — 탭별 오늘 사용량(TodayUsage)과 ClaudeUsage 가 쓴다.</summary>
    internal static long TokenCount(System.Text.Json.JsonElement u, string name) => u.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>때가 된 쪽만 다시 센다 — Claude 는 UsageEveryMs(리셋 시각이 지났으면 바로), Codex 는 CodexEveryMs.</summary>
    async void UsageTick()
    {
        if (IsDisposed || !UsageMeterOn) return;
        var now = Environment.TickCount64;
        if (!_usageBusy && (now >= _usageDue || _usage.ResetPassed))
        {
            _usageBusy = true;
            try
            {
                var (snap, err) = await ClaudeUsage.FetchAsync();
                if (IsDisposed) return;
                _usage.SetData(snap, err);
            }
            catch { }
            finally { _usageBusy = false; _usageDue = Environment.TickCount64 + UsageEveryMs; }
        }
        if (!_codexBusy && now >= _codexDue)
        {
            _codexBusy = true;
            try
            {
                var cx = await CodexUsage.FetchAsync();
                if (IsDisposed) return;
                _usage.SetCodex(cx);
            }
            catch { }
            finally { _codexBusy = false; _codexDue = Environment.TickCount64 + CodexEveryMs; }
        }
        FitUsage();
        try { _usageTip.SetToolTip(_usage, _usage.Tip()); } catch { }
    }

    /// <summary>상태줄 폭에 맞춰 미터를 줄인다(0 전부 · 1 리셋 시각 생략 · 2 막대도 생략). 상태 글에 적어도 220px 은 남긴다.</summary>
    void FitUsage()
    {
        if (!_usage.Visible) return;
        int room = _statusBar.ClientSize.Width - _statusBar.Padding.Horizontal - _rightLbl.Width - Sc(220);
        var key = _usage.ContentKey + "|" + room + "|" + RealDpi();
        if (key == _usageFitKey) return;
        _usageFitKey = key;
        int level = 0;
        while (level < 2 && _usage.WidthFor(level) > room) level++;
        _usageFitLevel = level;
        if (_usage.Level != level) { _usage.Level = level; }
        _usage.Sync();
    }

    // ───────────────────────────── 라이선스 ─────────────────────────────

    /// <summary>켜져 있는 동안 라이선스를 때때로 다시 확인한다(6시간 지난 때만 실제로 묻는다) — 바뀌면 Pro 표식·미터를 맞춘다.</summary>
    void StartLicenseRecheck()
    {
        if (_licTimer != null) return;
        _licTimer = new System.Windows.Forms.Timer { Interval = 10 * 60_000 };
        _licTimer.Tick += async (_, _) =>
        {
            bool was = License.IsPro;
            try { await License.RefreshIfStaleAsync(); } catch { }
            if (IsDisposed || License.IsPro == was) return;
            RefreshProBadges();
            ApplyUsageMeter();
            if (!License.IsPro && Pro.LockNotice() is { } why) FlashStatus("🔒 " + why);
        };
        _licTimer.Start();
        FormClosed += (_, _) => _licTimer?.Stop();
    }

    // ───────────────────────────── 말하기 ─────────────────────────────

    /// <summary>클로드의 말하기 키(meta+k = Esc k, EnsureClaudeVoiceKey 가 voice:pushToTalk 에 묶는 키)를 친다.</summary>
    void PressClaudeVoiceKey(TabInfo t, ITermPty pty)
    {
        try { t.LastInputTick = Environment.TickCount64; pty.Write("\x1bk"u8.ToArray()); } catch { }
    }

    /// <summary>
    /// 큰 입력창의 말하기 — 윈도 받아쓰기(Win+H)를 켜서 초점이 있는 입력칸에 받아 적게 한다.
    /// 받아쓰기는 글을 바로 칸에 넣으므로 Interim(중간 글)은 따로 오지 않는다. SentChars·StopToSendMs 는 측정 누계
    /// (말로 보낸 글자 수, 마지막 말에서 보내기까지 ms).
    /// </summary>
    static class VoiceInput
    {
        public static bool On { get; private set; }
        public static string Interim { get; private set; } = "";
        public static long SentChars;
        public static long StopToSendMs;
        static TabInfo? _tab;
        static TaskCompletionSource<bool>? _done;
        // 받아쓰기는 말이 멎으면 스스로 듣기를 멈춘다 — 그 뒤로는 기다리지 않는다
        const int ListenMaxMs = 30_000;

        public static void Begin(TabInfo? t)
        {
            if (On) return;
            On = true; _tab = t; Interim = "";
            _done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try { PressWinH(); } catch { }
        }

        /// <summary>듣기를 끝낸다. send 면 그 탭에 Enter 를 보낸다.</summary>
        public static void End(TabInfo? t, bool send)
        {
            if (!On) return;
            On = false; Interim = "";
            var tab = t ?? _tab; _tab = null;
            try { PressWinH(); } catch { }                            // Win+H 는 켜고 끄기
            if (send && tab?.Pty != null) { try { tab.LastInputTick = Environment.TickCount64; tab.Pty.Write("\r"u8.ToArray()); } catch { } }
            _done?.TrySetResult(send);
        }

        /// <summary>이번 듣기가 끝날 때까지(End 또는 ListenMaxMs) 기다린다.</summary>
        public static async Task Listen(TabInfo? t)
        {
            var done = _done;
            if (!On || done == null) return;
            await Task.WhenAny(done.Task, Task.Delay(ListenMaxMs));
            if (On && ReferenceEquals(done, _done)) End(t, false);
        }
    }
}
