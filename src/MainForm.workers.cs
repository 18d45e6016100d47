/*
 * Async routines that pass messages between the owner, the officer tab and worker tabs, whether a
 * worker is on this PC or on another PC reached through RemoteConnectDialog. The report hook works
 * on the shared _assign list. It first drops entries whose remote worker has written mail since
 * the job was sent, then queues one summary notice to the officer tab for the rest. Sending to a
 * worker either forwards a command to the remote host or types into or queues for a local tab. The
 * peers pull is guarded by _bossTabPulling, and closing a tab stops it first and then clears its
 * mail queue and assignments.
 */
using System.Net.Sockets;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    /// <summary>사장님 "보고 한 줄 더": 보고 없는 일꾼을 비서실장 탭에
    ///  알려요 — 쉬게 둘 일꾼이면 "대기:" 편지를 보내면 알림이 멈춰요.</summary>
    private async Task RvReportHookAsync()
    {
        if (_assign.Count == 0) return;
        var now = Environment.TickCount64;
        // 다른 PC 일꾼은 그 PC 다리에 물어 — 보낸 뒤에 쓴 편지가 있으면
        // 보고로 쳐서 목록에서 뺀다.
        foreach (var g in _assign.Where(a => a.Host != null).GroupBy(a => a.Host).ToList())
        {
            // Each remote host is asked once for its session list, and every assigned worker on
            // that host is matched against that list by name, ignoring case.
            var sess = await RemoteConnectDialog.Ask(g.Key, true);
            foreach (var a in g)
            {
                var s = sess?.FirstOrDefault(x =>
                        string.Equals(x.name, a.Worker, StringComparison.OrdinalIgnoreCase));
                // m.ago is in seconds, so now - ago*1000 turns it into a TickCount64 time. For
                // example, with now=100000 and ago=30 the mail dates to 70000, which counts as a
                // report when Sent is 70000 or earlier.
                if (s?.mails != null && s.mails.Any(m => now - m.ago * 1000L >= a.Sent))
                {
                    AssignDone(a.Worker);
                    RoleLog($"보고 확인(다른 PC 기록): {a.Worker}");
                }
            }
        }
        var officer = _tabs.FirstOrDefault(IsOfficerTab);
        if (officer == null) return;
        var lines = new List<string>();
        // The loop runs over a copy, so it stays valid if _assign changes during the awaits inside
        // it.
        foreach (var a in _assign.Where(a => !a.ByCommander).ToList())
        {
            // Nudged is set before the state lookup, so an entry is reported at most once per
            // AssignNudgeMs even when the lookup fails.
            if (now - a.Nudged < AssignNudgeMs) continue;
            a.Nudged = now;
            // 지금 상태도 같이 적어요 — 이 PC 탭이면 그 탭의 상태로,
            // 다른 PC 탭이면 그 다리의 세션 목록으로.
            string ans = "";
            try
            {
                if (a.Host == null)
                {
                    var wt = _tabs.FirstOrDefault(t => t.Name == a.Worker);
                    ans = wt == null ? "탭 없음"
                        : (RemoteState(wt) == "busy" ? "작업 중"
                        : RemoteState(wt) == "needs-approval" ? "허락 대기"
                        : RemoteState(wt) == "stopped" ? "꺼짐" : "입력 대기");
                }
                else
                {
                    var wst = await RemoteConnectDialog.Ask(a.Host, false);
                    var w = wst?.FirstOrDefault(s =>
                        string.Equals(s.name, a.Worker, StringComparison.OrdinalIgnoreCase));
                    ans = w == null ? "응답 없음"
                        : (w.state == 3 ? "허락 대기" : w.busy ? "작업 중" : "입력 대기");
                }
            }
            catch { }
            // Elapsed minutes are truncated: 150000 ms since Sent prints as 2.
            lines.Add($"{a.Worker} {(int)((now - a.Sent) / 60000)}분째(지금 {ans})");
        }
        if (lines.Count == 0) return;
        // Earlier notices that are still queued (State "q") are removed so that only the newest
        // summary waits. Notices in any other state stay.
        if (_mailQ.TryGetValue(officer.Id, out var q)
            && q.Any(x => x.Text.StartsWith("[대장실 알림] ")))
            q.RemoveAll(x => x.State == "q" && x.Text.StartsWith("[대장실 알림] "));
        MailEnqueue(officer, "[대장실 알림] " + $"보고 없음 {lines.Count}명 — " + string.Join(" · ", lines)
            + ". pv.sh peers 로 보고, 쉬고 있으면 다시 묻고, 허락 대기면 사령관에게 올리세요. 쉬게 둘 일꾼이면 '대기:' 편지를 보내면 알림이 멈춰요.",
            null, "");
        RoleLog("보고 없음 알림: " + string.Join(" · ", lines));
    }

    /// <summary>사장님 말을 일꾼 탭에 넣어요 — 다른 PC 면 그 PC 다리로, 이 PC 면 탭에 바로.</summary>
    private async Task<(bool, string)> BossSendToWorkerAsync(string sid, string name, string text,
        IReadOnlyCollection<string>? photos, string? host)
    {
        text = CleanRemoteText(text);
        // Empty text is accepted as long as at least one photo is attached.
        if (text.Length == 0 && (photos == null || photos.Count <= 0))
            return (false, "보낼 말이 비어 있어요");
        string? cwd;
        if (string.IsNullOrEmpty(host))
            cwd = _tabs.FirstOrDefault(t => t.Id == sid)?.WorkDir;
        else
            cwd = (await RemoteConnectDialog.Ask(host, false))?.FirstOrDefault(s =>
                string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase))?.cwd;
        // DirectTail is appended only to non-empty text that is not going to a role directory and
        // is not already a reply.
        if (text.Length > 0 && !IsRoleCwd(cwd) && !text.StartsWith("[사장님 답장]"))
            text = text + "  " + DirectTail;
        if (!string.IsNullOrEmpty(host))
        {
            var sess = await RemoteConnectDialog.Ask(host, false);
            var w = sess?.FirstOrDefault(s =>
                string.Equals(s.name, name, StringComparison.OrdinalIgnoreCase));
            // A remote worker that is off or waiting for approval is refused before any command is
            // sent. A worker missing from the list is still sent the command.
            if (w != null && w.off.GetValueOrDefault())
                return (false, name + " 탭이 꺼져 있어요");
            if (w?.state == 3)
                return (false, name + " 이(가) 허락을 기다리는 중이라 보내지 않았어요 — 그 PC 탭에서 먼저 골라 주세요");
            bool busy = w?.busy ?? false;
            var r = await RemoteConnectDialog.Command(host, sid, name, text, busy, null, null,
                BossPhotoPayload(photos), true);
            // When the worker is busy, a successful send is reported as queued until the worker
            // finishes.
            if (r.Item1 && busy)
                r = (true, name + " 이(가) 일하는 중이라 끝나면 넣어요");
            return r.Item1 && photos != null && photos.Count > 0
                ? (true, r.Item2 + " (그 PC 가 1.15.64 보다 옛 버전이면 사진은 빠져요)")
                : r;
        }
        // The id match is tried first, and the name match, ignoring case, is the fallback.
        var tab = _tabs.FirstOrDefault(t => t.Id == sid)
                  ?? _tabs.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (tab == null) return (false, "'" + name + "' 탭이 없어요");
        string body = BossWithPhotos(text, photos);
        // The text is queued only when the tab is busy and HookSeen is set. Otherwise it is typed
        // straight into the tab, even into a busy tab.
        if (RemoteState(tab) == "busy" && tab.HookSeen)
        {
            MailEnqueue(tab, CleanRemoteText(body), null, "");
            return (true, tab.Name + " 이(가) 일하는 중이라 끝나면 넣어요");
        }
        return BossTypeInto(tab, body);
    }

    /// <summary>사장님 탭들에 peers 목록을 밀어 넣어요 — 창이 내려가 있거나 이미 받는 중이면 넘겨요.</summary>
    private async Task BossTabPullAsync(bool force)
    {
        // This guard stops overlapping pulls, and nothing is sent while the window is minimized.
        if (_bossTabPulling || WindowState == FormWindowState.Minimized) return;
        var tabs = _tabs.Where(x => x.Agent == "boss" && x.View?.CoreWebView2 != null
                                    && (force || x == _cur || _layoutActive)).ToList();
        if (tabs.Count == 0) return;
        _bossTabPulling = true;
        try
        {
            try
            {
                string json = await RvPeersJson(null, true);
                foreach (var t in tabs)
                {
                    try { t.View?.CoreWebView2?.PostWebMessageAsString(json); }
                    catch { }
                }
            }
            catch { }
        }
        finally
        {
            // Reset in finally, so a failure cannot leave later pulls blocked.
            _bossTabPulling = false;
        }
    }

    /// <summary>대장실 close: 다른 탭이 부탁한 일꾼 탭을 닫아요 — 일하는 중이면 먼저 멈춰 보고,
    ///  역할 탭·사장님이 이름 지은 탭·허락 대기 탭은 닫지 않아요.</summary>
    private async Task<(bool, string)> RvCloseTabAsync(string target, string by)
    {
        // Only tabs that pass RvHostable can be closed, looked up by name ignoring case.
        var tab = _tabs.Where(RvHostable).FirstOrDefault(t =>
            string.Equals(t.Name, target, StringComparison.OrdinalIgnoreCase));
        if (tab == null) return (false, "'" + target + "' 세션이 없어요");
        if (tab.Name.Equals(by, StringComparison.OrdinalIgnoreCase))
            return (false, "자기 탭은 닫지 않아요");
        if (IsRoleDir(tab.WorkDir))
            return (false, "사령관·중대장·팀 소대장 탭은 닫지 않아요");
        if (AgentOf(tab) != "claude")
            return (false, "claude 가 아닌 탭은 닫지 않아요");
        // Only tabs named by command or with an automatic name are closed.
        if (!tab.CmdNamed && !IsAutoName(tab.Name))
            return (false, "'" + tab.Name + "' 은(는) 사장님이 지은 이름의 탭이라 사장님만 닫아요");
        string st = RemoteState(tab);
        if (st == "needs-approval")
            return (false, "'" + tab.Name + "' 이(가) 허락을 기다리는 중이라 닫지 않아요 — 사장님이 그 탭에서 고른 뒤 다시");
        bool stopped = st == "busy";
        if (stopped)
        {
            // Up to two Escape bytes (27) are written, each followed by up to 30 polls of 500 ms,
            // so the wait is at most about 30 seconds.
            for (int i = 0; i < 2 && RemoteState(tab) == "busy"; i++)
            {
                tab.Pty?.Write(new byte[] { 27 });
                for (int k = 0; k < 30 && RemoteState(tab) == "busy"; k++)
                    await Task.Delay(500);
            }
            // The tab may have been closed elsewhere while this loop was waiting.
            if (!_tabs.Contains(tab))
                return (true, "'" + target + "' 은(는) 이미 닫혔어요");
            st = RemoteState(tab);
            if (st == "busy")
                return (false, "'" + tab.Name + "' 이(가) 멈추지 않아 닫지 않았어요");
            if (st == "needs-approval")
                return (false, "'" + tab.Name + "' 이(가) 멈춘 뒤 허락을 기다려요 — 닫지 않았어요");
        }
        string name = tab.Name;
        // The queued mail and assignments are cleared before closing, so the report hook stops
        // listing this worker.
        _mailQ.Remove(tab.Id);
        MailSave();
        _assign.RemoveAll(a => string.Equals(a.Worker, name, StringComparison.OrdinalIgnoreCase));
        CloseTab(tab.Id, false);
        RvLog($"대장실 close: {name} (부른 탭 {by})");
        FlashStatus($"대장실: {by} 이(가) '{name}' 탭을 닫았어요");
        return (true, $"'{name}' 탭을 {(stopped ? "멈추고 " : "")}닫았어요 — 대화 파일은 남아 있어요");
    }
}
