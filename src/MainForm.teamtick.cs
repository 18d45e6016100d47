/*
 * Sends team progress reports, checks stage work after a restart, and advances, stops, pairs and
 * lists team jobs. TeamTick is the periodic driver: every 5 seconds it loads job records once,
 * reconciles stage letters, auto-pairs tabs, watches each running job's stage file and age,
 * releases held tabs, and retries unsent reports every minute. Reports queue in each job's Outbox
 * and leave it only through TeamFlush, strictly in order. Job state is saved to job.json after
 * each change, and the status and stop commands answer as JSON or text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace memo_terminal
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Runs not awaited from TeamTick, so each job has at most one flush at a time. Sends the
        /// oldest report first and removes it only after a confirmed ok. On the first failure it
        /// stops, so later reports wait behind it for the next retry.
        /// </summary>
        private async System.Threading.Tasks.Task TeamFlush(TeamJob j)
        {
            // HashSet.Add returns false when the id is already present, meaning a flush for this
            // job is still running. The finally block frees the id even if a send throws.
            if (j.Outbox.Count == 0 || !_teamFlushing.Add(j.Id)) return;
            try
            {
                while (j.Outbox.Count > 0)
                {
                    var (key, msg) = TeamOutSplit(j, 0);
                    string to = j.ReportTo;
                    var boss = to.StartsWith("사장님");
                    // A reply that is not JSON, or has no true "ok", leaves ok false and counts as
                    // a failure.
                    bool ok = false; string replyMsg = "";
                    if (!boss && MailKnown(key, to))
                    {
                        // 받은편지함에 이미 있으면 다시 보내지 않고(편지 개수 부풀림) 성공으로 넘긴다.
                        ok = true;
                        RoleLog($"팀 {j.Team} 일 {j.Id}: 보고 #{key} 는 이미 넘어가 있음 — 다시 안 보냄");
                    }
                    else
                    {
                        string r = boss ? await PvNotify(null, msg, false)
                                        : await PvMail(null, to, msg, "팀:" + j.Team, null, key);
                        try
                        {
                            using var d = JsonDocument.Parse(r);
                            ok = d.RootElement.TryGetProperty("ok", out var e) && e.ValueKind == JsonValueKind.True;
                            replyMsg = d.RootElement.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : "";
                        }
                        catch { }
                        // Boss reports are also shown on screen, cut to 120 characters, so a
                        // 200-character report shows its first 120 characters plus "…".
                        if (boss) FlashLong(msg.Length > 120 ? msg.Substring(0, 120) + "…" : msg, 15000);
                    }
                    if (!ok)
                    {
                        // Failure keeps the report at the head of Outbox, and OutErr keeps the
                        // reason for the status views.
                        j.OutErr = $"{DateTime.Now:HH:mm} {to} 에게 못 보냄: {replyMsg}";
                        TeamJobSave(j);
                        RoleLog($"팀 {j.Team} 일 {j.Id}: 보고 못 보냄 — {replyMsg}");
                        return;
                    }
                    // The report is removed and saved before the next pass, so a crash after a
                    // send cannot resend that report on reload.
                    j.Outbox.RemoveAt(0); j.OutErr = "";
                    TeamJobSave(j);
                }
            }
            finally { _teamFlushing.Remove(j.Id); }
        }

        /// <summary>
        /// Repeats on every tick until no job is left pending, then sets _teamReconciled and stops.
        /// It checks whether each running job's current stage letter reached its tab's record.
        /// Found means mark LetterOk; absent means resend the stage; unknown means wait up to 3
        /// minutes, then leave a note for a person.
        /// </summary>
        private void TeamReconcile()
        {
            if (_teamReconciled || !_mailLoaded) return;
            // The 3-minute grace is counted from the first reconcile attempt, not from each job's
            // start.
            if (_teamReconStart == 0) _teamReconStart = Environment.TickCount64;
            bool pending = false;
            foreach (var j in _teamJobs.Where(Running).ToList())
            {
                var stageKey = TeamKey(j);
                // Skipped when the letter is still queued or this stage was already confirmed.
                if (TeamLetterQueued(stageKey) || j.LetterOk == stageKey) continue;
                var t = TeamTab(j.Stage == "work" ? j.WorkSid : j.ReviewSid);
                if (t == null) continue;
                var item = new MailItem { Id = TeamMailId(j), Text = "#" + TeamMailId(j) };
                // A codex job gets a second look: heldAt is when its first "absent" answer came,
                // and it is passed on so the record lookup can use it.
                long knownEnd = _teamReconAsk.TryGetValue(j.Id, out var heldAt) ? heldAt : 0;
                var (stage, saw) = MailRecordFileEx(t, knownEnd);
                if (stage == null || !File.Exists(stage))
                {
                    if (Environment.TickCount64 - _teamReconStart < 180_000) { pending = true; continue; }
                    // 3분이 지나도 기록을 못 찾으면 다시 보내지 않고 사람이 보도록 알려만 둔다.
                    if (!j.Note.Contains("확인 못 함"))
                    {
                        j.Note = $"다시 켠 뒤 {TeamStageWord(j)} 편지가 들어갔는지 확인 못 함 — {t.Name} 탭을 보고 필요하면 team-stop 뒤 다시";
                        TeamJobSave(j);
                        FlashLong("팀 " + j.Team + ": " + j.Note, 15000);
                    }
                    continue;
                }
                int s = RecordMailState(stage, item, true);
                // "Absent" is trusted only when the lookup reports it saw the record, otherwise
                // the case counts as unreadable, so an unread record never causes a resend.
                if (s == 0 && !saw) s = -1;
                if (s == 1) { j.LetterOk = stageKey; TeamJobSave(j); _teamReconAsk.Remove(j.Id); continue; }
                // A first "absent" for a codex tab is not acted on yet. The time is noted and the
                // job stays pending for one more pass.
                if (s == 0 && t.Agent == "codex" && knownEnd == 0)
                {
                    _teamReconAsk[j.Id] = Environment.TickCount64;
                    pending = true;
                    continue;
                }
                if (s < 0)
                {
                    if (Environment.TickCount64 - _teamReconStart < 180_000) { pending = true; continue; }
                    // The substring check makes the note and its flash appear only once per job.
                    if (!j.Note.Contains("확인 못 함"))
                    {
                        j.Note = $"다시 켠 뒤 {TeamStageWord(j)} 편지가 들어갔는지 확인 못 함(기록을 못 읽음) — {t.Name} 탭을 보고 필요하면 team-stop 뒤 다시";
                        TeamJobSave(j);
                        FlashLong("팀 " + j.Team + ": " + j.Note, 15000);
                    }
                    continue;
                }
                // Only here, with the letter known to be absent, is the stage letter sent again.
                _teamReconAsk.Remove(j.Id);
                RoleLog($"팀 {j.Team} 일 {j.Id}: 다시 켜 보니 {TeamStageWord(j)} 편지가 기록에 없음" +
                    (knownEnd > 0 ? "(새로 찾은 기록으로 한 번 더 확인)" : "") + " → 다시 넣음");
                TeamSendStage(j);
            }
            _teamReconciled = !pending;
        }

        /// <summary>
        /// now is a millisecond tick. Calls closer than 5 seconds to the last run return at once.
        /// </summary>
        private void TeamTick(long now)
        {
            if (now - _teamTickLast < 5000) return;
            _teamTickLast = now;
            TeamLoadJobs(); TeamReconcile(); TeamPurgeStopped();
            TeamAutoPair(); // 같은 이름의 클로드·코덱스 탭 한 짝은 팀으로 묶는다
            foreach (var j in _teamJobs.Where(Running).ToList())
            {
                var t = TeamTab(j.Stage == "work" ? j.WorkSid : j.ReviewSid);
                if (t == null) { TeamStop(j, (j.Stage == "work" ? "작업" : "검토") + " 탭이 닫힘", true); continue; }
                // letterMaybe: not confirmed, but no queued mail carries this stage's tag, so the
                // letter may have gone out.
                var f = TeamStageFile(j); bool letterOk = j.LetterOk == TeamKey(j);
                bool letterMaybe = !letterOk && !_mailQ.Values.Any(q => q.Any(m => m.Tag == TeamKey(j)));
                // The stage file must be newer than the stage start, unchanged for more than 20
                // seconds, and its tab idle, so a file still being written is not read as
                // finished.
                if ((letterOk || letterMaybe) && File.Exists(f) && File.GetLastWriteTimeUtc(f) > j.StageUtc
                    && (DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalSeconds > 20
                    && RemoteState(t) == "idle")
                {
                    var (done, res) = TeamReadStage(f, j.Stage == "review");
                    // A "done" file whose verdict is "unknown" does not advance, and the note is
                    // set once because of the substring check.
                    if (done && res != "unknown") { RoleLog($"팀 {j.Team} 일 {j.Id}: team-done 없이 {Path.GetFileName(f)} 확인" + (letterOk ? "" : "(편지 제출은 확인 못 했지만 단계 파일이 다 됨)") + " → 다음 단계"); TeamAdvance(j, res); continue; }
                    else if (done && res == "unknown" && !j.Note.Contains("판정 불명")) { j.Note = "판정 불명: " + Path.GetFileName(f) + " 첫 줄이 '통과'·'지적 N건' 이 아님"; TeamJobSave(j); FlashLong("팀 " + j.Team + ": " + j.Note, 8000); }
                }
                // Late is set once per stage. The report key joins round and stage, for example
                // "late2review", so each stage gets its own reminder.
                if (!j.Late && (DateTime.UtcNow - j.StageUtc).TotalMinutes > 40)
                {
                    j.Late = true;
                    TeamOut(j, "late" + j.Round + j.Stage, $"[팀 {j.Team} · 일 {j.Id}] {TeamStageWord(j)} 가 40분째 안 끝났어요({t.Name}, 지금 {RemoteState(t)}{(letterOk ? "" : ", 편지 제출 확인 못 함")}). 계속 기다리거나 pv.sh team-stop {j.Id} 로 멈추세요. 파일: {j.Dir}");
                    TeamJobSave(j); TeamFlush(j);
                }
            }
            // 멈춘 일의 탭이 쉬면 다른 일에 다시 쓸 수 있게 푼다(3시간 지나면 강제로 푼다 — 끝낼 줄 모르는 탭에 평생 묶이지 않게).
            foreach (var j in _teamJobs.Where(j => j.Hold).ToList())
            {
                var pre = j.Id + "|";
                if (_mailQ.Values.Any(q => q.Any(m => m.Tag.StartsWith(pre, StringComparison.Ordinal)))
                    || new[] { TeamTab(j.WorkSid), TeamTab(j.ReviewSid) }.Any(x => x != null && RemoteState(x) != "idle")) { if ((DateTime.UtcNow - j.HoldUtc).TotalHours <= 3) continue; }
                j.Hold = false; TeamJobSave(j);
                RoleLog($"팀 {j.Team} 일 {j.Id}: 멈춘 일의 탭이 쉼 → 다른 일에 써도 됨");
            }
            // 못 보낸 보고는 1분마다 다시 보낸다.
            if (now - _teamOutLast > 60000)
            {
                _teamOutLast = now;
                foreach (var j in _teamJobs.Where(j => j.Outbox.Count > 0).ToList()) TeamFlush(j);
            }
        }

        // ---------------------------------------------------------------- 일 기록
        private void TeamLoadJobs()
        {
            if (_teamJobsLoaded) return;
            _teamJobsLoaded = true;
            try
            {
                if (!Directory.Exists(TeamRoot)) return;
                // The trailing separator makes the prefix check reject sibling folders whose names
                // only start like TeamRoot. It also means a job.json sitting directly in TeamRoot
                // is skipped, and only those in subfolders load.
                var root = Path.GetFullPath(TeamRoot) + Path.DirectorySeparatorChar;
                foreach (var file in Directory.EnumerateFiles(TeamRoot, "job.json", SearchOption.AllDirectories))
                {
                    try
                    {
                        var job = JsonSerializer.Deserialize<TeamJob>(File.ReadAllText(file), TeamJsonOpt);
                        var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? "";
                        if (job == null || job.Id.Length == 0 || !dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                        job.Dir = dir;
                        _teamJobs.Add(job);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only a running job matches. A false result from TeamStop means the record was not saved,
        /// and that is reported as a failure.
        /// </summary>
        private string TeamStopCmd(string id)
        {
            TeamLoadJobs();
            var j = _teamJobs.FirstOrDefault(x => x.Id == id.Trim() && Running(x));
            if (j == null) return Json(new { ok = false, msg = "하는 중인 일 " + id + " 가 없어요" });
            if (!TeamStop(j, "사람이 멈춤", false)) return Json(new { ok = false, msg = "일 기록(job.json)을 저장하지 못해 멈추지 못했어요 — 다시 해 주세요" });
            return Json(new { ok = true, msg = ("일 " + id + " 를 멈췄어요. " + j.Note).Trim() });
        }

        /// <summary>
        /// Lists each team for the boss view, using the live tab's session and name when the tab is
        /// open and the stored values when it is not. The job shown is the newest running one by
        /// start time.
        /// </summary>
        private object[] BossTeams()
        {
            TeamLoadJobs();
            return Teams().Select(d =>
            {
                var w = TeamTab(d.WorkSid);
                var r = TeamTab(d.ReviewSid);
                var job = _teamJobs.Where(x => Running(x) && x.Team.Equals(d.Name, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(x => x.StartUtc).FirstOrDefault();
                return (object)new
                {
                    name = d.Name,
                    workSid = w?.SessionId ?? d.WorkSid,
                    workName = w?.Name ?? d.WorkName,
                    workAgent = d.WorkAgent,
                    workOpen = w != null,
                    reviewSid = r?.SessionId ?? d.ReviewSid,
                    reviewName = r?.Name ?? d.ReviewName,
                    reviewAgent = d.ReviewAgent,
                    reviewOpen = r != null,
                    reportTo = TeamReportLabel(d.ReportTo),
                    stage = job == null ? "" : TeamStageWord(job),
                    job = job?.Id ?? ""
                };
            }).ToArray();
        }

        // ─── 자동 팀
        private static string TeamAutoSkipFile => Path.Combine(CmdRoot, "teams_autoskip.json");
        /// <summary>
        /// Loaded once and cached. A missing or unreadable file gives an empty set, so nothing is
        /// skipped.
        /// </summary>
        private HashSet<string> TeamAutoSkip()
        {
            if (_teamAutoSkip != null) return _teamAutoSkip;
            try { _teamAutoSkip = File.Exists(TeamAutoSkipFile) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(TeamAutoSkipFile)) ?? new() : new(); }
            catch { _teamAutoSkip = new(); }
            return _teamAutoSkip;
        }

        /// <summary>
        /// Keys are "workSid|reviewSid". The file is written only when the key is new, and write
        /// errors are ignored.
        /// </summary>
        private void TeamAutoSkipAdd(string wsid, string rsid)
        {
            if (!TeamAutoSkip().Add(wsid + "|" + rsid)) return;
            try { Directory.CreateDirectory(CmdRoot); File.WriteAllText(TeamAutoSkipFile, JsonSerializer.Serialize(_teamAutoSkip)); } catch { }
        }

        // 팀에 속하지 않은 같은 이름의 클로드 탭과 코덱스 탭이 한 개씩 있으면, 다른 설정은 묻지 않고
        // 기본값 그대로 묶는다. 같은 이름(대소문자 무시)의 팀이 이미 있으면 건너뛴다(사용자
        // 확인 메시지는 없음).
        private void TeamAutoPair()
        {
            // Uses its own 5-second gate, separate from the TeamTick gate.
            var now = Environment.TickCount64;
            if (now < _teamAutoNext) return;
            _teamAutoNext = now + 5000;
            var teams = Teams();
            // A tab also counts as in a team when one of its previous session ids is a team
            // member, so a tab whose session changed is not paired again.
            bool InTeam(TabInfo t) => teams.Any(d => d.WorkSid == t.SessionId || d.ReviewSid == t.SessionId
                || t.PrevSessionIds.Contains(d.WorkSid) || t.PrevSessionIds.Contains(d.ReviewSid));
            foreach (var grp in _tabs.Where(t => RvHostable(t) && t.Pty != null && t.SessionId.Length > 0
                && !IsRoleTab(t) && RealAgentOf(t) is "claude" or "codex")
                .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                var claudes = grp.Where(t => RealAgentOf(t) == "claude").ToList();
                var codexes = grp.Where(t => RealAgentOf(t) == "codex").ToList();
                // Pairs only when the name has exactly one claude and one codex tab. Two claude
                // tabs under one name, for example, means no pairing.
                if (claudes.Count != 1 || codexes.Count != 1) continue;
                var claude = claudes[0]; var codex = codexes[0];
                if (InTeam(claude) || InTeam(codex)) continue;
                // 해체한 짝은 다시 묶지 않는다
                if (TeamAutoSkip().Contains(claude.SessionId + "|" + codex.SessionId)) continue;
                var name = SwitcherLabel(claude.Name);
                if (!TeamNameOk(name)) continue;
                if (teams.Any(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                // Success is judged by the JSON text containing "ok":true.
                if (!TeamSet(name, claude, codex, "", true).Contains("\"ok\":true")) continue;
                RoleLog($"팀 자동 묶음: {name} = {claude.Name}(클로드) + {codex.Name}(코덱스)");
                FlashStatus($"🤝 '{claude.Name}' 클로드·코덱스를 '{name} 팀'으로 묶었어요");
                teams = Teams(); // 바로 다음 짝 판단이 지금 만든 팀을 보도록
            }
        }

        // ---------------------------------------------------------------- 팀 해체
        private string TeamDisband(string name, bool stop)
        {
            TeamLoadJobs();
            var d = Teams().FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (d == null) return Json(new { ok = false, msg = "'" + name + "' 팀이 없어요" });
            var live = _teamJobs.Where(j => Running(j) && j.Team.Equals(d.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (live.Count > 0 && !stop) return Json(new { ok = false, ask = true, msg = $"'{d.Name}' 팀이 일 {live[0].Id} ({TeamStageWord(live[0])})을 하는 중이에요 — 멈추고 해체할까요?" });
            foreach (var j in live) if (!TeamStop(j, "팀 해체로 멈춤", false)) return Json(new { ok = false, msg = "일 기록(job.json)을 저장하지 못해 멈추지 못했어요 — 다시 해 주세요" });
            var keep = Teams().Where(x => x != d).ToList();
            if (!TeamWrite(TeamsFile, keep))
                return Json(new { ok = false, msg = "teams.json 을 저장하지 못했어요 — 다시 해 주세요" });
            // The cache is replaced only after teams.json saves, so a failed write leaves the team
            // in place.
            _teams = keep;
            TeamAutoSkipAdd(d.WorkSid, d.ReviewSid); // 해체한 짝이 팀 자동 묶음에 다시 걸려들지 않게
            return Json(new { ok = true, msg = "'" + d.Name + "' 팀을 해체했어요" + (live.Count > 0 ? " (하던 일은 멈춤)" : "") });
        }

        // ---------------------------------------------------------------- 팀 상태
        private string TeamStatusJson()
        {
            TeamLoadJobs();
            var teams = Teams().Select(d => new { name = d.Name, work = d.WorkName + "@" + d.WorkAgent, review = d.ReviewName + "@" + d.ReviewAgent, reportTo = TeamReportLabel(d.ReportTo), workOpen = TeamTab(d.WorkSid) != null, reviewOpen = TeamTab(d.ReviewSid) != null });
            var jobs = _teamJobs.OrderByDescending(j => j.StartUtc).Take(10).Select(j => new { team = j.Team, id = j.Id, stage = TeamStageWord(j), round = j.Round, minutes = (int)(DateTime.UtcNow - j.StageUtc).TotalMinutes, late = j.Late ? "40분 넘음 — 멈추려면 pv.sh team-stop " + j.Id : "", result = j.Result, note = j.Note, outbox = j.Outbox.Count, outErr = j.OutErr, dir = j.Dir, err = j.History.LastOrDefault() });
            return Json(new { ok = true, teams, jobs });
        }

        /// <summary>
        /// Text form of the status: every team, then the 5 newest jobs. Elapsed minutes appear only
        /// for running jobs.
        /// </summary>
        private string TeamStatusText()
        {
            TeamLoadJobs();
            var sb = new System.Text.StringBuilder();
            if (Teams().Count == 0)
                sb.Append("팀이 없어요 — pv.sh team-set <팀> <작업탭> <검토탭> 으로 만드세요");
            foreach (var d in Teams())
                sb.Append("팀 ").Append(d.Name).Append(": 작업 ").Append(d.WorkName).Append(TeamTab(d.WorkSid) == null ? "(닫힘)" : "")
                  .Append(" → 검토 ").Append(d.ReviewName).Append(TeamTab(d.ReviewSid) == null ? "(닫힘)" : "")
                  .Append(" → 보고 ").Append(TeamReportLabel(d.ReportTo)).Append('\n');
            foreach (var j in _teamJobs.OrderByDescending(j => j.StartUtc).Take(5))
                sb.Append("· 일 ").Append(j.Id).Append(" [").Append(j.Team).Append("] ").Append(TeamStageWord(j))
                  .Append(Running(j) ? $" {(int)(DateTime.UtcNow - j.StageUtc).TotalMinutes}분째" : "")
                  .Append(j.Late ? " ⚠40분 넘음" : "").Append(j.Result.Length > 0 ? " — " + j.Result : "")
                  .Append(j.Outbox.Count > 0 ? $" (못 보낸 보고 {j.Outbox.Count})" : "").Append(j.Hold ? " (탭 아직 일하는 중)" : "").Append('\n');
            return sb.ToString().TrimEnd();
        }

        // 탭의 저장된 배치 자리 — 배치 스냅숏이 있으면 그 값을, 없으면 탭의 현재 값을 돌려준다.
        private (int Col, int Row, int ColSpan, int RowSpan, bool Placed, bool Excluded) SavedGeom(TabInfo t)
            => _teamViewSnap != null && _teamViewSnap.TryGetValue(t.Id, out var v) ? v : (t.Col, t.Row, t.ColSpan, t.RowSpan, t.Placed, t.Excluded);

    }
}
