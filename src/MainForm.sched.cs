/*
 * Keeps scheduled jobs as a JSON list under CmdRoot, runs each one headlessly when it is due, and
 * also runs a handoff flow between sessions. SchedTick is polled and checks at most every 30
 * seconds; due jobs go to SchedRun, which stamps LastRun first, then calls the claude process
 * through SchedClaude and SchedClaudeOnce. SchedRun then writes a result file, stores LastOk and
 * LastMsg, and adds a boss log entry. Every change reloads the whole file and saves it back, with
 * _schedLock guarding the file and _schedRunning stopping one job id from running twice.
 * HandoffFlow has the current tab write a markdown handoff file, waits for it, then sends it to a
 * session picked in PickSession.
 */
using System.Diagnostics;
using System.Text.Json;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    static string SchedPath => Path.Combine(CmdRoot, "예약.json");

    /// <summary>
    /// Returns an empty list when the file is missing or unreadable, or when it parses to null, so
    /// callers never get null.
    /// </summary>
    static List<SchedJob> SchedLoad()
    {
        // The lock stops a load from reading the file while SchedSave is replacing it.
        lock (_schedLock)
        try
        {
            if (!File.Exists(SchedPath)) return new();
            return JsonSerializer.Deserialize<List<SchedJob>>(File.ReadAllText(SchedPath)) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Writes to a .tmp file first and then moves it over the real file, so a reader sees either
    /// the old list or the whole new one; any error is swallowed and the old file stays.
    /// </summary>
    static void SchedSave(List<SchedJob> jobs)
    {
        lock (_schedLock)
        try
        {
            Directory.CreateDirectory(CmdRoot);
            // Relaxed escaping keeps non-ASCII names readable in the file, and the UTF-8 encoder
            // is created without a BOM.
            File.WriteAllText(SchedPath + ".tmp", JsonSerializer.Serialize(jobs, new JsonSerializerOptions
                { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new System.Text.UTF8Encoding(false));
            File.Move(SchedPath + ".tmp", SchedPath, true);
        }
        catch { }
    }

    /// <summary>이 예약이 다음에 돌 시각 — 최근 실행 시각으로 재요.</summary>
    static DateTime SchedNext(SchedJob j)
    {
        // An empty or unparseable LastRun counts as never run.
        DateTime? last = DateTime.TryParse(j.LastRun, out var d) ? d : null;
        // In hours mode the next time is LastRun plus at least one hour, so Hours 0 acts as 1:
        // last run 10:00 with Hours 3 gives 13:00. A job that never ran gets today's midnight, so
        // it is due at once.
        if (j.Every == "hours")
            return last.HasValue ? last.Value.AddHours(Math.Max(1, j.Hours)) : DateTime.Today;
        // If At does not parse, the daily time falls back to 09:00.
        if (!TimeSpan.TryParse(j.At, out var t)) t = TimeSpan.FromHours(9);
        var todayAt = DateTime.Today + t;
        if (last == null) return todayAt;                    // 처음 — 오늘 그 시각
        // With At 09:00, a last run at 10:00 gives that day's 09:00, which is not later, so the
        // next run is 09:00 the next day; a last run at 08:00 gives 09:00 the same day.
        var next = last.Value.Date + t;
        return next <= last.Value ? next.AddDays(1) : next;  // 그날 것이 이미 돌았으면 다음 날
    }

    static void SchedLog(string m)
    {
        // Each line starts with a sortable "s" timestamp; failures to write the log are ignored.
        try { Directory.CreateDirectory(CmdRoot); File.AppendAllText(Path.Combine(CmdRoot, "예약.log"), $"{DateTime.Now:s} {m}{Environment.NewLine}"); } catch { }
    }
    /// <summary>
    /// Label shown in the list and the boss log: the hour count for hours mode, otherwise the daily
    /// time.
    /// </summary>
    static string SchedWhen(SchedJob j) => j.Every == "hours" ? $"{j.Hours}시간마다" : "매일 " + j.At;

    void SchedTick()
    {
        var now = Environment.TickCount64;
        // TickCount64 is milliseconds since boot, so the first call always passes this check,
        // because _schedTick is still 0.
        if (now - _schedTick < 30_000) return;
        // Because _schedTick is still 0 only on the first pass, the start message is logged once.
        if (_schedTick == 0) SchedLog("예약 확인 시작");
        _schedTick = now;
        try
        {
            // Skips disabled jobs and ids that are already running, and starts each due job
            // without awaiting it, so the tick returns at once.
            foreach (var j in SchedLoad().Where(j => j.Enabled && !_schedRunning.Contains(j.Id)))
                if (DateTime.Now >= SchedNext(j)) _ = SchedRun(j.Id);
        }
        catch (Exception e) { SchedLog("tick 오류: " + e.Message); }
    }

    async Task SchedRun(string id)
    {
        var job = SchedLoad().FirstOrDefault(x => x.Id == id);
        // _schedRunning.Add returns false for an id that is already running, so a tick and a
        // manual "run now" cannot run the same job at once.
        if (job == null || !_schedRunning.Add(id)) return;
        // 돌기 전에 시각을 먼저 적어 둬요 — 그래야 30초 확인으로 또 잡히지 않아요
        {
            // Reloads the list again so that edits saved since the first load are kept when
            // LastRun is written.
            var all = SchedLoad();
            var a = all.FirstOrDefault(x => x.Id == id);
            if (a != null) { a.LastRun = DateTime.Now.ToString("s"); SchedSave(all); }
        }
        SchedLog("시작: " + job.Name);
        FlashStatus("⏰ 예약 작업 '" + job.Name + "' 을(를) 돌리는 중…");
        bool ok; string outText;
        // A trimmed empty reply counts as failure, and any exception becomes a failure with its
        // message as the output.
        try { var r = await SchedClaude(job); outText = r.Trim(); ok = outText.Length > 0; }
        catch (Exception e) { ok = false; outText = e.Message; }
        // The id leaves the running set here, but LastRun was already stamped, so the next tick
        // does not treat the job as due until its next slot.
        _schedRunning.Remove(id);
        // The log line keeps at most 120 characters of output and turns newlines into spaces, so
        // each run stays on one line.
        SchedLog($"끝: {job.Name} ok={ok} {(outText.Length > 120 ? outText[..120] : outText).Replace('\n', ' ')}");

        // 결과는 파일에도 — 답이 길 수 있고, 앱을 껐다 켜도 남아요
        string file = "";
        try
        {
            // One folder per sanitized job name, with one file per run named by a timestamp to the
            // second.
            var dir = Path.Combine(CmdRoot, "예약", SafeName(job.Name));
            Directory.CreateDirectory(dir);
            file = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            // The header records the job name, time, status, folder and prompt above the full
            // output; errors writing the file are ignored and leave file empty.
            File.WriteAllText(file, $"# {job.Name} · {DateTime.Now:yyyy-MM-dd HH:mm} · {(ok ? "끝남" : "실패")}\n# 폴더: {job.Dir}\n# 지시: {job.Prompt}\n\n{outText}\n", new System.Text.UTF8Encoding(false));
        }
        catch { }
        { var all = SchedLoad(); var a = all.FirstOrDefault(x => x.Id == id); if (a != null) { a.LastOk = ok; a.LastMsg = outText.Length > 200 ? outText[..200] + "…" : outText; SchedSave(all); } }

        // 대장실 📜 에 남겨요 — 한 줄로 잡지 않고 전문을 보여요
        BossLogAdd(new BossLogItem
        {
            Kind = "send",
            Text = $"⏰ 예약 작업: {job.Name} ({SchedWhen(job)})\n{job.Prompt}",
            To = "⏰ " + job.Name, Pc = "이 PC", Ok = ok,
            Msg = ok ? "예약 작업 끝" : "예약 작업 실패",
            Reply = outText.Length > 4000 ? outText[..4000] + "\n…(전문: " + file + ")" : outText,
            ReplyT = DateTime.Now.ToString("s"), Done = true, Full = true,
        });
        // The status update is posted with BeginInvoke, and an exception from it, such as a form
        // without a handle, is ignored.
        try { BeginInvoke(() => FlashStatus(ok ? "⏰ '" + job.Name + "' 끝 — 결과는 대장실 📜 기록에" : "⏰ '" + job.Name + "' 실패: " + (outText.Length > 60 ? outText[..60] : outText))); } catch { }
    }

    /// <summary>Claude 를 창 없이 한 번 불러요 — 키가 안 먹으면 키 없이 한 번 더.</summary>
    async Task<string> SchedClaude(SchedJob j)
    {
        // Both checks throw, and SchedRun records the message as a failed run.
        if (!File.Exists(Program.ClaudeExe)) throw new Exception("claude 가 설치돼 있지 않아요");
        if (!Directory.Exists(j.Dir)) throw new Exception("폴더가 없어요: " + j.Dir);
        // Maps the app's own _defaultMode values to permission-mode names for the CLI; any other
        // value becomes auto.
        string mode = _defaultMode switch
        {
            "accept-edits" => "acceptEdits",
            "plan" => "plan",
            "bypass" => "bypassPermissions",
            _ => "auto",
        };
        // The keyless retry is only tried when this process actually has the key variable set.
        bool hasKey = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY"));
        var (o, e) = await SchedClaudeOnce(j, mode, dropKey: false);
        // 키 오류로 보이면 → 키를 빼고 구독으로 한 번 더
        if (hasKey && ClaudeOnce.LooksLikeKeyError(o + "\n" + e))
            (o, e) = await SchedClaudeOnce(j, mode, dropKey: true);
        // Empty stdout is a failure, reported with up to 200 characters of stderr, or the fallback
        // text when stderr is empty too.
        if (o.Trim().Length == 0) throw new Exception(e.Trim() is { Length: > 0 } le ? le[..Math.Min(200, le.Length)] : "빈 답");
        // Output that starts with "API Error" is treated as a failure even though it is not empty.
        if (o.TrimStart().StartsWith("API Error", StringComparison.Ordinal)) throw new Exception(o.Trim());
        return o;
    }

    static async Task<(string o, string e)> SchedClaudeOnce(SchedJob j, string mode, bool dropKey)
    {
        // UseShellExecute is false, so ArgumentList passes each argument as is, and all three
        // streams can be redirected.
        var psi = new ProcessStartInfo(Program.ClaudeExe)
        {
            WorkingDirectory = j.Dir,
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8, StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // Runs in print mode with text output, the app's settings file and no saved session; a
        // blank Model becomes sonnet.
        foreach (var a in new[] { "-p", "--model", string.IsNullOrWhiteSpace(j.Model) ? "sonnet" : j.Model,
            "--permission-mode", mode, "--no-session-persistence", "--output-format", "text", "--settings", Program.ClaudeSettingsPath })
            psi.ArgumentList.Add(a);
        var append = AppendPrompt();
        // The extra system prompt is added only when AppendPrompt returns one.
        if (append != null) { psi.ArgumentList.Add("--append-system-prompt"); psi.ArgumentList.Add(append); }
        // psi.Environment starts as a copy of this process's variables, so removing the key
        // affects only the child process.
        if (dropKey) psi.Environment.Remove("ANTHROPIC_API_KEY");
        using var p = Process.Start(psi) ?? throw new Exception("claude 를 못 띄웠어요");
        // The prompt goes in through stdin, and disposing the writer closes stdin so the process
        // sees the end of input; UTF-8 without a BOM keeps stray bytes out of the prompt.
        using (var stdin = new StreamWriter(p.StandardInput.BaseStream, new System.Text.UTF8Encoding(false)))
            await stdin.WriteAsync(j.Prompt);
        // Both streams are read before waiting, so a full pipe cannot block the child while this
        // code waits for it to exit.
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(40));
        // After 40 minutes the whole process tree is killed and the run fails with a timeout
        // message.
        try { await p.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw new Exception("40분이 넘어 멈췄어요"); }
        return (await so, await se);
    }

    static string SafeName(string s)
    {
        // Every character not allowed in file names becomes '_', and the result is cut to 40
        // characters, so "a/b" becomes "a_b".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 40 ? s[..40] : s;
    }

    /// <summary>인수인계: 지금 탭의 일을 Claude 가 인수인계서(.md)로 쓰게 하고, 골라 넘겨요.</summary>
    record PickedSession(string? Host, string Pc, string Sid, string Name);

    async void HandoffFlow()
    {
        var src = _cur;
        // Only non-browser claude tabs can hand off, and only while they are not busy.
        if (src == null || src.Agent != "claude" || IsBrowser(src)) { FlashStatus("인수인계는 Claude 탭에서 해요"); return; }
        if (RemoteState(src) == "busy") { FlashStatus(src.Name + " 이(가) 일하는 중이에요 — 끝난 뒤에 다시 눌러 주세요"); return; }
        // A null result means the picker was cancelled or nothing was chosen.
        var to = await PickSession(src, "인수인계 — 누구에게 넘길까요?");
        if (to == null) return;
        // 1) 인계서를 쓰게 해요 — 파일로 남겨 둬요(기록도 되고, 보낸 뒤엔 받는 쪽이 열어 봐요)
        var dir = Path.Combine(CmdRoot, "인수인계");
        Directory.CreateDirectory(dir);
        // The file name pairs a timestamp with the sanitized tab name, so handoffs do not
        // overwrite each other.
        var file = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd_HHmmss}_{SafeName(src.Name)}.md");
        // When the target is on another PC (Host is set), the request tells the writer that local
        // paths will not open there.
        var ask = $"[인수인계서 요청] 지금까지 이 탭에서 한 일을 다른 세션이 그대로 이어받을 수 있게 " +
                  $"인수인계서로 써서 이 파일에 저장해 주세요: {file} " +
                  $"— 담을 것: 목표 · 지금 상태(된 것/안 된 것) · 중요한 결정과 이유 · 관련 파일·폴더·명령·주소 · 바로 다음에 할 일 · 조심할 점. " +
                  $"받는 쪽은 {to.Pc} 의 '{to.Name}' 세션이에요" + (to.Host != null ? "(다른 PC 라 이 PC 경로는 못 열어요 — 필요한 내용은 글로 적거나 NAS·저장소 위치로)" : "") + ". " +
                  "저장만 하고 보내지는 마세요(앱이 보내요). 다 쓰면 '인수인계서 저장함' 한 줄로 끝내세요.";
        // BossTypeInto types the request into the source tab and returns whether it did, along
        // with a reason to show if it did not.
        var (sent, why) = BossTypeInto(src, ask);
        if (!sent) { FlashStatus(why); return; }
        FlashStatus(src.Name + " 이(가) 인수인계서를 쓰는 중이에요 — 다 쓰면 '" + to.Name + "' 에게 넘겨요");
        // 2) 파일이 생길 때까지 기다려요 — 일하다 멈췄고 파일이 차 있으면 마무리로 봐요
        bool started = false;
        // 240 polls of 5 seconds cap the wait at 20 minutes.
        for (int i = 0; i < 240; i++)   // 최대 20분
        {
            await Task.Delay(5000);
            // If the source tab is closed, the flow quits without a message.
            if (!_tabs.Contains(src)) return;            // 인계서를 쓰던 탭이 닫혔어요
            if (RemoteState(src) == "busy") { started = true; continue; }
            // Stops once the file has content and either the session was seen busy or more than 6
            // polls have passed; if busy never shows, the earliest stop is at i=7, about 40
            // seconds in.
            if ((started || i > 6) && File.Exists(file) && new FileInfo(file).Length > 0) break;
        }
        // Whether the loop broke or ran out, only a missing file stops the flow here.
        if (!File.Exists(file)) { FlashStatus("인수인계서가 안 만들어졌어요 — 그 탭 답을 봐 주세요"); return; }
        var body = File.ReadAllText(file).Trim();
        // Bodies longer than 12000 characters are cut, with a note giving the machine and the path
        // of the full file.
        if (body.Length > 12000) body = body[..12000] + $"\n…(뒤는 {Environment.MachineName} 의 {file})";
        var text = $"[인수인계] {Environment.MachineName} 의 '{src.Name}' 세션에서 넘어온 일이에요. 아래를 읽고 이어서 해 주세요.\n\n{body}";
        // 3) 보내요 — 같은 PC 면 대기열, 다른 PC 면 보물상자 심부름
        var (ok, msg) = await BossSendToWorkerAsync(to.Sid, to.Name, text, null, to.Host);
        // The log entry keeps the target's host and session id, plus the marker used for the
        // handoff text.
        BossLogAdd(new BossLogItem { Kind = "send", Text = "🤝 인수인계: " + src.Name + " → " + to.Name, To = to.Name, Pc = to.Pc, Host = to.Host, Sid = to.Sid, Marker = "[인수인계]", Ok = ok, Msg = msg });
        FlashStatus(ok ? $"🤝 '{src.Name}' → '{to.Name}' 인수인계를 넘겼어요" : "인수인계를 못 넘겼어요: " + msg);
    }

    /// <summary>보낼 곳을 고르는 창 — 이 PC 의 Claude 세션 + 이어진 PC(릴레이·이 PC 가 직접)의 세션.</summary>
    async Task<PickedSession?> PickSession(TabInfo exclude, string title)
    {
        // Host null marks a local session; the source tab and tabs that RvHostable rejects are
        // left out.
        var list = new List<PickedSession>();
        foreach (var t in _tabs.Where(x => RvHostable(x) && x != exclude && x.Agent == "claude"))
            list.Add(new PickedSession(null, "이 PC", t.SessionId, t.Name));
        FlashStatus("다른 PC 세션을 찾는 중…");
        // Any failure while looking up peers is ignored, so the picker still opens with the local
        // sessions.
        try
        {
            // Asks every peer for its sessions in parallel, skipping peers that return null and
            // sessions marked off.
            foreach (var (peer, sessions) in await Task.WhenAll((await RvIdentity.Peers(true)).Select(async p =>
            {
                var s = await RemoteConnectDialog.Ask(p.host, false);
                return (p, s);
            })))
            {
                if (sessions == null) continue;
                foreach (var s in sessions.Where(x => x.off != true))
                    list.Add(new PickedSession(peer.host, peer.name, s.sid, s.name));
            }
        }
        catch { }
        // Sc scales the pixel sizes for the display DPI.
        using var f = new Form
        {
            Text = title, StartPosition = FormStartPosition.CenterParent, Font = UiFontDpi(),
            MinimizeBox = false, MaximizeBox = false, ClientSize = new(Sc(460), Sc(420)),
            FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false,
        };
        var lv = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Bounds = new(Sc(12), Sc(12), Sc(436), Sc(350)) };
        lv.Columns.Add("PC", Sc(150)); lv.Columns.Add("세션", Sc(270));
        foreach (var s in list) lv.Items.Add(new ListViewItem(new[] { s.Pc, s.Name }) { Tag = s });
        var ok = new Button { Text = "넘기기", DialogResult = DialogResult.OK, Bounds = new(Sc(268), Sc(374), Sc(86), Sc(32)) };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Bounds = new(Sc(362), Sc(374), Sc(86), Sc(32)) };
        f.Controls.AddRange(new Control[] { lv, ok, cancel });
        f.AcceptButton = ok; f.CancelButton = cancel;
        // Double-clicking a row confirms the dialog the same way as the OK button.
        lv.DoubleClick += (_, _) => { if (lv.SelectedItems.Count > 0) { f.DialogResult = DialogResult.OK; f.Close(); } };
        if (lv.Items.Count > 0) lv.Items[0].Selected = true;
        FlashStatus("");
        // Returns the picked row only when the dialog ended with OK and a row is selected;
        // otherwise it returns null.
        return f.ShowDialog(this) == DialogResult.OK && lv.SelectedItems.Count > 0 ? lv.SelectedItems[0].Tag as PickedSession : null;
    }

    /// <summary>
    /// When preset is given, its editor opens as soon as the dialog is shown, and saving it adds a
    /// new job.
    /// </summary>
    void SchedDialog(SchedJob? preset = null)
    {
        using var f = new Form
        {
            Text = "⏰ 예약 작업 — 정한 때에 창 없이 Claude 가 한 번 하고 끝내요",
            StartPosition = FormStartPosition.CenterParent, Font = UiFontDpi(), MinimizeBox = false,
            ClientSize = new(Sc(760), Sc(440)), ShowInTaskbar = false,
        };
        var lv = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Bounds = new(Sc(12), Sc(12), Sc(736), Sc(366)) };
        lv.Columns.Add("이름", Sc(150)); lv.Columns.Add("언제", Sc(100)); lv.Columns.Add("다음", Sc(110)); lv.Columns.Add("마지막 결과", Sc(360));
        // Rebuilds the rows from the file, sorted by name; disabled jobs show a dash in place of
        // the next run time.
        void Reload()
        {
            lv.Items.Clear();
            foreach (var j in SchedLoad().OrderBy(x => x.Name))
                lv.Items.Add(new ListViewItem(new[] { j.Name, (j.Enabled ? "" : "꺼짐 · ") + SchedWhen(j),
                    j.Enabled ? FmtAgo(SchedNext(j)).Replace("전", "") : "—",
                    (j.LastRun == "" ? "아직 안 돌림" : (j.LastOk ? "✓ " : "✗ ") + FmtAgo(DateTime.TryParse(j.LastRun, out var d) ? d : null)) + " — " + j.LastMsg })
                { Tag = j });
        }
        // 버튼 — 추가 · 고치기 · 지우기 · 지금 돌리기 · 닫기
        void Btn(string text, int x, Action act)
        {
            var b = new Button { Text = text, Bounds = new(Sc(x), Sc(392), Sc(110), Sc(BrowserBarH)), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            // Every button runs its action and then reloads, so the list always shows what is in
            // the file.
            f.Controls.Add(b); b.Click += (_, _) => { act(); Reload(); };
        }
        // A new job is appended only if the editor was saved.
        Btn("＋ 추가", 12, () => { var j = SchedEdit(new SchedJob()); if (j != null) SchedSave(SchedLoad().Append(j).ToList()); });
        Btn("고치기", 128, () =>
        {
            if (lv.SelectedItems.Count == 0 || lv.SelectedItems[0].Tag is not SchedJob j) return;
            var n = SchedEdit(j); if (n == null) return;
            // Replaces the job by Id, or appends it if it vanished from the file while being
            // edited.
            var all = SchedLoad(); var at = all.FindIndex(x => x.Id == n.Id);
            if (at >= 0) all[at] = n; else all.Add(n);
            SchedSave(all);
        });
        Btn("지우기", 244, () =>
        {
            if (lv.SelectedItems.Count == 0 || lv.SelectedItems[0].Tag is not SchedJob j) return;
            if (MessageBox.Show($"'{j.Name}' 예약을 지울까요?", AppName, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // Deletes by Id only after the user confirms.
            SchedSave(SchedLoad().Where(x => x.Id != j.Id).ToList());
        });
        Btn("▶ 지금 돌리기", 360, () =>
        {
            if (lv.SelectedItems.Count == 0 || lv.SelectedItems[0].Tag is not SchedJob j) return;
            // Not awaited; SchedRun itself ignores an id that is already running.
            _ = SchedRun(j.Id);
            FlashStatus("'" + j.Name + "' 을(를) 불렀어요 — 끝나면 대장실 📜 기록에 남아요");
        });
        var close = new Button { Text = "닫기", DialogResult = DialogResult.Cancel, Bounds = new(Sc(638), Sc(392), Sc(110), Sc(BrowserBarH)), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        f.Controls.Add(close); f.CancelButton = close;
        f.Controls.Add(lv);
        // Double-click edits too, but only replaces a job whose Id is still in the file.
        lv.DoubleClick += (_, _) => { if (lv.SelectedItems.Count > 0 && lv.SelectedItems[0].Tag is SchedJob j) { if (SchedEdit(j) is { } n) { var all = SchedLoad(); var at = all.FindIndex(x => x.Id == n.Id); if (at >= 0) all[at] = n; SchedSave(all); Reload(); } } };
        Reload();
        if (preset != null) f.Shown += (_, _) => { if (SchedEdit(preset) is { } n) { SchedSave(SchedLoad().Append(n).ToList()); Reload(); } };
        f.ShowDialog(this);
    }

    /// <summary>예약 하나 고치기 대화창 — 이름 · 폴더(＂찾기＂) · 할 일(여러 줄, 스킬이면 /스킬이름) · 시각</summary>
    SchedJob? SchedEdit(SchedJob src)
    {
        // A JSON round-trip makes a separate copy, so cancelling leaves src untouched.
        var j = JsonSerializer.Deserialize<SchedJob>(JsonSerializer.Serialize(src))!;
        // A new job gets a 12-character id from a Guid formatted without hyphens.
        if (j.Id.Length == 0) j.Id = Guid.NewGuid().ToString("N")[..12];
        using var f = new Form
        {
            Text = "예약 작업", StartPosition = FormStartPosition.CenterParent, Font = UiFontDpi(),
            MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog,
            ClientSize = new(Sc(620), Sc(420)), ShowInTaskbar = false,
        };
        // y moves down by each row's height as controls are placed.
        int y = 14;
        // 이름
        f.Controls.Add(new Label { Text = "이름", Location = new(Sc(14), Sc(y + 5)), AutoSize = true });
        var name = new TextBox { Text = j.Name, Bounds = new(Sc(110), Sc(y), Sc(490), Sc(28)) };
        f.Controls.Add(name); y += 40;
        // 폴더
        f.Controls.Add(new Label { Text = "폴더", Location = new(Sc(14), Sc(y + 5)), AutoSize = true });
        var dir = new TextBox { Text = j.Dir, Bounds = new(Sc(110), Sc(y), Sc(420), Sc(28)) };
        var pick = new Button { Text = "찾기", Bounds = new(Sc(536), Sc(y - 1), Sc(64), Sc(30)) };
        f.Controls.Add(dir); f.Controls.Add(pick);
        pick.Click += (_, _) => { using var d = new FolderBrowserDialog { Description = "Claude 가 일할 폴더" }; if (d.ShowDialog() == DialogResult.OK) dir.Text = d.SelectedPath; };
        y += 40;
        // 할 일
        f.Controls.Add(new Label { Text = "할 일", Location = new(Sc(14), Sc(y + 5)), AutoSize = true });
        var pr = new TextBox { Text = j.Prompt, Multiline = true, ScrollBars = ScrollBars.Vertical, Bounds = new(Sc(110), Sc(y), Sc(490), Sc(140)) };
        f.Controls.Add(pr);
        f.Controls.Add(new Label { Text = "Claude 에게 줄 말 그대로. 스킬이 있으면 '/스킬이름' 한 줄이면 돼요. 사람에게 묻지 않고 끝까지 하게 적어 주세요.", ForeColor = Color.DimGray, Bounds = new(Sc(110), Sc(y + 144), Sc(490), Sc(40)) });
        y += 192;
        // 언제
        f.Controls.Add(new Label { Text = "언제", Location = new(Sc(14), Sc(y + 5)), AutoSize = true });
        var daily = new RadioButton { Text = "매일", Checked = j.Every != "hours", AutoSize = true, Location = new(Sc(110), Sc(y + 2)) };
        var at = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
            Bounds = new(Sc(176), Sc(y), Sc(80), Sc(28)), Value = DateTime.Today + (TimeSpan.TryParse(j.At, out var t0) ? t0 : TimeSpan.FromHours(9)) };
        var byHours = new RadioButton { Text = "몇 시간마다", Checked = j.Every == "hours", AutoSize = true, Location = new(Sc(290), Sc(y + 2)) };
        // Hours is clamped to 1–168, because setting NumericUpDown.Value outside its limits
        // throws.
        var hours = new NumericUpDown { Minimum = 1, Maximum = 168, Value = Math.Clamp(j.Hours, 1, 168), Bounds = new(Sc(410), Sc(y), Sc(64), Sc(28)) };
        f.Controls.AddRange(new Control[] { daily, at, byHours, hours });
        y += 40;
        // 모델 · 켜기
        f.Controls.Add(new Label { Text = "모델", Location = new(Sc(14), Sc(y + 5)), AutoSize = true });
        var model = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new(Sc(110), Sc(y), Sc(120), Sc(28)) };
        model.Items.AddRange(new object[] { "sonnet", "opus", "haiku" });
        // A model not in the list shows as sonnet.
        model.SelectedItem = model.Items.Contains(j.Model) ? j.Model : "sonnet";
        f.Controls.Add(model);
        var enabled = new CheckBox { Text = "켜기", Checked = j.Enabled, AutoSize = true, Location = new(Sc(250), Sc(y + 3)) };
        f.Controls.Add(enabled);
        // 저장 · 취소
        var ok = new Button { Text = "저장", DialogResult = DialogResult.OK, Bounds = new(Sc(420), Sc(376), Sc(86), Sc(32)) };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Bounds = new(Sc(514), Sc(376), Sc(86), Sc(32)) };
        f.Controls.AddRange(new Control[] { ok, cancel });
        // No AcceptButton, so pressing Enter in the multiline prompt box is not taken as Save.
        f.AcceptButton = null; f.CancelButton = cancel;
        // Setting DialogResult to None keeps the dialog open when a required field is blank.
        ok.Click += (_, _) =>
        {
            if (name.Text.Trim().Length == 0 || dir.Text.Trim().Length == 0 || pr.Text.Trim().Length == 0)
            { MessageBox.Show("이름·폴더·할 일을 채워 주세요", AppName); f.DialogResult = DialogResult.None; return; }
        };
        // Fields are copied back only on OK; cancel returns null.
        if (f.ShowDialog(this) != DialogResult.OK) return null;
        j.Name = name.Text.Trim(); j.Dir = dir.Text.Trim(); j.Prompt = pr.Text.Trim();
        j.Model = model.SelectedItem as string ?? "sonnet";
        // SchedNext treats any Every value other than "hours" as daily.
        j.Every = byHours.Checked ? "hours" : "daily";
        // At is stored as HH:mm, which SchedNext and this editor read back with TimeSpan.TryParse.
        j.At = at.Value.ToString("HH:mm"); j.Hours = (int)hours.Value;
        j.Enabled = enabled.Checked;
        return j;
    }
}
