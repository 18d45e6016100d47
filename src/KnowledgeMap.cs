/*
 * Builds a browsable map of the user's documents and ~/.claude/projects work records, then
 * searches it. A build (Build, then BuildCore) walks the configured roots and project logs into a
 * Graph of nodes and de-duplicated edges. It adds topic edges from topics.json, lets GuardShrink
 * keep older parts, saves map.json, and starts WarmTexts to extract document text into TextPack
 * and a body index in the background. Classify and ClassifyNew send numbered item lists to a model
 * through ClaudeOnce.Run and rewrite topics.json, which the next build reads. Search scores nodes
 * from metadata and indexed body text and folds copies by DupKey; MultiSearch, AiPick and
 * ApplyFeedback merge and rerank the results. Static state (_idx, _idxMap, _readmes, _fb) is
 * shared between these paths and guarded by _buildGate, _idxGate and _fbGate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace memo_terminal;

/// Turns the whole disk into a map you can look at: what lives where, and how things connect.
internal static class KnowledgeMap
{
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// Each read creates the folder if it is absent, so Save, the index file and the text cache can
    /// write into it without checking first.
    /// </summary>
    public static string Dir
    {
        get { var d = Path.Combine(Program.LocalDir, "knowledge-map"); Directory.CreateDirectory(d); return d; }
    }
    private static string ClaudeProjects => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
    /// <summary>
    /// Matched case-insensitively by Hidden; a folder with one of these names is neither listed as
    /// a folder node nor descended into, at any depth.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
        { "node_modules", "bin", "obj", "target", "build", "dist", "__pycache__", "venv", "Pods", "vendor", "packages" };
    /// <summary>
    /// Only these extensions become file nodes. Text can be extracted from only part of them (see
    /// BodyExt), so .hwp, .doc, .ppt and .xls files are listed but their bodies are not searched.
    /// </summary>
    private static readonly HashSet<string> DocExt = new(StringComparer.OrdinalIgnoreCase)
        { ".md", ".txt", ".pdf", ".hwp", ".hwpx", ".doc", ".docx", ".ppt", ".pptx", ".xls", ".xlsx", ".csv", ".html", ".htm" };
    private static readonly HashSet<string> TextExt = new(StringComparer.OrdinalIgnoreCase) { ".md", ".txt", ".csv" };
    /// <summary>
    /// Checked in this order, and the first existing one wins in FolderDesc and BodySource.
    /// AddFiles skips files with these exact names using a case-sensitive array Contains, so a
    /// differently cased readme is listed as an ordinary document.
    /// </summary>
    private static readonly string[] ReadmeNames = { "README.md", "readme.md", "README.txt", "NOTES.md", "CLAUDE.md" };
    /// <summary>
    /// Inaccessible entries are skipped instead of throwing. Reparse points (links and junctions)
    /// are not followed, which keeps the walk inside real folders.
    /// </summary>
    private static readonly EnumerationOptions ScanOpt = new() { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
    private const int PerFolderDocs = 20;       // per folder, so one big folder can't crowd out everything else
    /// <summary>
    /// Total number of drawn file nodes across the whole build, counted in Graph.docs; files past
    /// this go to the searchable-only list.
    /// </summary>
    private const int MaxDocs = 1500;
    /// Files beyond the drawn ones stay searchable, up to this many.
    private const int MaxSearchDocs = 30000;

    /// <summary>
    /// A missing file, an unreadable file, malformed JSON and a null result all yield new T(), so a
    /// damaged settings or topics file silently comes back as defaults.
    /// </summary>
    private static T Load<T>(string name) where T : new()
    {
        try { var f = Path.Combine(Dir, name); if (File.Exists(f)) return JsonSerializer.Deserialize<T>(File.ReadAllText(f), JsonOpts) ?? new(); }
        catch { }
        return new();
    }
    /// <summary>
    /// The data is written to a .tmp file, which is then moved over the target, so a reader never
    /// sees a half-written file. The text is UTF-8 without a BOM.
    /// </summary>
    private static void Save<T>(string name, T v)
    {
        var f = Path.Combine(Dir, name);
        File.WriteAllText(f + ".tmp", JsonSerializer.Serialize(v, JsonOpts), new UTF8Encoding(false));
        File.Move(f + ".tmp", f, true);
    }
    public static KmSettings LoadSettings() => Load<KmSettings>("settings.json");
    public static void SaveSettings(KmSettings s) => Save("settings.json", s);
    public static KmTopics LoadTopics() => Load<KmTopics>("topics.json");
    /// <summary>
    /// An absent file and a map with no nodes both give null, so callers treat them alike as no
    /// cached map.
    /// </summary>
    public static KmMap? LoadCached()
    {
        var m = Load<KmMap>("map.json");
        return m.Nodes.Count > 0 ? m : null;
    }

    /// <summary>
    /// Opens with ReadWrite|Delete sharing so files held open by other programs can still be read.
    /// The reader detects a BOM, and at most `chars` characters are read. Any failure returns "".
    /// </summary>
    static string ReadHead(string file, int chars = 6000)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8, true);
            var buf = new char[chars];
            var n = sr.Read(buf, 0, chars);
            return new string(buf, 0, n);
        }
        catch { return ""; }
    }

    /// <summary>
    /// Anchored with ^ and no Multiline, so only a front-matter block at the very start (after an
    /// optional BOM) is removed. The lazy .*? stops at the first closing --- line, and \s also
    /// absorbs \r in CRLF files.
    /// </summary>
    static string StripFrontmatter(string t) => Regex.Replace(t, @"^\uFEFF?---\s*\n.*?\n---\s*\n?", "", RegexOptions.Singleline);

    /// <summary>
    /// Keeps the first three lines that are longer than one character after trimming and stripping
    /// leading #, &gt;, * and -. Code fences, table rows and lines with that fixed phrase are
    /// dropped. Example: "# Plan\n\n- step one" gives "Plan / step one"; anything over max is cut
    /// and ends with "…".
    /// </summary>
    static string Summary(string text, int max = 220)
    {
        var lines = StripFrontmatter(text).Split('\n')
            .Select(l => l.Trim().TrimStart('#', '>', '*', '-', ' ').Trim())
            .Where(l => l.Length > 1 && !l.StartsWith("```") && !l.StartsWith("|") && !l.Contains("guidance to Claude Code"))
            .Take(3);
        var s = string.Join(" / ", lines);
        return s.Length <= max ? s : s[..max] + "…";
    }

    /// The folder's README summary, or else a list of what it holds.
    static string FolderDesc(string dir, out string readme)
    {
        // readme stays "" when none of ReadmeNames exists, which BuildCore checks before recording
        // it.
        readme = "";
        foreach (var nm in ReadmeNames)
        {
            var f = Path.Combine(dir, nm);
            if (File.Exists(f)) { readme = f; return Summary(ReadHead(f, 6000), 220); }
        }
        // Fallback listing: up to 10 entries whose names don't start with '.', in enumeration
        // order; an empty folder gets the fixed empty-folder text, and an enumeration error gives
        // "".
        try
        {
            var items = Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName)
                .Where(x => x != null && !x.StartsWith('.')).Take(10).ToList();
            return items.Count == 0 ? "(빈 폴더)" : "내용: " + string.Join(", ", items);
        }
        catch { return ""; }
    }

    static string Day(DateTime t) => t.ToString("yyyy-MM-dd");

    /// <summary>
    /// Serializes whole builds in Build; a second caller waits and then runs its own full build.
    /// </summary>
    private static readonly object _buildGate = new();
    /// <summary>
    /// Assigns by id, so adding the same id twice keeps only the later node and each id appears
    /// once in the map.
    /// </summary>
    static void AddNode(KmNode n, ref Graph graph) { graph.nodes[n.Id] = n; }
    /// <summary>
    /// Self-loops and edges to ids not yet in the graph are dropped, so nodes must be added before
    /// their edges. The set key orders the two ids ordinally, so a→b and b→a with the same reason
    /// count once, while edgeList keeps the first direction. The same pair with different reasons
    /// gives separate edges.
    /// </summary>
    static void AddEdge(string a, string b, string why, ref Graph graph)
    {
        if (a == b || !graph.nodes.ContainsKey(a) || !graph.nodes.ContainsKey(b)) return;
        var k = string.CompareOrdinal(a, b) < 0 ? (a, b, why) : (b, a, why);
        if (graph.edges.Add(k)) graph.edgeList.Add((a, b, why));
    }

    /// <summary>
    /// Walks dir depth-first to `depth` levels below it (0 means only dir's own files), collecting
    /// document files. Those files are then sorted newest first: the first PerFolderDocs become
    /// drawn nodes tied to owner while the global MaxDocs allows, and the rest go to graph.extra,
    /// which is searchable but not drawn.
    /// </summary>
    static void AddFiles(string dir, string owner, int depth, ref Graph graph)
    {
        List<FileInfo> fs;
        try
        {
            fs = new List<FileInfo>(); var stack = new Stack<(string d, int lvl)>();
            stack.Push((dir, 0));
            // The 3000 cap is checked only between folders, so one large folder can push the list
            // past it.
            while (stack.Count > 0 && fs.Count < 3000)
            {
                var (d, lvl) = stack.Pop();
                try { foreach (var f in Directory.EnumerateFiles(d, "*", ScanOpt)) if (DocExt.Contains(Path.GetExtension(f)) && !ReadmeNames.Contains(Path.GetFileName(f))) fs.Add(new FileInfo(f)); } catch { }
                // Subfolders at the depth limit still had their own files read above; only
                // descending stops here.
                if (lvl >= depth) continue;
                try { foreach (var sub in Directory.EnumerateDirectories(d, "*", ScanOpt)) if (!Hidden(Path.GetFileName(sub))) stack.Push((sub, lvl + 1)); } catch { }
            }
        }
        catch { return; }
        var shown = 0;
        foreach (var f in fs.OrderByDescending(f => f.LastWriteTime))
        {
            var id = "f:" + f.FullName;
            // shown counts every file, drawn or not. Example: with 25 files, positions 0–19 are
            // drawn and 20–24 go to extra, unless MaxDocs was reached earlier.
            if (shown++ >= PerFolderDocs || graph.docs >= MaxDocs)
            {
                // The node check keeps a file already drawn under another owner out of extra.
                if (graph.extra.Count < MaxSearchDocs && !graph.nodes.ContainsKey(id))
                {
                    // A relative folder such as "2023\reports" is prefixed to the description, so
                    // files from deep subfolders still show where they live; "." means dir itself
                    // and adds nothing.
                    var rel0 = Path.GetRelativePath(dir, f.DirectoryName ?? dir);
                    graph.extra.Add(new KmNode { Id = id, Type = "file", Label = f.Name, Path = f.FullName, Mtime = Day(f.LastWriteTime),
                        Parent = owner, Desc = (rel0 != "." ? rel0 + " · " : "") + $"{f.Extension.TrimStart('.').ToUpperInvariant()} · {Math.Max(1, f.Length / 1024):N0}KB" });
                }
                continue;
            }
            graph.docs++;
            // Plain-text types get a summary of their first 3000 characters; other types show
            // extension and size in whole KB, at least 1. Example: a 2,500-byte PDF gives "PDF ·
            // 2KB" (2500/1024 = 2).
            var desc = TextExt.Contains(f.Extension) ? Summary(ReadHead(f.FullName, 3000), 180)
                : $"{f.Extension.TrimStart('.').ToUpperInvariant()} · {Math.Max(1, f.Length/1024):N0}KB";
            var rel = Path.GetRelativePath(dir, f.DirectoryName ?? dir);
            if (rel != ".") desc = rel + " · " + desc;
            AddNode(new KmNode { Id = id, Type = "file", Label = f.Name, Desc = desc, Path = f.FullName,
                Mtime = Day(f.LastWriteTime), Parent = owner }, ref graph);
            AddEdge(id, owner, "들어 있음", ref graph);
        }
    }

    /// <summary>
    /// Folder id → README path from the latest build, used by BodySource; replaced as a whole near
    /// the end of BuildCore.
    /// </summary>
    private static Dictionary<string, string> _readmes = new();

    /// <summary>
    /// User-facing message written by GuardShrink; "" when the new map was used unchanged.
    /// </summary>
    public static string LastBuildNote = "";

    /// Keeps the old map's part for roots that aren't there right now, and the whole old map when the new one suddenly shrinks to less than half.
    static KmMap GuardShrink(KmMap map, KmSettings st)
    {
        // Reset first, so a note from an earlier build never stays behind.
        LastBuildNote = "";
        KmMap? cached;
        // A failure while reading the cache is treated like having no cache, and the new map is
        // returned as it is.
        try { cached = LoadCached(); } catch { cached = null; }
        if (cached == null) return map;
        // Roots that are configured but not reachable now, such as a removed drive.
        var missing = st.Roots.Where(r => !Directory.Exists(r)).ToList();
        if (missing.Count > 0)
        {
            var have = map.Nodes.Select(n => n.Id).ToHashSet();
            // Takes cached nodes that lie under a missing root and are absent from the new map.
            // Topic nodes are left out because BuildCore recreates them from topics.json. Any node
            // type with such a Path qualifies, including work nodes whose working folder was
            // there.
            var keepN = cached.Nodes.Where(n => n.Type != "topic" && !have.Contains(n.Id)
                && missing.Any(r => IsUnder(n.Path, r))).ToList();
            if (keepN.Count > 0)
            {
                map.Nodes.AddRange(keepN); foreach (var n in keepN) have.Add(n.Id);
                var edgeKeys = map.Edges.Select(e => e.A + "\n" + e.B + "\n" + e.Why).ToHashSet();
                // An edge is taken over only when both ends now exist and at least one end is a
                // kept node. edgeKeys holds "A\nB\nWhy", so edges already in the new map are not
                // doubled.
                map.Edges.AddRange(cached.Edges.Where(e => have.Contains(e.A) && have.Contains(e.B)
                    && (keepN.Any(n => n.Id == e.A) || keepN.Any(n => n.Id == e.B))
                    && edgeKeys.Add(e.A + "\n" + e.B + "\n" + e.Why)));
                // Searchable-only documents under missing roots are carried over too; docIds.Add
                // keeps ids already in the new map from being doubled.
                var docIds = map.Docs.Select(d => d.Id).ToHashSet();
                map.Docs.AddRange(cached.Docs.Where(d => missing.Any(r => IsUnder(d.Path, r)) && docIds.Add(d.Id)));
                LastBuildNote = $"연결 안 된 폴더 {missing.Count}개({string.Join(", ", missing.Select(Path.GetFileName))})는 지난 지도 그대로 둬요 — 드라이브가 빠졌는지 확인해 보세요";
            }
            // With any root missing, the merged map is returned and the shrink check below is not
            // applied.
            return map;
        }
        // If the cached map has a root that is no longer in settings, the roots were changed on
        // purpose, so a smaller map is expected and the new one is used.
        if (cached.Nodes.Where(n => n.Type == "root").Any(r => !st.Roots.Any(x => x.Equals(r.Path, StringComparison.OrdinalIgnoreCase))))
            return map;
        // Example: 1,000 cached nodes and docs against 400 new ones gives 800 < 1,000, so the
        // cached map is kept. Caches under 200 are never guarded.
        var oldN = cached.Nodes.Count + cached.Docs.Count;
        var newN = map.Nodes.Count + map.Docs.Count;
        if (oldN >= 200 && newN * 2 < oldN)
        {
            LastBuildNote = $"자료가 갑자기 {oldN:N0}개 → {newN:N0}개로 줄어서 지난 지도를 그대로 둬요 — 폴더가 옮겨졌거나 잠시 안 보이는지 확인해 보세요";
            // The cached map, with its old build time, is returned and then saved again by
            // BuildCore, so it stays until a later build is not shrunk.
            return cached;
        }
        return map;
    }

    public static KmMap Build(Action<string> progress)
    { lock (_buildGate) return BuildCore(progress); }

    /// One build at a time — a second run in parallel only adds load.
    private static KmMap BuildCore(Action<string> progress)
    {
        // Auto-detection runs only once. AutoDone is set and saved even when no root was guessed,
        // and the save happens before scanning.
        var st = LoadSettings();
        if (!st.AutoDone)
        {
            st.AutoDone = true;
            if (st.Roots.Count == 0)
            {
                var auto = GuessProjectRoot();
                if (auto != null) { st.Roots.Add(auto); progress($"프로젝트 폴더를 찾았어요: {auto}"); }
            }
            SaveSettings(st);
        }
        // Graph is a struct passed by ref, so the docs counter changed inside AddFiles is seen
        // here; its collections are shared references either way.
        var graph = new Graph { nodes = new Dictionary<string, KmNode>(), edges = new HashSet<(string, string, string)>(),
            edgeList = new List<(string a, string b, string why)>(), extra = new List<KmNode>(), docs = 0 };   // every folder appears exactly once
        var readmes = new Dictionary<string, string>();     // folder id → README.md

        // ---- 1) folders under each root ----
        foreach (var rootPath in st.Roots.Where(Directory.Exists))
        {
            progress($"폴더 읽는 중… {rootPath}");
            // Root ids are "r:" plus the configured path. The label falls back to the whole path
            // when the last segment is empty, as for a drive root.
            var rid = "r:" + rootPath;
            AddNode(new KmNode { Id = rid, Type = "root", Label = Path.GetFileName(rootPath.TrimEnd('\\', '/')) is { Length: > 0 } nm ? nm : rootPath,
                Desc = FolderDesc(rootPath, out var rr), Path = rootPath, Mtime = SafeDay(rootPath) }, ref graph);
            if (rr.Length > 0) readmes[rid] = rr;
            // Depth 0: only files lying directly in the root; its subfolders are handled below as
            // separate folder nodes.
            AddFiles(rootPath, rid, 0, ref graph);
            List<string> subs;
            // Only the root's immediate subfolders become folder nodes. Deeper folders appear only
            // through the relative-path prefix in their files' descriptions.
            try { subs = Directory.EnumerateDirectories(rootPath).Where(d => !Hidden(Path.GetFileName(d))).ToList(); }
            catch { subs = new List<string>(); }
            foreach (var d0 in subs)
            {
                // Folder ids are "d:" plus the full path, with an edge to their root.
                var fid = "d:" + d0;
                AddNode(new KmNode { Id = fid, Type = "folder", Label = Path.GetFileName(d0),
                    Desc = FolderDesc(d0, out var ff), Path = d0, Mtime = SafeDay(d0), Parent = rid }, ref graph);
                if (ff.Length > 0) readmes[fid] = ff;
                AddEdge(fid, rid, "들어 있음", ref graph);
                // read a few files, so within-group links exist even where README.md is missing
                AddFiles(d0, fid, 4, ref graph);
            }
        }
        // ---- 2) Claude project records: one node per project + its memory notes ----
        var folders = graph.nodes.Values.Where(n => n.Type is "root" or "folder")
                          .OrderByDescending(n => n.Path.Length).ToList();
        var memsByName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);   // memory names → memory ids
        var bodies = new List<(string mem, string body)>();          // [[wikilink]] references

        if (Directory.Exists(ClaudeProjects))
        {
            List<string> dirs;
            try { dirs = Directory.EnumerateDirectories(ClaudeProjects).ToList(); }
            catch { dirs = new List<string>(); }
            foreach (var dir in dirs)
            {
                // The project folder name becomes part of the work id ("w:" + key) and of each
                // memory id ("m:" + key + "/" + file stem).
                var key = Path.GetFileName(dir);
                progress($"Claude 기록 읽는 중… {key}");
                List<FileInfo> jsonl;
                // Sorted newest first, so jsonl[0] gives the session id and date shown on the work
                // node. A listing failure skips this project.
                try { jsonl = Directory.EnumerateFiles(dir, "*.jsonl").Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).ToList(); }
                catch { continue; }
                var mem = Path.Combine(dir, "memory");
                var hasMem = Directory.Exists(mem);
                if (jsonl.Count == 0 && !hasMem) continue;
                var wid = "w:" + key;
                var cwd = "";
                var q = new List<string>();
                // Reads up to the four newest logs. Each ReadAsks call adds at most 3 questions,
                // and reading stops once 6 or more are collected, so q can end up with as many as
                // 8. cwd comes from the first record that carries one.
                foreach (var f in jsonl.Take(4)) { ReadAsks(f.FullName, q, ref cwd); if (q.Count >= 6) break; }
                // A work node exists only when there are logs. For a memory-only project, its
                // memories get an empty Parent, and their edge to wid is dropped by AddEdge.
                if (jsonl.Count > 0)
                {
                    AddNode(new KmNode { Id = wid, Type = "work", Path = cwd,
                        Label = cwd.Length > 0 ? (Path.GetFileName(cwd.TrimEnd('\\', '/')) is { Length: > 0 } cn ? cn : cwd) : key,
                        Desc = q.Count > 0 ? "첫 질문: " + q[0] : "(질문 기록 없음)",
                        Asks = q, Count = jsonl.Count, Sid = Path.GetFileNameWithoutExtension(jsonl[0].Name), Mtime = Day(jsonl[0].LastWriteTime) }, ref graph);
                    // Roots and folders are ordered longest path first, so the deepest one
                    // containing cwd is picked. The match is case-insensitive and requires a
                    // separator after the folder path, so "C:\ab" is not placed under "C:\a".
                    var parent = cwd.Length > 0 ? folders.FirstOrDefault(p => cwd.Equals(p.Path, StringComparison.OrdinalIgnoreCase) || cwd.StartsWith(p.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) : null;
                    if (parent != null) AddEdge(wid, parent.Id, "작업 위치", ref graph);
                }
                if (hasMem)
                {
                    List<string> mdFiles;
                    // A failure listing the memory folder skips the rest of this project, not just
                    // its memories.
                    try { mdFiles = Directory.EnumerateFiles(mem, "*.md").ToList(); }
                    catch { continue; }
                    foreach (var f in mdFiles)
                    {
                        // MEMORY.md is excluded; every other .md in the memory folder becomes a
                        // memory node.
                        if (Path.GetFileName(f).Equals("MEMORY.md", StringComparison.OrdinalIgnoreCase)) continue;
                        var txt = ReadHead(f, 40000);
                        var title = Path.GetFileNameWithoutExtension(f); var summary = "";
                        // If front matter is present, its name and description lines override the
                        // file-name title and the body summary. Surrounding quotes are removed.
                        var fm = Regex.Match(txt, @"^\uFEFF?---\s*\n(.*?)\n---", RegexOptions.Singleline);
                        if (fm.Success)
                        {
                            var n = Regex.Match(fm.Groups[1].Value, @"^\s*name\s*:\s*(.+)$", RegexOptions.Multiline);
                            var d = Regex.Match(fm.Groups[1].Value, @"^\s*description\s*:\s*(.+)$", RegexOptions.Multiline);
                            if (n.Success) title = n.Groups[1].Value.Trim().Trim('"', '\'');
                            if (d.Success) summary = d.Groups[1].Value.Trim().Trim('"', '\'');
                        }
                        var body = StripFrontmatter(txt);
                        // Without a description, the summary is built from the body with front
                        // matter removed.
                        if (summary.Length == 0) summary = Summary(body, 200);
                        var mid = "m:" + key + "/" + Path.GetFileNameWithoutExtension(f);
                        AddNode(new KmNode { Id = mid, Type = "memory", Label = title, Desc = summary,
                            Path = f, Mtime = SafeDay(f), Parent = (graph.nodes.ContainsKey(wid) ? wid : "") }, ref graph);
                        // 이 작업에서만 연결
                        AddEdge(mid, wid, "이 작업의 기억", ref graph);
                        // Distinct is case-sensitive while memsByName is not, so the same id can land
                        // twice in one list. The Distinct before the same-name links absorbs that.
                        foreach (var key2 in new[] { title, Path.GetFileNameWithoutExtension(f) }.Distinct())
                        {
                            // Each memory is listed under both its title and its file stem,
                            // case-insensitively. This is what lets [[links]] and same-name
                            // grouping find it by either one.
                            if (!memsByName.TryGetValue(key2, out var hl)) memsByName[key2] = hl = new();
                            hl.Add(mid);
                        }
                        // Bodies are kept so the link pass below can run after every memory node
                        // exists; AddEdge would drop links to memories added later.
                        bodies.Add((mid, body));
                    }
                }
            }
        }
        progress("연결 찾는 중…");

        // ---- links: [[wikilink]], folder names mentioned in a note, same name ----
        var folderRx = folders.Where(p => p.Label.Length >= 4)           // whole names only — short ones would match inside longer words
            .Select(p => (p.Id, new Regex(@"(?<![\w-])" + Regex.Escape(p.Label) + @"(?![\w-])", RegexOptions.IgnoreCase))).ToList();
        // The folder patterns above match names of four or more characters case-insensitively, and
        // only with no letter, digit, '_' or '-' right before or after the name.
        foreach (var (mid, txt) in bodies)
        {
            // Captures the link target up to the first ], | or #. Example: "[[Plan|see here]]" and
            // "[[Plan#steps]]" both look up "Plan". A note linking to itself is dropped by
            // AddEdge.
            foreach (Match m in Regex.Matches(txt, @"\[\[([^\]|#]+)"))
                if (memsByName.TryGetValue(m.Groups[1].Value.Trim(), out var ids))
                    foreach (var other in ids) AddEdge(mid, other, "[[링크]]", ref graph);
            foreach (var (pid, rx) in folderRx) if (rx.IsMatch(txt)) AddEdge(mid, pid, "본문 언급", ref graph);
        }
        // Links are star-shaped: the first id of each name is tied to every other id, not every
        // pair. Example: three memories called "setup" in different projects give 2 edges.
        foreach (var ids in memsByName.Values)
        {
            var dd = ids.Distinct().ToList();
            for (var i = 1; i < dd.Count; i++) AddEdge(dd[0], dd[i], "같은 이름", ref graph);
        }

        // ---- 3) sort into topics (topics.json) ----
        var topics = LoadTopics(); var unsorted = 0;
        // Topic nodes are "t:" plus the topic id and carry no path. They are added before
        // assignment so that AddEdge accepts edges to them.
        foreach (var t in topics.Topics)
            AddNode(new KmNode { Id = "t:" + t.Id, Type = "topic", Label = t.Name, Desc = t.Desc }, ref graph);
        if (topics.Topics.Count > 0)
        {
            foreach (var node in graph.nodes.Values.Where(n => n.Type != "topic").ToList())
            {
                var via = false;
                // A file with no assignment of its own takes its owner's topics (root or top-level
                // folder), and the edge reason then names the folder. Only files inherit this way.
                if (!topics.Assign.TryGetValue(node.Id, out var ts) && node.Type == "file" && node.Parent.Length > 0)
                    via = topics.Assign.TryGetValue(node.Parent, out ts);
                // Only non-file nodes count as unsorted, since files are expected to follow their
                // folder.
                if (ts == null || ts.Count == 0) { if (node.Type != "file") unsorted++; continue; }
                // Assignments naming a topic id that topics.json no longer lists are dropped by
                // AddEdge, because no such node exists.
                foreach (var t in ts) AddEdge(node.Id, "t:" + t, via ? "주제·폴더 따라" : "주제", ref graph);
            }
        }

        // Docs holds the searchable-only files from graph.extra; Sorted tells whether any topics
        // exist.
        var map = new KmMap { Built = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), Nodes = graph.nodes.Values.ToList(),
            Edges = graph.edgeList.Select(e => new KmEdge { A = e.a, B = e.b, Why = e.why }).ToList(), Unsorted = unsorted, Sorted = topics.Topics.Count > 0,
            Docs = graph.extra };
        // Published before GuardShrink so BodySource can find this build's READMEs.
        _readmes = readmes;
        map = GuardShrink(map, st);
        // Whatever GuardShrink returned, whether the new, merged or cached map, becomes map.json.
        Save("map.json", map);
        // Extract the body text ahead, so the first search doesn't have to read every file
        WarmTexts(map);
        return map;
    }

    /// <summary>
    /// Reads one JSONL session log line by line and appends up to 3 new user questions from this
    /// file to asks. It stops after 600 lines. Each line is filtered by cheap substring checks
    /// before any JSON parsing, and a line that fails to parse or lacks message.content is skipped
    /// silently.
    /// </summary>
    static void ReadAsks(string file, List<string> asks, ref string cwd)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            string? line; var seen = 0; var got = 0;
            // got counts only this file's additions, while asks is shared across files, so
            // duplicates from earlier files are not added again.
            while ((line = sr.ReadLine()) != null && seen++ < 600 && got < 3)
            {
                if (!line.Contains("\"type\":\"user\"") || line.Contains("\"tool_result\"")) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var r = doc.RootElement;
                    // cwd is taken from the first user record that carries a non-empty one, even a
                    // meta record skipped on the next line.
                    if (cwd.Length == 0 && r.TryGetProperty("cwd", out var c) && c.GetString() is { Length: > 0 } w) cwd = w;
                    if (r.TryGetProperty("isMeta", out var m) && m.ValueKind == JsonValueKind.True) continue;
                    if (r.TryGetProperty("isSidechain", out var side) && side.ValueKind == JsonValueKind.True) continue;
                    var mc = r.GetProperty("message").GetProperty("content");
                    // Content is either a plain string or an array of parts, of which only "text"
                    // parts are joined with spaces.
                    var txt = mc.ValueKind == JsonValueKind.String ? mc.GetString() ?? ""
                        : string.Join(" ", mc.EnumerateArray().Where(x => x.TryGetProperty("type", out var t) && t.GetString() == "text").Select(x => x.GetProperty("text").GetString()));
                    // Removes paired tags with their contents using the \1 backreference. Example:
                    // "<x-tag>a</x-tag> fix the build" becomes "fix the build".
                    txt = Regex.Replace(txt, @"<([\w-]+)[^>]*>.*?</\1>", " ", RegexOptions.Singleline).Trim();
                    if (txt.Length < 4 || txt.StartsWith('<') || txt.StartsWith("[Request interrupted") || txt.StartsWith("Caveat")) continue;
                    txt = Regex.Replace(txt, @"\s+", " ");
                    // Questions are compared by their first 160 characters, the same cut that is
                    // stored.
                    if (asks.Contains(txt[..Math.Min(160, txt.Length)])) continue;
                    asks.Add(txt[..Math.Min(160, txt.Length)]);
                    got++;
                }
                catch { }
            }
        }
        catch { }
    }

    /// Sorts the map's folders, Claude work and memory into topics — one Claude call.
    public static async Task Classify(KmMap map, Action<string> progress)
    {
        // Roots, folders, work and memory nodes, plus files lying directly under a root, in map
        // order and capped at 900. Other files get topics through their folder at build time.
        var items = map.Nodes.Where(n => n.Type is "root" or "folder" or "work" or "memory" || n.Type == "file" && n.Parent.StartsWith("r:")).Take(900).ToList();
        if (items.Count == 0)
            throw new Exception("정리할 자료가 없어요 — 먼저 자료 폴더를 추가하세요");
        // Every type that passes the filter above has an entry here, so kind[n.Type] does not
        // miss.
        var kind = new Dictionary<string, string> { ["root"] = "자료폴더", ["folder"] = "폴더", ["file"] = "문서",
            ["work"] = "Claude작업", ["memory"] = "Claude기억" };
        var sb = new StringBuilder();
        sb.AppendLine("아래는 한 사람의 PC 자료 목록이다(자료 폴더·하위 폴더·문서·Claude 작업 폴더·Claude 기억 노트).");
        sb.AppendLine("이 사람이 나중에 '그거 어디 있더라' 하고 찾기 쉽게, 하는 일이 비슷한 것끼리 주제로 묶어라.");
        sb.AppendLine("- 주제는 8~20개. 이름은 짧은 한국어(2~12자, 예: '스마트홈', '앱 배포', '기술사 공부'), desc 는 무엇이 들어 있는지 한 줄.");
        sb.AppendLine("- 각 항목은 맞는 주제 1~3개에 넣는다. 정말 어디에도 안 맞을 때만 빈 배열.");
        sb.AppendLine("- 사용자의 성향·작업 규칙 같은 기억은 '작업 방식' 같은 주제 하나로 모은다.");
        sb.AppendLine("- 출력은 JSON 하나만. 설명·코드펜스 금지. 형식:");
        sb.AppendLine("{\"topics\":[{\"id\":\"t1\",\"name\":\"…\",\"desc\":\"…\"}],\"assign\":{\"n0\":[\"t1\"],\"n1\":[\"t2\",\"t5\"]}}");
        sb.AppendLine(); sb.AppendLine("목록 (번호|종류|이름|설명):");
        for (var i = 0; i < items.Count; i++)
        {
            // Descriptions are cut to 110 characters and newlines are flattened, so each item
            // stays on one prompt line.
            var n = items[i]; var d = (n.Desc ?? "").Replace('\n', ' ').Replace('|', '/'); if (d.Length > 110) d = d[..110];
            // Short ids n0, n1… map back by index into items, so items must keep their order until the
            // answer is parsed. '|' separates columns, which is why it is replaced in
            // descriptions.
            sb.Append('n').Append(i).Append('|').Append(kind[n.Type]).Append('|').Append(n.Label).Append('|').AppendLine(d);
        }
        progress($"Claude 가 {items.Count}개를 읽고 주제를 정하는 중… (1~3분)");
        // Long timeout (900 s) because the whole list is classified in one call.
        var txt = await RunClaude(sb.ToString(), 900);
        // The JSON is taken from the first '{' to the last '}', so prose or code fences around it
        // are ignored. Example: "Sure:\n{...}\nDone" parses only the braces part.
        var lo = txt.IndexOf('{'); var hi = txt.LastIndexOf('}');
        if (lo < 0 || hi <= lo)
        {
            // The error shows up to 140 characters of the reply, whitespace collapsed.
            var said = Regex.Replace(txt.Trim(), @"\s+", " ");
            throw new Exception("Claude 답을 못 알아들었어요 — " + said[..Math.Min(140, said.Length)]);
        }
        // Malformed JSON or a missing "topics" or "assign" property throws to the caller before
        // anything is saved.
        using var doc = JsonDocument.Parse(txt[lo..(hi + 1)]);
        var t = new KmTopics { Built = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        // Topic ids seen so far: topics with an empty id or name, and repeated ids, are skipped.
        var have = new HashSet<string>();
        foreach (var e in doc.RootElement.GetProperty("topics").EnumerateArray())
        {
            var x = new KmTopic { Id = e.GetProperty("id").GetString() ?? "", Name = e.GetProperty("name").GetString() ?? "",
                Desc = e.TryGetProperty("desc", out var dd) ? dd.GetString() ?? "" : "" };
            if (x.Id.Length > 0 && x.Name.Length > 0 && have.Add(x.Id)) t.Topics.Add(x);
        }
        foreach (var p in doc.RootElement.GetProperty("assign").EnumerateObject())
        {
            // Keys other than n plus an index within items are ignored, as are topic ids the answer
            // did not declare.
            if (!p.Name.StartsWith('n') || !int.TryParse(p.Name[1..], out var i) || i < 0 || i >= items.Count) continue;
            // A value that is not an array leaves the item unassigned; duplicates within one
            // item's list are removed.
            var list = p.Value.ValueKind == JsonValueKind.Array
                ? p.Value.EnumerateArray().Select(v => v.GetString() ?? "").Where(x => have.Contains(x)).Distinct().ToList()
                : new List<string>();
            if (list.Count > 0) t.Assign[items[i].Id] = list;
        }
        // Checked after parsing, before saving, so a reply with no usable topics leaves the
        // previous topics.json in place.
        if (t.Topics.Count == 0) throw new Exception("주제를 하나도 못 받았어요");
        // Replaces topics.json as a whole; the map shows the new topics only after the next Build.
        Save("topics.json", t);
    }

    /// Puts items added after the last sorting into the existing topics — one small Claude call.
    /// -1 when there are no topics yet, otherwise the number of items handed over.
    public static async Task<int> ClassifyNew(KmMap map, Action<string>? progress = null)
    {
        var tp = LoadTopics();
        if (tp.Topics.Count == 0) return -1;
        // Same item kinds as Classify, minus items already assigned and files whose owner is
        // assigned (those inherit at build time). Non-file items with an assigned parent are still
        // included. Capped at 300.
        var items = map.Nodes.Where(n => (n.Type is "root" or "folder" or "work" or "memory" || n.Type == "file" && n.Parent.StartsWith("r:"))
            && !tp.Assign.ContainsKey(n.Id)
            && (n.Parent.Length <= 0 || !tp.Assign.ContainsKey(n.Parent) || n.Type != "file")).Take(300).ToList();
        // 0 means nothing new; -1 (above) means no topics exist yet.
        if (items.Count == 0) return 0;
        progress?.Invoke($"새로 생긴 {items.Count}개만 기존 주제에 넣는 중…");
        var kind = new Dictionary<string, string> { ["root"] = "자료폴더", ["folder"] = "폴더", ["file"] = "문서",
            ["work"] = "Claude작업", ["memory"] = "Claude기억" };
        var sb = new StringBuilder();
        sb.AppendLine("한 사람의 PC 자료를 이미 아래 주제들로 묶어 두었다. 새로 생긴 항목들을 이 주제에 넣어라.");
        sb.AppendLine("- 각 항목은 맞는 기존 주제 1~3개에. 기존 주제에 정말 안 맞는 것이 3개 이상 모이면 새 주제를 만들어도 된다(id 는 new1, new2…, 이름은 짧은 한국어).");
        sb.AppendLine("- 출력은 JSON 하나만: {\"new_topics\":[{\"id\":\"new1\",\"name\":\"…\",\"desc\":\"…\"}],\"assign\":{\"n0\":[\"t3\"]}}");
        sb.AppendLine();
        sb.AppendLine("기존 주제 (id|이름|설명):");
        // Existing topics are listed with their ids so the reply can assign to them directly.
        foreach (var t in tp.Topics) sb.Append(t.Id).Append('|').Append(t.Name).Append('|').AppendLine(t.Desc);
        sb.AppendLine();
        sb.AppendLine("새 항목 (번호|종류|이름|설명):");
        for (var i = 0; i < items.Count; i++)
        {
            var d = (items[i].Desc ?? "").Replace('\n', ' ').Replace('|', '/'); if (d.Length > 110) d = d[..110];
            sb.Append('n').Append(i).Append('|').Append(kind[items[i].Type]).Append('|').Append(items[i].Label).Append('|').AppendLine(d);
        }
        var txt = await RunClaude(sb.ToString(), 600);
        var lo = txt.IndexOf('{'); var hi = txt.LastIndexOf('}');
        // Same first-'{' to last-'}' extraction as Classify; nothing is saved on failure.
        if (lo < 0 || hi <= lo) throw new Exception("Claude 답을 못 알아들었어요");
        using var doc = JsonDocument.Parse(txt[lo..(hi + 1)]);
        // Valid topic ids: the existing ones plus, below, each newly created id.
        var known = tp.Topics.Select(t => t.Id).ToHashSet();
        var rename = new Dictionary<string, string>();   // the answer's new1… → ids that can't collide with earlier ones
        if (doc.RootElement.TryGetProperty("new_topics", out var nt) && nt.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in nt.EnumerateArray())
            {
                var id = e.GetProperty("id").GetString() ?? "";
                var name = e.GetProperty("name").GetString() ?? "";
                if (id.Length == 0 || name.Length == 0) continue;
                // The id is "a", then month, day, hour and minute as eight digits, then a running
                // count, the first one that no topic has yet.
                var newId = "a" + DateTime.Now.ToString("MMddHHmm") + rename.Count;
                for (var k = rename.Count + 1; known.Contains(newId); k++) newId = "a" + DateTime.Now.ToString("MMddHHmm") + k;
                // Assignments that use the reply's id (such as new1) are translated through rename
                // before being checked against known.
                rename[id] = newId;
                known.Add(newId);
                tp.Topics.Add(new KmTopic { Id = newId, Name = name, Desc = e.TryGetProperty("desc", out var dd) ? dd.GetString() ?? "" : "" });
            }
        }
        // A missing "assign" throws here. New topics added to tp above are then lost with it,
        // because Save has not run yet.
        foreach (var p in doc.RootElement.GetProperty("assign").EnumerateObject())
        {
            if (!p.Name.StartsWith('n') || !int.TryParse(p.Name[1..], out var i) || i < 0 || i >= items.Count) continue;
            if (p.Value.ValueKind != JsonValueKind.Array) continue;
            // Translated ids of new topics and unchanged ids of existing ones both pass; anything
            // not in known is dropped.
            var list = p.Value.EnumerateArray().Select(x => x.GetString() ?? "")
                .Select(x => rename.TryGetValue(x, out var r) ? r : x).Where(known.Contains).Distinct().ToList();
            if (list.Count > 0) tp.Assign[items[i].Id] = list;
        }
        // New topics and assignments are written together in one save.
        Save("topics.json", tp);
        return items.Count;
    }

    /// One Claude call, run in the map's own folder.
    static Task<string> RunClaude(string prompt, int timeoutSec) => ClaudeOnce.Run(prompt, "opus", timeoutSec, Dir);

    /// <summary>
    /// Score is the ranking value and Snip a body teaser. Also lists ids of copies folded into this
    /// row, and Key is the fold key. Body is how many search terms were found in the body text. Fb
    /// is set by ApplyFeedback: 1 liked, -1 disliked, 0 otherwise.
    /// </summary>
    public sealed record Hit(string Id, double Score, string Snip)
    { public string[] Also { get; init; } = Array.Empty<string>(); public string Key { get; init; } = ""; public int Body { get; init; } public int Fb { get; init; } }

    /// Search words — no ML here. Topic names + the user's own words cover most of it.
    public static List<Hit> Search(KmMap map, string q) => Search(map, q, out _, out _);
    public static List<Hit> Search(KmMap map, string q, out int matched, out int total) => Search(map, q, null, out matched, out total);
    /// <summary>
    /// Returns only rows that match the largest number of distinct terms found in any row. matched
    /// reports that number and total the term count, so a caller can tell a full match from a
    /// partial one.
    /// </summary>
    public static List<Hit> Search(KmMap map, string q, HashSet<string>? scope, out int matched, out int total)
    {
        matched = 0; total = 0;
        // Terms are lowercased, split on spaces and de-duplicated.
        var terms = q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        var results = new List<Hit>();
        total = terms.Length; if (terms.Length == 0) return results;
        // Each term gets a money pattern or, for 1–3 character ASCII letters and digits, a
        // whole-word pattern. Otherwise null, meaning loose counting through CountLoose, where
        // spaces in the text may split the term.
        var rx = terms.Select(t => MoneyRx(t)
            ?? ((Regex.IsMatch(t, @"^[a-z0-9]{1,3}$") ? new Regex(@"(?<![a-z0-9])" + Regex.Escape(t) + @"(?![a-z0-9])") : null))).ToArray(); // short ones stand alone: "dd" mustn't be found inside "add"
        // spaces inside a term may appear or not in the text
        var spaced = terms.Select(t => new Regex(string.Join(@"\s*", t.Select(c => Regex.Escape(c.ToString()))))).ToArray();
        var also = new Dictionary<string, List<string>>();   // main id → alts (folded by name into one row)
        // This may be an index built for an older map while another thread rebuilds (see
        // IndexForSearch).
        var idx = IndexForSearch(map);
        // Pattern matches are capped at 50 per text and loose matches at 200 inside CountLoose, so
        // one repetitive file cannot dominate.
        int Tf(string s, int i) => rx[i] is null ? CountLoose(s, terms[i]) : Math.Min(rx[i]!.Matches(s).Count, 50);
        // Each node is tested in parallel. Out-of-scope nodes, where neither the node nor its
        // parent is in scope, and nodes that match no term return default, whose null n filters
        // them out. Metadata is label, description, asks, path and kind words, normalized to 4000
        // characters.
        var rows = Enumerable.Concat(map.Nodes, map.Docs)
            .AsParallel().Select(n =>   // many nodes plus body texts: parallel keeps it tolerable
            {
                if (scope != null && !scope.Contains(n.Id) && (n.Parent.Length <= 0 || !scope.Contains(n.Parent))) return default;
                var meta = Norm(n.Label + " " + n.Desc + " " + string.Join(" ", n.Asks) + " " + n.Path + KindWords(n), 4000);
                var body = idx.TryGetValue(n.Id, out var e) ? e.Low : "";
                var tf = new int[terms.Length]; var hb = new int[terms.Length]; var any = false;
                for (var i = 0; i < terms.Length; i++) { tf[i] = Tf(meta, i); hb[i] = body.Length > 0 ? Tf(body, i) : 0; if (tf[i] + hb[i] > 0) any = true; }
                return any ? (n, tf, hb) : default;
            }).Where(r => r.n != null).ToList();
        if (rows.Count == 0) return results;
        // N counts drawn and searchable-only nodes together.
        var N = map.Nodes.Count + map.Docs.Count;
        // Example: with N = 1000, a term found in 9 rows weighs log(1 + 1000/10) ≈ 4.62, and one
        // found in 499 rows weighs log(1 + 2) ≈ 1.10.
        var idf = Enumerable.Range(0, terms.Length).Select(i => Math.Log(1.0 + (double)N / (1 + rows.Count(r => r.tf[i] + r.hb[i] > 0)))).ToArray();   // rare words outweigh common ones
        // Average indexed body length; 1.0 when the index is empty, so the division below never
        // divides by zero.
        var avg = idx.Count > 0 ? idx.Values.Average(e => e.Low.Length) : 1.0;
        var score = new List<(KmNode n, double s, int m, int[] hb)>();
        foreach (var x in rows)
        {
            double s = 0; var m = 0;
            double len = idx.TryGetValue(x.n.Id, out var e) ? e.Low.Length : 0;
            // A body of average length gives 1.2, and a node with no indexed body gives 0.3.
            // Longer bodies need more hits to reach the same body weight.
            var lenNorm = 1.2 * (0.25 + 0.75 * len / avg);
            var title = Regex.Replace(x.n.Label.ToLowerInvariant(), @"\s+", ""); // spaces in the file name must not hide a hit
            for (var i = 0; i < terms.Length; i++)
            {
                if (x.tf[i] + x.hb[i] == 0) continue;
                m++;
                double w = 0;
                // Metadata weight runs from 2.5 for one hit to 4.0 for four or more.
                if (x.tf[i] > 0) w += 2.0 + 0.5 * Math.Min(x.tf[i], 4);                // repetitions count only up to a point
                // The label with its spaces removed is compared as plain substring, so a title
                // "Budget Plan" matches the term "budgetplan".
                if (title.Contains(terms[i])) w += 2.0;                               // the name says it straight out
                // Example: 3 body hits with lenNorm 1.2 give 6.6 / 4.2 ≈ 1.57. The value
                // approaches 2.2 but never reaches it, however many hits there are.
                if (x.hb[i] > 0) w += x.hb[i] * 2.2 / (x.hb[i] + lenNorm);             // BM25-ish: more hits help, but not above a short exact hit
                s += idf[i] * w;
            }
            // Topics, memories and folders are raised over plain files and work nodes.
            var boost = x.n.Type switch { "topic" => 1.5, "memory" => 1.3, "root" or "folder" => 1.2, _ => 1.0 };
            s *= boost;
            // Today adds up to 15%, one year ago about 5.5% (0.15 × e^-1). A missing or unparsable
            // date adds nothing.
            if (DateTime.TryParse(x.n.Mtime, out var mt))                       // newer wins ties
                s *= 1.0 + 0.15 * Math.Exp(-Math.Max(0, (DateTime.Now - mt).TotalDays) / 365.0);
            score.Add((x.n, s, m, x.hb));
        }
        // rows is non-empty here, so Max has a value; only rows matching this many terms go on.
        var best = score.Max(x => x.m);
        matched = best;
        var shown = new List<(KmNode n, double s, int m, int[] hb)>();
        // Copies are grouped by DupKey, each group ranked by its best score, and the top 80 groups
        // kept.
        foreach (var g in score.Where(s => s.m == best).GroupBy(s => DupKey(s.n))
            .Select(g => (s: g.Max(x => x.s), l: g.ToList())).OrderByDescending(g => g.s).Take(80))
        {
            // the copy whose body shows the most search words represents the group
            var r = g.l.OrderByDescending(x => BodyHits(x.hb)).ThenByDescending(x => x.hb.Sum()).ThenByDescending(x => x.s).First();
            // The other copies, best-scoring first, are kept so the row can offer them as
            // alternates.
            also[r.n.Id] = g.l.Where(k => k.n.Id != r.n.Id).OrderByDescending(k => k.s).Select(k => k.n.Id).ToList();
            // The group's best score is kept even when another copy was chosen to represent it.
            shown.Add((r.n, g.s, r.m, r.hb));
        }
        return shown.AsParallel().AsOrdered().Select(x => // teaser extraction is the main cost
        {
            // The body is only fetched when some term hit it; RawBody reads through the text cache
            // for files.
            var raw = x.hb.Any(c => c > 0) ? RawBody(x.n) : "";
            var teaser = "";
            if (raw.Length > 150000) raw = raw[..150000];
            var lower = raw.ToLowerInvariant();
            var at = -1; var most = -1;
            // Rarer terms go first. For each of a term's first 30 matches, a 300-character window
            // starting 120 characters earlier is scored by how many terms it contains. The first
            // window with the highest count wins, since later ties do not replace it.
            foreach (var k in Enumerable.Range(0, terms.Length).Where(k => x.hb[k] > 0).OrderByDescending(k => idf[k]))
            {
                foreach (Match m in (rx[k] ?? spaced[k]).Matches(lower).Take(30))
                {
                    var start = Math.Max(0, m.Index - 120);
                    var win = lower.Substring(start, Math.Min(lower.Length - start, 300));
                    var hits = Enumerable.Range(0, terms.Length).Count(j => (rx[j] ?? spaced[j]).IsMatch(win));
                    if (hits > most) { most = hits; at = m.Index; }
                }
            }
            if (at >= 0)
            {
                // The position found in the lowercased copy is used to cut raw. The teaser starts
                // 40 characters before the match, runs up to 150 characters, and has its
                // whitespace collapsed.
                var s = Math.Max(0, at - 40);
                teaser = Regex.Replace(raw.Substring(s, Math.Min(150, raw.Length - s)), @"\s+", " ").Trim();
            }
            return new Hit(x.n.Id, x.s, teaser) { Also = also[x.n.Id].ToArray(), Key = DupKey(x.n), Body = BodyHits(x.hb) };
        }).ToList();
    }

    /// <summary>
    /// Appended to a file's metadata, so Korean or English words for a file kind find files of that
    /// extension even when the name lacks them.
    /// </summary>
    static string KindWords(KmNode n) => n.Type != "file" ? "" : Path.GetExtension(n.Path).ToLowerInvariant() switch
        { ".xlsx" or ".xls" or ".csv" => " 엑셀 엑셀파일 excel 표", ".hwpx" or ".hwp" => " 한글 한글파일 hwp", ".pdf" => " pdf 피디에프",
          ".pptx" or ".ppt" => " 파워포인트 ppt 발표자료", ".docx" or ".doc" => " 워드 word", _ => "" };

    /// <summary>
    /// Turns an amount term into a pattern that also matches its other spellings. Example:
    /// "5,000만원" gives 50,000,000, matched as "50,000,000", "50000000", "5,000만원", "5000 만" and
    /// "50,000천원". It has no 억 form because the amount is not a whole multiple of 100,000,000.
    /// </summary>
    internal static Regex? MoneyRx(string t)
    {
        var m = Regex.Match(t, @"^(\d{1,3}(?:,\d{3})+|\d+)(억|만|천)?(원)?$");
        if (!m.Success) return null;
        var digits = m.Groups[1].Value.Replace(",", "");
        // Plain numbers of fewer than five digits with no unit, such as "1234", return null and
        // are searched as ordinary text.
        if (m.Groups[2].Length == 0 && m.Groups[3].Length == 0 && digits.Length < 5) return null;   // short plain numbers are left alone
        // Digit strings too long for a long return null.
        if (!long.TryParse(digits, out var whole)) return null;
        whole *= m.Groups[2].Value switch { "억" => 100000000L, "만" => 10000L, "천" => 1000L, _ => 1L };
        // Amounts under 1000, such as "5원", are left to ordinary matching.
        if (whole < 1000) return null;
        string Grp(long x) => x.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        var alt = new List<string> { Regex.Escape(Grp(whole)), whole.ToString() };      // the same amount in other spellings
        if (whole % 10000 == 0) { alt.Add(Regex.Escape(Grp(whole / 10000)) + @"\s?만\s?원?"); alt.Add((whole / 10000) + @"\s?만\s?원?"); }
        if (whole % 100000000 == 0) alt.Add((whole / 100000000) + @"\s?억\s?원?");
        if (whole % 1000 == 0) alt.Add("(?:" + Regex.Escape(Grp(whole / 1000)) + "|" + (whole / 1000) + @")\s?천\s?원");
        // The lookarounds forbid a digit, comma or period before and a digit after, so
        // "50,000,000" is not found inside "150,000,000".
        return new Regex(@"(?<![\d,.])(?:" + string.Join("|", alt) + @")(?![\d])");
    }

    /// Prints and copies of the same file fold into one answer. Same file name with another extension and trailing ``-Copy`` stripped.
    static string DupKey(KmNode n)
    {
        // Only files fold; every other node keeps its own id and stays a group of one.
        if (n.Type != "file") return n.Id;
        var stem = Path.GetFileNameWithoutExtension(n.Path).ToLowerInvariant();
        // Suffixes are stripped repeatedly until nothing changes. Example: "report (1) - copy"
        // becomes "report (1)" and then "report". The extension and folder are ignored, so
        // report.pdf and report.docx anywhere fold into one key.
        for (var old = ""; old != stem; )
        {
            old = stem;
            stem = Regex.Replace(stem, @"(\s*-\s*복사본|\s*-\s*copy|\s*copy|\s*\(\d+\)|\s*\(미리보기\))$", "");
        }
        return "d:" + Regex.Replace(stem, @"\s+", "");
    }

    // ---------- Ask in their own words: small Claude call for search phrasings ----------
    public static async Task<string[]> AiQueries(KmMap map, string ask)
    {
        // Current topic labels go into the prompt as hints; the call uses the "haiku" model with a
        // 90 s timeout.
        var tops = string.Join(", ", map.Nodes.Where(n => n.Type == "topic").Select(n => n.Label));
        var txt = await ClaudeOnce.Run(
            "사용자가 자기 PC 자료(문서·폴더·지난 Claude 작업 기록·메모)에서 무언가를 찾으려고 말로 적었다.\r\n" +
            "이 검색기는 '낱말 검색'이다: 띄어쓰기로 나뉜 낱말이 '모두' 들어 있는 것을 찾는다(띄어쓰기 차이는 무시).\r\n" +
            "그러니 검색어 묶음을 6~10개 만들어라.\r\n" +
            "- 묶음 하나는 1~2 낱말(많아야 3). 낱말이 많을수록 못 찾는다.\r\n" +
            "- 핵심 낱말, 동의어, 한글·영문 표기(인공지능/AI), 약어(행정안전부/행안부), 파일 이름에 쓸 법한 말을 섞어라.\r\n" +
            "- '자료, 파일, 문서, 관련, 내용, 찾기, 어디' 같은 흔한 말 하나만으로 된 묶음은 금지. 날짜 말(작년 등)은 빼라.\r\n" +
            "이 PC 의 주제들(참고): " + tops + "\r\n" +
            "JSON 한 줄만 답하라: {\"queries\":[\"...\",\"...\"]}\r\n" +
            "사용자 말: " + ask, "haiku", 90, Dir);
        // A reply without braces, with malformed JSON or without "queries" throws to the caller.
        using var doc = JsonDocument.Parse(JsonPart(txt));
        // Queries are trimmed, empty ones dropped, and duplicates removed; at most 12 are
        // returned.
        var qs = doc.RootElement.GetProperty("queries").EnumerateArray()
            .Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0).Distinct().Take(12).ToArray();
        if (qs.Length == 0) throw new Exception("검색어를 못 만들었어요");
        return qs;
    }
    // Korean particles and endings stripped from the end of a word.
    private static readonly string[] AskTails = { "하면서", "면서", "하며", "이었더라", "였더라", "했더라", "더라", "었지", "았지", "했지", "였지", "인지", "는지", "까지", "부터", "처럼", "보다", "에서는", "에서", "으로는", "으로", "에게", "한테", "이랑", "하고", "이나", "에는", "은", "는", "이", "가", "을", "를", "에", "로", "의", "도", "만", "랑", "와", "과" };

    /// Splits the queries into those whose every word occurs somewhere in the data, and the rest.
    public static (string[], string[]) InVocab(KmMap map, IEnumerable<string> qs, HashSet<string>? scope)
    {
        // seen memoizes WordExists per lowercased word across all queries, since each check scans
        // the whole map.
        var yes = new List<string>(); var no = new List<string>(); var seen = new Dictionary<string, bool>();
        foreach (var q in qs)
        {
            // A query with no words goes to the "no" list.
            var w = q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            (w.Length > 0 && w.All(word => seen.TryGetValue(word, out var b) ? b : seen[word] = WordExists(map, word, scope)) ? yes : no).Add(q);
        }
        return (yes.ToArray(), no.ToArray());
    }
    /// <summary>
    /// Uses the same matching rules as Search's term counting (money pattern, whole-word short
    /// ASCII, else loose) over metadata and body text, honoring scope. The parallel Any can stop at
    /// the first hit.
    /// </summary>
    static bool WordExists(KmMap map, string w, HashSet<string>? scope)
    {
        var idx = IndexForSearch(map);
        var rx = MoneyRx(w) ?? (Regex.IsMatch(w, @"^[a-z0-9]{1,3}$") ? new Regex(@"(?<![a-z0-9])" + Regex.Escape(w) + @"(?![a-z0-9])") : null);
        bool hit(string s) => s.Length > 0 && (rx == null ? CountLoose(s, w) > 0 : rx.IsMatch(s));
        return Enumerable.Concat(map.Nodes, map.Docs).AsParallel().Any(n =>
        {
            if (scope != null && !scope.Contains(n.Id) && (n.Parent.Length <= 0 || !scope.Contains(n.Parent))) return false;
            if (hit(Norm(n.Label + " " + n.Desc + " " + string.Join(" ", n.Asks) + " " + n.Path + KindWords(n), 4000))) return true;
            return idx.TryGetValue(n.Id, out var e) && hit(e.Low);
        });
    }

    /// Which indexed files cannot be searched because no text was found: scanned paper, images only.
    public static (int total, List<HealthItem> items) Health(KmMap map)
    {
        // Candidates are files with an extractable extension, excluding HTML. A candidate is
        // listed when under 30 characters were indexed and the file still exists with at least
        // 6000 bytes. Results are largest first, and total is the candidate count.
        var idx = IndexForSearch(map);
        var all = Enumerable.Concat(map.Nodes, map.Docs).Where(n => n.Type == "file" && HasBody(n.Path)
            && !n.Path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && !n.Path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase)).ToList();
        var items = new List<HealthItem>();
        foreach (var n in all)
        {
            // The index stores only non-empty texts, so a file with nothing extracted counts as 0
            // characters.
            var chars = idx.TryGetValue(n.Id, out var e) ? e.Low.Length : 0;
            if (chars >= 30) continue;                         // some text has been found
            long size; try { var info = new FileInfo(n.Path); if (!info.Exists) continue; size = info.Length; } catch { continue; }
            if (size < 6000) continue;                         // nearly empty files tell the user nothing
            items.Add(new HealthItem(n.Id, n.Label, n.Path, Path.GetExtension(n.Path).ToLowerInvariant(), chars, size));
        }
        return (all.Count, items.OrderByDescending(x => x.Size).ToList());
    }
    public sealed record HealthItem(string Id, string Label, string Path, string Ext, int Chars, long Size);

    public static async Task<List<(string id, string why)>> AiPick(KmMap map, string ask, List<Hit> cands)
    {
        // Drawn nodes come before searchable-only docs, so a drawn node wins if an id occurs in
        // both.
        var byId = Enumerable.Concat(map.Nodes, map.Docs)
          .GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
        // Candidates missing from this map are dropped before the first 40 are numbered.
        var list = cands.Where(h => byId.ContainsKey(h.Id)).Take(40).ToList();
        var tn = new Dictionary<string, string> { ["topic"] = "주제", ["root"] = "자료 폴더", ["folder"] = "폴더",
            ["file"] = "문서", ["work"] = "Claude 작업", ["memory"] = "Claude 기억" };
        var sb = new StringBuilder();
        for (var i = 0; i < list.Count; i++)
        {
            var n = byId[list[i].Id];
            // Each candidate is one line "[i] kind · label · date · path · description". It ends
            // with the teaser, or for files without one, a note that only the name or path
            // matched.
            sb.Append('[').Append(i).Append("] ").Append(tn.GetValueOrDefault(n.Type, n.Type)).Append(" · ").Append(Clip(n.Label, 80))
              .Append(n.Mtime.Length > 0 ? " · " + n.Mtime : "")
              .Append(" · 경로: ").Append(Clip(n.Path, 110)).Append(" · 설명: ").Append(Clip(n.Desc, 140))
              .Append(list[i].Snip.Length > 0 ? " · 본문: " + Clip(list[i].Snip, 160) : n.Type == "file" ? " · 본문: (검색 낱말 없음 — 이름·경로만 맞음)" : "").Append('\n');
        }
        // Uses the "sonnet" model with a 120 s timeout; the reply must hold a "picks" array.
        var txt = await ClaudeOnce.Run($"사용자가 자기 PC 자료에서 찾는 것: {ask}\r\n" +
            "아래 후보(번호) 가운데 이 말에 실제로 맞는 것만 골라, 가장 맞는 것부터 최대 10개.\r\n" +
            "사용자가 금액·숫자·특정 내용을 말했으면 본문에 그 내용이 실제로 보이는 후보를 앞에 두고, 본문에 검색 낱말이 없는 문서는 뒤로.\r\n" +
            "이유(why)는 한국어로 아주 짧게(20자 안) — 무엇이 맞는지. 맞는 게 하나도 없으면 빈 배열.\r\n" +
            "JSON 한 줄만 답하라: {\"picks\":[{\"n\":0,\"why\":\"...\"}]}\r\n\r\n후보:\r\n" + sb, "sonnet", 120, Dir);
        using var doc = JsonDocument.Parse(JsonPart(txt));
        var res = new List<(string, string)>();
        foreach (var p in doc.RootElement.GetProperty("picks").EnumerateArray())
        {
            // A missing or non-integer n becomes -1. Out-of-range numbers and repeated picks are
            // skipped, and the reply's order is kept.
            var i = p.TryGetProperty("n", out var v) && v.TryGetInt32(out var n) ? n : -1;
            if (i < 0 || i >= list.Count || res.Any(r => r.Item1 == list[i].Id)) continue;
            res.Add((list[i].Id, p.TryGetProperty("why", out var w) ? w.GetString() ?? "" : ""));
        }
        return res;
    }
    // ---------- Feedback: once this is the user's choice, this one wins from now on ----------
    public sealed class KmFeedback { public string Q = ""; public string Id = ""; public int V; public string At = ""; }
    /// <summary>
    /// Guards _fb and the feedback file.
    /// </summary>
    static readonly object _fbGate = new();
    /// Counts matches of t in s; spaces in s may break up a match.
    static int CountLoose(string s, string t)
    {
        int hits = 0, from = 0;
        char first = t[0];
        while ((from = s.IndexOf(first, from)) >= 0)
        {
            int p = from, j = 0;
            while (p < s.Length && j < t.Length)
            {
                if (s[p] == t[j]) { p++; j++; continue; }
                if (s[p] == ' ' && j > 0) { p++; continue; }   // words broken across spaces
                break;
            }
            if (j == t.Length)
            {
                if (++hits >= 200) break;
                // Matches do not overlap: the next search starts where this one ended.
                from = p;                                       // next look starts after this match
            }
            else from++;
        }
        return hits;
    }
    // Liked answers first, disliked ones last
    public static List<Hit> ApplyFeedback(KmMap map, string q, List<Hit> hits)
    {
        // Net vote per id over all stored queries similar to q.
        var fb = FeedbackFor(q);
        if (fb.Count == 0) return hits;
        var ids = Enumerable.Concat(map.Nodes, map.Docs).Select(n => n.Id).ToHashSet();
        // Liked ids that still exist in the map, in the order their first similar vote was met.
        var use = fb.Where(kv => kv.Value > 0 && ids.Contains(kv.Key)).Select(kv => kv.Key).ToList();
        var ranked = new List<Hit>();
        foreach (var id in use)
        {
            var h = hits.FirstOrDefault(x => x.Id == id);
            // A liked item the search missed is still put first, with score 0 and no teaser.
            ranked.Add(h is null ? new Hit(id, 0, "") { Fb = 1 } : h with { Fb = 1 });
        }
        // Net zero counts as neutral: these keep their original order.
        ranked.AddRange(hits.Where(h => !use.Contains(h.Id) && fb.GetValueOrDefault(h.Id) >= 0));
        ranked.AddRange(hits.Where(h => fb.GetValueOrDefault(h.Id) < 0).Select(h => h with { Fb = -1 }));
        return ranked;
    }
    internal static int BodyHits(int[] hb) => hb.Count(c => c > 0);
    /// <summary>
    /// Loaded from disk once and then kept in _fb. Monitor locks are re-entrant, so calling this
    /// inside AddFeedback's lock does not deadlock.
    /// </summary>
    static List<KmFeedback> AllFeedback() { lock (_fbGate) return _fb ??= Load<List<KmFeedback>>("feedback.json"); }
    static List<KmFeedback>? _fb;
    public static void AddFeedback(string q, string id, int v)
    {
        lock (_fbGate)
        {
            // The key is the query's sorted content words, so a new vote replaces an earlier vote
            // for the same id under the same key. v = 0 only removes.
            var all = AllFeedback(); var key = string.Join(' ', FbWords(q));
            all.RemoveAll(f => f.Id == id && string.Join(' ', FbWords(f.Q)) == key);
            if (v != 0) all.Add(new KmFeedback { Q = q, Id = id, V = Math.Sign(v), At = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
            // Keeps the newest 2000 votes by dropping the oldest from the front.
            if (all.Count > 2000) all.RemoveRange(0, all.Count - 2000);
            Save("feedback.json", all);
        }
    }
    /// Key = content words only, sorted.
    static string[] FbWords(string q)
    {
        // When every word is a stop word, the raw lowercased words are used instead. Sorting makes
        // the word order irrelevant.
        var w = AskWords(q);
        return (w.Length > 0 ? w : q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }
    /// A question counts as the same one when its key words are mostly the same.
    static bool FbSimilar(string[] a, string[] b)
    {
        // Example: {budget, plan, excel} and {budget, plan} share 2 words, and 2 × 2 > 3, so they
        // are similar. A single word shared between a one-word and a two-word query gives 2 > 2,
        // false, and the second test needs at least two words.
        if (a.Length == 0 || b.Length == 0) return false;
        var inter = a.Count(x => b.Contains(x));
        return inter * 2 > Math.Max(a.Length, b.Length) || (inter > 0 && inter == Math.Min(a.Length, b.Length) && Math.Min(a.Length, b.Length) >= 2);
    }
    public static Dictionary<string, int> FeedbackFor(string q)
    {
        var qw = FbWords(q); var d = new Dictionary<string, int>();
        List<KmFeedback> snapshot;
        // A copy is scanned outside the lock, so a concurrent AddFeedback is not blocked by the
        // comparison loop.
        lock (_fbGate) snapshot = AllFeedback().ToList();
        foreach (var f in snapshot)
            if (FbSimilar(qw, FbWords(f.Q))) d[f.Id] = d.GetValueOrDefault(f.Id) + f.V;
        return d;
    }

    /// Files whose text can be extracted.
    public static bool HasBody(string path)
    {
        return BodyExt.Contains(Path.GetExtension(path));
    }
    /// <summary>
    /// Extensions with a text extractor in Extract; the index, Health and WarmTexts all go by this
    /// set.
    /// </summary>
    static readonly HashSet<string> BodyExt = new(StringComparer.OrdinalIgnoreCase) { ".md",".txt",".csv",".hwpx",".docx",".pptx",".xlsx",".html",".htm",".pdf" };

    /// <summary>
    /// Also written into the index file header, so a different value makes LoadIndexFile discard
    /// the whole file.
    /// </summary>
    const int IndexChars = 80000;            // characters of each body kept in the index

    // ---------- Body text index ----------
    static Dictionary<string, BodyEntry> _idx = new();
    /// <summary>
    /// Stamp is path|UTC ticks|length (plus XlsxVer for spreadsheets); Low is the normalized body
    /// up to IndexChars characters.
    /// </summary>
    public sealed record BodyEntry(string Stamp, string Low);
    /// <summary>
    /// _idxGate guards _idx and _idxMap; _idxFileGate only serializes writes of body-index.gz.
    /// </summary>
    static readonly object _idxGate = new(), _idxFileGate = new();
    /// <summary>
    /// Builds the index and saves it to disk, then frees the memory unless HoldIndex is set. The
    /// next search then reloads the file and reuses every entry whose stamp still matches.
    /// </summary>
    private static void PrebuildIndex(KmMap map)
    {
        lock (_idxGate)
        {
            BodyIndex(map);
            if (!HoldIndex) { _idx = new(); _idxMap = null; }
        }
    }
    /// While set, the index stays in memory after a prebuild.
    public static volatile bool HoldIndex;
    /// <summary>
    /// The map instance _idx was built for, compared by reference, so any new KmMap object triggers
    /// a pass that reuses unchanged entries.
    /// </summary>
    static KmMap? _idxMap;
    /// <summary>
    /// A call made while a warm-up thread is still running returns at once without doing anything.
    /// </summary>
    public static void WarmTexts(KmMap map)
    {
        if (Interlocked.Exchange(ref _warming, 1) == 1) return;
        // Distinct paths, so a file that is both drawn and listed elsewhere is extracted once.
        var paths = Enumerable.Concat(map.Nodes, map.Docs)
            .Where(n => n.Type == "file" && HasBody(n.Path)).Select(n => n.Path).Distinct().ToList();
        // A background thread at below-normal priority, so it does not keep the process alive at
        // exit.
        new Thread(() =>
        {
            try
            {
                // Each DocText call extracts the text when the cached stamp does not match, and
                // stores it in TextPack.
                foreach (var f in paths) DocText(f);
                // the old per-file text folder is no longer needed once everything is in the pack
                try { var old = Path.Combine(Dir, "text"); if (Directory.Exists(old)) Directory.Delete(old, true); } catch { }
                // Passes the lowercased paths, the same form DocText uses as keys.
                TextPack.Compact(paths.Select(x => x.ToLowerInvariant()).ToHashSet());
                // Runs after the texts are cached, so building the index mostly reads from
                // TextPack.
                PrebuildIndex(map);
            }
            catch { }
            finally { Interlocked.Exchange(ref _warming, 0); }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
    }
    /// <summary>
    /// 1 while a warm-up thread runs; set and cleared with Interlocked.
    /// </summary>
    static int _warming;
    /// <summary>
    /// Under _idxGate the index is returned as-is for the same map instance. Otherwise each node's
    /// body source is stamped, unchanged entries are reused, and the rest are extracted with 4
    /// workers. Nodes without a source or with empty text get no entry, and progress is reported
    /// every 32 nodes and once at the end.
    /// </summary>
    public static Dictionary<string, BodyEntry> BodyIndex(KmMap map, Action<int, int>? progress = null)
    {
        lock (_idxGate)
        {
            if (ReferenceEquals(_idxMap, map)) return _idx;
            // unchanged files are taken over from memory or from body-index.gz
            var old = _idx.Count > 0 ? _idx : LoadIndexFile();
            var reused = 0;
            var done = 0;
            var all = Enumerable.Concat(map.Nodes, map.Docs).ToList();
            var fresh = new System.Collections.Concurrent.ConcurrentDictionary<string, BodyEntry>();
            all.AsParallel().WithDegreeOfParallelism(4).ForAll(n =>
            {
                var d = Interlocked.Increment(ref done);
                if (progress != null && (d & 31) == 0) progress(d, all.Count);
                var path = BodySource(n);
                if (path.Length == 0) return;
                string stamp;
                // A file that can no longer be stat'ed gets no entry. Changing XlsxVer alters
                // every spreadsheet stamp, forcing those files to be extracted again.
                try { var fi = new FileInfo(path); stamp = path + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + ExtVer(path); }
                catch { return; }
                if (old.TryGetValue(n.Id, out var prev) && prev.Stamp == stamp)
                {
                    fresh[n.Id] = prev; Interlocked.Increment(ref reused); return;
                }
                var low = Norm(RawBody(n), IndexChars);
                if (low.Length > 0) fresh[n.Id] = new BodyEntry(stamp, low);
            });
            progress?.Invoke(all.Count, all.Count);
            _idx = new Dictionary<string, BodyEntry>(fresh); _idxMap = map;
            // write the file only when something changed
            if (reused != fresh.Count || old.Count != fresh.Count) SaveIndexFile(_idx);
            return _idx;
        }
    }
    static string IndexFile => Path.Combine(Dir, "body-index.gz");
    const int IndexFileVer = 2;
    /// <summary>
    /// File layout: int version, int IndexChars, int count, then count triples of length-prefixed
    /// UTF-8 strings (id, stamp, text). Any read error clears what was read, so a half-read file
    /// counts as empty.
    /// </summary>
    static Dictionary<string, BodyEntry> LoadIndexFile()
    {
        var d = new Dictionary<string, BodyEntry>();
        try
        {
            if (!File.Exists(IndexFile)) return d;
            using var fs = new FileStream(IndexFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            using var br = new BinaryReader(new BufferedStream(gz, 1 << 16), Encoding.UTF8);
            if (br.ReadInt32() != IndexFileVer || br.ReadInt32() != IndexChars) return d;   // 버전·창이 다르면 전부 새로
            var n = br.ReadInt32();
            for (var i = 0; i < n; i++)
            {
                var id = br.ReadString(); var stamp = br.ReadString(); var low = br.ReadString();
                d[id] = new BodyEntry(stamp, low);
            }
        }
        catch { d.Clear(); }
        return d;
    }
    /// <summary>
    /// Writes a .tmp file and moves it over the index. On any error the .tmp is deleted and the
    /// previous file stays.
    /// </summary>
    static void SaveIndexFile(Dictionary<string, BodyEntry> idx)
    {
        lock (_idxFileGate)
        {
            var tmp = IndexFile + ".tmp";
            try
            {
                // The writers are closed before the move so the gzip trailer reaches the file.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                using (var bw = new BinaryWriter(gz, Encoding.UTF8))
                {
                    bw.Write(IndexFileVer); bw.Write(IndexChars); bw.Write(idx.Count);
                    foreach (var (id, e) in idx) { bw.Write(id); bw.Write(e.Stamp); bw.Write(e.Low); }
                }
                File.Move(tmp, IndexFile, true);
            }
            catch { try { File.Delete(tmp); } catch { } }
        }
    }
    /// While another thread is building the index, search uses the one it already has.
    static Dictionary<string, BodyEntry> IndexForSearch(KmMap map)
    {
        // _idx is read once so the count check and the return use the same dictionary.
        var cached = _idx;
        // For the same map, or with nothing in memory, this waits for BodyIndex, which may be a
        // full build.
        if (ReferenceEquals(_idxMap, map) || cached.Count == 0) return BodyIndex(map);
        // If another thread holds the lock, the stale index for an earlier map is used instead of
        // waiting.
        if (!Monitor.TryEnter(_idxGate)) return cached;
        // The lock is re-entrant, so BodyIndex's own lock on _idxGate succeeds here.
        try { return BodyIndex(map); } finally { Monitor.Exit(_idxGate); }
    }
    public static void ReleaseIndex() { lock (_idxGate) { _idx = new(); _idxMap = null; } }
    public static void MaybeReleaseIndex() { if (!HoldIndex) ReleaseIndex(); }

    /// <summary>
    /// Memories index their own file and files themselves when extractable. Roots and folders use
    /// the README found at build time or, failing that, the first ReadmeNames file now. Work and
    /// topic nodes have no body.
    /// </summary>
    static string BodySource(KmNode n)
    {
        if (n.Type == "memory") return n.Path;
        if (n.Type == "file") return HasBody(n.Path) ? n.Path : "";
        if (_readmes.TryGetValue(n.Id, out var rm)) return rm;
        if (n.Type is "root" or "folder") foreach (var nm in ReadmeNames)
        {
            var f = Path.Combine(n.Path, nm); if (File.Exists(f)) return f;
        }
        return "";
    }
    /// <summary>
    /// Memory text is read up to 60000 characters without front matter; files go through the
    /// DocText cache; READMEs are read up to IndexChars.
    /// </summary>
    static string RawBody(KmNode n)
    {
        var path = BodySource(n);
        if (path.Length == 0) return "";
        if (n.Type == "memory") return StripFrontmatter(ReadHead(path, 60000));
        if (n.Type == "file") return DocText(path);
        return ReadHead(path, IndexChars);
    }

    /// Lower case, runs of whitespace as one space.
    static string Norm(string s, int max)
    {
        var sb = new StringBuilder(Math.Min(s.Length, max));
        bool gap = false;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch)) { gap = sb.Length > 0; continue; }
            if (gap) { sb.Append(' '); gap = false; }
            sb.Append(char.ToLowerInvariant(ch));
            if (sb.Length >= max) break;
        }
        return sb.ToString();
    }

    // ---------- What the user said in their own words → search words, then a local search ----------
    static readonly HashSet<string> AskStop = new(StringComparer.OrdinalIgnoreCase)
    {
        "예전에","전에","옛날에","작년에","올해","요즘","최근에","최근","그때","언제",
        "어디","어디에","어디다","어디있지","어딨지","뭐","뭐지","뭐였지","무슨","어떤","그","이","저","그거","이거","저거","거","것","거기",
        "좀","같은","관련","관련된","관한","대한","대해",
        "자료","파일","문서","내용","정리","정리한","찾아","찾아줘","찾기","보여줘","있는","있던","했던","하던","된","한","하는","해서",
        "나","내가","제가","우리","우리집","집에","집에서","회사","회사에서","거기서",
        "때","할때","나갈","나갈때","적어놨더라","적어둔","적어놓은","써놓은","써둔","해놓은","만든","만들었던","바꾼","바꿨던",
        "모은","모아둔","모아놓은","준비","받은","보낸","쓴","썼던",
    };

    /// <summary>
    /// Splits on whitespace and punctuation and drops stop words. It strips the first matching
    /// ending in AskTails order when at least two characters remain, then checks the stop list
    /// again. Single characters other than ASCII letters or digits are dropped, and duplicates
    /// removed. Example: "회의록에서" loses "에서" and gives "회의록". At most 8 words are kept.
    /// </summary>
    public static string[] AskWords(string ask)
    {
        var words = new List<string>();
        foreach (var raw in Regex.Split(ask.ToLowerInvariant(), @"[\s,.?!·~""'()\[\]]+"))
        {
            var w = raw.Trim(); if (w.Length == 0 || AskStop.Contains(w)) continue;
            foreach (var tail in AskTails)
                if (w.Length - tail.Length >= 2 && w.EndsWith(tail, StringComparison.Ordinal)) { w = w[..^tail.Length]; break; }
            if (AskStop.Contains(w)) continue;
            if (w.Length < 2 && !Regex.IsMatch(w, @"^[a-z0-9]+$")) continue;
            if (!words.Contains(w)) words.Add(w);
        }
        return words.Take(8).ToArray();
    }

    /// All words together first, then each word on its own.
    public static List<Hit> NaturalCandidates(KmMap map, string[] words, HashSet<string>? scope)
        => MultiSearch(map, words.Length <= 1 ? words : words.Prepend(string.Join(' ', words)), scope);

    /// Runs several searches and merges them: each search's scores are scaled to its best hit, partial matches count less.
    public static List<Hit> MultiSearch(KmMap map, IEnumerable<string> queries, HashSet<string>? scope)
    {
        // Keyed by DupKey (or id), so copies of one file found by different queries add up into
        // one row.
        var acc = new Dictionary<string, (double s, Dictionary<string, (int hits, Hit h)> variants)>();   // per folded key: summed score and its copies
        // Node id → type, with drawn nodes winning over searchable-only docs.
        var kindOf = Enumerable.Concat(map.Nodes, map.Docs).GroupBy(n => n.Id)
            .ToDictionary(g => g.Key, g => g.First().Type);
        var snips = new Dictionary<string, List<string>>();    // all teasers found per id
        var qs = queries.ToList();
        // Every distinct word of every query, used only to choose which collected teaser to show.
        var wordRx = qs.SelectMany(q => q.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                     .Distinct().Select(w => MoneyRx(w) ?? new Regex(string.Join(@"\s*", w.Select(c => Regex.Escape(c.ToString()))))).ToArray();
        foreach (var q in qs)
        {
            var r = Search(map, q, scope, out var m, out var tt);
            // Queries that found nothing add nothing to the merge.
            if (r.Count == 0 || m == 0) continue;
            // Example: all words found gives weight 1; 2 of 3 words gives 0.3 × 2 / 3 = 0.2.
            var w = m == tt ? 1.0 : 0.3 * m / tt;                       // all words found, or only some
            // Scores are scaled to each query's best hit, so a query with large raw scores does
            // not swamp the others; only its top 40 are merged.
            var max = r.Max(h => h.Score);
            foreach (var h in r.Take(40))
            {
                var part = w * h.Score / max;
                // a file found only by its name, not its text, counts half
                var nameOnly = h.Body == 0 && kindOf.GetValueOrDefault(h.Id) == "file";
                if (nameOnly) part *= 0.5;
                var key = h.Key.Length > 0 ? h.Key : h.Id;
                if (!acc.TryGetValue(key, out var a)) a = (0, new Dictionary<string, (int, Hit)>());
                // Body hits of the same copy add up across queries. The stored Hit is kept when it
                // has at least as many body hits and a teaser; otherwise the new one replaces it.
                a.variants[h.Id] = a.variants.TryGetValue(h.Id, out var e) ? (e.hits + h.Body, e.h.Body >= h.Body && e.h.Snip.Length > 0 ? e.h : h) : (h.Body, h);
                if (h.Snip.Length > 0) (snips.TryGetValue(h.Id, out var ss) ? ss : snips[h.Id] = new()).Add(h.Snip);
                // Folded copies are recorded with zero hits and no teaser, so they can still be
                // listed as alternates.
                foreach (var aid in h.Also) if (!a.variants.ContainsKey(aid)) a.variants[aid] = (0, h with { Snip = "", Also = Array.Empty<string>(), Body = 0 });
                acc[key] = (a.s + part, a.variants);
            }
        }
        // The 60 highest summed scores are kept. Each row is answered by the copy with the most
        // accumulated body hits, then the longest teaser.
        return acc.OrderByDescending(kv => kv.Value.s).Take(60).Select(kv =>
        {   // the copy with the most body hits answers; its teaser that shows the most search words
            var best = kv.Value.variants.OrderByDescending(p => p.Value.hits).ThenByDescending(p => p.Value.h.Snip.Length).First();
            // Among teasers collected for that copy, the one matching the most query words wins;
            // without any, the copy's own teaser is used.
            var snip = snips.TryGetValue(best.Key, out var ss)
                ? ss.OrderByDescending(sn => { var t = sn.ToLowerInvariant(); return wordRx.Count(rx => rx.IsMatch(t)); }).First() : best.Value.h.Snip;
            return new Hit(best.Key, kv.Value.s, snip) { Key = kv.Key, Body = best.Value.hits, Also = kv.Value.variants.Keys.Where(k => k != best.Key).ToArray() };
        }).ToList();
    }

    /// <summary>
    /// Same first-'{' to last-'}' extraction as in Classify, throwing when no braces are found.
    /// </summary>
    static string JsonPart(string o)
    {
        var lo = o.IndexOf('{'); var hi = o.LastIndexOf('}');
        if (lo < 0 || hi <= lo) throw new Exception("AI 답을 못 읽었어요");
        return o[lo..(hi + 1)];
    }
    /// First run: the folder that holds most of the Claude working folders, when two or more share it.
    static string? GuessProjectRoot()
    {
        // Uses a backslash separator, so paths are compared in Windows form.
        bool under(string n, string o) => n.Equals(o, StringComparison.OrdinalIgnoreCase) || n.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase);
        try
        {
            var home = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            var sess = Path.TrimEndingDirectorySeparator(Program.SessionBaseDir());
            var cwds = new List<string>();
            // Reads each project's newest log only for its working folder, which must still exist.
            foreach (var proj in Directory.EnumerateDirectories(ClaudeProjects))
            {
                try
                {
                    var newest = Directory.EnumerateFiles(proj, "*.jsonl").Select(f => new FileInfo(f))
                        .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                    if (newest == null) continue;
                    var asks = new List<string>(); var cwd = "";
                    ReadAsks(newest.FullName, asks, ref cwd);
                    if (cwd.Length > 0 && Directory.Exists(cwd)) cwds.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(cwd)));
                }
                catch { }
            }
            // count every parent folder, but not the session folders, the home folder or above, or the app's own folder
            var grow = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Each distinct working folder counts once for every ancestor below the drive root.
            // Example: C:\work\a and C:\work\b give C:\work a count of 2, and C:\ is never
            // counted.
            foreach (var c in cwds.Distinct(StringComparer.OrdinalIgnoreCase))
                for (var p = Path.GetDirectoryName(c); p != null && Path.GetDirectoryName(p) != null; p = Path.GetDirectoryName(p))
                {
                    // Folders under the session base, folders under the app's own folder, and the
                    // home folder with its ancestors are skipped.
                    if (under(p, sess) || under(home, p) || under(p, Program.LocalDir)) continue;
                    grow[p] = grow.GetValueOrDefault(p) + 1;
                }
            // With no folder counted twice, the default pair's null Key is returned. Example:
            // counts C:\work = 3 and C:\work\x = 2 pick C:\work, the most shared; only a tie goes
            // to the deeper path.
            return grow.Where(kv => kv.Value >= 2)     // shared by two or more; the deepest of the most shared
                .OrderByDescending(kv => kv.Value).ThenByDescending(kv => kv.Key.Length).FirstOrDefault().Key;
        }
        catch { return null; }
    }

    /// <summary>
    /// Appended to the stamps of .xlsx files in both the text cache and the index.
    /// </summary>
    public const string XlsxVer = "|x2";
    static string ExtVer(string path) => path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? XlsxVer : "";

    /// <summary>
    /// The cache key is the lowercased path and the stamp is UTC ticks|length (+XlsxVer). Old
    /// per-file cache text is reused before any new extraction, and the text is capped at 300000
    /// characters before storing. An exception returns "" and stores nothing, so the file is tried
    /// again on the next call.
    /// </summary>
    public static string DocText(string path)
    {
        try
        {
            var fi = new FileInfo(path); if (!fi.Exists) return "";
            var key = path.ToLowerInvariant();
            var stamp = fi.LastWriteTimeUtc.Ticks + "|" + fi.Length + ExtVer(path);
            if (TextPack.TryGet(key, stamp, out var cached)) return cached;   // 원본 파일을 다시 뜯지 않는다
            // text from the older per-file cache is taken over before extracting again
            var legacy = OldTextFile(path, stamp);
            var t = legacy ?? Extract(fi);
            if (t.Length > 300000) t = t[..300000];
            TextPack.Put(key, stamp, t);
            return t;
        }
        catch { return ""; }
    }

    /// A short look into one file, without the cache.
    public static string Peek(string path, int max = 1500)
    {
        try
        {
            var fi = new FileInfo(path);
            // Files over 50 MB are not opened here, and nothing is written to the cache.
            if (!fi.Exists || fi.Length > 50_000_000) return "";
            var t = Extract(fi);
            return t.Length > max ? t[..max] + "…" : t;
        }
        catch { return ""; }
    }

    /// The older cache: one text file per document under text/, first line the stamp.
    static string? OldTextFile(string path, string stamp)
    {
        try
        {
            var dir = Path.Combine(Dir, "text");
            if (!Directory.Exists(dir)) return null;
            // The file name is the hex SHA-1 of the lowercased path; the text is accepted only
            // when the first line equals the current stamp exactly.
            var key = System.Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())));
            var f = Path.Combine(dir, key + ".txt");
            if (!File.Exists(f)) return null;
            var all = File.ReadAllText(f); var nl = all.IndexOf('\n');
            return nl > 0 && all[..nl] == stamp ? all[(nl + 1)..] : null;
        }
        catch { return null; }
    }

    static string Extract(FileInfo fi)
    {
        // Tags become spaces before entities are decoded, and whitespace is then collapsed.
        static string Strip(string xml) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(xml, @"<[^>]+>", " ")), @"\s+", " ").Trim();
        switch (fi.Extension.ToLowerInvariant())
        {
            case ".md": case ".txt": case ".csv":
                // Text types are read up to 300000 characters through ReadHead, sharing its BOM
                // detection.
                return ReadHead(fi.FullName, 300000);
            case ".pdf":
                // Read with PdfPig, stopping after 300 pages or once 300000 characters are
                // collected.
                using (var pdf = UglyToad.PdfPig.PdfDocument.Open(fi.FullName))
                {
                    var sb = new StringBuilder(); int pages = 0;
                    foreach (var pg in pdf.GetPages())
                    {
                        sb.Append(pg.Text).Append('\n');
                        if (++pages >= 300) break;
                        if (sb.Length > 300000) break;
                    }
                    return Regex.Replace(sb.ToString(), @"[ \t]+", " ");   // keep line breaks
                }
            case ".hwpx":
                // hwpx, docx and pptx are zip packages; only their section, document or slide XML
                // parts are read.
                return Zip(n => n.StartsWith("Contents/section", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".xml"));
            case ".docx":
                return Zip(n => n.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase));
            case ".pptx":
                return Zip(n => n.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".xml"));
            case ".xlsx":
                return XlsxText(fi.FullName);
            case ".html": case ".htm":
                // drop scripts, styles and embedded base64 images
                var t = Regex.Replace(Regex.Replace(ReadHead(fi.FullName, 3_000_000), @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    @"data:[a-z/+.-]+;base64,[A-Za-z0-9+/=]+", " ");
                return Strip(t);
            default:
                return "";
        }

        // Matching entries are read in ordinal name order; entries over 20 MB uncompressed are
        // skipped, and reading stops past 300000 characters.
        string Zip(Func<string, bool> pick)
        {
            using var z = ZipFile.OpenRead(fi.FullName);
            var sb = new StringBuilder();
            foreach (var e in z.Entries.Where(e => pick(e.FullName)).OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                if (e.Length > 20_000_000) continue;
                using var sr = new StreamReader(e.Open(), Encoding.UTF8);
                sb.Append(Strip(sr.ReadToEnd())).Append('\n');
                if (sb.Length > 300_000) break;
            }
            return sb.ToString();
        }
    }

    /// xlsx = zip + XML: shared strings plus each sheet's cells, one line per row.
    static string XlsxText(string path)
    {
        using var z = ZipFile.OpenRead(path);
        // Cells of type "s" refer to this list by position, so every <si> must add exactly one
        // entry.
        var shared = new List<string>();
        var sharedPart = z.Entries.FirstOrDefault(e => e.FullName.Equals("xl/sharedStrings.xml", StringComparison.OrdinalIgnoreCase));
        if (sharedPart != null)
        {
            using var st = sharedPart.Open();
            using var rd = XmlReader.Create(st, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            // Collects <t> text inside each <si> and ignores phonetic <rPh> runs. An empty <si/>
            // adds "" so later positions stay aligned.
            StringBuilder? cur = null; var inT = false; var inRph = false;
            while (rd.Read())
            {
                if (rd.NodeType == XmlNodeType.Element)
                {
                    if (rd.LocalName == "si") { cur = new StringBuilder(); if (rd.IsEmptyElement) { shared.Add(""); cur = null; } }
                    else if (rd.LocalName == "rPh") inRph = !rd.IsEmptyElement;
                    else if (rd.LocalName == "t") inT = cur != null && !inRph && !rd.IsEmptyElement;
                }
                else if (rd.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace) { if (inT) cur!.Append(rd.Value); }
                else if (rd.NodeType == XmlNodeType.EndElement)
                {
                    if (rd.LocalName == "t") inT = false;
                    else if (rd.LocalName == "rPh") inRph = false;
                    else if (rd.LocalName == "si" && cur != null) { shared.Add(cur.ToString()); cur = null; }
                }
            }
        }

        var names = new List<string>();   // sheet names, in workbook order
        // Sheet names are read with a regex and entity-decoded; any failure leaves the list empty,
        // and sheets then get no header.
        try { var wb = z.GetEntry("xl/workbook.xml"); if (wb != null) { using var w = new StreamReader(wb.Open()); names = Regex.Matches(w.ReadToEnd(), @"<sheet\b[^>]*\bname=""([^""]*)""").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList(); } }
        catch { }

        // Sheet files are ordered by their number, so sheet2 precedes sheet10; the i-th of them is
        // labelled with the i-th name.
        var sheets = z.Entries.Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$", RegexOptions.IgnoreCase))
            .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value)).ToList();
        var sb = new StringBuilder();
        for (int sheetIx = 0; sheetIx < sheets.Count && sb.Length < 300000; sheetIx++)
        {
            // Sheets over 50 MB uncompressed are skipped entirely.
            var s = sheets[sheetIx]; if (s.Length > 50_000_000) continue;
            if (sheetIx < names.Count) sb.Append("[시트 ").Append(names[sheetIx]).Append("]\n");
            using var st = s.Open();
            using var rd = XmlReader.Create(st, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
            var row = new List<string>(); string t = ""; var txt = new StringBuilder(); var vbuf = new StringBuilder();
            var inV = false; var inIs = false; var inTr = false;
            while (rd.Read())
            {
                if (rd.NodeType == XmlNodeType.Element)
                {
                    switch (rd.LocalName)
                    {
                        case "row": row.Clear(); break;
                        // Each cell start resets its type and buffers, so values never leak from
                        // one cell into the next.
                        case "c": t = rd.GetAttribute("t") ?? ""; txt.Clear(); vbuf.Clear(); inV = inTr = inIs = false; break;
                        case "v": inV = !rd.IsEmptyElement; break;
                        case "is": inIs = !rd.IsEmptyElement; break;
                        case "t": inTr = inIs && !rd.IsEmptyElement; break;   // text of an inline string
                    }
                }
                else if (rd.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace)
                { if (inV) txt.Append(rd.Value); else if (inTr) vbuf.Append(rd.Value); }
                else if (rd.NodeType == XmlNodeType.EndElement)
                {
                    if (rd.LocalName == "v") inV = false;
                    else if (rd.LocalName == "t") inTr = false;
                    else if (rd.LocalName == "is") inIs = false;
                    else if (rd.LocalName == "c")
                    {
                        var v = txt.ToString();
                        // Booleans are dropped and shared indexes outside the list give "". Plain
                        // numbers go through CellNumber: 1234567 becomes "1234567 (1,234,567)" and
                        // 0.1 stays "0.1".
                        var cell = t switch
                        {
                            "s" => int.TryParse(v, out var ix) && ix >= 0 && ix < shared.Count ? shared[ix] : "",
                            "inlineStr" => vbuf.ToString(),
                            "str" or "e" => v,
                            "b" => "",
                            _ => CellNumber(v),
                        };
                        // Empty cells are skipped, so a row keeps only its non-empty values,
                        // without column positions.
                        var cell2 = cell.Trim(); if (cell2.Length > 0) row.Add(cell2);
                    }
                    else if (rd.LocalName == "row" && row.Count > 0)
                    {
                        sb.Append(string.Join(" | ", row)).Append('\n');
                        // This break ends only the current sheet; the loop condition then stops
                        // the remaining sheets.
                        if (sb.Length > 300000) break;
                    }
                }
            }
        }
        return sb.ToString();
    }

    /// Numbers as Excel stores them, written out without exponent; whole numbers from 1000 up also with digit grouping.
    internal static string CellNumber(string v) => string.IsNullOrEmpty(v) ? "" : double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
        ? d is > -1e15 and < 1e15 && Math.Abs(d) >= 1000 && d == Math.Floor(d) ? ((long)d).ToString() + " (" + ((long)d).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + ")"
          : d.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture) : v;

    /// <summary>
    /// Names starting with '.' or '$', or listed in SkipDirs, are hidden.
    /// </summary>
    static bool Hidden(string name) => name.StartsWith('.') || name.StartsWith('$') || SkipDirs.Contains(name);

    /// <summary>
    /// Works for both files and folders; "" when the date cannot be read.
    /// </summary>
    static string SafeDay(string p)
    {
        try { return Day(File.Exists(p) ? File.GetLastWriteTime(p) : Directory.GetLastWriteTime(p)); }
        catch { return ""; }
    }

    /// <summary>
    /// Whitespace is collapsed before measuring, so n counts visible characters; longer text is cut
    /// and ends with "…".
    /// </summary>
    internal static string Clip(string? s, int n)
    {
        s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
        return s.Length <= n ? s : s[..n] + "…";
    }

    /// <summary>
    /// An empty path is never under anything. Trailing separators on root are ignored, and a
    /// separator must follow it, so "C:\data2" is not under "C:\data".
    /// </summary>
    internal static bool IsUnder(string p, string root)
        => p.Length > 0 && (p.Equals(root, StringComparison.OrdinalIgnoreCase) || p.StartsWith(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// nodes maps id to node, edges holds unordered (a, b, why) keys, and edgeList keeps the edges
    /// in insertion order for output. docs counts drawn files, and extra holds searchable-only
    /// files.
    /// </summary>
    struct Graph { public Dictionary<string, KmNode> nodes; public HashSet<(string, string, string)> edges; public List<(string a, string b, string why)> edgeList; public int docs; public List<KmNode> extra; }
}
