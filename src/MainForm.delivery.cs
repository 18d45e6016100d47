/*
 * Delivers queued letters into agent terminal tabs and tracks whether each one was actually
 * submitted. MailDeliverTick acts only on the head letter of each tab's queue. Once the tab is
 * quiet, it either types that letter directly or, for Codex tabs on a ConPtySession, hands it to
 * the asynchronous CodexDeliver. CodexDeliver pastes the letter, re-reads the input box and
 * presses Enter only while the box still shows that letter. Letters not confirmed within 30 s move
 * to _mailUnconfirmed, where the conversation record is rechecked and CodexRecoverTick may press
 * Enter again up to CxMaxRecEnters times. _cxLastPaste, _cxPasteGen and _cxTabBusy are shared
 * between these paths, so a paste or Enter is abandoned when a key was pressed, the screen changed
 * or another paste happened after the box was read.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;

namespace memo_terminal;

sealed partial class MainForm
{
    /// <summary>
    /// True when the box has `ph` set and a non-empty `t0` without "[Pasted" that either has `s0`
    /// set or equals one of CxPlaceholders ignoring case; CodexBoxEmpty counts such a box as empty.
    /// </summary>
    internal static bool CodexPlaceholder(CxBox b)
        => b.ph && b.t0.Length > 0 && !b.t0.Contains("[Pasted")
           && (b.s0 || CxPlaceholders.Any(p => b.t0.Equals(p, StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Never empty while `f` is unset; otherwise empty when `t` is empty, when `st` is set and `t`
    /// has no "[Pasted" marker, or when CodexPlaceholder holds.
    /// </summary>
    internal static bool CodexBoxEmpty(CxBox b)
        => b.f && (b.t.Length == 0 || (b.st && !b.t.Contains("[Pasted")) || CodexPlaceholder(b));
    /// <summary>
    /// Keeps only letters, digits and '#', so spacing, wrapping and punctuation drawn differently
    /// on screen don't affect comparisons; "Hi, #12 go!" becomes "Hi#12go".
    /// </summary>
    static string MailNorm(string s)
        => new(s.Where(ch => char.IsLetterOrDigit(ch) || ch == '#').ToArray());
    /// <summary>
    /// Needs the tab's last paste entry to carry this id and the very same pty object; `pty` is
    /// typed object, so the comparison is by reference.
    /// </summary>
    bool CxIsLastPaste(TabInfo t, string id, object pty)
    {
        return _cxLastPaste.TryGetValue(t.Id, out var v) && v.Id == id && v.Pty == pty;
    }
    /// <summary>
    /// Stricter than CxIsLastPaste: the entry must hold this exact MailItem and pty, and the tab's
    /// last key press must be earlier than the paste's recorded tick.
    /// </summary>
    bool CxLastPasteIntact(TabInfo t, MailItem m, object pty)
    {
        return _cxLastPaste.TryGetValue(t.Id, out var v) && v.Item == m && v.Pty == pty && t.LastKeyTick < v.Tick;
    }
    /// <summary>
    /// Returns 0 when the tab has no paste entry; callers capture this before reading the box and
    /// compare it later to detect a paste made in between.
    /// </summary>
    long CxPasteGen(TabInfo t)
    {
        return _cxLastPaste.TryGetValue(t.Id, out var v) ? v.Gen : 0;
    }
    internal static bool BoxIsMail(CxBox b, string mailText) => BoxIsMail(b, mailText, true);
    /// <summary>
    /// Exact normalized match only: a box with `cu` or `cd` set is rejected even if its visible
    /// part matches.
    /// </summary>
    internal static bool BoxIsMailWhole(CxBox b, string mailText)
    {
        if (!b.f || CodexBoxEmpty(b) || b.cu || b.cd)
            return false;
        var a = MailNorm(b.t);
        return a.Length > 0 && a == MailNorm(mailText);
    }
    /// <summary>
    /// Tries three tests in order: an exact normalized match, then a visible tail of the letter,
    /// then, only when allowFold, a folded paste summary.
    /// </summary>
    internal static bool BoxIsMail(CxBox b, string mailText, bool allowFold)
    {
        if (!b.f || CodexBoxEmpty(b))
            return false;
        var a = MailNorm(b.t);
        var b2 = MailNorm(mailText);
        if (a.Length > 0 && a == b2)
            return true;
        // With only `cu` set, the box may show the letter's end: it must be a suffix of at least
        // min(len, max(40, len/4)) normalized chars, so 100 for a 400-char letter and the whole 30
        // for a 30-char one.
        if (b.cu && !b.cd && a.Length >= Math.Min(b2.Length, Math.Max(40, b2.Length / 4)) && b2.EndsWith(a, StringComparison.Ordinal))
            return true;
        var m = allowFold ? PastedFoldRe.Match(b.t) : Match.Empty;
        // Group 1 is a visible prefix of at most 8 chars and group 2 a count; a 1000-char trimmed
        // letter allows ±50, so prefix "ab" with count 990 gives 992 and matches.
        if (m.Success && int.TryParse(m.Groups[2].Value, out var n))
        {
            var pre = m.Groups[1].Value;
            if (pre.Length <= 8 && mailText.TrimStart().StartsWith(pre, StringComparison.Ordinal)
                && Math.Abs(pre.Length + n - mailText.Trim().Length) <= Math.Max(8, mailText.Trim().Length / 20))
                return true;
        }
        return false;
    }
    /// <summary>
    /// Catches a letter still being drawn: the box is a strict prefix of the letter or, with `cu`
    /// set, a strict substring anywhere in it; equal text is left to BoxIsMail.
    /// </summary>
    internal static bool BoxIsMailPart(CxBox b, string mailText)
    {
        if (!b.f || CodexBoxEmpty(b))
            return false;
        var a = MailNorm(b.t);
        var m = MailNorm(mailText);
        if (a.Length > 0 && a.Length < m.Length && m.StartsWith(a, StringComparison.Ordinal))
            return true;
        return b.cu && a.Length > 0 && a.Length < m.Length && m.Contains(a, StringComparison.Ordinal);
    }
    static bool BoxPastedOnly(CxBox b) => b.f && PastedOnlyRe.IsMatch(b.t);
    /// <summary>
    /// The first call for a letter only stamps the time; a call more than 600,000 ms later warns
    /// and stores -1, and the `since &gt; 0` test then blocks any repeat for that id.
    /// </summary>
    void CodexHeldLong(TabInfo t, MailItem m)
    {
        var now = Environment.TickCount64;
        if (!_cxHeldSince.TryGetValue(m.Id, out var since)) { _cxHeldSince[m.Id] = now; return; }
        if (since > 0 && now - since > 600_000)
        {
            _cxHeldSince[m.Id] = -1;
            BeginInvoke(new Action(() => FlashLong($"⚠ {t.Name}(Codex) 에 편지 #{m.Id} 를 10분째 못 넣고 있어요 — 입력칸을 확인해 주세요(pv.sh mailq)", 15000)));
            RoleLog($"코덱스 편지 #{m.Id}: 10분째 보류 — {t.Name}");
        }
    }
    /// <summary>
    /// Each tab queue moves by at most one step per pass, and only its head letter is touched, so
    /// letters to one tab go in order and never overlap.
    /// </summary>
    void MailDeliverTick(long now)
    {
        foreach (var (tid, list) in _mailQ.ToList())
        {
            var t = _tabs.FirstOrDefault(x => x.Id == tid);
            // Parked with an empty session id and name "?", so these letters stay visible for
            // review instead of being retried.
            if (t == null)
            { // 보낼 곳이 없음 — 다른 곳으로 보내지 않음
                foreach (var it in list)
                {
                    it.State = "unconfirmed";
                    it.Why = "받을 탭이 닫힘";
                    _mailUnconfirmed.Add(("", "?", it));
                }
                _mailQ.Remove(tid);
                MailSave();
                continue;
            }
            if (list.Count == 0) { _mailQ.Remove(tid); MailSave(); continue; }
            var m = list[0];
            if (m.State == "typing") continue; // 넣는 도중
            if (m.State == "sent")
            {
                var recFile = MailRecordFile(t);
                var hasRecord = recFile != null;
                var isSubmitted = recFile != null && RecordHasMail(recFile, m);
                // `hasRecord` is true when a record file exists. Without one, Codex counts as confirmed
                // once `MailSubmitId` holds this id, and other non-Claude agents count output seen
                // more than 1 s after sending.
                var confirmed = isSubmitted || (!hasRecord && t.Agent == "codex" && t.MailSubmitId == m.Id) // 코덱스: 입력칸이 비면 제출로 본다(확정은 기록으로)
                                || (!hasRecord && t.Agent != "claude" && t.Agent != "codex" && t.LastOutputTick > m.SentTick + 1000);
                // 제출을 기록에서 확인한 편지만 팀 전달 확인을 기다린다 — 앞 사람을 분실로 굳히지 않음
                if (confirmed && isSubmitted && !TeamLetterConfirmed(m.Tag!)) continue;
                // Confirmation removes the head and forwards its text; a record-confirmed letter
                // reaches this point only after TeamLetterConfirmed also holds.
                if (confirmed)
                {
                    list.RemoveAt(0);
                    if (list.Count == 0) _mailQ.Remove(tid);
                    MailSave();
                    ForwardDelivered(m.Text);
                    continue;
                }
                // Moving the letter to _mailUnconfirmed frees the head, so the next letter for
                // this tab can proceed while the record keeps being checked.
                if (now - m.SentTick >= 30_000)
                { // 제출을 기록으로 못 확인 — 다시 넣지 않고 기록을 계속 살핌
                    list.RemoveAt(0); if (list.Count == 0) _mailQ.Remove(tid);
                    m.State = "unconfirmed"; m.Why = "30초 안에 대화 기록에서 못 찾음";
                    _mailUnconfirmed.Add((t.SessionId, t.Name, m));
                    MailSave();
                    RoleLog($"편지 #{m.Id} 제출 확인 못 함: {t.Name} — 다시 넣지 않고 계속 살핌");
                    FlashLong($"⚠ {t.Name} 에 넣은 편지(#{m.Id})가 제출됐는지 아직 확인하지 못했어요 — 탭을 봐 주세요(pv.sh mailq)", 10000);
                }
                continue;
            }
            // — 넣기 직전 안전 점검 —
            if (!TeamTagValid(m.Tag!)) { list.RemoveAt(0); if (list.Count == 0) _mailQ.Remove(tid); MailSave(); RoleLog($"편지 #{m.Id}: 그 팀 일·단계가 이미 지나감({m.Tag}) → 안 넣고 뺌"); continue; }
            if (!t.HookSeen && t.Agent == "claude") { TrustNudge(t); continue; } // 새 폴더면 신뢰 화면부터
            if (RemoteState(t) != "idle") continue; // 폰에서 쓰는 중 — 멈출 때까지 기다림
            // Example: output at 10,000 ms holds delivery until 11,500 ms, and at 11,500 ms the
            // next check also needs the last key press at or before 3,500 ms.
            if (now - t.LastOutputTick < 1500) continue; // 그 탭이 바쁘거나 방금 멈춤 — 멈춘 뒤 조금 더 두고 넣음
            if (now - t.LastKeyTick < 8_000) continue; // 사람이 방금 타이핑함 — 섞이지 않게 사람이 칠 때까지 기다림
            if (!AgentAlive(t)) continue; // 세션 끝 — 넣지 않고 큐에 남김
            // _cxTabBusy admits one Codex delivery or recovery per tab; the head stays "typing",
            // so later passes skip it until CodexDeliver moves it to "sent" or back to "q".
            if (t.Agent == "codex" && t.Pty is ConPtySession)
            {
                if (_cxTabBusy.Add(t.Id))
                {
                    m.State = "typing"; MailSave(); // Codex 납품은 화면·입력칸을 확인하며 느리게 진행
                    CodexDeliver(t, m).ContinueWith(_ => BeginInvoke(new Action(() => _cxTabBusy.Remove(t.Id))));
                }
                continue;
            }
            // Claude·기타는 기존대로 즉시(여기까지 오면 화면이 멈춰 쉬는 중)
            // 목록 새로 고침과 납품 사이에 대상이 바뀌었을 수 있음 — 넣기 직전 한 번 더 확인
            if (!TeamLetterSendable(m, t)) { list.RemoveAt(0); if (list.Count == 0) _mailQ.Remove(tid); MailSave(); RoleLog("편지 #" + m.Id + ": 대상 탭이 그 팀 단계 담당이 아님 → 안 넣고 뺌"); continue; }
            // When typing fails, the letter keeps its state and passes through the same checks
            // again on a later pass.
            if (BossTypeInto(t, m.Text).Ok)
            {
                m.State = "sent"; m.SentTick = Environment.TickCount64; m.SentUtc = DateTime.UtcNow;
                MailSave();
            }
        }

        // — 확인 못 한 편지: 10초마다 기록을 다시 살핌 —
        if (now - _unconfLast > 10_000 && _mailUnconfirmed.Count > 0)
        {
            _unconfLast = now;
            CodexRecoverTick(); // 입력칸에 남은 Codex 편지에 Enter를 다시 누름(횟수 제한 있음)
            foreach (var x in _mailUnconfirmed.ToList())
            { // 10분 넘은 편지는 5분마다 살피고, 판단 못 할 상황이면 한 번만 더 본 뒤 사람이 보게 남김
                // An unset SentUtc never counts as expiring, so such entries are rechecked every
                // 10 s.
                var expiring = (DateTime.UtcNow - x.Item.SentUtc).TotalMinutes > 10 && x.Item.SentUtc != default;
                if (expiring && (_unconfRechecked.Contains(x.Item.Id)
                    || (_unconfNext.TryGetValue(x.Item.Id, out var u) && now < u))) continue; // 이미 한 번 더 봤거나 다음 살필 시각 전
                var t = _tabs.FirstOrDefault(y => y.SessionId == x.Sid);
                var (file, fatal) = t != null ? MailRecordFileEx(t, 0) : (null, false);
                if (t == null || file == null) continue; // 확인 자체를 아직 못 함
                // Only found == 1 is treated as submitted; a found 1 whose team letter is not yet
                // confirmed falls through to the expiring schedule.
                var found = RecordMailState(file, x.Item, expiring);
                if (found == 1 && TeamLetterConfirmed(x.Item.Tag)) // 늦게 제출됨 — 뒹구는 것이 아니라 제출했던 것이니 안 보낸 편지 칸에 들어가지 않음
                {
                    _mailUnconfirmed.Remove(x); _unconfNext.Remove(x.Item.Id); MailSave();
                    RoleLog("편지 #" + x.Item.Id + " 늦게 제출 확인: " + t.Name);
                    ForwardDelivered(x.Item.Text);
                }
                else if (expiring)
                {
                    if (found == 0 && fatal)
                        _unconfRechecked.Add(x.Item.Id); // 판단 못 할 상황이면 한 번만 더 살피고 사람이 보게 남김
                    else
                        _unconfNext[x.Item.Id] = now + 300_000; // 5분 뒤에 다시 살핌
                }
            }
        }
    }
    /// <summary>
    /// Returns null for a null or "null" script result and for any exception, including one from
    /// deserialization; callers read null as "screen not readable".
    /// </summary>
    async Task<CxBox?> ReadCodexBox(TabInfo t)
    {
        try { var s = await OnUiAsync(() => ExecJs(t, ReadBoxJs, 4000)); return s is null || s == "null" ? null : JsonSerializer.Deserialize<CxBox>(s); }
        catch { return null; }
    }
    /// <summary>
    /// pty, tick, outBefore and genBefore are captured before anything else; every later check
    /// compares against them and gives up on a key press, a pty change, a newer paste or fresh
    /// output.
    /// </summary>
    async Task CodexDeliver(TabInfo t, MailItem m)
    {
        var pty = t.Pty; var tick = Environment.TickCount64; var outBefore = t.LastOutputTick;
        var genBefore = CxPasteGen(t);
        var before = await ReadCodexBox(t);
        if (before == null || !before.f)
        {
            CxBack(before == null ? "화면을 못 읽음" : "입력칸이 안 보임(" + before.w + " — 로그인·확인 화면?)");
            CodexHeldLong(t, m); return;
        }
        // A different earlier letter still "sent" and still shown in the box is handled first: it
        // gets a recovery Enter if CxRecoverable allows, and this letter waits for its next turn
        // rather than being pasted on top.
        var stuck = await OnUiAsync(() =>
        {
            if (_cxLastPaste.TryGetValue(t.Id, out var v) && v.Id != m.Id && v.Item.State == "sent"
                && BoxIsMail(before, v.Item.Text, CxIsLastPaste(t, v.Id, v.Pty)))
                return Task.FromResult<MailItem?>(v.Item);
            return Task.FromResult<MailItem?>(null);
        });
        if (stuck != null)
        {
            if (!await OnUiAsync(() => Task.FromResult(CxRecoverable(t, stuck))))
            {
                CxBack("입력칸에 앞 편지 #" + stuck.Id + " 가 남아 있지만 다시 켠 뒤이거나 사람이 키를 눌러 손대지 않음 — 사람이 확인");
                CodexHeldLong(t, m); return;
            }
            await CodexRecoverEnter(t, stuck, pty, stuck.SentTick, outBefore, genBefore);
            CxBack("입력칸에 남은 앞 편지 #" + stuck.Id + " 를 먼저 제출");
            CodexHeldLong(t, m); return;
        }
        if (!CodexBoxEmpty(before))
        {
            CxBack("입력칸에 쓰던 글이 있음(사람이 쓰는 중일 수 있어 기다림)");
            CodexHeldLong(t, m); return;
        }
        // Set inside CxWriteIfIdle to this paste's generation and passed to CxFinalEnter.
        long myGen = 0;
        // This failure path skips CodexHeldLong, so a refused write doesn't start or advance the
        // 10-minute warning.
        if (!await OnUiAsync(CxWriteIfIdle))
        {
            CxBack("쓰기 실패 또는 사람이 입력 중(또는 그사이 다른 글이 들어감)");
            return;
        }
        // Re-stamps the paste tick after the write only if the entry is still this letter, pty and
        // generation, so a newer paste's entry is left untouched.
        await OnUiAsync(() => { if (_cxLastPaste.TryGetValue(t.Id, out var v) && v.Id == m.Id && v.Pty == pty && v.Gen == myGen) { _cxLastPaste[t.Id] = (v.Id, v.Pty, v.Gen, m, Environment.TickCount64); } return Task.FromResult(0); });
        var pressed = false;
        // At most five checks, after SettleDelayMs and then 1, 1.4, 2 and 3 s. An empty box
        // counts as submitted only after one of our Enters.
        foreach (var w in new[] { SettleDelayMs, 1000, 1400, 2000, 3000 })
        {
            await Task.Delay(w);
            // Returns here and at the other early exits leave the letter "sent", so
            // MailDeliverTick's 30 s timeout takes over from there.
            if (t.Pty != pty || t.LastKeyTick >= tick) return;
            // Read before the box, so output that arrives after this read makes the values passed
            // to CxFinalEnter stale.
            var outTick = t.LastOutputTick;
            var box = await ReadCodexBox(t);
            if (box is null || !box.f) return;  // 화면을 못 읽으면 마지막에 눌렀는지 못 믿으니 추정하지 않음(어느 쪽이든 보고하지 않음)
            if (CodexBoxEmpty(box))
            {
                if (pressed) { await OnUiAsync(CxFinish); return; }   // 앞 회차의 Enter가 제출함
                // An empty box before any Enter of ours proves nothing, so the next check looks
                // again.
                continue;
            }
            // 끊기거나 버벅여 입력칸에 편지가 아직 다 안 그려진 상태 — 그대로 Enter 하면 그 앞쪽이 메모로 남음
            if (!BoxIsMail(box, m.Text, CxIsLastPaste(t, m.Id, pty)) && BoxIsMailPart(box, m.Text))
            {
                RoleLog($"코덱스 편지 #{m.Id}: 입력칸에 편지가 아직 다 안 그려짐 — 기다림({t.Name})");
                continue;
            }
            if (!BoxIsMail(box, m.Text, CxIsLastPaste(t, m.Id, pty)))
            {
                var boxN = MailNorm(box.t); var texN = MailNorm(m.Text);
                RoleLog($"코덱스 편지 #{m.Id}: 입력칸 글이 편지와 달라 Enter 안 누름 — {t.Name} · 칸 {boxN.Length}자 [{LogSnippet(boxN, false)} | {LogSnippet(boxN, true)}] 위잘림={box.cu} 아래잘림={box.cd} · 편지 {texN.Length}자 [{LogSnippet(texN, false)} | {LogSnippet(texN, true)}]");
                return;
            }
            // The Enter is pressed on the UI thread; from then on, an empty box on a later check
            // counts as submission.
            var ok = await OnUiAsync(() => CxFinalEnter(t, m, pty, tick, outTick, genBefore, myGen));
            if (!ok) { RoleLog("코덱스 편지 #" + m.Id + ": Enter 안 누름(상한·사람 입력·쓰기 실패) — " + t.Name); return; }
            pressed = true;
        }

        // 넣지 못함 — 편지는 대기열로 돌아가 다음 차례에 다시(이유는 상세에 보임)
        void CxBack(string why)
        {
            // Only a letter still "typing" returns to "q"; once CxWriteIfIdle has marked it "sent"
            // its state is kept, but the reason is still logged.
            void Back()
            {
                if (m.State == "typing") { m.State = "q"; m.Why = why; MailSave(); }
                RoleLog($"코덱스 편지 #{m.Id}: 안 넣음 — {why} ({t.Name})");
            }
            // Marshals to the UI thread when called after an await off that thread; exceptions
            // from BeginInvoke are swallowed.
            if (InvokeRequired) { try { BeginInvoke(new Action(Back)); } catch { } }
            else Back();
        }
        // 입력칸이 빈 채 그대로일 때만 글을 붙여 넣는다(괄호 붙여넣기) — 붙여넣기 차례(myGen)를 새로 받는다
        Task<bool> CxWriteIfIdle()
        {
            // Output that changed since the start but has been quiet for 1.5 s or more still
            // passes; `&&` binds tighter than `||` here.
            if (t.Pty != pty || t.LastKeyTick >= tick || CxPasteGen(t) != genBefore || t.LastOutputTick != outBefore && Environment.TickCount64 - t.LastOutputTick < 1500)
                return Task.FromResult(false);
            myGen = ++_cxPasteGen;
            // The generation and entry are recorded before the write, so checks running on the UI
            // thread already see this paste.
            _cxLastPaste[t.Id] = (m.Id, pty!, myGen, m, Environment.TickCount64);
            // Bracketed-paste markers ESC[200~ and ESC[201~, with CRLF turned into LF, make
            // embedded newlines arrive as pasted text rather than as Enter presses.
            var data = System.Text.Encoding.UTF8.GetBytes("\x1b[200~" + m.Text.Replace("\r\n", "\n") + "\x1b[201~");
            if (!PtyTryWrite(pty, data)) return Task.FromResult(false);
            // 붙여 넣은 뒤로는 sent — 기록에서 제출을 확인하고, 30초 넘게 못 찾으면 미확인에서 Enter 를 다시 눌러 본다
            m.SentPty = pty; m.SentTick = Environment.TickCount64; m.SentUtc = DateTime.UtcNow;
            if (m.State == "typing") { m.State = "sent"; MailSave(); }
            return Task.FromResult(true);
        }
        // 우리 Enter 뒤 입력칸이 빔 — 제출로 보고 대기열의 확인(기록)으로 넘긴다
        Task<int> CxFinish()
        {
            // MailDeliverTick accepts MailSubmitId as confirmation only while the tab has no
            // record file.
            t.MailSubmitId = m.Id;
            RoleLog($"코덱스 편지 #{m.Id}: Enter 뒤 입력칸 빔 → 제출로 봄({t.Name})");
            return Task.FromResult(0);
        }
    }
    /// <summary>
    /// Requires that the letter was pasted into the tab's current pty and that no key was pressed
    /// after that paste.
    /// </summary>
    bool CxRecoverable(TabInfo t, MailItem x)
        => x.SentTick > 0 && x.SentPty != null && x.SentPty == t.Pty && t.LastKeyTick < x.SentTick;
    /// <summary>
    /// Final gate for a recovery Enter, checked in order: the Enter limit, pty and key presses
    /// since tick, paste generation and output since the box was read, whether the letter is still
    /// queued as "sent" or unconfirmed, and whether the team stage still accepts it.
    /// </summary>
    bool CxClaimEnter(TabInfo t, MailItem x, ITermPty pty, long tick, long outTick, long readGen)
    {
        if (x.RecEnters >= CxMaxRecEnters || t.Pty != pty || t.LastKeyTick >= tick)
            return false;
        if (CxPasteGen(t) != readGen)
        {
            RoleLog($"코덱스 편지 #{x.Id}: 입력칸을 읽은 뒤 다른 글이 들어가 Enter 보류");
            return false;
        }
        if (t.LastOutputTick != outTick)
        {
            RoleLog($"코덱스 편지 #{x.Id}: 입력칸을 읽은 뒤 화면이 바뀌어 Enter 보류");
            return false;
        }
        // The letter may sit anywhere in the tab's queue, not only at its head.
        var sending = x.State == "sent" && _mailQ.TryGetValue(t.Id, out var q) && q.Contains(x);
        var unconf = _mailUnconfirmed.Any(u => u.Item == x);
        if (!(sending || unconf))
            return false;
        if (!TeamLetterSendable(x, t))
        {
            RoleLog($"코덱스 편지 #{x.Id}: 팀 일·단계가 바뀌었거나 대상 탭이 아님({x.Tag}) → Enter 안 누름");
            return false;
        }
        // The count is saved before the CR is written and rolled back if saving fails, so the
        // stored count is never below the Enters actually written.
        x.RecEnters++;
        if (!MailSave())
        {
            x.RecEnters--;
            RoleLog($"코덱스 편지 #{x.Id}: Enter 횟수를 디스크에 못 적어 Enter 안 누름(보류)");
            return false;
        }
        return PtyTryWrite(pty, "\r"u8.ToArray());
    }
    async Task<bool> CodexRecoverEnter(TabInfo t, MailItem x, ITermPty pty, long tick, long outTick, long readGen)
    {
        if (x.RecEnters >= CxMaxRecEnters)
        {
            // The Why set below contains "Enter 두 번", so its presence limits the warning and log
            // to one per letter.
            if (!x.Why.Contains("Enter 두 번"))
            {
                // 보류 이유는 라이브 상세·저장 상세에 항상 보임, 같은 보류에는 알림·기록도 한 번만
                await OnUiAsync(() => { x.Why = $"입력칸에 남아 Enter 두 번에도 안 들어감 — {t.Name} 탭을 직접 봐 주세요"; MailSave(); return Task.FromResult(0); });
                BeginInvoke(new Action(() => FlashLong($"⚠ {t.Name}(Codex) 입력칸에 편지 #{x.Id} 가 남아 있어요 — Enter 두 번에도 안 들어가 그만뒀어요. 직접 봐 주세요", 15000)));
                RoleLog($"코덱스 편지 #{x.Id}: 남은 편지 Enter 2번 뒤에도 그대로 — 알림 후 손 뗌({t.Name})");
            }
            return false;
        }
        var ent = await OnUiAsync(() => Task.FromResult(CxRecoverable(t, x) && CxClaimEnter(t, x, pty, tick, outTick, readGen)));
        RoleLog($"코덱스 편지 #{x.Id}: 입력칸에 남아 Enter({x.RecEnters}/2){(ent ? "" : " 안 누름")} — {t.Name}");
        if (!ent)
            return false;
        // Waits 1.5 s and re-reads the box; an empty box sets MailSubmitId, but final confirmation
        // is still left to the record.
        await Task.Delay(1500);
        var b2 = await ReadCodexBox(t);
        if (b2 != null && CodexBoxEmpty(b2))
        {
            await OnUiAsync(() => { t.MailSubmitId = x.Id; return Task.FromResult(0); });
            RoleLog($"코덱스 편지 #{x.Id}: Enter 뒤 입력칸 빔 → 제출로 봄({t.Name}, 확정은 대화 기록으로)");
            return true;
        }
        return false;
    }
    /// <summary>
    /// Starts at most one background recovery per eligible Codex tab, and only for unconfirmed
    /// letters pasted on the current pty within the last 30 minutes.
    /// </summary>
    void CodexRecoverTick()
    {
        foreach (var (sid, _, x) in _mailUnconfirmed.ToList())
        {
            var t = _tabs.FirstOrDefault(y => y.SessionId == sid);
            if (t == null || t.Agent != "codex" || t.Pty is not ConPtySession || !CxRecoverable(t, x))
                continue;
            if (x.RecEnters >= CxMaxRecEnters && x.Why.Contains("Enter 두 번"))
                continue;
            if ((DateTime.UtcNow - x.SentUtc).TotalMinutes > 30 || RemoteState(t) != "idle" || Environment.TickCount64 - t.LastOutputTick < 1500)
                continue;
            // A tab with a letter "typing" or "sent" in its queue is left alone, so recovery never
            // presses Enter during an active delivery.
            if (_mailQ.TryGetValue(t.Id, out var q) && q.Any(m => m.State is "typing" or "sent"))
                continue;
            if (!_cxTabBusy.Add(t.Id))
                continue;
            // tick is the letter's SentTick, so any key press after the paste blocks the Enter;
            // the output tick and paste generation are read when the task starts.
            var pty = t.Pty!; var tick = x.SentTick;
            _ = Task.Run(async () => { try { await CodexRecoverEnter(t, x, pty, tick, t.LastOutputTick, CxPasteGen(t)); } finally { BeginInvoke(new Action(() => _cxTabBusy.Remove(t.Id))); } });
        }
    }
    /// <summary>
    /// Each Key may release 30 letters per rolling hour: timestamps older than 3,600,000 ms are
    /// dropped, and a key that still has 30 waits.
    /// </summary>
    void MailLaterTick(long now)
    {
        if (_mailLater.Count == 0) return;
        foreach (var l in _mailLater.ToList())
        {
            if (_mailRate.TryGetValue(l.Key, out var hist))
            { hist.RemoveAll(x => now - x > 3_600_000); if (hist.Count >= 30) continue; }
            // The slot is counted before sending, so a letter re-added after a missing tab or a
            // remote failure has still used one.
            if (!_mailLater.Remove(l)) continue;
            if (!_mailRate.TryGetValue(l.Key, out var hist2)) _mailRate[l.Key] = hist2 = new();
            hist2.Add(now); MailSave();
            if (l.Kind == "local")
            {
                var t = _tabs.FirstOrDefault(x => x.SessionId == l.TabSid);
                if (t == null) { l.LastErr = "받을 탭(세션 GUID)이 없음 — 기다림"; _mailLater.Add(l); MailSave(); continue; }
                MailEnqueue(t, BossWithPhotos(l.Body, l.Photos), l.Id, "");
                MailNote(l.Id, l.From, t.Name, null, l.Text);
            }
            else
            {
                // Runs on the thread pool; the result is applied on the UI thread, and a failed
                // letter returns to _mailLater with its error message.
                _ = Task.Run(async () =>
                {
                    var (ok, msg) = await RemoteConnectDialog.Command(l.Host, l.RSid, l.Name, l.Body, true, null, images: BossPhotoPayload(l.Photos));
                    BeginInvoke(new Action(() =>
                    {
                        if (ok) MailNote(l.Id, l.From, l.Name, l.Host, l.Text);
                        else { l.LastErr = msg; _mailLater.Add(l); MailSave(); }
                    }));
                });
            }
        }
    }
    string MailQueueJson()
    {
        var now = Environment.TickCount64;
        var sending = _mailQ.SelectMany(kv =>
        {
            var t = _tabs.FirstOrDefault(x => x.Id == kv.Key);
            return kv.Value.Select(m => new { to = t?.Name ?? "?", id = m.Id, state = m.State, ago = m.State == "sent" ? (now - m.SentTick) / 1000 : 0, text = MailqText(m.Text) });
        }).ToList();
        var unconf = _mailUnconfirmed.Select(x => new { to = x.Name, id = x.Item.Id, why = x.Item.Why, at = x.Item.SentUtc, text = MailqText(x.Item.Text) }).ToList();
        var later = _mailLater.Select(l =>
        {
            // Time until the oldest counted release leaves the hour window: oldest 50 min ago
            // gives 600,000 ms, reported as 10 minutes; under 30 releases gives 0.
            var wait = _mailRate.TryGetValue(l.Key, out var h) && h.Count >= 30 ? Math.Max(0, 3_600_000 - (now - h.Min())) : 0;
            return new { to = l.Name, id = l.Id, from = l.From, mins = (int)Math.Ceiling(wait / 60000.0), err = l.LastErr, text = MailqText(l.Text) };
        }).ToList();
        return Json(new { ok = true, sending, unconfirmed = unconf, later });
    }
}
