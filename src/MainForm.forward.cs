/*
 * Handles several jobs for the main window. It detaches tabs dragged off the board and restores
 * detached windows to their remembered rectangles. It debounces layout saves. It forwards a chosen
 * reply or selection from one session to other local tabs or to sessions on the user's other
 * devices. It reads recent replies from Claude and Codex session logs on disk. It keeps a
 * knowledge map rebuilt in the background from file-system watchers and a 15-second timer.
 * Forwarding is two-step: ForwardStart stores per-source actions and choice texts, then ForwardGo
 * consumes them once.
 */
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.Text.Json;

namespace memo_terminal;

sealed partial class MainForm {

  /// <summary>
  /// A point counts as over the main UI when the form is showing and not minimized, or when it
  /// falls on the switcher band grown 30px above and below. With switcher bounds y=100..140, a drop
  /// at y=165 still counts (limit 170).
  /// </summary>
  bool OverMain(Point pt) {
    if (Visible && WindowState != FormWindowState.Minimized && Bounds.Contains(pt)) return true;
    return _switcher is { IsDisposed: false, Visible: true }
        && Rectangle.Inflate(_switcher.Bounds, 0, 30).Contains(pt);
  }

  /// 탭을 모눈 밖으로 끌어낸 순간 — 커서를 한 줄기로 따라오게 바로 떼어낸다
  void TabDraggedOut(string id, Point pt) {
    var t = _tabs.FirstOrDefault(x => x.Id == id);
    // Any rejected drop also clears the ghost target, so a stale target can't resize a later
    // detach.
    if (t == null || OverMain(pt) || t.Detached != null || !StripTabs.Contains(t))
    { _dragGhostDrop = null; return; }   // 보드를 벗어났으면 고스트도 지워
    // A pending ghost target means the tab was released over an earlier window's spot, so the new
    // window takes that rectangle, clamped to the screens.
    if (_dragGhostDrop is { } g)
    {                                  // 앞 창 자리에 떨어짐 → 그 크기로
      _dragGhostDrop = null;
      DetachTab(t, pt, FitToScreens(g));
    }
    else DetachTabAnimated(t, pt);      // 빈 바탕에 떨어짐 → 잠깐 '떨어지는' 연출
  }

  void SaveLayoutSoon() {
    // Created lazily on first use and then reused for every later call.
    _detSaveTimer ??= new System.Windows.Forms.Timer { Interval = SettleDelayMs };
    // Removing first keeps exactly one handler. Stop then Start restarts the wait, so rapid calls
    // save once, SettleDelayMs after the last.
    _detSaveTimer.Tick -= DetSaveTick; _detSaveTimer.Tick += DetSaveTick;
    _detSaveTimer.Stop(); _detSaveTimer.Start();
  }
  /// <summary>
  /// Stopping first makes each burst of SaveLayoutSoon calls end in a single SaveLayout.
  /// </summary>
  void DetSaveTick(object? s, EventArgs e) { _detSaveTimer?.Stop(); SaveLayout(); }
  /// 분리했던 자리 — 창이 떠 있으면 지금 위치·크기, 닫혔어도 기억하던 값
  static string DetachRectOf(TabInfo t) {
    // A remembered rect is returned while no window exists. A live window gives its bounds, or
    // RestoreBounds when it is minimized or maximized, so the normal size is saved. Output is
    // "left,top,width,height", the format RestoreDetachedOne parses.
    if (t.Detached == null && t.DetachRect.Length > 0) return t.DetachRect;
    return t.Detached is DetachedWindow d && d.WindowState == FormWindowState.Normal
        ? $"{d.Left},{d.Top},{d.Width},{d.Height}"
        : t.Detached is DetachedWindow db ? $"{db.RestoreBounds.Left},{db.RestoreBounds.Top},{db.RestoreBounds.Width},{db.RestoreBounds.Height}" : "";
  }

  /// 앱이 정말 닫히는 걸로 보이나 — 폼 Closing 이 여러 갈래로 빗나가던 빈틈을 막는다
  bool AppEnding(CloseReason r) => _endingSession || _reallyExit
      || r == CloseReason.TaskManagerClosing || r == CloseReason.WindowsShutDown
      || r == CloseReason.ApplicationExitCall;

