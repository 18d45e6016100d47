/*
 * Runs a two-tab review loop. A task is written to its own job folder and a letter goes to the
 * work tab; that tab writes work-N.md and calls team-done. The review tab then writes review-N.md,
 * and any issues send the job back to work with the round raised, until a pass or the last round.
 * Jobs live in _teamJobs and are persisted with TeamJobSave, and each stage change is saved before
 * its letter is queued. Letters carry the tag Id|Stage|Round, so TeamTagValid, TeamLetterSendable
 * and TeamLetterConfirmed can tell whether a queued letter still belongs to the live stage.
 * Finishing or stopping adds an Outbox message, then calls TeamFlush.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Security.Cryptography;
using System.IO.Compression;

namespace memo_terminal {
    // ───────────────────────────────────────────────────────────
    // 팀 (v2.7.0)
    //
    // 팀은 탭 둘(작업 탭·검토 탭)을 한 조로 묶은 것.
    // 줄은 빡빡해요(작업→검토, 지적 있으면 작업으로(최대 3번), 통과면 끝).
    // 일의 결과는 보고 받는 곳에 한 번 올라가요.
    // ───────────────────────────────────────────────────────────
    internal sealed partial class MainForm : Form {

    /// <summary>팀에 일을 맡겨요. w(작업) → r(검토), 지적이 있으면 w, … 끝나면 보고 받는 곳에 한 번 보내요.</summary>
    string TeamStart(string name, string task) {
        // Reloads the saved jobs so the running and busy checks below compare against current
        // records rather than a stale list.
        TeamLoadJobs();
        task = task.Trim();
        // Team names match case-insensitively after trimming, so " Alpha " finds "alpha"; from
        // here on the stored t.Name is used.
        var t = Teams().FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (t == null) return Json(new { ok = false, msg = "'" + name + "' 팀이 없어요 — pv.sh team-set <팀> <작업탭> <검토탭> 으로 먼저 만드세요"
            + (Teams().Count > 0 ? " (있는 팀: " + string.Join(", ", Teams().Select(x => x.Name)) + ")" : "") });
        if (task.Length == 0) return Json(new { ok = false, msg = "맡길 일을 써 주세요" });
        // 이 팀이 이미 일하는 중이면 새로 시작하지 않아요
        var runningJob = _teamJobs.FirstOrDefault(j => Running(j) && j.Team == t.Name);
        if (runningJob != null) return Json(new { ok = false, msg = $"'{t.Name}' 팀은 일 {runningJob.Id} 를 하는 중이에요({TeamStageWord(runningJob)}) — 끝난 뒤 또는 pv.sh team-stop {runningJob.Id}" });
        var w = TeamTab(t.WorkSid); var r = TeamTab(t.ReviewSid);
        if (w == null) return Json(new { ok = false, msg = "작업 탭 '" + t.WorkName + "' 이 닫혀 있어요 — 열고 pv.sh team-set 으로 다시 묶어 주세요" });
        if (r == null) return Json(new { ok = false, msg = "검토 탭 '" + t.ReviewName + "' 이 닫혀 있어요 — 열고 pv.sh team-set 으로 다시 묶어 주세요" });
        // This check spans every team. A running job, or a held job (stopped while a tab may still
        // be busy), that touches either tab blocks the start, so a tab bound to two teams is not
        // given two jobs.
        var busy = _teamJobs.FirstOrDefault(j => (Running(j) || j.Hold) && TeamUsesTab(j, w, r));
        if (busy != null) return Json(new { ok = false, msg = Running(busy)
            ? $"그 탭은 '{busy.Team}' 팀 일 {busy.Id} 가 쓰는 중이에요"
            : "그 탭은 멈춘 일 " + busy.Id + " 의 편지를 아직 처리 중일 수 있어요 — 탭이 쉬면 다시 해 주세요" });
        string id; string dir;                          // 쓰지 않은 일 번호를 찾아 써요
        // The id is yyMMdd-HHmmss, a dash and four hex characters from a new GUID; the loop
        // retries only when that folder already exists.
        do { id = DateTime.Now.ToString("yyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..4];
             dir = Path.Combine(TeamRoot, t.Name, id); } while (Directory.Exists(dir));
        var j = new TeamJob { Team = t.Name, Id = id, Dir = dir, Task = task,
            WorkSid = w.SessionId, WorkName = w.Name, ReviewSid = r.SessionId, ReviewName = r.Name,
            ReportTo = TeamReportLabel(t.ReportTo, t) };             // 결과를 받을 사람(사령관/소대장)
        Directory.CreateDirectory(j.Dir);
        var taskFile = Path.Combine(j.Dir, "task.md");                // 작업·리뷰 기준이 되는 "일" 원문을 남겨요
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(taskFile, "# 팀 " + t.Name + " · 일 " + id + "\n\n" + task + "\n", new UTF8Encoding(false));
        j.History.Add(DateTime.Now.ToString("HH:mm:ss") + " 시작");
        // The job is saved before it joins _teamJobs and before any letter is queued, so a failed
        // save leaves no in-memory job and sends nothing.
        if (!TeamJobSave(j)) return Json(new { ok = false, msg = "일 기록(job.json)을 저장하지 못했어요" });
        _teamJobs.Add(j);
        TeamSendStage(j);                                             // 첫 단계(보통 작업) — 큐에만 넣어요
        return Json(new { ok = true, id, dir = j.Dir, msg = $"팀 '{t.Name}' 에 맡겼어요(일 {id}) — {j.WorkName} 작업 → {j.ReviewName} 검토(최대 {TeamMaxRounds}번) → {j.ReportTo} 에게 한 번 보고" });
    }
    /// <summary>
    /// Round 1 work is the first attempt and later work rounds are fixes, so round 2 work reads "2차
    /// 고치기"; any other stage, such as "stopped", reads as stopped.
    /// </summary>
    static string TeamStageWord(TeamJob j) => j.Stage switch {
        "work" => j.Round == 1 ? "1차 작업" : $"{j.Round}차 고치기",
        "review" => $"{j.Round}차 검토",
        "done" => "끝",
        _ => "멈춤" };
    // 단계의 식별표 — {Id}|{단계}|{차수}
    static string TeamKey(TeamJob j) => $"{j.Id}|{j.Stage}|{j.Round}";
    // 글을 늘 같은 9자리 숫자로 바꿔요
    static string StableDigits(string s) {
        // This is FNV-1a with the 32-bit offset basis and prime. Each char's UTF-16 value is XORed
        // in, and the uint multiply wraps on overflow.
        uint h = 2166136261u;                              // FNV-1a 32비트
        foreach (var ch in s) { h ^= ch; h *= 16777619u; }
        // h % 900000000 lies in 0..899999999, so the result is 100000000..999999999, always nine
        // digits and always the same for the same string.
        return (100000000u + h % 900000000u).ToString();   // 9자리
    }
    /// <summary>
    /// The same job, stage and round always give the same mail id, so a resent stage reuses its id
    /// while each new stage or round gets a different one.
    /// </summary>
    static string TeamMailId(TeamJob j) => StableDigits(TeamKey(j));
    /// <summary>
    /// TeamDone checks this command's stage and round arguments against the live stage.
    /// </summary>
    string TeamDoneCmd(TeamJob j) => $"bash \"{PvShPath}\" team-done {j.Id} {j.Stage} {j.Round}";
    // 편지 이름표에 붙는 일 번호 글
    static string TeamTag(TeamJob j) => "일번호 " + j.Id;
    bool TeamUsesTab(TeamJob j, params TabInfo[] tabs) {                // "이 탭이 이 일의 것이냐"를 어떤 잣대로도 같게
        // The job's tabs are resolved now, so a tab matched by reference counts even if its
        // session id has since changed.
        var w = TeamTab(j.WorkSid); var r = TeamTab(j.ReviewSid);
        // Session ids are checked directly and against each tab's earlier session ids, so a tab
        // that restarted its session is still recognised as the job's.
        return tabs.Any(t => t == w || t == r || t.SessionId == j.WorkSid || t.SessionId == j.ReviewSid
            || t.PrevSessionIds.Contains(j.WorkSid) || t.PrevSessionIds.Contains(j.ReviewSid));
    }
    // 이 단계의 심부름 글이 큐나 확인 대기 줄 어디에든 있는지
    bool TeamLetterQueued(string key)
        => _mailQ.Values.Any(q => q.Any(m => m.Tag == key)) || _mailUnconfirmed.Any(x => x.Item3.Tag == key);
    // 단계에 맞는 심부름 글을 작업 탭·검토 탭에 한 통 넣어요
    void TeamSendStage(TeamJob j) {
        // Any other stage, such as done or stopped, queues nothing.
        if (j.Stage == "work") TeamSendWork(j);
        else if (j.Stage == "review") TeamSendReview(j);
    }
    void TeamSendWork(TeamJob j) {                                  // 작업 글
        var t = TeamTab(j.WorkSid);
        // A closed work tab stops the job with a report instead of queuing a letter.
        if (t == null) { TeamStop(j, "작업 탭 '" + j.WorkName + "' 이 닫힘", report: true); return; }
        var f = j.Dir;
        var wfile = Path.Combine(f, $"work-{j.Round}.md");            // 이 차수 작업 보고 — 마지막 줄이 '끝'인지로 판단
        var tag = $"[팀 {j.Team} · 일 #{TeamMailId(j)} · {TeamStageWord(j)} — {TeamTag(j)}]";
        // Both branches below use Replace to swap this tail's "write to wfile" phrase for a
        // stage-specific instruction, so the phrase here must keep exactly that wording.
        var tail = $"\n\n끝나면: ① {wfile} 에 쓰세요 — 마지막 줄은 '끝' 한 단어 ② {TeamDoneCmd(j)} 를 부르세요. 이 일은 사장님께 따로 보고하지 마세요 — 검토까지 끝나면 팀이 한 번에 올려요.";
        string content;
        // From round 2 the letter points at the previous review, so round 2 work reads
        // review-1.md; wrong points are to be answered, not changed.
        if (j.Round != 1) {
            content = $"{tag} 검토 지적이 왔어요: {Path.Combine(j.Dir, $"review-{j.Round - 1}.md")} 를 읽고 맞는 지적은 고치세요. 틀린 지적은 고치지 말고 이유를 적으세요. 원래 일: {Path.Combine(j.Dir, "task.md")}"
                + tail.Replace(wfile + " 에 쓰세요", "고친 것·안 고친 것(이유)·시험 결과를 " + wfile + " 에 쓰세요");
        } else {
            content = tag + " " + j.Task
                + tail.Replace(wfile + " 에 쓰세요", "한 일 요약(바꾼 파일·커밋·시험 결과·남은 것)을 " + wfile + " 에 쓰세요");
        }
        // The stage key travels with the letter and is what TeamTagValid and TeamLetterSendable
        // later compare against the live stage.
        MailEnqueue(t, content, TeamMailId(j), TeamKey(j));
        j.LetterKey = TeamKey(j);
        TeamNote(j, TeamStageWord(j) + " → " + t.Name);
    }
    void TeamSendReview(TeamJob j) {                               // 검토 글
        var t = TeamTab(j.ReviewSid);
        // A closed review tab stops the job with a report, as on the work side.
        if (t == null) { TeamStop(j, "검토 탭 '" + j.ReviewName + "' 이 닫힘", report: true); return; }
        var f = j.Dir; var rfile = Path.Combine(f, $"review-{j.Round}.md");
        // 이름표 뒤에 작업 보고 파일이 붙어요
        var tag = $"[팀 {j.Team} · 일 #{TeamMailId(j)} · {j.Round}차 검토 — {TeamTag(j)}] 작업 탭({j.WorkName})이 {Path.Combine(j.Dir, "task.md")} 의 일을 했어요. 작업 보고: {Path.Combine(j.Dir, $"work-{j.Round}.md")}";
        // Round 1 has no earlier review; from round 2 the reviewer also checks review-(N-1).md to
        // see whether those points were dealt with.
        var prevline = j.Round > 1 ? $" (앞 검토: {Path.Combine(j.Dir, $"review-{j.Round - 1}.md")} — 그 지적이 고쳐졌는지도 보세요)" : "";
        // TeamReadStage parses the first-line and last-line format asked for here, so changing
        // this wording means changing that parser too.
        var content = tag + prevline + $"\n\n바뀐 코드(git diff·커밋)를 직접 보고 검토해 {rfile} 에 쓰세요. 첫 줄은 정확히 '통과' 또는 '지적 N건'(예: 지적 3건) 한 가지만. 그 아래 지적마다 [높음/중간/낮음] 파일:줄 — 문제 — 고칠 방향. 마지막 줄은 '끝' 한 단어. 코드는 고치지 마세요. 끝나면 {TeamDoneCmd(j)} 를 부르세요. 사장님께 따로 보고하지 마세요.";
        MailEnqueue(t, content, TeamMailId(j), TeamKey(j));
        j.LetterKey = TeamKey(j);
        TeamNote(j, $"{j.Round}차 검토 → {t.Name}");
    }
    bool TeamLetterConfirmed(string tag) {                          // 그 단계의 편지를 넣었다고 job.json 에 적어요 — 못 적으면 false
        if (tag.Length == 0) return true;                             // 식별표 없는 심부름은 옛일
        TeamLoadJobs();                                                // 다른 창구가 새로 만든 일도 보이도록
        // The job is found by the tag's id prefix; the trailing "|" stops one id matching a longer
        // id that starts with it.
        var j = _teamJobs.FirstOrDefault(x => tag.StartsWith(x.Id + "|", StringComparison.Ordinal));
        if (j == null || j.LetterOk == tag) return true;
        // A letter for a finished, stopped or superseded stage counts as handled, and the record
        // is left untouched.
        if (!Running(j) || TeamKey(j) != tag) return true;
        var keep = j.LetterOk;
        j.LetterOk = tag;
        // If the save fails, LetterOk is restored so memory matches job.json, and false tells the
        // caller nothing was stored.
        if (TeamJobSave(j)) return true;
        j.LetterOk = keep;
        return false;
    }
    // 이 편지를 이 탭에 넣어도 되나 — 지금 단계의 담당 탭일 때만
    bool TeamLetterSendable(MailItem m, TabInfo t) {
        if (m.Tag.Length == 0) return true;
        if (!TeamTagValid(m.Tag)) return false;                       // 지금 도는 단계의 편지가 아니면 안 넣어요
        // First relies on TeamTagValid having just found this job in the reloaded list.
        var j = _teamJobs.First(x => m.Tag.StartsWith(x.Id + "|", StringComparison.Ordinal));   // TeamTagValid가 봐 뒀어요
        // A review-stage letter is refused for the work tab, and the reverse, even if it was
        // queued there.
        return TeamTab(j.Stage == "work" ? j.WorkSid : j.ReviewSid) == t;
    }
    // 지금 도는 심부름인가
    bool TeamTagValid(string tag) {
        if (tag.Length == 0) return true;            // 식별표 없는 심부름은 옛일 — 이전대로
        TeamLoadJobs();
        var j = _teamJobs.FirstOrDefault(x => tag.StartsWith(x.Id + "|", StringComparison.Ordinal));
        // A round-1 review tag "id|review|1" stops being valid once the job's key becomes
        // "id|work|2".
        return j != null && Running(j) && TeamKey(j) == tag;   // 일과 단계·차수가 모두 맞아야 도는 심부름
    }
    void TeamNote(TeamJob j, string what) {
        j.History.Add(DateTime.Now.ToString("HH:mm:ss") + " " + what);
        // Every note counts as stage activity: StageUtc restarts and Late clears. The save result
        // is not checked here.
        j.StageUtc = DateTime.UtcNow; j.Late = false;
        TeamJobSave(j);
        RoleLog($"팀 {j.Team} 일 {j.Id}: {what}");
        FlashLong($"팀 {j.Team}: {what}", 5000);
    }
    // 지금 단계의 보고 파일(work-N.md / review-N.md)
    static string TeamStageFile(TeamJob j) => Path.Combine(j.Dir, $"{(j.Stage == "work" ? "work" : "review")}-{j.Round}.md");
    // 보고 파일을 읽어요 — 마지막 줄이 '끝'인지, 검토면 첫 줄의 판정(pass/issues/unknown)
    static (bool done, string verdict) TeamReadStage(string file, bool review) {
        // Any read error reports not done instead of throwing.
        try {
            if (!File.Exists(file)) return (false, "");
            var lines = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return (false, "");
            // Markdown decoration is stripped, so "**끝**" or "끝." both count as the end marker.
            bool done = lines[^1].Trim('*', '#', ' ', '.', '`') == "끝";
            if (!review) return (done, "");
            // A leading dash and either kind of trailing full stop are also dropped, so "- 통과."
            // reads as a pass.
            var first = lines[0].Trim('*', '#', ' ', '`', '-').TrimEnd('.', '。');
            if (first == "통과") return (done, "pass");
            // One to three digits with optional spaces match, as in "지적3건" or "지적 12 건"; "지적
            // 1000건" falls through to unknown.
            var m = Regex.Match(first, @"^지적\s*(\d{1,3})\s*건$");
            // "지적 0건" counts as a pass.
            if (m.Success) return (done, int.Parse(m.Groups[1].Value) == 0 ? "pass" : "issues");
            return (done, "unknown");
        } catch { return (false, ""); }
    }
    /// <summary>team-done 신호 — 담당 탭이 지금 단계를 마쳤다고 알려요.</summary>
    string TeamDone(string sid, string id, string stage, string round) {
        TeamLoadJobs();
        var j = _teamJobs.FirstOrDefault(x => x.Id == id.Trim());
        if (j == null) return Json(new { ok = false, msg = "일 " + id + " 가 없어요(pv.sh team 으로 보기)" });
        if (!Running(j)) return Json(new { ok = false, msg = $"일 {id} 는 이미 {TeamStageWord(j)} 상태예요" });
        // A null sid becomes empty before lookup.
        var caller = TeamTab(sid ?? "");
        var owner = TeamTab(j.Stage == "work" ? j.WorkSid : j.ReviewSid);
        // For an owner tab of the agent kind tested here, a caller that is missing, or that is
        // another tab of the same kind, is taken as the owner. A tab of a different kind is still
        // refused below.
        if (owner != null && owner.Agent == "codex" && (caller == null || caller != owner && caller.Agent == "codex")) {
            RoleLog($"팀 {j.Team} 일 {j.Id}: team-done 을 부른 탭을 못 알아봄(codex 데몬 방식) → 담당 codex 탭 {owner.Name} 신호로 봄");
            caller = owner;
        }
        if (caller == null) return Json(new { ok = false, msg = "부른 탭을 알 수 없어요 — 메모 터미널 탭 안에서 부르세요" });
        // Only the tab that owns the current stage may advance it.
        if (owner == null || caller != owner)
            return Json(new { ok = false, msg = $"지금은 {TeamStageWord(j)} 차례라 {(j.Stage == "work" ? j.WorkName : j.ReviewName)} 탭이 부를 신호예요" });
        // Stage is compared case-insensitively and round as trimmed text, so a "review 1" call
        // after the job moved to work 2 is refused as stale.
        if (!stage.Equals(j.Stage, StringComparison.OrdinalIgnoreCase) || round.Trim() != j.Round.ToString())
            return Json(new { ok = false, msg = $"지금은 {j.Stage} {j.Round} 차례예요 — 지난 단계 신호라 무시했어요" });
        var (done, verdict) = TeamReadStage(TeamStageFile(j), j.Stage == "review");
        if (!done) return Json(new { ok = false, msg = TeamStageFile(j) + " 를 다 쓰고 마지막 줄에 '끝' 을 적어 주세요" });
        // Only a review can yield unknown; the stage is unchanged, so the tab can fix its file and
        // call again.
        if (verdict == "unknown") return Json(new { ok = false, msg = "검토 첫 줄은 정확히 '통과' 또는 '지적 N건' 이어야 해요 — 고친 뒤 다시 부르세요" });
        var (ok, msg) = TeamAdvance(j, verdict);
        return Json(new { ok, msg });
    }
    // 다음 단계로 — 통과면 끝, 3차 검토 뒤에도 지적이면 그대로 끝, 아니면 작업↔검토
    (bool ok, string msg) TeamAdvance(TeamJob j, string verdict) {
        // A pass ends the job at any round.
        if (j.Stage == "review" && verdict == "pass") {
            TeamFinish(j, $"검토 통과({j.Round}차)");
            return (true, "검토 통과 — 보고 받는 곳에 올렸어요");
        }
        // On review, reaching this line means issues remain; at the last round the job ends with
        // them attached instead of starting another work round.
        if (j.Stage == "review" && j.Round >= TeamMaxRounds) {
            TeamFinish(j, $"{TeamMaxRounds}차 검토 뒤에도 지적이 남음");
            return (true, $"{TeamMaxRounds}번 돌았어요 — 남은 지적과 함께 보고했어요");
        }
        var prevStage = j.Stage; var prevRound = j.Round;
        // Work to review keeps the round and review to work raises it, giving work1, review1,
        // work2, review2 and so on.
        if (j.Stage == "work") j.Stage = "review";
        else { j.Round++; j.Stage = "work"; }
        j.StageUtc = DateTime.UtcNow;
        // On a failed save the stage and round are restored before any letter goes out, so the
        // tab's next team-done call still matches.
        if (!TeamJobSave(j)) {
            j.Stage = prevStage; j.Round = prevRound;
            return (false, "일 기록(job.json)을 저장하지 못해 다음 단계로 넘기지 않았어요 — 다시 불러 주세요");
        }
        TeamSendStage(j);
        return (true, j.Stage == "review" ? $"{j.Round}차 작업 받음 → 검토 탭({j.ReviewName})에 넘겼어요" : $"지적 있음 → 작업 탭({j.WorkName})이 {j.Round}차로 고쳐요");
    }
    void TeamFinish(TeamJob j, string verdict) {
        j.Stage = "done"; j.Result = verdict;
        // The last round's files are used; a pass at round 2 reports work-2.md and review-2.md.
        var wfile = Path.Combine(j.Dir, $"work-{j.Round}.md");
        var rfile = Path.Combine(j.Dir, $"review-{j.Round}.md");
        var report = "";
        try {
            report = File.ReadAllText(wfile).Trim();
            if (report.EndsWith("끝")) report = report[..^1].TrimEnd();
            // The report is capped at 700 characters plus an ellipsis; an unreadable file leaves
            // it empty, and the result is still posted.
            if (report.Length > 700) report = report[..700] + " …";
        } catch { }
        var what = j.Task.Replace("\n", " ");
        if (what.Length > 80) what = what[..80] + "…";
        // The Outbox id depends on the Outbox and History counts at this moment, so calling this
        // before TeamNote's history entry fixes which id it gets.
        TeamOut(j, "result", $"[팀 {j.Team} 결과 · 일 {j.Id}] {verdict}. 일: {what} / 마지막 작업 보고: {wfile} / 마지막 검토: {rfile}\n{report}");
        TeamNote(j, "끝: " + verdict);
        TeamFlush(j);
    }
    // 일을 멈춰요 — 안 넣은 편지는 빼고, 이미 넣은 편지로 일하는 탭은 쉴 때까지 붙잡아 둬요
    bool TeamStop(TeamJob j, string why, bool report = true) {
        var pre = j.Id + "|";
        var working = new List<string>();
        // Letters no longer in state "q" may already be in a tab's hands, so their tab names are
        // collected; a vanished tab shows as "?".
        foreach (var (tid, q) in _mailQ)
            working.AddRange(q.Where(m => m.State != "q" && m.Tag.StartsWith(pre, StringComparison.Ordinal))
                .Select(m => _tabs.FirstOrDefault(x => x.Id == tid)?.Name ?? "?"));
        // Still-queued letters are only counted here; TeamPurgeStopped removes them after the
        // save.
        int dropped = _mailQ.Values.Sum(q => q.Count(m => m.State == "q" && m.Tag.StartsWith(pre, StringComparison.Ordinal)));
        var t = TeamTab(j.Stage == "work" ? j.WorkSid : j.ReviewSid);
        // A confirmed current-stage letter on a tab that is not idle also marks that tab as
        // working.
        if (t != null && j.LetterOk == TeamKey(j) && RemoteState(t) != "idle") working.Add(t.Name);
        if (t != null && _mailUnconfirmed.Any(x => x.Item3.Tag.StartsWith(pre, StringComparison.Ordinal))) working.Add(t.Name);
        // A snapshot is taken for rollback if the save below fails.
        var keep = (j.Stage, j.Result, j.Hold, j.HoldUtc, j.Note);
        j.Stage = "stopped"; j.Result = why;
        // TeamStart checks Hold to keep these tabs from new jobs until they are idle.
        j.Hold = working.Count > 0; j.HoldUtc = DateTime.UtcNow;
        j.Note = (dropped > 0 ? $"안 넣은 편지 {dropped}통 뺌. " : "")
            + (working.Count > 0 ? "이미 넣은 편지로 " + string.Join(", ", working.Distinct()) + " 가 아직 일하는 중일 수 있어요(그 탭이 쉴 때까지 다른 팀 일에 안 씀)." : "");
        // On failure everything reverts, and the job keeps running with its letters still queued.
        if (!TeamJobSave(j)) {
            (j.Stage, j.Result, j.Hold, j.HoldUtc, j.Note) = keep;
            RoleLog($"팀 {j.Team} 일 {j.Id}: 멈춤을 job.json 에 못 적어 멈추지 않음");
            return false;
        }
        // Queued letters are purged for every job that is not running, not only this one.
        TeamPurgeStopped();
        // With report false, no Outbox message is added, but the note and flush still run.
        if (report) TeamOut(j, "stop", $"[팀 {j.Team} · 일 {j.Id}] 멈췄어요 — {why}. {j.Note} 파일: {j.Dir}");
        TeamNote(j, "멈춤: " + why);
        TeamFlush(j);
        return true;
    }
    // 끝났거나 멈춘 일의, 아직 안 넣은 편지를 큐에서 빼요
    void TeamPurgeStopped() {
        var dead = _teamJobs.Where(x => !Running(x)).Select(x => x.Id + "|").ToList();
        if (dead.Count == 0) return;
        bool changed = false;
        // ToList copies the entries, so empty queues can be removed from _mailQ inside the loop.
        foreach (var (tid, q) in _mailQ.ToList()) {
            // Only queued letters that carry a tag are removed; untagged letters and letters
            // already taken stay.
            if (q.RemoveAll(m => m.State == "q" && m.Tag.Length > 0 && dead.Any(p => m.Tag.StartsWith(p, StringComparison.Ordinal))) > 0) changed = true;
            if (q.Count == 0) _mailQ.Remove(tid);
        }
        if (changed) MailSave();
    }
    // 알림을 Outbox 에 넣어요 — 항목은 "id\x1F본문"
    static void TeamOut(TeamJob j, string kind, string text) {
        // The id mixes in the Outbox and History counts, so two messages of the same kind get
        // different ids; \x1F separates the id from the text.
        j.Outbox.Add(StableDigits(j.Id + "|out|" + kind + "|" + j.Outbox.Count + "|" + j.History.Count) + "\x1F" + text);
    }
    /// <summary>Outbox 항목을 id와 본문으로 갈라요 — 예전 원소(id 없음)는 그 자리에서 표를 붙여 줘요.</summary>
    static (string id, string text) TeamOutSplit(TeamJob j, int i) {
        var raw = j.Outbox[i];
        int p = raw.IndexOf('\x1F');
        // p > 0 requires a non-empty id before the separator.
        if (p > 0) return (raw.Substring(0, p), raw[(p + 1)..]);
        var id = StableDigits(j.Id + "|old|" + i + "|" + raw.Length);
        // Writing the entry back makes the derived id stick on every later call.
        j.Outbox[i] = id + "\x1F" + raw;        /* 다음 번의 모임도 같은 표를 써요(흔들리지 않음) */
        return (id, raw);
    }
    bool MailKnown(string id, string to) {
        // A letter still waiting in any queue, in the unconfirmed list or in the later list counts
        // as known.
        if (_mailQ.Values.Any(q => q.Any(m => m.Id == id)) || _mailUnconfirmed.Any(x => x.Item3.Id == id)
            || _mailLater.Any(l => l.Id == id)) return true;   /* 기다리는 줄에 든 편지 */
        var nm = to.Split('@')[0];
        // Take(2) detects ambiguity: a name shared by two hostable tabs resolves to no tab.
        var same = _tabs.Where(x => RvHostable(x) && x.Name.Equals(nm, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        var lead = (to == TeamOfficerLeaf || to == "중대장") ? _tabs.FirstOrDefault(IsOfficerTab)
                 : to == CommanderName ? _tabs.FirstOrDefault(IsCommanderTab)
                 : same.Count == 1 ? same[0] : null;
        // With no resolvable tab the id counts as unknown. Otherwise MailConfirmed is asked about
        // a probe item carrying the id, with text "#"+id.
        return lead != null && MailConfirmed(lead, new MailItem { Id = id, Text = "#" + id });
    }
    }
}
