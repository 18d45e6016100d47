/*
 * Keeps a JSON log of messages and photos sent to /boss, tracks whether each reached its target
 * session and was answered, and merges that log with notes and phone-push decisions for the /boss
 * page. Writes to the log use _bossLogLock around a load, change and save cycle. BossTrack checks
 * waiting entries through remote peers or the local transcript (TranscriptTurn) and writes seen,
 * busy, reply and done back. When the commander's turn ends, the latest reply is filed as a report
 * or, if its first line matches DecisionRx, pushed as a decision to each subscribed phone and then
 * forwarded to peers. PushKey, PushSubscribe and DecisionGet answer the phone's setup and
 * decision-popup requests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace memo_terminal;

sealed partial class MainForm
{
    // ---- 사장님께 남기기 (보낸 말·사진을 /boss 로그로 파일에 적음) --------

    static List<BossLogItem> BossLogLoad()
    {
        // Any read or parse failure returns an empty list, so a corrupt file is treated as empty
        // and the next save overwrites it.
        try
        {
            // A file holding JSON null also falls back to an empty list through the ?? operator.
            return File.Exists(BossLogPath)
                ? JsonSerializer.Deserialize<List<BossLogItem>>(File.ReadAllText(BossLogPath)) ?? []
                : [];
        }
        catch { return []; }
    }
    static void BossLogSave(List<BossLogItem> list)
    {
        // Save failures are swallowed, so a failed write loses the change without any error. The
        // list passed in is trimmed in place.
        try
        {
            Directory.CreateDirectory(CmdRoot);
            // New entries are appended at the end, so index 0 is the oldest. With 503 entries, the
            // first 3 are removed.
            if (list.Count > 500) list.RemoveRange(0, list.Count - 500);     // 최근 500건
            var tmp = BossLogPath + ".tmp";
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(tmp, Json(list), new UTF8Encoding(false));     // 쓰다 만 파일을 읽지 않게 통째 교체
            // Overwrite is true so the rename replaces the existing log.
            File.Move(tmp, BossLogPath, true);
        }
        catch { }
    }
    static void BossLogAdd(BossLogItem it)
    {
        // The id is a 17-digit millisecond timestamp plus a two-digit number from 10 to 98,
        // because Next's upper bound is exclusive.
        if (it.Id.Length == 0) it.Id = DateTime.Now.ToString("yyyyMMddHHmmssfff") + Random.Shared.Next(10, 99);
        // The "s" format (yyyy-MM-ddTHH:mm:ss) sorts correctly as a string, which the ordinal sort
        // in BossLogJson relies on.
        if (it.T.Length == 0) it.T = DateTime.Now.ToString("s");
        // The lock covers load, add and save together, so two concurrent adds cannot both load the
        // old list and drop one another's entry.
        lock (_bossLogLock)
        {
            var l = BossLogLoad();
            l.Add(it);
            BossLogSave(l);
        }
    }

    // 줄바꿈을 한 줄로 편 앞 40자 — 트랜스크립트에서 그 질문을 걸러 낼 표지
    static string BossMarkerOf(string text)
    {
        // Splitting on a null separator splits on any whitespace, so runs of spaces and newlines
        // become one space ("a\n\n b" → "a b"). TranscriptTurn normalises user text the same way
        // before its Contains check.
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= 40 ? text : text[..40];
    }
    // dataURL 들을 PC 파일로 저장 (최대 6장, 한 장 12MB 까지)
    static List<string> BossSavePhotos(IEnumerable<string> dataUrls)
    {
        var paths = new List<string>();
        int n = 0;
        // Take(6) limits the inputs examined, so skipped or invalid items still use up one of the
        // six slots.
        foreach (var url in dataUrls.Take(6))
        {
            try
            {
                // A string without a "data:" prefix is decoded as raw base64 and saved as png.
                var body = url; var ext = "png";
                int comma = url.IndexOf(',');
                if (url.StartsWith("data:") && comma > 0)
                {
                    // This takes the media type and its parameters, e.g. "image/jpeg;base64".
                    var meta = url[5..comma];
                    if (!meta.StartsWith("image/")) continue;
                    // "image/jpeg;base64" → "jpeg" → "jpg". Any other subtype, such as svg+xml, is
                    // saved as png.
                    ext = meta[6..].Split(';')[0] switch
                    {
                        "jpeg" or "jpg" => "jpg",
                        "gif" => "gif",
                        "webp" => "webp",
                        "bmp" => "bmp",
                        _ => "png",
                    };
                    body = url[(comma + 1)..];
                }
                // Invalid base64 throws, and the catch skips that item.
                var bytes = Convert.FromBase64String(body);
                // The limit is 12 MiB of decoded bytes. Empty images are dropped.
                if (bytes.Length == 0 || bytes.Length > 12 * 1024 * 1024) continue;
                // n only increases for photos that are saved, so file suffixes run 1, 2, 3… with
                // no gaps.
                paths.Add(BossSavePhotoBytes(bytes, ext, ++n));
            }
            catch { }
        }
        return paths;
    }
    static string BossSavePhotoBytes(byte[] bytes, string ext, int n)
    {
        Directory.CreateDirectory(BossPhotoDir);
        // The file name is a millisecond timestamp plus the batch index, e.g.
        // "…_153012_045_2.jpg".
        var path = Path.Combine(BossPhotoDir, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{n}.{ext}");
        File.WriteAllBytes(path, bytes);
        return path;
    }
    /// <summary>
    /// Appends a bracketed note with the photo count and each path in quotes. A separating space is
    /// added only when text is not empty.
    /// </summary>
    static string BossWithPhotos(string text, IReadOnlyCollection<string>? photos)
        => photos is null || photos.Count == 0 ? text : text
           + (text.Length > 0 ? " " : "") + $"[첨부 사진 {photos.Count}장: " + string.Join(" ", photos.Select(p => "\"" + p + "\"")) + "]";

    // PC 간 전달용 — 사진 파일을 "확장자:base64" 글로 싣고 간다
    static List<string>? BossPhotoPayload(IReadOnlyCollection<string>? photos)
    {
        if (photos is null || photos.Count == 0) return null;
        var list = new List<string>();
        // Each readable file becomes "ext:base64", e.g. "jpg:/9j/…". Files that fail to read are
        // left out.
        foreach (var p in photos)
            try { list.Add(Path.GetExtension(p).TrimStart('.').ToLowerInvariant() + ":" + Convert.ToBase64String(File.ReadAllBytes(p))); }
            catch { }
        // Returns null rather than an empty list when no photo was readable.
        return list.Count > 0 ? list : null;
    }
    static List<string> BossPhotosFromPayload(JsonElement arr)
    {
        var paths = new List<string>();
        int n = 0;
        foreach (var item in arr.EnumerateArray().Take(6))
        {
            try
            {
                var s = item.GetString() ?? "";
                int c = s.IndexOf(':');
                // An extension is taken only when the colon sits at index 1 to 5, e.g. "webp:AAAA"
                // gives webp. Otherwise the whole string is decoded as base64 and saved as png.
                string ext = c > 0 && c < 6 ? s[..c] : "png";
                // Forces the extension written to one of the five image types that BossSavePhotos
                // can produce.
                if (ext is not ("png" or "jpg" or "gif" or "webp" or "bmp")) ext = "png";
                var bytes = Convert.FromBase64String(c > 0 && c < 6 ? s[(c + 1)..] : s);
                if (bytes.Length == 0 || bytes.Length > 12 * 1024 * 1024) continue;
                paths.Add(BossSavePhotoBytes(bytes, ext, ++n));
            }
            catch { }
        }
        return paths;
    }

    // 트랜스크립트에서 그 질문 턴을 찾는다 — 찾음 / 질문 / 그 뒤 가장 나중 답
    static (bool found, string reply, string lastReply) TranscriptTurn(string sessionId, string? marker)
    {
        // 글 하나는 잘라 둔다
        static string Cap(string s) => s.Length <= LogTextMax ? s : s[..LogTextMax] + " …";
        try
        {
            // Returns not found when SessionFile has no file for this session.
            var path = SessionFile(sessionId);
            if (path == null) return (false, "", "");
            // These share flags let the writing process keep appending to, or delete, the file
            // while it is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 4 MiB is read, so a question asked earlier than that is not found.
            var start = Math.Max(0, fs.Length - 4 * 1024 * 1024);
            fs.Seek(start, SeekOrigin.Begin);
            var buf = new byte[fs.Length - start];
            fs.ReadExactly(buf);
            var lines = Encoding.UTF8.GetString(buf).Split('\n');
            string? ask = null;     // 찾은 질문
            string lastReply = "";  // 그 질문 뒤 가장 나중 답
            bool collect = false;   // 그 질문 턴 안 — 지금 답하는 중일 수 있다
            // When reading starts mid-file, the first line is probably cut off, so it is skipped.
            for (int i = start > 0 ? 1 : 0; i < lines.Length; i++)
            {
                var ln = lines[i];
                if (ln.Length == 0) continue;
                try
                {
                    // Lines that are not valid JSON, such as a final line still being written, are
                    // skipped by the inner catch.
                    using var doc = JsonDocument.Parse(ln);
                    var o = doc.RootElement;
                    var type = o.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
                    if (type != "user" && type != "assistant") continue;
                    // Meta entries and compaction summaries are not real turns, so they are
                    // skipped.
                    if (o.TryGetProperty("isMeta", out var im) && im.ValueKind == JsonValueKind.True) continue;
                    if (o.TryGetProperty("isCompactSummary", out var cp) && cp.ValueKind == JsonValueKind.True) continue;
                    var content = o.GetProperty("message").GetProperty("content");
                    string txt = "";                          // 글말만 — 도구 호출·생각은 건너뜀
                    // Content is either a plain string or an array of blocks. For an array, the
                    // last "text" block wins.
                    if (content.ValueKind == JsonValueKind.String) txt = content.GetString() ?? "";
                    else foreach (var c in content.EnumerateArray())
                            if (c.GetProperty("type").GetString() == "text") txt = c.GetProperty("text").GetString() ?? txt;
                    if (txt.Trim().Length == 0) continue;
                    if (type == "user")
                    {
                        if (txt.TrimStart().StartsWith('<')) continue;   // 명령·훅이 박아 넣은 글
                        // A null marker matches every user turn, so the result is the last real
                        // prompt and the latest reply after it, which is how CommanderTurnEnded
                        // uses it.
                        if (marker == null
                            || string.Join(' ', txt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Contains(marker))
                        {
                            ask = txt;                 // 찾은 질문 — 같은 표지의 새 턴이면 그 답을 새로 모은다
                            lastReply = "";
                            collect = true;
                        }
                        else collect = false;          // 다른 질문 — 그 답은 이 질문의 답이 아님
                    }
                    else if (collect) lastReply = txt; // 줄마다 덧씌움 → 지금 답하는 중이면 마지막 말이 받은 글
                }
                catch { }
            }
            // If no user turn matched the marker, the result is not found, even when replies
            // exist.
            if (ask == null) return (false, "", "");
            return (true, Cap(ask), Cap(lastReply));
        }
        catch { return (false, "", ""); }
    }

    // 미확인·대기 중인 /boss 글을 추적 — 원격 접속 · 같은 PC 트랜스크립트.
    // 닿았나(seen)·답했나(done) 를 파일에 적는다. 48시간이 지난 글은 추적하지 않는다.
    async Task BossTrack()
    {
        // _tracking stops a second pass from starting while one is still awaiting. It is set only
        // after the early returns, so the finally block always clears it.
        if (_tracking) return;
        List<BossLogItem> wait;
        // Waiting entries are those sent successfully, not yet done, with a session id, and whose
        // timestamp parses to less than 48 hours ago.
        lock (_bossLogLock) wait = BossLogLoad().Where(x => x.Ok && !x.Done && x.Sid is { Length: > 0 }
            && DateTime.TryParse(x.T, out var t) && DateTime.Now - t < TimeSpan.FromHours(48)).ToList();
        if (wait.Count == 0) return;
        _tracking = true;
        try
        {
            var mine = RvSnapshot();
            // 원격 장비마다 세션 목록을 받아 둔다
            var remote = new Dictionary<string, List<RvSessionInfo>?>();
            // Session lists are fetched once per distinct host, not once per entry.
            foreach (var host in wait.Where(x => x.Host != null).Select(x => x.Host!).Distinct())
                remote[host] = await RemoteConnectDialog.Ask(host);
            // 원격 창마다 그 질문 턴을 물어본다
            var turns = new Dictionary<string, (bool found, string reply, bool busy)>();
            foreach (var it in wait.Where(x => x.Host != null))
            {
                try
                {
                    // Asks the remote window for the turn matching this entry's marker. The
                    // expected reply is JSON with found, reply and busy.
                    var (ok, r) = await RemoteConnectDialog.Command(it.Host!, it.Sid!, "", "", false, "turn", it.Marker);
                    // A non-JSON or failed answer leaves no entry in turns, so the item falls
                    // through to the session-list check.
                    if (ok && r.TrimStart().StartsWith('{'))
                    {
                        using var doc = JsonDocument.Parse(r);
                        var e = doc.RootElement;
                        turns[it.Id] = (e.GetProperty("found").GetBoolean(),
                            e.GetProperty("reply").GetString() ?? "", e.GetProperty("busy").GetBoolean());
                    }
                }
                catch { }
            }
            // Reading transcript files is moved to the thread pool, away from the calling thread.
            var found = await Task.Run(() =>
            {
                var f = new Dictionary<string, (bool seen, bool done, string reply, bool full, bool busy)>();
                foreach (var it in wait)
                {
                    // A remote turn answer takes priority. If it reports not found, the entry
                    // stays unchanged and the session list is not consulted.
                    if (turns.TryGetValue(it.Id, out var rt))
                    {
                        // 원격 창이 직접 읽어 준 턴
                        if (rt.found) f[it.Id] = (true, !rt.busy && rt.reply.Length > 0, rt.reply, true, rt.busy);
                        continue;
                    }
                    // Local session ids are compared ignoring case. Remote ones must match
                    // exactly.
                    var s = it.Host == null
                        ? mine.FirstOrDefault(x => x.sid.Equals(it.Sid, StringComparison.OrdinalIgnoreCase))  // 보낸 PC
                        : remote.TryGetValue(it.Host, out var rs) ? rs?.FirstOrDefault(x => x.sid == it.Sid) : null;   // 원격 목록
                    if (s == null) continue;
                    // now is true only when the session is not offline, not busy and its state is
                    // not 3. Only then can a reply mark the entry done.
                    bool now = s.off != true && !s.busy && s.state != 3;       // 지금 일하는 중이면 가장 나중 말이 답이 아닐 수 있다
                    if (it.Host == null)                                       // 보낸 PC — 트랜스크립트를 직접 본다
                    {
                        var (fnd, _, lastAnswer) = TranscriptTurn(s.sid, it.Marker);
                        // full is true because the reply comes from the transcript itself.
                        if (fnd) f[it.Id] = (true, now && lastAnswer.Length > 0, lastAnswer, true, !now);
                    }
                    else if ((s.ask ?? "").Contains(it.Marker))                // 원격 목록의 마지막 글에서 찾은 것
                        f[it.Id] = (true, now && (s.reply ?? "").Length > 0, s.reply ?? "", false, !now);
                }
                return f;
            });
            if (found.Count == 0) return;
            // The log is reloaded under the lock instead of reusing wait, so entries added during
            // the awaits are kept.
            lock (_bossLogLock)
            {
                var l = BossLogLoad();
                bool dirty = false;
                // Entries already done are skipped, so done never reverts. Seen only changes from
                // false to true. The file is saved only if something changed.
                foreach (var it in l)
                    if (found.TryGetValue(it.Id, out var f) && !it.Done)
                    {
                        if (f.seen && !it.Seen) { it.Seen = true; dirty = true; }
                        if (f.busy != it.Busy) { it.Busy = f.busy; dirty = true; }
                        if (f.reply.Length > 0 && f.reply != it.Reply) { it.Reply = f.reply; it.Full = f.full; dirty = true; }
                        if (f.done) { it.Done = true; it.ReplyT = DateTime.Now.ToString("s"); dirty = true; }
                    }
                if (dirty) BossLogSave(l);
            }
        }
        catch { }
        finally { _tracking = false; }
    }
    static string BossLogJson(int max = 150)
    {
        List<BossLogItem> list;
        lock (_bossLogLock) list = BossLogLoad();
        // T travels with each row as the sort key. Rows are boxed as object so the different
        // anonymous shapes can share one list.
        var rows = list.Select(x => (x.T, (object)new
        {
            kind = x.Kind, id = x.Id, t = x.T, text = x.Text, photos = x.Photos.Count, thumbs = x.Thumbs,
            to = x.To, pc = x.Pc, host = x.Host, sid = x.Sid, ok = x.Ok, msg = x.Msg,
            reply = x.Reply, replyT = x.ReplyT, seen = x.Seen, done = x.Done, full = x.Full, busy = x.Busy,
            stale = !x.Done && DateTime.TryParse(x.T, out var tt) && DateTime.Now - tt > TimeSpan.FromHours(48)
        })).ToList();
        try
        {
            // Only the last 400 lines of MailLog are scanned. A line that fails to parse is
            // skipped on its own.
            if (File.Exists(MailLog))
                foreach (var ln in File.ReadLines(MailLog).TakeLast(400))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(ln);
                        var o = doc.RootElement;
                        var to = o.TryGetProperty("to", out var pp) ? pp.GetString() ?? "" : "";
                        if (!to.StartsWith("사장님")) continue;     // 사장님께 온 쪽지만
                        var t2 = o.GetProperty("t").GetString() ?? "";
                        // short2 is true only for the exact "(알림)" recipient variant.
                        rows.Add((t2, new
                        {
                            kind = "report",
                            id = o.TryGetProperty("id", out var mi) ? mi.GetString() : "", t = t2,
                            text = o.GetProperty("text").GetString() ?? "",
                            from = o.TryGetProperty("from", out var f) ? f.GetString() : "",
                            host = o.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null,
                            short2 = to == "사장님(알림)",
                        }));
                    }
                    catch { }
                }
        }
        catch { }
        foreach (var dc in WebPush.Recent(14))   // 폰 알림으로 온 보고·결정
            rows.Add((dc.T, new
            {
                kind = "report", id = "dec" + dc.Id, t = dc.T, text = dc.Text,
                from = dc.From, host = (string?)null, short2 = true, decision = dc.Kind != "report",
                did = dc.Id, used = dc.Used, usedAct = dc.UsedAct,
                stale = dc.Kind != "report" && DateTime.TryParse(dc.T, out var dt) && DateTime.Now - dt > TimeSpan.FromHours(24)
            }));
        // Rows are sorted newest first by ordinal comparison of their timestamp strings, then cut
        // to max (default 150).
        var mix = rows.OrderByDescending(x => x.T, StringComparer.Ordinal).Take(max).Select(x => x.Item2).ToList();
        return Json(new { kind = "log", items = mix });
    }

    // 사령관이 답을 끝냄 → 이 PC에 쌓고, 다른 있는 장비에도 전한다 (보고는 쪽지 창에 쌓이고,
    // 첫 줄이 결정 형식인 답은 휴대폰 웹 푸시로 알림)
    async Task CommanderTurnEnded(string sid)
    {
        try
        {
            // 답이 파일에 다 적히도록 잠깐 기다린다
            await Task.Delay(1500);
            // A null marker returns the last user prompt and the newest reply after it.
            var (found, _, reply) = await Task.Run(() => TranscriptTurn(sid, null));
            if (!found || reply.Length == 0) return;
            var first = WebPush.FirstLine(reply);
            // The key is a hash of session id and reply, so the same reply from the same session
            // always gives the same key.
            var key = WebPush.Sha(sid + "\n" + reply);
            if (!WebPush.DecisionRx.IsMatch(first))
            {
                // Stops if NewReport returns null or Testing is set, so peers are not told.
                if (WebPush.NewReport(key, reply, CommanderName) == null || WebPush.Testing) return;
                RvLog("사령관 보고 쌓음: " + (first.Length > 40 ? first[..40] + "…" : first));
                var reportArg = JsonSerializer.Serialize(new { key, text = reply, from = CommanderName });
                // Each peer command is fire-and-forget. Results and failures are discarded.
                foreach (var p in await RvIdentity.Peers())
                    _ = RemoteConnectDialog.Command(p.host, "", "", "", false, "report", reportArg);
                return;
            }
            // Decisions go through DecisionArrived with origin true. A false result stops
            // forwarding to peers.
            if (!await DecisionArrived(key, reply, CommanderName, origin: true)) return;
            if (WebPush.Testing) return;
            var arg = JsonSerializer.Serialize(new { key, text = reply, from = CommanderName });
            foreach (var p in await RvIdentity.Peers())
                _ = RemoteConnectDialog.Command(p.host, "", "", "", false, "decision", arg);
        }
        catch { }
    }

    // 결정 하나가 왔다 — 폰에 알림을 내고, 이 PC에서 온 것이면 이 PC에도 알림을 띄운다
    // (이 PC·다른 PC 양쪽에서 부른다 — origin: 이 PC 의 답에서 왔는가)
    async Task<bool> DecisionArrived(string key, string text, string from, bool origin)
    {
        var r = WebPush.NewDecision(key, text, from);
        // A null result from NewDecision sends nothing and reports false to the caller.
        if (r == null) return false;
        var (rec, level) = r.Value;
        var first = WebPush.FirstLine(text);
        // rest is every non-empty trimmed line after the first, joined by spaces. "A\n\n b \nc"
        // gives "b c".
        var rest = string.Join(" ", text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Skip(1));
        var body = rest.Length > 160 ? rest[..160] + "…" : rest;
        int sent = 0;
        foreach (var s in WebPush.Subs())   // 구독한 폰마다 보낸다
        {
            var json = JsonSerializer.Serialize(new { id = rec.Id, n = level, title = "👑 " + first, body, url = "/boss?d=" + rec.Id });
            var code = await WebPush.Send(s, json);
            // A 404 or 410 drops the subscription. Only 2xx responses count as sent.
            if (code == 404 || code == 410) WebPush.DropSub(s.Endpoint);   // 구독이 사라짐 — 치운다
            if (code is >= 200 and < 300) sent++;
        }
        RvLog($"결정 알림 #{rec.Id}: {first} → 웹 푸시 {sent}대{(origin ? "" : " (다른 PC 사령관)")}");
        // Only the PC whose reply produced the decision shows a local notification.
        if (origin && !WebPush.Testing)
            Notify("👑 " + first, body.Length > 0 ? body : first, "", CancellationToken.None, true, "/boss?d=" + rec.Id);   // 이 PC에도 알림(누르면 그 결정)
        return true;
    }

    // 폰이 자기 키·구독 주소를 물어 본다(최초 설정) — 응답: { ok, key, url, why }
    RemoteResponse PushKey()
    {
        // Only the public half of the VAPID key pair is handed to the phone.
        var (_, pub) = WebPush.Vapid();
        return new(200, Json(new
        {
            ok = true,
            key = pub,
            url = TlsCert.Host == null ? null : $"https://{TlsCert.Host}:{RemoteInputServer.HttpsPort}/boss",
            why = TlsCert.Why,
        }), "application/json; charset=utf-8");
    }

    // 폰이 알림 구독을 넘겨 준다 — body: { sub: {endpoint, keys:{p256dh,auth}}, dev }
    // dev = 이 기기의 공개 키(65바이트)
    RemoteResponse PushSubscribe(RemoteRequest req)
    {
        try
        {
            // A missing property or malformed JSON throws, and the catch turns it into a 400 with
            // the exception message.
            using var doc = JsonDocument.Parse(req.Body);
            var sub = doc.RootElement.GetProperty("sub");
            var ep = sub.GetProperty("endpoint").GetString() ?? "";
            if (!WebPush.EndpointOk(ep)) return new(400, RemoteInputServer.Err("알 수 없는 푸시 주소"), "application/json; charset=utf-8");
            var keys = sub.GetProperty("keys");
            var dev = doc.RootElement.GetProperty("dev").GetString() ?? "";
            // The device key must decode to 65 bytes, the length of an uncompressed P-256 public
            // key.
            if (WebPush.UnB64u(dev).Length != 65) return new(400, RemoteInputServer.Err("기기 키 형식"), "application/json; charset=utf-8");
            WebPush.AddSub(new PushSub
            {
                Endpoint = ep,
                P256dh = keys.GetProperty("p256dh").GetString() ?? "",
                Auth = keys.GetProperty("auth").GetString() ?? "",
                Dev = dev,
                Ip = req.Peer,
                T = DateTime.Now.ToString("s"),
            });
            // The endpoint's host name is only used for the log line.
            RvLog($"폰 알림 구독: {req.Peer} {RvIdentity.DeviceName(req.Peer)} ({new Uri(ep).Host})");
            return new(200, Json(new { ok = true }), "application/json; charset=utf-8");
        }
        catch (Exception ex) { return new(400, RemoteInputServer.Err(ex.Message), "application/json; charset=utf-8"); }
    }

    // 결정 하나(폰이 팝업 본문을 채운다) — ?d=
    RemoteResponse DecisionGet(RemoteRequest req)
    {
        var qs = HttpUtility.ParseQueryString(req.Query);
        // A missing d parameter is looked up as an empty id.
        var r = WebPush.Decision(qs["d"] ?? "");
        if (r == null) return new(404, RemoteInputServer.Err("그런 결정이 없어요"), "application/json; charset=utf-8");
        return new(200, Json(new
        {
            ok = true, id = r.Id, t = r.T, text = r.Text, from = r.From,
            used = r.Used, act = r.UsedAct,
            stale = !DateTime.TryParse(r.T, out var t) || DateTime.Now - t > TimeSpan.FromHours(24)
        }), "application/json; charset=utf-8");
    }
}