  void RestoreDetachedOne(TabInfo t) {                   // 기억한 자리에 돌려놓기 — 한 칸씩
    // Runs only after RestoreDetachedSoon has enabled it, and only for tabs that still have a
    // rect, no window, a loaded view, and while the session is not ending.
    if (!_detRestoreOn || t.DetachRect.Length == 0 || t.Detached != null || t.View == null || _endingSession) return;
    // Unparsable parts become 0, which then fails the size check below.
    var p = t.DetachRect.Split(',').Select(s => int.TryParse(s, out var v) ? v : 0).ToArray();
    // Needs four numbers with width above 200 and height above 150. "100,50,800,600" restores at
    // (100,50) as 800x600, while "100,50,120,600" is discarded. The rect is cleared only when a
    // window actually appeared, so a failed detach stays queued for the next tick.
    if (p.Length == 4 && p[2] > 200 && p[3] > 150)
    { DetachTab(t, new Point(p[0], p[1]), new Rectangle(p[0], p[1], p[2], p[3])); if (t.Detached != null) t.DetachRect = ""; }   // 떨어져 나가 자리잡으면 지움
    else t.DetachRect = "";
  }

  /// 기억한 자리로 하나씩 되돌림 — 뷰가 다 뜨거나 30번 지나면 멈춤
  void RestoreDetachedSoon() {
    _detRestoreOn = true;
    int tries = 0;
    // Polls every 700 ms; tabs whose views load late are picked up on later ticks.
    var tm = new System.Windows.Forms.Timer { Interval = 700 };
    tm.Tick += (_, _) => {
      tries++;
      var cand = _tabs.Where(t => t.DetachRect.Length > 0 && t.Detached == null).ToList();
      // Tabs without a view are left as candidates for the next tick.
      foreach (var t in cand.Where(t => t.View != null)) RestoreDetachedOne(t);
      // Stops when every candidate in this tick had a view (including when there are none), or
      // after the 31st tick, roughly 22 seconds.
      if (cand.All(t => t.View != null) || tries > 30) { tm.Stop(); tm.Dispose(); }   // 로드 다 되면 일찍 멈춤
    };
    tm.Start();
  }

  /// <summary>
  /// Any agent other than the three known ones gets the generic terminal label.
  /// </summary>
  static string AgentWord(string a) => a switch { "claude" => "Claude", "codex" => "Codex", "gemini" => "Gemini", _ => "터미널" };
  /// 오래 떠 있는 안내
  void FlashLong(string msg, int ms = 6000) { FlashStatus(msg); _flashUntil = Environment.TickCount64 + ms; }

