using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace memo_terminal;

// 에이전트용 로컬 HTTP(/pv/*) — 받는 곳, 편지 보내기, 코덱스 입력칸 Enter
sealed partial class MainForm
{
    // ------------------------------------------- 받는 곳 --------------------------------------------------------------------

    // 127.0.0.1 의 빈 포트에서 듣는다. 포트와 새 토큰은 preview.json 으로 알린다(pv.sh 가 읽음).
    void StartHookServer()
    {
        try
        {
            _hookSrv = new TcpListener(IPAddress.Loopback, 0);
            _hookSrv.Start();
            _hookPort = ((IPEndPoint)_hookSrv.LocalEndpoint).Port;
        }
        catch (Exception ex)
        {
            _hookSrv = null;
            _hookPort = 0;
            RoleLog("미리보기 HTTP 를 못 열었어요: " + ex.Message);
            return;
        }
        PvWriteDiscovery();
        var srv = _hookSrv;
        FormClosed += (_, _) => { try { srv.Stop(); } catch { } };
        var accept = new Thread(() =>
        {
            while (true)
            {
                TcpClient c;
                try { c = srv.AcceptTcpClient(); }
                catch (SocketException) { return; }       // Stop() — 창이 닫힘
                catch (ObjectDisposedException) { return; }
                catch { continue; }
                // PvHandleHttp waits for the UI thread, so every request gets its own pool thread.
                ThreadPool.QueueUserWorkItem(_ => PvServeClient(c));
            }
        }) { IsBackground = true, Name = "pv-http" };
        accept.Start();
    }

