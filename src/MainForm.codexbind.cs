/*
 * Ties each codex terminal tab to the Codex session file that its codex.exe process currently has
 * open. CodexBindTick collects the codex tabs on the UI thread, then on a worker thread lists
 * recent rollout files (CxSessions) and asks Restart Manager which processes hold them
 * (FileHoldersCached, FileHolders). It matches those PIDs against the codex.exe descendants of
 * each tab's PTY (DescendantPids). A matched session ID goes into the tab's sid file and back to
 * the tab through BeginInvoke, and the file's tail is parsed to raise a completion notice. When no
 * file is held, CodexTabSession falls back to a resume argument from the command line or to a
 * match on cwd and start time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.InteropServices;

namespace memo_terminal;

internal sealed partial class MainForm
{
    /// 대상 프로세스의 커맨드라인 문자열. 읽기 실패(권한 등)면 빈 문자열.
    /// PROCESS_QUERY_LIMITED_INFORMATION(0x1000)으로 연다.
    private static string ProcCommandLine(int pid)
    {
        // Opens with limited query rights; a zero handle, when the process is gone or access is
        // denied, yields "".
        var h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return "";
        try
        {
            // This first call passes a null buffer only to learn the needed size in `need`; its
            // return value is not checked.
            NtQueryInformationProcess(h, 60, IntPtr.Zero, 0, out int need);
            // Sizes outside 1 byte to 1 MiB are rejected before allocating, so a bad size cannot
            // cause a huge allocation.
            if (need <= 0 || need > 1 << 20) return "";
            var buf = Marshal.AllocHGlobal(need);
            try
            {
                if (NtQueryInformationProcess(h, 60, buf, need, out _) != 0) return "";
                // The result holds a 16-bit byte length, masked to unsigned, and the string
                // pointer at offset IntPtr.Size; len / 2 turns bytes into UTF-16 chars, e.g. 84
                // bytes gives 42 chars.
                var len = Marshal.ReadInt16(buf) & 0xFFFF;
                var strPtr = Marshal.ReadIntPtr(buf, IntPtr.Size);
                return len > 0 && strPtr != IntPtr.Zero ? Marshal.PtrToStringUni(strPtr, len / 2) ?? "" : "";
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return ""; }
        finally { CloseHandle(h); }
    }

    // ---- Codex 세션 연결 ----
    private static string[] SplitArgs(string cmd)
    {
        // Blank input returns an empty array without calling the API.
        if (string.IsNullOrWhiteSpace(cmd)) return Array.Empty<string>();
        // Splits by Windows argument quoting rules; the returned block is released with LocalFree
        // in the finally.
        var p = CommandLineToArgvW(cmd, out int n);
        if (p == IntPtr.Zero) return Array.Empty<string>();
        try
        {
            var a = new string[n];
            // Each argument is a pointer read at offset i * IntPtr.Size in the returned array.
            for (int i = 0; i < n; i++) a[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p, i * IntPtr.Size)) ?? "";
            return a;
        }
        finally { LocalFree(p); }
    }

    /// resume &lt;ID&gt;만 읽는다.
    internal static string CxResumeId(string cmdLine)
    {
        // Index 0 is the program path, so the scan starts at 1.
        var a = SplitArgs(cmdLine);
        for (int i = 1; i < a.Length; i++)
        {
            var x = a[i];
            // Anything after "--" is not treated as a subcommand.
            if (x == "--") return "";
            if (x.StartsWith('-'))
            {
                // Options in CxValueOpts take the next argument as their value unless written as
                // opt=value, so that value is skipped and not mistaken for the subcommand.
                if (!x.Contains('=') && CxValueOpts.Contains(x)) i++;
            }
            else
            {
                // Only the first positional argument decides: it must be "resume" followed by a
                // UUID, so `codex resume last` or `codex exec ...` both give "".
                return x == "resume" && i + 1 < a.Length && IsUuid(a[i + 1]) ? a[i + 1] : "";
            }
        }
        return "";
    }

    /// root 자신과 그 자손 프로세스들의 실행 파일 이름(소문자).
    private static List<string> DescendantNames(int root)
    {
        var ret = new List<string>();
        // Takes a snapshot of all processes; if it fails, an empty list is returned.
        var snap = CreateToolhelp32Snapshot(0x2 /*TH32CS_SNAPPROCESS*/, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return ret;
        try
        {
            var procs = new List<(uint id, uint parent, string name)>();
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            // dwSize must be set before the first call; the entries are gathered once so the
            // closure loop below can walk them repeatedly.
            if (Process32FirstW(snap, ref e)) do
                procs.Add((e.th32ProcessID, e.th32ParentProcessID, e.szExeFile.ToLowerInvariant()));
            while (Process32NextW(snap, ref e));
            // The root's own name is added first if the root is still in the snapshot.
            foreach (var p in procs)
                if ((int)p.id == root) ret.Add(p.name);
            var set = new HashSet<uint> { (uint)root };
            bool grew;
            // Passes repeat until nothing new is added, so every descendant is found whatever
            // order parents and children appear in the snapshot.
            do
            {
                grew = false;
                foreach (var p in procs)
                    if (!set.Contains(p.id) && set.Contains(p.parent) && p.id != p.parent)
                    { set.Add(p.id); ret.Add(p.name); grew = true; }
            } while (grew);
        }
        finally { CloseHandle(snap); }
        return ret;
    }

    /// 임시 파일에 쓴 뒤 교체한다. expectOld가 있으면 현재 내용이 그와 같을 때만 쓴다.
    internal static bool SafeWrite(string path, string text, string? expectOld)
    {
        // The temp file sits next to the target, so Replace or Move stays in one directory; the
        // process ID and a GUID keep concurrent writers from sharing a name.
        var tmp = $"{path}.mt-{Environment.ProcessId}-{Guid.NewGuid():N}.tmp";
        try
        {
            // Written as UTF-8 without a BOM.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // A missing file reads as "", so expectOld "" means write only if the file is absent
            // or empty.
            var cur = File.Exists(path) ? File.ReadAllText(path) : "";
            if (expectOld != null && cur != expectOld)
            {
                File.Delete(tmp);
                return false;
            }
            // The temp file replaces the existing file with no backup; a new file is simply moved
            // into place.
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
            return true;
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            return false;
        }
    }

    /// Codex 세션 파일(rollout-*.jsonl) 목록. days=null이면 기간 제한 없이 전부.
    private static List<CxSession> CxSessions(int? days = 7)
    {
        var ret = new List<CxSession>();
        try
        {
            // A non-empty CODEX_HOME overrides ~/.codex; sessions are searched recursively under
            // its "sessions" folder.
            var ch = Environment.GetEnvironmentVariable("CODEX_HOME");
            var root = Path.Combine(ch != null && ch.Length > 0 ? ch
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"), "sessions");
            if (!Directory.Exists(root)) return ret;
            // With days = 7, only files written in the last 7 days are kept; null keeps every
            // file.
            var min = days == null ? DateTime.MinValue : DateTime.UtcNow.AddDays(-days.Value);
            foreach (var fi in new DirectoryInfo(root).EnumerateFiles("rollout-*.jsonl", SearchOption.AllDirectories))
            {
                if (fi.LastWriteTimeUtc < min) continue;
                // The cache holds only head data (id, cwd, start), which stays the same as the
                // file grows; write time is always taken fresh.
                if (_cxHeadCache.TryGetValue(fi.FullName, out var hit))
                    ret.Add(new CxSession(hit.Id, hit.Cwd, hit.StartUtc, fi.LastWriteTimeUtc, fi.FullName));
                else
                {
                    // 첫 줄(최대 64KB)에서 id·cwd·timestamp를 읽고, id나 cwd가 없으면 건너뛴다.
                    try
                    {
                        // Shared read/write/delete lets a file that codex is still appending to be
                        // opened.
                        using var fs = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        // Reads at most 64 KB; a shorter file is read in full.
                        var buf = new byte[Math.Min(65536, (int)Math.Min(int.MaxValue, fs.Length))];
                        int n = fs.Read(buf, 0, buf.Length);
                        var line = Encoding.UTF8.GetString(buf, 0, n);
                        var nl = line.IndexOf('\n');
                        // If there is no newline in the buffer, the whole buffer is used as the
                        // line.
                        if (nl > 0) line = line.Substring(0, nl);
                        var id = RolloutField(line, "id");
                        var cwd = RolloutField(line, "cwd");
                        var ts = RolloutField(line, "timestamp");
                        // 시각은 UTC로 해석하고, 읽지 못하면 파일 생성 시각을 쓴다.
                        var st = DateTime.TryParse(ts, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var stp) ? stp : fi.CreationTimeUtc;
                        // Files without an id or cwd are not cached, so they are read again on
                        // every call.
                        if (id == null || cwd == null) continue;
                        // Trailing slashes are trimmed so cwd values compare the same way.
                        _cxHeadCache[fi.FullName] = (id, cwd.TrimEnd('\\', '/'), st);
                        ret.Add(new CxSession(id, cwd.TrimEnd('\\', '/'), st, fi.LastWriteTimeUtc, fi.FullName));
                    }
                    catch { }
                }
            }
        }
        catch { }
        return ret;
    }

    private static string CxSidFile(TabInfo t)
    {
        // Returns "" when CxDir gives null; callers check Length before using the path.
        var d = CxDir(); return d == null ? "" : Path.Combine(d, "sid_" + CxKey(t) + ".txt");
    }

    /// UUID 형식이면 true.
    internal static bool IsUuid(string s) => UuidRe.IsMatch(s);

    /// <summary>
    /// Returns the session ID stored for the tab, or "". A sid file whose content is not a UUID is
    /// deleted, and any IO error also yields "".
    /// </summary>
    private static string CxBound(TabInfo t)
    {
        try
        {
            var f = CxSidFile(t);
            if (f.Length == 0 || !File.Exists(f)) return "";
            var s = File.ReadAllText(f).Trim();
            if (IsUuid(s)) return s;
            File.Delete(f);
            return "";
        }
        catch { return ""; }
    }

    /// Restart Manager로 files를 연 프로세스 PID들. RM 세션 하나에 파일을 모두 태워 일괄 조회한다.
    private static HashSet<int> FileHolders(params string[] files)
    {
        var ret = new HashSet<int>();
        if (files.Length == 0) return ret;
        // A fresh GUID string names the session; a nonzero result means no holders are reported.
        if (RmStartSession(out uint h, 0, Guid.NewGuid().ToString("N")) != 0) return ret;
        try
        {
            // All files are registered in one call, so a single list covers every one of them.
            if (RmRegisterResources(h, (uint)files.Length, files, 0, null, 0, null) != 0) return ret;
            uint need = 0, n = 0, rb = 0;
            // This call, with a null list and zero capacity, only fills `need`; its return value
            // is not checked, and need == 0 means nothing holds the files.
            RmGetList(h, out need, ref n, null, ref rb);
            if (need == 0) return ret;
            var list = new RM_PROCESS_INFO[need];
            n = need;
            // If the second call returns nonzero, the set goes back empty.
            if (RmGetList(h, out need, ref n, list, ref rb) != 0) return ret;
            // n now holds the number of entries actually filled.
            for (uint i = 0; i < n; i++) ret.Add(list[i].Process.dwProcessId);
        }
        catch { }
        finally { RmEndSession(h); }
        return ret;
    }

    /// root 아래 자손 중 실행 파일 이름이 exe인 프로세스의 pid 집합.
    private static HashSet<int> DescendantPids(int root, string exe)
    {
        var ret = new HashSet<int>();
        var snap = CreateToolhelp32Snapshot(0x2 /*TH32CS_SNAPPROCESS*/, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return ret;
        try
        {
            var procs = new List<(uint id, uint parent, string name)>();
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (Process32FirstW(snap, ref e)) do
                procs.Add((e.th32ProcessID, e.th32ParentProcessID, e.szExeFile.ToLowerInvariant()));
            while (Process32NextW(snap, ref e));
            // The root is in the starting set, so the root itself also counts when its name is
            // exe.
            var set = new HashSet<uint> { (uint)root };
            bool grew;
            do
            {
                grew = false;
                foreach (var p in procs)
                    if (!set.Contains(p.id) && set.Contains(p.parent) && p.id != p.parent)
                    { set.Add(p.id); grew = true; }
            } while (grew);
            // exe must be lowercase, because the snapshot names are lowercased.
            foreach (var p in procs)
                if (set.Contains(p.id) && p.name == exe) ret.Add((int)p.id);
        }
        finally { CloseHandle(snap); }
        return ret;
    }

    /// RM 결과를 10초 캐시한다.
    private static HashSet<int> FileHoldersCached(string[] files)
    {
        // The key is the joined file list, so a different set of recent files skips the cache.
        var key = string.Join("|", files);
        lock (_rmLock)
        {
            // Only the last query is kept. For 10 s (10000 ms of TickCount64) the same list
            // returns the same HashSet instance, so callers must not change it; the lock
            // serializes UI and worker callers.
            if (_rmLast.Key == key && Environment.TickCount64 - _rmLast.At < 10000) return _rmLast.Pids;
            var fresh = FileHolders(files);
            _rmLast = (key, fresh, Environment.TickCount64);
            return fresh;
        }
    }

    /// 탭의 codex 프로세스가 지금 열어 둔 세션 파일. 최근 3일, 최신 40개만 본다.
    private static CxSession? CodexLiveSession(int ptyPid, List<CxSession>? all = null)
    {
        if (ptyPid <= 0) return null;
        var pids = DescendantPids(ptyPid, "codex.exe");
        if (pids.Count == 0) return null;
        // Callers may pass a list they already loaded to avoid a second directory scan.
        all ??= CxSessions(3);
        var recent = all.Where(x => x.WriteUtc > DateTime.UtcNow.AddDays(-3))
            .OrderByDescending(x => x.WriteUtc).Take(40).ToList();
        // One batched query over up to 40 newest files first rules out the case where none of the
        // codex processes holds any file.
        if (recent.Count == 0 || !FileHoldersCached(recent.Select(x => x.File).ToArray()).Overlaps(pids)) return null;
        // The file matched last time for this PTY is checked first with an uncached single-file
        // query; if it is still held, no scan is needed.
        if (_cxLiveLast.TryGetValue(ptyPid, out var lastF))
        {
            var last = recent.FirstOrDefault(x => x.File == lastF);
            if (last != null && FileHolders(last.File).Overlaps(pids))
                return IsUuid(last.Id) ? last : null;
        }
        // Otherwise files are tested newest first, one query each, and the first held file is
        // remembered.
        foreach (var s in recent)
        {
            if (FileHolders(s.File).Overlaps(pids))
            {
                _cxLiveLast[ptyPid] = s.File;
                // A held file whose id is not a UUID ends the search with null.
                return IsUuid(s.Id) ? s : null;
            }
        }
        return null;
    }

    /// 열린 세션이 있으면 (세션, true). 없으면 resume 인자나 cwd·시작 시각으로 찾은 세션과 false.
    private static (CxSession? Session, bool Live) CodexTabSession(int ptyPid, string cwd = "")
    {
        if (ptyPid <= 0) return (null, false);
        // The 7-day list serves the fallbacks; CodexLiveSession narrows it further to 3 days.
        var all = CxSessions(7);
        var live = CodexLiveSession(ptyPid, all);
        if (live != null) return (live, true);
        foreach (var pid in DescendantPids(ptyPid, "codex.exe"))
        {
            // A process started with `resume <uuid>` is matched by ID. If that ID is not in the
            // 7-day list, the process is skipped without trying the cwd match.
            var id = CxResumeId(ProcCommandLine(pid));
            if (id.Length > 0)
            {
                var hit = all.FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return (hit, false);
                continue;
            }
            if (cwd.Length == 0) continue;
            DateTime st;
            try { st = Process.GetProcessById(pid).StartTime.ToUniversalTime(); }
            catch { continue; }
            // The cwd match takes sessions started no earlier than 2 s before the process and with
            // the same cwd. Only a unique hit counts, so two sessions from that folder give no
            // result.
            var near = all.Where(x => x.StartUtc >= st.AddSeconds(-2)
                && ComparablePath(x.Cwd).Equals(ComparablePath(cwd), StringComparison.OrdinalIgnoreCase)).ToList();
            if (near.Count == 1) return (near[0], false);
        }
        return (null, false);
    }

    /// 캐시된 결과를 바로 돌려주고, 없거나 30초가 지났으면 백그라운드에서 다시 구한다.
    private (string? File, bool Live) CodexRecordCached(int ptyPid, string cwd, long newerThan = 0)
    {
        var now = Environment.TickCount64;
        var hit = _cxRecCache.TryGetValue(ptyPid, out var rec);
        // newerThan, a TickCount64 value, forces a refresh when the cached entry is not newer than
        // it.
        if (hit && newerThan > 0 && rec.At <= newerThan) hit = false;
        // TryAdd on _cxRecBusy allows at most one background lookup per PTY pid; meanwhile the
        // caller gets the older value.
        if ((!hit || now - rec.At > 30000) && _cxRecBusy.TryAdd(ptyPid, 0))
        {
            Task.Run(() =>
            {
                try
                {
                    var (s, live) = CodexTabSession(ptyPid, cwd);
                    _cxRecCache[ptyPid] = (s?.File, live, Environment.TickCount64);
                }
                finally { _cxRecBusy.TryRemove(ptyPid, out _); }
            });
        }
        // Until the first lookup finishes, this returns (null, false).
        return hit ? (rec.File, rec.Live) : (null, false);
    }

    /// codex 탭마다 열린 세션 ID를 sid 파일에 적고, 끝난 응답이 있으면 알린다.
    /// 열린 세션이 하나라도 있으면 5초, 없으면 30초 간격으로 돈다.
    private void CodexBindTick(bool force = false)
    {
        var now = Environment.TickCount64;
        // _cxBinding stops runs from overlapping; without force, runs are at least _cxBindGap ms
        // apart.
        if (_cxBinding || (!force && now - _cxBindLast < _cxBindGap)) return;
        _cxBindLast = now;
        // Tabs and their bound IDs are read on the UI thread; the worker uses only this snapshot.
        var tabs = _tabs.Where(t => t.Agent == "codex" && t.Pty is ConPtySession p && p.ProcessId > 0)
            .Select(t => (Tab: t, Pty: (ConPtySession)t.Pty, Bound: CxBound(t))).ToList();
        if (tabs.Count == 0) return;
        _cxBinding = true;
        Task.Run(() =>
        {
            int live = 0;
            try
            {
                var all = CxSessions(3);
                // Uses the same 3-day, newest-40 selection as CodexLiveSession, so the key matches
                // and the per-tab calls hit the 10 s cache.
                var held = FileHoldersCached(all.Where(x => x.WriteUtc > DateTime.UtcNow.AddDays(-3))
                    .OrderByDescending(x => x.WriteUtc).Take(40).Select(x => x.File).ToArray());
                foreach (var (t, pty, bound) in tabs)
                {
                    // Skips tabs whose codex processes hold none of the files before doing the
                    // per-file queries.
                    if (!held.Overlaps(DescendantPids(pty.ProcessId, "codex.exe"))) continue;
                    var s = CodexLiveSession(pty.ProcessId, all);
                    if (s == null) continue;
                    live++;
                    // SetSessionId and the layout save run on the UI thread; sid is copied so the
                    // closure keeps that string.
                    if (!s.Id.Equals(t.SessionId, StringComparison.OrdinalIgnoreCase)) { var sid = s.Id; BeginInvoke(new Action(() => { SetSessionId(t, sid); SaveLayoutSoon(); })); }   // 탭이 그 세션을 잇게
                    // The sid file is rewritten only when its stored ID differs from the live one.
                    if (s.Id != bound)
                    {
                        try
                        {
                            var f = CxSidFile(t);
                            if (f.Length > 0) File.WriteAllText(f, s.Id);
                        }
                        catch { }
                    }
                    var done = CodexCompletedTurn(s.File);
                    if (done.HasValue)
                    {
                        var d = done.Value;
                        // Duplicate reports are filtered in NotifyCodexCompleted by turn ID.
                        BeginInvoke(new Action(() => NotifyCodexCompleted(t, pty, d.Id, d.Done)));
                    }
                }
            }
            finally
            {
                // The gap comes from this run's live count; the finally clears _cxBinding even if
                // the scan throws, and a failed BeginInvoke is swallowed.
                long gap = live > 0 ? 5000 : 30000;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        _cxBinding = false;
                        _cxBindGap = gap;
                    }));
                }
                catch { }
            }
        });
    }

    /// 세션 파일 끝(256KB)에서 가장 최근 턴을 본다. 완료된 턴이면 (turn_id, 완료 시각), 진행 중이면 null.
    private static (string Id, DateTime Done)? CodexCompletedTurn(string file)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 262144 bytes (256 KB) are read.
            var start = Math.Max(0L, fs.Length - 262144);
            fs.Seek(start, SeekOrigin.Begin);
            using var sr = new StreamReader(fs);
            // When starting mid-file, the first partial line is discarded.
            if (start > 0) sr.ReadLine();
            var text = sr.ReadToEnd();
            // Text after the last newline may be a line still being written and is ignored; with
            // no newline at all the result is null.
            var end = text.LastIndexOf('\n');
            if (end < 0) return null;
            // Lines are walked newest first, so the first relevant event decides the result.
            foreach (var line in text.Substring(0, end).Split('\n').Reverse())
            {
                // The substring test skips JSON parsing for unrelated lines; a line that fails to
                // parse ends in the catch with null.
                if (!line.Contains("\"task_complete\"") && !line.Contains("\"task_started\"")) continue;
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var type) || type.GetString() != "event_msg") continue;
                if (!root.TryGetProperty("payload", out var payload) || !payload.TryGetProperty("type", out var kind)
                    || !payload.TryGetProperty("turn_id", out var turnEl)) continue;
                var turn = turnEl.GetString();
                if (string.IsNullOrEmpty(turn)) continue;
                // Events whose root_turn_id differs from their turn_id are skipped, so only
                // top-level turns count.
                if (payload.TryGetProperty("root_turn_id", out var rootTurnEl))
                {
                    var rootTurn = rootTurnEl.GetString();
                    if (!string.IsNullOrEmpty(rootTurn) && rootTurn != turn) continue;
                }
                // If the newest such event is a start, the turn is still running.
                if (kind.GetString() == "task_started") return null;
                if (kind.GetString() != "task_complete") continue;
                // A completion without a non-blank last_agent_message or a readable timestamp
                // gives null.
                if (!payload.TryGetProperty("last_agent_message", out var msg) || msg.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(msg.GetString())) return null;
                if (root.TryGetProperty("timestamp", out var ts) && ts.TryGetDateTimeOffset(out var at))
                    return (turn, at.UtcDateTime);
                return null;
            }
        }
        catch { }
        return null;
    }

    private void NotifyCodexCompleted(TabInfo t, ConPtySession pty, string id, DateTime completed)
    {
        // Ignores tabs closed or restarted since the check (different Pty instance), completions
        // before the tab's codex start, and turns already reported.
        if (!_tabs.Contains(t) || !ReferenceEquals(t.Pty, pty) || completed <= t.CxStartUtc || id == t.CodexNotifiedTurn) return;
        // The turn is marked before the checks below, so a suppressed turn is never reported
        // later.
        t.CodexNotifiedTurn = id;
        // Role folders and completions more than 1 minute old stay silent.
        if (IsRoleDir(t.WorkDir) || DateTime.UtcNow - completed > TimeSpan.FromMinutes(1)) return;
        // The reply counts as seen if the tab is current in the active main window outside layout
        // mode, or if its detached window is active.
        bool seen = (_appActive && !_layoutActive && t == _cur)
            || (t.Detached is Form f && Form.ActiveForm == f);
        if (seen) return;
        t.Alert = true;
        if (!_ui.NotifyDone) return;
        FlashStatus("'" + t.Name + "' 응답 완료");
        if (!_appActive) FlashTaskbar();
        // A hidden or minimized window gets a 2.5 s tray balloon and no sound; otherwise a sound
        // plays only while the app is inactive.
        if (!Visible || WindowState == FormWindowState.Minimized)
        {
            _tray?.ShowBalloonTip(2500, "메모", "'" + t.Name + "' 응답 완료 — 입력을 기다려요", ToolTipIcon.Info);
            return;
        }
        if (!_appActive)
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }
    }

    /// <summary>
    /// Uses the uncached live lookup, so it runs snapshot and Restart Manager queries on the
    /// calling thread; returns "" when no file is found.
    /// </summary>
    private string CodexReplyForTab(TabInfo t)
    {
        var f = CodexFileForTab(t);
        return f == null ? "" : CodexLastReplyFile(f);
    }

    /// <summary>
    /// Tabs without a ConPtySession give null.
    /// </summary>
    private string? CodexFileForTab(TabInfo t) =>
        t.Pty is ConPtySession pty ? CodexLiveSession(pty.ProcessId)?.File : null;
}