  /// 선택한 전달 글(끌어 선택) + 이 세션의 이전 답까지 → 보낼 곳 고르기
  async Task ForwardStart(TabInfo src, string? sel, bool selFail = false) {
    var selText = (sel ?? "").Trim();
    // Log reading runs off the UI thread and is capped at 30 replies. Claude looks up by session
    // id, Codex by the tab's rollout file, and other agents offer no replies.
    var replies = await Task.Run(() => src.Agent == "claude" ? ClaudeReplies(src.SessionId!, 30)
      : src.Agent == "codex" ? CodexReplies(CodexFileForTab(src) ?? "", 30) : new List<string>());   // 이 세션(경로) 것만
    var opts = new List<(string Label, string Text)>();
    if (selText.Length > 0) opts.Add(("끌어 선택한 글", selText));
    // Options are ordered with the selection first, then replies newest first. With a selection
    // and three replies, pick 0 is the selection, pick 1 the last reply, and pick 2 is labeled as
    // the 2nd earlier reply.
    for (int i = 0; i < replies.Count; i++) opts.Add((i == 0 ? "마지막 답" : $"{i + 1}번째 전 답", replies[i]));
    // With nothing to offer, no picker opens and no action state is stored.
    if (opts.Count == 0) { FlashLong(selFail
        ? "끌어 선택한 글을 읽지 못했고, 이 세션의 답도 못 찾았어요 — 다시 선택해 주세요"
        : "보낼 답을 못 찾았어요 — 보낼 글을 끌어 선택한 뒤 눌러 주세요", 5000); return; }
    string warn = selFail ? "⚠ 끌어 선택한 글을 읽지 못했어요 — 아래에서 보낼 답을 골라 주세요(지금은 마지막 답)" : "";
    // The short random id prefixes action keys and identifies this picker in later messages to the
    // page.
    var oid = Guid.NewGuid().ToString("N")[..8];
    // Replaces any earlier picker state for this source; ForwardGo finds it by src.Id.
    var acts = _fwdActs[src.Id] = new Dictionary<string, Action<string, string>>();   // 이전 답을 골라 다시 보내도 쓰게
    // Parallel to opts, so a pick index selects the text that gets sent.
    _fwdChoices[src.Id] = opts.Select(c => c.Text).ToList();
    var groups = new List<object>();                                                 // [(type,agent,name,full,busy)]
    // Destinations exclude the source itself, boards, detached tabs, CUI tabs, folder tabs and
    // tabs in cleanup mode.
    foreach (var dst in _tabs.Where(d => d != src && !d.IsBoard && d.Detached == null && !d.IsCui && d.Kind != "folder" && d.WorkMode != "cleanup"))
    {
      int gi = groups.Count;
      // With oid "a1b2c3d4", the first destination's key is "a1b2c3d4L0".
      var aid = oid + "L" + gi;
      acts[aid] = (note, text) => ForwardLocal(src, dst, text, note);
      groups.Add(new { type = aid, agent = dst.Agent, name = SwitcherLabel(dst.Name), full = dst.Name, busy = RemoteState(dst) != "idle" });   // 바쁜 곳 표시
    }
    var items = opts.Select((c, i) => new { i, label = c.Label, summary = FwdSummary(c.Text), full = c.Text.Length, overflow = FwdOverflow(c.Text) }).ToList();
    // The picker opens with local destinations before any remote device is queried; remote entries
    // arrive later as separate messages.
    PostTo(src, JsonSerializer.Serialize(new { type = "fwdopen", oid, full = SwitcherLabel(src.Name), sel = (selText.Length > 0), warn,
      opts = items, groups, pickFull = opts[0].Text.Length, pickOver = FwdOverflow(opts[0].Text) }));
    try {
      var peers = await RvIdentity.Peers(true);                                      // 켜진 내 기기(macOS 포함) — 내주기를 켠 기기만 세션을 준다
      int n = 0, k = 0;
      await Task.WhenAll(peers.Select(async peer => {                              // 내 다른 기기들의 세션
        var (host, label) = peer;
        // Only sessions with GUID ids count, and the "_api_session" entry is skipped. Only the
        // first remaining session of each device is offered.
        var s = (await RvTransport.ListSessions(host)).Where(x => IsSessionGuid(x.sid) && !string.Equals(x.name, "_api_session", StringComparison.OrdinalIgnoreCase)).ToList();
        if (s.Count == 0) return;
        // Each device with sessions gets a later slot in order of completion: the first appears at
        // 1.5 s, the second at 2.0 s.
        var later = 1 + Interlocked.Increment(ref n) * 0.5;          // 남의 창은 한 박자씩 늦게(내 창이 먼저)
        groups.Add(new { type = "fwdremote", remote = host, sid = s[0].sid, agent = s[0].agent, name = label, full = s[0].name, busy = false });
        var later2 = later + 0.2; var myK = Interlocked.Increment(ref k);
        // Remote entries reach the page only through these delayed "fwdaddlater" messages,
        // numbered by "after" in arrival order.
        _ = Task.Delay(TimeSpan.FromSeconds(later)).ContinueWith(_ => PostTo(src, JsonSerializer.Serialize(
          new { type = "fwdaddlater", after = myK, g = new { type = "fwdremote", remote = host, sid = s[0].sid, agent = s[0].agent, name = label, full = s[0].name, busy = false } })), TaskScheduler.Default);
        // A "fwdbeat" follows each entry 0.2 s later.
        _ = Task.Delay(TimeSpan.FromSeconds(later2)).ContinueWith(_ => PostTo(src, JsonSerializer.Serialize(new { type = "fwdbeat" })), TaskScheduler.Default);  // 로딩 바가 멈추지 않게
      }));
      // Runs on the UI thread once every device has answered.
      BeginInvoke(ForwardAutoPick);
    } catch { BeginInvoke(() => { if (!((src.View as TermView)?.FwdChoosing ?? true)) return; PostTo(src, $"{{\"type\":\"fwdgone\",\"oid\":\"{oid}\"}}"); FlashLong("원격 기기를 못 부른 채 끝났어요 — 다시 ⑬을 눌러 주세요", 4000); }); }
  }