    void PvServeClient(TcpClient c)
    {
        using (c)
        {
            try
            {
                c.ReceiveTimeout = 15000;
                c.SendTimeout = 15000;
                var s = c.GetStream();
                var buf = new List<byte>();
                var one = new byte[8192];
                int end = -1;
                // The head is read up to the blank line; at most 1 MB (a long letter in the query).
                while (end < 0)
                {
                    int n = s.Read(one, 0, one.Length);
                    if (n <= 0 || buf.Count > 1 << 20) return;
                    buf.AddRange(one.Take(n));
                    end = PvHeadEnd(buf, 0);
                }
                string head = Encoding.UTF8.GetString(buf.GetRange(0, end).ToArray());
                int eol = head.IndexOf("\r\n", StringComparison.Ordinal);
                string first = eol < 0 ? head : head[..eol];
                string hdr = eol < 0 ? "" : head[(eol + 2)..];
                var parts = first.Split(' ');
                if (parts.Length < 2) return;
                string path = parts[1];

                // A body (the hook's JSON post, curl --data-binary @-) is added to the query, where HandleHookRequest finds it.
                int len = 0;
                foreach (var line in hdr.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(line[15..].Trim(), out len);
                if (len is > 0 and <= 1 << 22)
                {
                    var body = buf.Skip(end + 4).ToList();
                    while (body.Count < len)
                    {
                        int n = s.Read(one, 0, one.Length);
                        if (n <= 0) break;
                        body.AddRange(one.Take(n));
                    }
                    string form = Encoding.UTF8.GetString(body.Take(len).ToArray()).Trim();
                    if (form.Length > 0) path += (path.Contains('?') ? "&" : "?") + form;
                }

                // 부른 프로세스 — 그 연결을 가진 pid, 그리고 그것이 든 탭
                int pid = 0;
                if (c.Client.RemoteEndPoint is IPEndPoint ep)
                {
                    try { pid = TcpOwnerPid(ep.Port, _hookPort); } catch { pid = 0; }
                }
                if (pid > 0 && PvTabOfPid(pid) is { } tab)
                    path = PvWithSid(path, tab.SessionId);

                byte[] reply = HandleHookRequest(path, pid) ? Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n") : PvHandleHttp(path, hdr, pid);
                s.Write(reply, 0, reply.Length);
                s.Flush();
            }
            catch { }
        }
    }

    static int PvHeadEnd(List<byte> b, int from)
    {
        for (int i = from; i + 3 < b.Count; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    // 부른 쪽이 든 탭이 확실하면 그 탭의 sid 로 바꿔 적는다 — 다른 탭 행세를 못 하게
    static string PvWithSid(string path, string sid)
    {
        if (string.IsNullOrEmpty(sid)) return path;
        int q = path.IndexOf('?');
        string route = q < 0 ? path : path[..q];
        string query = q < 0 ? "" : path[(q + 1)..];
        var kept = query.Split('&').Where(x => x.Length > 0 && !x.StartsWith("sid=", StringComparison.OrdinalIgnoreCase) && x != "sid");
        return route + "?" + string.Join("&", kept.Append("sid=" + Uri.EscapeDataString(sid)));
    }

    // 그 pid 가 어느 탭의 터미널 안에서 돌고 있는지
    TabInfo? PvTabOfPid(int pid)
    {
        TabInfo[] tabs;
        try { tabs = _tabs.ToArray(); } catch { return null; }
        foreach (var t in tabs)
        {
            if (t.Pty is ConPtySession s && s.ProcessId > 0)
            {
                try { if (IsDescendantOf(pid, s.ProcessId)) return t; } catch { }
            }
        }
        return null;
    }

    // ------------------------------------------- 편지 --------------------------------------------------------------------

    /// <summary>세션 사이 편지. 이 PC 탭이면 줄에 넣고, 다른 PC 세션이면 그 PC 에 맡긴다.
    /// 한 보낸이가 한 시간에 30통을 넘기면 미뤄 둔다. 돌려주는 JSON: {ok, msg}.</summary>
    async Task<string> PvMail(string? sid, string to, string text, string? from = null, List<string>? photos = null, string? key = null)
    {
        TabInfo? me = _tabs.FirstOrDefault(x => !string.IsNullOrEmpty(sid) && x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase));
        if (me == null && string.IsNullOrEmpty(from))
            return Json(new { ok = false, msg = "부른 탭을 못 찾았어요(메모 터미널 탭 안에서 부를 것)" });
        string sender = !string.IsNullOrEmpty(from) ? from! : MailAddr(me!);
        text = CleanRemoteText(text ?? "").Trim();
        to = (to ?? "").Trim();
        if (to.Length == 0) return Json(new { ok = false, msg = "받는이를 주세요: pv.sh mail <받는이> \"내용\"" });
        if (text.Length == 0 && (photos == null || photos.Count == 0)) return Json(new { ok = false, msg = "보낼 내용이 비었어요" });

        // 받는이 — 이 PC 탭 먼저, 없으면 내 다른 PC 들
        var (local, err) = PvMailLocal(to, me);
        if (err != null) return Json(new { ok = false, msg = err });
        string? host = null, rsid = null, rname = null, pc = null;
        if (local == null)
        {
            string want = to.Split('@')[0];
            foreach (var (h, label) in await RvIdentity.Peers(true))
            {
                var infos = await RemoteConnectDialog.Ask(h, false);
                var hit = infos?.FirstOrDefault(x => SameMailName(x.name, want) || (want == CommanderName && IsCommanderName(x.name)));
                if (hit == null) continue;
                host = h; rsid = hit.sid; rname = hit.name; pc = label;
                break;
            }
            if (host == null)
                return Json(new { ok = false, msg = "'" + to + "' 세션을 못 찾았어요. pv.sh peers 로 이름을 확인하세요." });
        }
        if (local != null && local == me) return Json(new { ok = false, msg = "자기 탭에는 편지를 못 보내요" });

        string name = local?.Name ?? rname!;
        string id = !string.IsNullOrEmpty(key) ? key! : "m" + DateTime.Now.ToString("HHmmss") + Random.Shared.Next(100, 999);
        string letter = "[대장실 편지 #" + id + " · " + sender + " → " + name + "] " + text;

        // 한 시간에 30통 — 넘으면 미뤄 두고 MailLaterTick 이 때가 되면 보낸다
        long now = Environment.TickCount64;
        if (!_mailRate.TryGetValue(sender, out var hist)) _mailRate[sender] = hist = new();
        hist.RemoveAll(x => now - x > 3_600_000);
        if (hist.Count >= 30)
        {
            _mailLater.Add(new MailLater
            {
                Key = sender, Id = id, Kind = local != null ? "local" : "remote", TabSid = local?.SessionId ?? "",
                Name = name, Host = host ?? "", RSid = rsid ?? "", Body = letter, From = sender, Text = text,
                Photos = photos?.ToList() ?? new List<string>(),
            });
            MailSave();
            int mins = (int)Math.Ceiling(Math.Max(0, 3_600_000 - (now - hist.Min())) / 60000.0);
            RoleLog($"편지 #{id}: {sender} 가 한 시간 30통을 넘어 미룸 → {name}");
            return Json(new { ok = true, id, later = true, msg = $"한 시간에 30통을 넘어 미뤄 뒀어요 — 약 {mins}분 뒤 '{name}' 에게 보내요(pv.sh mailq)" });
        }
        hist.Add(now);

        if (local != null)
        {
            string when = MailWhen(local);
            MailEnqueue(local, BossWithPhotos(letter, photos), id, "");
            MailNote(id, sender, local.Name, null, text, me);
            return Json(new { ok = true, id, msg = $"'{local.Name}' 에게 편지 #{id} — {when}", pc = "이 PC" });
        }
        var (ok, msg) = await RemoteConnectDialog.Command(host!, rsid!, name, letter, true, null, null, BossPhotoPayload(photos));
        if (ok) MailNote(id, sender, name, host, text, me);
        else RoleLog($"편지 #{id}: {pc} 의 '{name}' 에 못 보냄 — {msg}");
        return Json(new { ok, id, msg = ok ? $"{pc} 의 '{name}' 에게 편지 #{id} — {msg}" : msg, pc });
    }

    // 이 PC 에서 받는이 탭 찾기. 같은 이름이 둘이면 '이름@에이전트' 를 쓰라고 돌려준다
    (TabInfo? tab, string? err) PvMailLocal(string to, TabInfo? me)
    {
        if (to == CommanderName) return (_tabs.FirstOrDefault(IsCommanderTab), null);
        if (to == TeamOfficerLeaf && me != null && TeamOf(me) is { } d && TeamOfficerTab(d) is { } teamOff) return (teamOff, null);
        if (to == "중대장" || to == TeamOfficerLeaf || SameMailName(OfficerName, to))
        {
            var off = _tabs.FirstOrDefault(IsOfficerTab);
            if (off != null) return (off, null);
        }
        string nm = to, agent = "";
        int at = to.LastIndexOf('@');
        if (at > 0) { nm = to[..at]; agent = to[(at + 1)..]; }
        // Remote tabs are views of another PC's session; the letter goes to that PC instead.
        var same = _tabs.Where(x => x.Agent != "remote" && SameMailName(x.Name, nm)
                                    && (agent.Length == 0 || x.Agent.Equals(agent, StringComparison.OrdinalIgnoreCase))).Take(2).ToList();
        if (same.Count > 1)
            return (null, "'" + nm + "' 이름의 탭이 여럿이에요 — '" + nm + "@claude' 나 '" + nm + "@codex' 처럼 AI 를 붙여 주세요");
        return (same.Count == 1 ? same[0] : null, null);
    }

    // ------------------------------------------- 코덱스 입력칸 Enter --------------------------------------------------------------------

    /// <summary>코덱스 탭 입력칸에 편지가 들어간 채 남았을 때 Enter 를 대신 누른다 — 입력칸 글이
    /// 그 탭에 보낸 편지 하나와 맞을 때만, 탭마다 20초에 한 번.</summary>
    async Task<string> PvPressEnter(string? sid, string to, int pid)
    {
        // The caller is the tab whose terminal runs the calling process; the sid is only a fallback.
        TabInfo? me = pid > 0 ? PvTabOfPid(pid) : null;
        me ??= _tabs.FirstOrDefault(x => !string.IsNullOrEmpty(sid) && x.SessionId.Equals(sid, StringComparison.OrdinalIgnoreCase));
        if (me == null) return Json(new { ok = false, msg = "부른 탭을 못 찾았어요(메모 터미널 탭 안에서 부를 것)" });
        var (t, err) = PvMailLocal((to ?? "").Trim(), me);
        if (err != null) return Json(new { ok = false, msg = err });
        if (t == null) return Json(new { ok = false, msg = "'" + to + "' 탭을 이 PC 에서 못 찾았어요" });
        if (t == me) return Json(new { ok = false, msg = "자기 탭에는 못 눌러요" });
        if (t.Agent != "codex") return Json(new { ok = false, msg = "Codex 탭에만 써요 — '" + t.Name + "' 은(는) " + t.Agent + " 탭이에요" });
        if (t.Pty is not { } pty) return Json(new { ok = false, msg = "'" + t.Name + "' 탭이 꺼져 있어요" });

        long now = Environment.TickCount64;
        if (_pressEnterLast.TryGetValue(t.Id, out long last) && now - last < PressEnterGapMs)
            return Json(new { ok = false, msg = $"'{t.Name}' 에 방금 눌렀어요 — {(PressEnterGapMs - (now - last)) / 1000 + 1}초 뒤에 다시" });

        // Taken before the read: output or a key after this moment voids the read.
        long tick = now, outTick = t.LastOutputTick, gen = CxPasteGen(t);
        var box = await ReadCodexBox(t);
        if (box == null || !box.f) return Json(new { ok = false, msg = "'" + t.Name + "' 입력칸을 못 읽었어요" + (box?.w is { Length: > 0 } w ? "(" + w + ")" : "") });
        if (CodexBoxEmpty(box)) return Json(new { ok = false, msg = "'" + t.Name + "' 입력칸이 비어 있어요 — 누를 것이 없어요" });

        var cands = (_mailQ.TryGetValue(t.Id, out var q) ? q.Where(m => m.State == "sent") : Enumerable.Empty<MailItem>())
            .Concat(_mailUnconfirmed.Where(u => u.Sid == t.SessionId).Select(u => u.Item));
        var (hit, many) = PressEnterMatch(box, cands, m => CxRecoverable(t, m));
        if (many) return Json(new { ok = false, msg = "입력칸 글이 편지 여럿과 맞아 고를 수 없어요 — 사람이 봐 주세요" });
        if (hit == null) return Json(new { ok = false, msg = "입력칸 글이 그 탭에 보낸 편지와 달라요 — 사람이 쓰는 중일 수 있어 안 눌러요" });
        if (!CxClaimEnter(t, hit, pty, tick, outTick, gen))
            return Json(new { ok = false, id = hit.Id, msg = "Enter 를 안 눌렀어요(이미 두 번 눌렀거나, 사람 입력·화면 바뀜)" });
        _pressEnterLast[t.Id] = Environment.TickCount64;
        RoleLog($"press-enter: {me.Name} → {t.Name} 편지 #{hit.Id}");

        // The agent gets 1.5 s to take the Enter before the box is read again.
        await Task.Delay(1500);
        var after = await ReadCodexBox(t);
        bool went = after != null && CodexBoxEmpty(after);
        if (went) t.MailSubmitId = hit.Id;
        return Json(new { ok = true, id = hit.Id, submitted = went,
                          msg = went ? $"'{t.Name}' 에 Enter — 입력칸이 비었어요(편지 #{hit.Id} 제출)" : $"'{t.Name}' 에 Enter 를 눌렀지만 입력칸이 아직 안 비었어요" });
    }
}