  void ForwardGo(TabInfo src, string id, string note, int pick = 0) {
    // Both the action and a non-empty choice list must exist. Both maps are removed before the
    // action runs, so one picker sends at most once.
    if (_fwdActs.TryGetValue(src.Id, out var acts) && acts.TryGetValue(id, out var act)
        && _fwdChoices.TryGetValue(src.Id, out var ch) && ch.Count > 0)
    { _fwdActs.Remove(src.Id); _fwdChoices.Remove(src.Id); act(note, ch[Math.Clamp(pick, 0, ch.Count - 1)]); return; }
    FlashLong("전달할 곳을 못 찾았어요 — 다시 눌러 주세요", 4000);
  }

  /// <summary>
  /// The header names the source, its agent and the destination. A non-blank note goes first, then
  /// a separator, then the forwarded text.
  /// </summary>
  string FwdBody(TabInfo src, string toName, string text, string note = "")
    => $"[다른 세션에서 전달 · {src.Name}({AgentWord(src.Agent)}) → {toName}] "
       + (note.Trim().Length > 0 ? "💬 의견: " + note.Trim() + "  ── 전달한 글: " + text : text);

  void ForwardLocal(TabInfo src, TabInfo dst, string text, string note = "") {
    var who = AgentWord(dst.Agent) + " · " + SwitcherLabel(dst.Name);
    // Decided before enqueueing: the forward counts as instant only when the destination is idle
    // and nothing is already queued for it.
    bool instant = RemoteState(dst) == "idle" && !_mailQ.ContainsKey(dst.Id);   // 지나간 것 없이 쉼 → 그 자리에 읽힘
    // Keyed by the cleaned body, the exact text ForwardDelivered later receives, so delivery can
    // be matched without knowing the source.
    _fwdWait[CleanRemoteText(FwdBody(src, dst.Name, text, note))] = who;
    MailEnqueue(dst, CleanRemoteText(FwdBody(src, dst.Name, text, note)), null, "");   // 정리해 넣으니 추적 열쇠도 정리된 글로
    // The pending notice shows only while the entry still waits. If ForwardDelivered has already
    // removed it, the completion notice stays.
    if (_fwdWait.ContainsKey(CleanRemoteText(FwdBody(src, dst.Name, text, note))))
      FlashLong(instant ? "전달 중 → " + who : "전달 대기 → " + who + " (일이 끝나면 넣어요)", instant ? 4000 : 15000);
  }

  async Task ForwardRemote(TabInfo src, string host, RvSessionInfo s, string text, string note = "") {
    var who = AgentWord(s.agent) + " · " + SwitcherLabel(s.name);
    FlashLong("전달 중 → " + who, 4000);
    var (ok, res) = await RemoteConnectDialog.Command(host, s.sid, s.name, CleanRemoteText(FwdBody(src, s.name, text, note)), true);   // 정리해 보냄
    // A result containing the "when finished" wording is reported as queued; any other success
    // counts as done.
    FlashLong(ok ? $"전달 {(res.Contains("끝나면") ? "대기" : "완료")} → {who}  {res}" : "전달 못 함 → " + who + ": " + res, 8000);
  }

  /// 받은 쪽이 전달 글을 넣어 주면 → 전달 완료 안내 — src 없이도 찾음
  void ForwardDelivered(string text) {
    // Matches the delivered text exactly; unmatched or repeated deliveries show nothing.
    if (_fwdWait.Remove(text, out var to)) FlashLong("전달 완료 → " + to, 6000);
  }

  static string ClaudeLastReplyFull(string sessionId)   // 가장 최근 답 하나 — ClaudeReplies 의 첫 항목
    => ClaudeReplies(sessionId, 1).FirstOrDefault() ?? "";

  /// Claude 세션의 최근 답들(최신→과거, 최대 max) — 사람 말 사이 턴마다 마지막 답 하나씩
  static List<string> ClaudeReplies(string sessionId, int max)
  {
    var outp = new List<string>();
    try
    {
      var file = SessionFile(sessionId);
      if (file == null) return outp;
      using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
      // Reads at most the last 8 MB. When the file is longer, the first split line may be cut
      // mid-record, so the loop below stops before index 0.
      long start = Math.Max(0, fs.Length - 8 * 1024 * 1024);   // 끝 8MB만 읽음(잘린 첫 줄은 버림)
      fs.Seek(start, SeekOrigin.Begin);
      var buf = new byte[fs.Length - start];
      fs.ReadExactly(buf);
      var lines = System.Text.Encoding.UTF8.GetString(buf).Split('\n');
      // Walking backward, took blocks further assistant entries until a real user message begins
      // an earlier turn. For U1, A1a, A1b, U2, A2 the result is [A2, A1b].
      bool took = false;   // 이 턴의 답을 이미 담았나 — 사람 말을 만나면 다시 받음
      for (int i = lines.Length - 1; i >= (start > 0 ? 1 : 0) && outp.Count < max; i--)
      {
        // A cheap substring check skips lines that can't be user or assistant records before any
        // JSON parsing.
        bool hasA = lines[i].Contains("\"assistant\""), hasU = lines[i].Contains("\"user\"");
        if (!hasA && !hasU) continue;                // 이 문자열이 든 줄만 파싱
        try
        {
          using var doc = JsonDocument.Parse(lines[i]);
          var root = doc.RootElement;
          string type = root.TryGetProperty("type", out var ty) ? ty.GetString() ?? "" : "";
          if (type == "user")
          {
            // A user record counts as real when its content is a string or contains a text part.
            // Tool-result arrays without text don't reset the turn, and neither do records flagged
            // isMeta.
            bool real = root.TryGetProperty("message", out var um) && um.TryGetProperty("content", out var uc) &&
              (uc.ValueKind == JsonValueKind.String || uc.EnumerateArray().Any(c => c.TryGetProperty("type", out var t) && t.GetString() == "text"));
            if (real && !(root.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True))
              took = false;   // 사람 말 — 그 앞 턴의 답을 새로 받음(훅 캡션은 지나침)
            continue;
          }
          if (type != "assistant" || took) continue;
          var content = root.GetProperty("message").GetProperty("content");
          string text;
          if (content.ValueKind == JsonValueKind.String) text = content.GetString() ?? "";
          else
          {
            var sb = new System.Text.StringBuilder();
            // Only text parts are joined; tool-use and other parts are dropped.
            foreach (var c in content.EnumerateArray()) if (c.GetProperty("type").GetString() == "text") sb.Append(c.GetProperty("text").GetString());
            text = sb.ToString();
          }
          // An assistant entry with no text (for example, only tool calls) doesn't mark the turn
          // taken, so an earlier entry of the same turn can still supply it.
          if (text.Trim().Length > 0) { outp.Add(text); took = true; }
        }
        catch { }
      }
    }
    catch { }
    // Any I/O or parse failure yields whatever was collected so far, possibly an empty list.
    return outp;
  }
  static string CodexLastReply(string dir)
  {
    try                                              // mtime 으로 사전 거름 — 30일 넘은 파일은 열지 않음
    {
      var target = Path.GetFullPath(dir).TrimEnd('\\', '/');
      var home = Environment.GetEnvironmentVariable("CODEX_HOME");
      // The sessions folder lives under CODEX_HOME when set, otherwise under the user's .codex
      // folder.
      var codexDir = Path.Combine(!string.IsNullOrEmpty(home) ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"), "sessions");
      if (!Directory.Exists(codexDir)) return "";
      // Captures the whole JSON string literal after "cwd", escapes included.
      var cwdRe = new System.Text.RegularExpressions.Regex("\"cwd\"\\s*:\\s*(\"(?:[^\"\\\\]|\\\\.)*\")");
      var cutoff = DateTime.UtcNow.AddDays(-30);
      // Skips files untouched for 30 days and checks newest first; the first match wins.
      foreach (var f in new DirectoryInfo(codexDir).EnumerateFiles("rollout-*.jsonl", SearchOption.AllDirectories)
                 .Where(x => x.LastWriteTimeUtc > cutoff).OrderByDescending(x => x.LastWriteTimeUtc))
      {
        using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Reads at most 64 KB, then keeps only the first line, where the cwd is looked for.
        var head = new byte[Math.Min(64 * 1024, (int)Math.Min(int.MaxValue, fs.Length))];
        int n = fs.Read(head, 0, head.Length);
        var headStr = System.Text.Encoding.UTF8.GetString(head, 0, n);
        var nl = headStr.IndexOf('\n'); if (nl > 0) headStr = headStr[..nl];
        var m = cwdRe.Match(headStr);                // 첫 줄에서 cwd 를 봄
        if (!m.Success) continue;
        var cwd = System.Text.Json.JsonSerializer.Deserialize<string>(m.Groups[1].Value);   // JSON 문자열로 풀어 \u 이스케이프 경로도 디코딩
        // Trailing separators are trimmed on both sides and case is ignored, so "C:\Proj\" matches
        // "c:\proj".
        if (cwd == null || !string.Equals(cwd.TrimEnd('\\', '/'), target, StringComparison.OrdinalIgnoreCase)) continue;
        // Releases this handle before CodexLastReplyFile opens the file again.
        fs.Dispose();
        return CodexLastReplyFile(f.FullName);
      }
    }
    catch { }
    return "";
  }
  static string CodexLastReplyFile(string file) => CodexReplies(file, 1).FirstOrDefault() ?? "";
  /// Codex rollout 에서 이 세션의 최근 답들(최신→과거, 최대 max) — agent_message 가 없으면 assistant 글로 대신
  static List<string> CodexReplies(string file, int max)
  {
    // Joins the "text" fields of an array content; any non-array content gives "".
    static string Text(JsonElement cont)
    {
      var sb = new System.Text.StringBuilder();
      if (cont.ValueKind == JsonValueKind.Array) foreach (var c in cont.EnumerateArray()) if (c.TryGetProperty("text", out var tx)) sb.Append(tx.GetString());
      return sb.ToString();
    }
    var outp = new List<string>();   // agent_message — 턴마다 하나
    var alt = new List<string>();    // assistant message — agent_message 가 없을 때 쓰임
    try
    {
      using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
      long start = Math.Max(0, fs.Length - 8 * 1024 * 1024);
      fs.Seek(start, SeekOrigin.Begin);
      var buf = new byte[fs.Length - start];
      fs.ReadExactly(buf);
      var lines = System.Text.Encoding.UTF8.GetString(buf).Split('\n');   // 끝 8MB만 읽음(잘린 첫 줄은 버림)
      // ev and raw mark that the current turn already has its agent_message or assistant message;
      // each resets only at its own kind of user record.
      bool ev = false, raw = false;
      // Stops at max agent_messages. While none has been found, it also stops once the fallback
      // list holds max.
      for (int i = lines.Length - 1; i >= (start > 0 ? 1 : 0) && outp.Count < max && (outp.Count > 0 || alt.Count < max); i--)
      {
        // Lines without "message" can't be any record used here and are not parsed.
        if (!lines[i].Contains("message")) continue;
        try
        {
          using var doc = JsonDocument.Parse(lines[i]);
          if (!doc.RootElement.TryGetProperty("payload", out var payload)) continue;
          var ty = payload.TryGetProperty("type", out var a) ? a.GetString() ?? "" : "";
          var role = payload.TryGetProperty("role", out var r) ? r.GetString() ?? "" : "";
          // A user_message event starts an earlier turn for the agent_message list only.
          if (ty == "user_message") { ev = false; continue; }                        // 사람 말 — 그 앞 턴의 답을 새로 받음
          // A user message record whose text starts with '<' is not treated as human input, so it
          // resets nothing.
          if (ty == "message" && role == "user" && payload.TryGetProperty("content", out var uc)
            && Text(uc).TrimStart() is { Length: > 0 } ut && !ut.StartsWith('<')) { raw = false; continue; }   // '<' 로 시작하는 훅 캡션은 사람 말로 치지 않음
          if (ty == "agent_message" && !ev && payload.TryGetProperty("message", out var am) && (am.GetString() ?? "").Trim().Length > 0)
          { outp.Add(am.GetString()!); ev = true; continue; }
          if (ty == "message" && role == "assistant" && !raw && alt.Count < max && payload.TryGetProperty("content", out var rc))
          { var s = Text(rc); if (s.Trim().Length > 0) { alt.Add(s); raw = true; } }   // 턴당 한 번
        }
        catch { }
      }
    }
    catch { }
    // Any agent_message wins outright; the assistant-message fallback is used only when none was
    // found.
    return outp.Count > 0 ? outp : alt;
  }
  void KnowledgeMapFlow()
  {
    if (!Pro.Gate(this, "지식 지도", "자료 폴더·지난 작업·Claude 기억을 뉴런처럼 엮어 보여 주고, 본문까지 찾고, Claude 가 주제로 정리해 줘요.", RealDpi())) return;
    var f = _kmForm;
    // An existing open map window is restored and activated rather than a second one being
    // created.
    if (f != null && !f.IsDisposed) { if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal; f.Activate(); return; }
    _kmForm = new KnowledgeMapForm(this); _kmForm.Show();
  }

  void KmBringMain()
  {
    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
    Activate();
  }

  internal void KmNewTabIn(string dir)
  {
    if (!Directory.Exists(dir)) return;
    // The tab is named after the folder's last segment; trimming first makes "C:\work\proj\" give
    // "proj".
    var t = NewTab(Path.GetFileName(dir.TrimEnd('\\', '/')), "auto", true, "", dir);
    PlaceNew(t); RelayoutView(); SaveLayout(); SwitchTo(t.Id); _focused = t;
    KmBringMain();
  }

  internal void KmResume(string sid, string cwd)
  {
    OpenConversation(sid, cwd);
    KmBringMain();
  }

  internal void KmAutoStart()
  {
    // Without Pro, skill and Codex integration are switched off and watchers and the timer are
    // left alone.
    CodexKorean();
    if (!License.IsPro)
    {
      KmSkill(false);
      KmCodex(false);
      return;
    }
    KmSkill(true);
    KmCodex(true);
    // With auto-build off, watchers and timer are torn down.
    if (!KmAutoOn) { KmAutoStop(); return; }
    KmWatchReset();
    // On first start the map is marked dirty. With ticks every 15 s and a 20 s quiet rule, the 15
    // s tick skips and the build runs at 30 s.
    if (_kmTimer == null) Interlocked.Exchange(ref _kmDirtyAt, Environment.TickCount64);   // 뜬 김에 한 번 훑음
    // The timer is created once; after KmAutoStop clears it, the next start makes a new one and
    // marks dirty again.
    _kmTimer ??= new System.Threading.Timer(_ => KmTick(), null, 15_000, 15_000);
  }

  internal static bool KmAutoOn
    => KnowledgeMap.LoadSettings().Auto ?? File.Exists(Path.Combine(KnowledgeMap.Dir, "map.json"));   // 설정이 없으면 지도가 한 번 생겼을 때만 켜짐

  internal void KmSetAuto(bool on)
  {
    // The setting is saved before KmAutoStart reads it back through KmAutoOn.
    var cfg = KnowledgeMap.LoadSettings(); cfg.Auto = on; KnowledgeMap.SaveSettings(cfg);
    KmAutoStart();
  }

  void KmAutoStop()
  {
    // Nulling the timer lets KmAutoStart recreate it; disposal errors are ignored.
    foreach (var w in _kmWatch) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
    _kmWatch.Clear(); _kmTimer?.Dispose(); _kmTimer = null;
  }

  internal void KmWatchReset()
  {
    // Old watchers are disposed before new ones are made, so repeated resets don't stack handlers.
    foreach (var w in _kmWatch) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
    _kmWatch.Clear();
    // Configured roots that no longer exist are dropped; the Claude projects folder is added when
    // present.
    var roots = KnowledgeMap.LoadSettings().Roots.Where(Directory.Exists).ToList();
    var claude = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
    if (Directory.Exists(claude)) roots.Add(claude);             // 새 대화를 바로 잡도록(파일만 봄, 읽지는 않음)
    foreach (var r in roots)
    {
      try
      {
        var w = new FileSystemWatcher(r) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite, InternalBufferSize = 65536 };
        FileSystemEventHandler h = (_, e) => KmChanged(e.FullPath);
        w.Created += h; w.Deleted += h; w.Changed += h;
        w.Renamed += (_, e) => KmChanged(e.FullPath);
        // A watcher error, such as buffer overflow, marks the map dirty because changes may have
        // been missed.
        w.Error += (_, _) => Interlocked.Exchange(ref _kmDirtyAt, Environment.TickCount64);   // 버퍼가 넘쳐 놓친 변경도 바뀐 것으로 셈
        w.EnableRaisingEvents = true;
        _kmWatch.Add(w);
      }
      catch { }
    }
  }

  void KmChanged(string path)
  {
    if (KmNoise.Any(n => path.Contains(n, StringComparison.OrdinalIgnoreCase))) return;
    // .jsonl files created more than two minutes ago are ignored, so appends to existing
    // conversation logs don't trigger rebuilds.
    if (path.EndsWith(".jsonl", StringComparison.OrdinalIgnoreCase) && File.Exists(path)
        && (DateTime.Now - File.GetCreationTime(path)).TotalMinutes > 2) return;   // 새 세션 파일만 알림
    // Changes inside the map's own folder are ignored so a build's output doesn't schedule another
    // build.
    if (path.StartsWith(KnowledgeMap.Dir, StringComparison.OrdinalIgnoreCase)) return;
    Interlocked.Exchange(ref _kmDirtyAt, Environment.TickCount64);
  }

  void KmTick()
  {
    long d = Interlocked.Read(ref _kmDirtyAt), now = Environment.TickCount64;
    // A build needs pending changes, 20 s without new changes, and 3 minutes since the last build.
    if (d == 0 || now - d < 20_000 || now - _kmLastBuild < 180_000) return;   // 조용해진 뒤, 3분에 한 번
    // Only one build runs at a time; a tick during a build returns.
    if (Interlocked.Exchange(ref _kmBusy, 1) == 1) return;
    _ = Task.Run(async () =>
    {
      try
      {
        // The dirty mark is cleared before building, so changes during the build schedule the next
        // one.
        Interlocked.Exchange(ref _kmDirtyAt, 0);
        _kmLastBuild = Environment.TickCount64;
        var map = KnowledgeMap.Build(_ => { });
        // New items are classified only when the map is sorted, has at least 3 unsorted items, and
        // an hour has passed; the map is then rebuilt to include the result.
        if (map.Sorted && map.Unsorted >= 3 && Environment.TickCount64 - _kmLastAuto > 3_600_000)  // 새로 분류, 1시간에 한 번
        { _kmLastAuto = Environment.TickCount64; try { await KnowledgeMap.ClassifyNew(map); map = KnowledgeMap.Build(_ => { }); } catch { } }
        _kmLive = map;
        // The finished map is handed to an open map window on the UI thread; failures here are
        // ignored.
        try { BeginInvoke(() => _kmForm?.ShowMap(map)); } catch { }
      }
      catch { }
      finally { Interlocked.Exchange(ref _kmBusy, 0); }
    });
  }
}
