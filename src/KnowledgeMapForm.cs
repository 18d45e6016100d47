/*
 * Runs a window that draws a knowledge map and searches it. On first show it loads the cached map,
 * or builds one on a worker thread, then lays the nodes out on nested rings and paints them on a
 * canvas you can pan and zoom, next to a result list and a preview. Slow KnowledgeMap calls run
 * through Task.Run, and their progress is posted back with Ui, so controls are only touched on the
 * UI thread. _busy lets only one build, search, classification or check run at a time, and _gen
 * drops searches that a newer one has overtaken. The selected id in _sel is shared by the map, the
 * list, the preview, voting and the open buttons.
 */
namespace memo_terminal;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// 지식 지도 창 (Pro) — 자료 폴더·지난 작업·Claude 기억을 주제로 엮어 그리고, 본문까지 찾는다.
/// 왼쪽은 직접 그리는 지도(주제·폴더·문서·작업·기억 노드와 연결선), 오른쪽은 검색 결과·미리보기.
/// 창이 떠 있는 동안은 본문 색인을 메모리에 잡아 두고(HoldIndex), 닫으면 놓는다.
/// </summary>
sealed class KnowledgeMapForm : Form
{
    readonly MainForm _main;
    readonly float _sc;
    /// <summary>
    /// Scales a 96-dpi design value to this window's DPI and rounds it to whole pixels. At 144 dpi
    /// _sc is 1.5, so S(28) gives 42. The float overload further down does not round.
    /// </summary>
    int S(int v) => (int)Math.Round(v * _sc);   // 96dpi 기준 디자인 값 → 실제 DPI

    static readonly Color Accent = Color.FromArgb(37, 99, 235);
    /// <summary>
    /// For each node type: the Korean label used in titles, the list and the legend, the fill
    /// colour, and the base dot radius that Rad scales with zoom. Unlisted types are drawn gray
    /// with radius 4, and Ko shows their raw type string.
    /// </summary>
    static readonly Dictionary<string, (string Ko, Color C, float R)> Kinds = new()
    {
        ["topic"] = ("주제", Color.FromArgb(234, 88, 12), 10f),
        ["root"] = ("자료 폴더", Color.FromArgb(37, 99, 235), 8f),
        ["folder"] = ("폴더", Color.FromArgb(96, 165, 250), 6f),
        ["file"] = ("문서", Color.FromArgb(148, 163, 184), 3.5f),
        ["work"] = ("Claude 작업", Color.FromArgb(22, 163, 74), 6f),
        ["memory"] = ("Claude 기억", Color.FromArgb(168, 85, 247), 4.5f),
    };
    static string Ko(string type) => Kinds.TryGetValue(type, out var k) ? k.Ko : type;

    KmMap? _map;
    /// <summary>
    /// Every node by id, with drawn map nodes and search-only docs together. ShowMap rebuilds it,
    /// so ids kept from an older map may be missing and are checked before use.
    /// </summary>
    Dictionary<string, KmNode> _byId = new();
    readonly Dictionary<string, PointF> _pos = new();          // 노드 id → 지도 위 자리(월드 좌표)
    string? _sel;                                               // 고른 노드 id
    string _q = "";                                             // 지금 결과의 검색어(좋아요·싫어요의 키)
    bool _qAi;
    /// <summary>
    /// Kept in the order the search returned. ShowHits reorders a copy by stored votes each time,
    /// so a vote shows up without searching again.
    /// </summary>
    List<KnowledgeMap.Hit> _raw = new();                        // 피드백 반영 전 결과
    Dictionary<string, string> _why = new();                    // AI 가 고른 이유
    HashSet<string> _lit = new();                               // 지도에 표시할 검색 결과
    /// <summary>
    /// Each RunSearch increments this and keeps its own copy. A search whose copy no longer matches
    /// when it resumes throws its result away.
    /// </summary>
    int _gen;                                                   // 늦게 끝난 옛 검색은 버림
    /// <summary>
    /// _userView turns true once the user drags or uses the wheel, which stops ShowMap from
    /// refitting. Double-clicking empty space clears it again.
    /// </summary>
    bool _busy, _userView;
    float _zoom = 1f, _cx, _cy;                                 // 보기: 배율과 화면 가운데의 월드 좌표
    /// <summary>
    /// Drag state: the press point, whether the move has passed the threshold, and the view centre
    /// at press time. Panning is worked out from the start of the drag, not by adding up each small
    /// move.
    /// </summary>
    Point _down; bool _drag; float _dcx, _dcy;
    string _baseStatus = "";

    readonly Control _canvas;
    readonly TextBox _search, _preview;
    readonly Button _find, _ai, _like, _dislike, _openDir, _openTab, _roots, _classify, _build, _health;
    readonly CheckBox _scope, _auto;
    readonly ListView _list;
    readonly Label _title, _status;
    readonly SplitContainer _split;

    /// 깜빡이지 않게 이중 버퍼로 직접 그리는 판.
    sealed class Canvas : Control
    {
        /// <summary>
        /// Double buffering, with all painting done in WM_PAINT, keeps redraws from flickering.
        /// ResizeRedraw repaints on each resize, and Selectable lets the canvas take focus so it
        /// receives wheel events.
        /// </summary>
        public Canvas() { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true); }
    }

    public KnowledgeMapForm(MainForm main)
    {
        _main = main;
        // Every size is scaled by hand through S with this factor, which is why automatic scaling
        // is turned off just below.
        _sc = main.RealDpi() / 96f;
        Text = "지식 지도"; Icon = main.Icon; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 9.5f); AutoScaleMode = AutoScaleMode.None; BackColor = Color.White;
        ClientSize = new Size(S(1180), S(740)); MinimumSize = new Size(S(760), S(480));

        // ---- 위: 검색 줄 ----
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = S(42), Padding = new Padding(S(8), S(8), S(8), 0), WrapContents = false };
        _search = new TextBox { Width = S(380), PlaceholderText = "찾을 낱말 또는 말로 (예: 작년 보일러 견적서)" };
        // SuppressKeyPress keeps the Enter key from going on to the text box after it has started
        // a word search.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RunSearch(false); } };
        _find = Btn("찾기", 70, (_, _) => RunSearch(false));
        _ai = Btn("AI 검색", 84, (_, _) => RunSearch(true));
        _scope = new CheckBox { Text = "고른 곳 안에서만", AutoSize = true, Margin = new Padding(S(10), S(5), 0, 0) };
        top.Controls.AddRange(new Control[] { _search, _find, _ai, _scope });

        // ---- 아래: 지도 관리 줄 ----
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = S(40), Padding = new Padding(S(8), S(4), S(8), 0), WrapContents = false };
        _roots = Btn("자료 폴더 ▾", 104, (_, _) => RootsMenu());
        _classify = Btn("주제 정리", 90, (_, _) => ClassifyClick());
        _build = Btn("다시 만들기", 96, async (_, _) => await Rebuild());
        _health = Btn("본문 점검", 90, (_, _) => HealthClick());
        _auto = new CheckBox { Text = "바뀌면 자동으로 다시 만들기", AutoSize = true, Checked = MainForm.KmAutoOn, Margin = new Padding(S(10), S(6), 0, 0) };
        _auto.CheckedChanged += (_, _) => _main.KmSetAuto(_auto.Checked);
        _status = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(S(12), S(8), 0, 0) };
        bottom.Controls.AddRange(new Control[] { _roots, _classify, _build, _health, _auto, _status });

        // ---- 가운데: 지도 | 결과·미리보기 ----
        _canvas = new Canvas { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 250, 252) };
        _canvas.Paint += PaintMap;
        _canvas.MouseDown += (_, e) => { _canvas.Focus(); _down = e.Location; _drag = false; _dcx = _cx; _dcy = _cy; };
        _canvas.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // A press counts as a drag only after the mouse moves 4 pixels, counting x plus y. A
            // slightly shaky click still selects a node on release.
            if (!_drag && Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) < 4) return;
            // The centre moves against the mouse by screen pixels divided by _zoom. At zoom 2, a
            // 100-pixel drag to the right moves the centre 50 world units left.
            _drag = _userView = true; _cx = _dcx - (e.X - _down.X) / _zoom; _cy = _dcy - (e.Y - _down.Y) / _zoom; _canvas.Invalidate();
        };
        // A release without a drag selects whatever dot is under the cursor. On empty space that
        // is null, which clears the preview.
        _canvas.MouseUp += (_, e) => { if (e.Button == MouseButtons.Left && !_drag) SelectNode(NodeAt(e.Location), false); };
        _canvas.MouseDoubleClick += (_, e) => { if (NodeAt(e.Location) is { } id) OpenTab(id); else { _userView = false; Fit(); } };
        _canvas.MouseWheel += (_, e) =>
        {
            // 커서 아래 자리는 그대로 두고 확대·축소
            var (wx, wy) = ToWorld(e.Location);
            // Each wheel notch multiplies or divides the zoom by 1.2, kept between 0.05 and 8. The
            // centre is then recomputed so the world point under the cursor stays on the same
            // pixel. With the cursor 100 px right of centre and zoom going from 1 to 1.2, the
            // centre moves about 16.7 units toward it.
            _zoom = Math.Max(0.05f, Math.Min(8f, _zoom * (e.Delta > 0 ? 1.2f : 1 / 1.2f))); _userView = true;
            _cx = wx - (e.X - _canvas.Width / 2f) / _zoom; _cy = wy - (e.Y - _canvas.Height / 2f) / _zoom;
            _canvas.Invalidate();
        };

        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        _list.Columns.Add("", S(28)); _list.Columns.Add("이름", S(170)); _list.Columns.Add("종류", S(76)); _list.Columns.Add("찾은 곳", S(300));
        // Picking a row selects its node with fromList true, which may recenter the map but leaves
        // the list alone.
        _list.SelectedIndexChanged += (_, _) => { if (_list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is KnowledgeMap.Hit h) SelectNode(h.Id, true); };
        _list.DoubleClick += (_, _) => { if (_sel != null) OpenTab(_sel); };
        var fbRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = S(36), Padding = new Padding(0, S(4), 0, 0), WrapContents = false };
        _like = Btn("이게 맞아요", 100, (_, _) => Vote(1));
        _dislike = Btn("아니에요", 84, (_, _) => Vote(-1));
        fbRow.Controls.AddRange(new Control[] { _like, _dislike });
        var upper = new Panel { Dock = DockStyle.Fill };
        upper.Controls.Add(_list); upper.Controls.Add(fbRow);

        _title = new Label { Dock = DockStyle.Top, Height = S(28), Font = new Font("맑은 고딕", 11f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        _preview = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        var openRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = S(38), Padding = new Padding(0, S(4), 0, 0), WrapContents = false };
        _openDir = Btn("폴더 열기", 90, (_, _) => { if (_sel != null) OpenDir(_sel); });
        _openTab = Btn("탭으로 열기", 100, (_, _) => { if (_sel != null) OpenTab(_sel); });
        openRow.Controls.AddRange(new Control[] { _openDir, _openTab });
        var lower = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, S(6), 0, 0) };
        lower.Controls.Add(_preview); lower.Controls.Add(openRow); lower.Controls.Add(_title);

        var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        right.Panel1.Controls.Add(upper); right.Panel2.Controls.Add(lower);
        _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        _split.Panel1.Controls.Add(_canvas); _split.Panel2.Controls.Add(right);
        _split.Panel2.Padding = new Padding(S(6), 0, S(8), 0);

        // The filling split is added first and the docked rows after it, so the top and bottom
        // rows claim their edges and the split fills what is left. The lower panel is built the
        // same way.
        Controls.Add(_split); Controls.Add(bottom); Controls.Add(top);
        Shown += (_, _) =>
        {
            // Splitter positions need the laid-out size, so they are set here. The right side gets
            // about 470 scaled pixels and the map at least 200. The try keeps a window too small
            // for these values from stopping LoadFirst.
            try { _split.SplitterDistance = Math.Max(S(200), _split.Width - S(470)); right.SplitterDistance = right.Height / 2; } catch { }
            LoadFirst();
        };
        FormClosed += (_, _) =>
        {
            // 창이 없으면 색인을 메모리에 둘 까닭이 없다 — 색인을 만드는 중이면 끝날 때까지 기다리므로 UI 밖에서
            KnowledgeMap.HoldIndex = false;
            Task.Run(KnowledgeMap.ReleaseIndex);
        };
        // Shows the empty preview and the initial, mostly disabled buttons before any map exists.
        ShowNode(null);
        UpdateButtons();
    }

    Button Btn(string text, int w, EventHandler click)
    {
        var b = new Button { Text = text, Width = S(w), Height = S(28), FlatStyle = FlatStyle.System, Margin = new Padding(S(4), 0, 0, 0) };
        b.Click += click; return b;
    }

    void Ui(Action a)
    {
        // Posts the action to the UI thread without waiting. Once the window is gone or has no
        // handle yet, the action is silently dropped.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); } catch { }   // 창이 닫히는 중이면 버린다
    }

    void SetBusy(bool busy, string text)
    {
        // An empty text brings back _baseStatus, the map summary that ShowMap builds.
        _busy = busy; _status.Text = text.Length > 0 ? text : _baseStatus;
        UseWaitCursor = busy; UpdateButtons();
    }

    void UpdateButtons()
    {
        // Search, classify and check need a loaded map and no running task; build and the folder
        // menu only need no running task. Voting needs a selected node and a current search term,
        // folder opening needs a directory that exists, and tab opening works for anything except
        // a topic.
        var has = _map != null && !_busy;
        _find.Enabled = _ai.Enabled = _classify.Enabled = _health.Enabled = has;
        _build.Enabled = _roots.Enabled = !_busy;
        var n = _sel != null && _byId.TryGetValue(_sel, out var x) ? x : null;
        _like.Enabled = _dislike.Enabled = n != null && _q.Length > 0;
        _openDir.Enabled = n != null && DirOf(n).Length > 0;
        _openTab.Enabled = n != null && n.Type != "topic";
    }

    // ================= 지도 읽기·만들기 =================

    async void LoadFirst()
    {
        KnowledgeMap.HoldIndex = true;   // 창이 떠 있는 동안 본문 색인을 붙잡아 둔다
        SetBusy(true, "지도를 불러오는 중…");
        KmMap? map = null;
        // A failed cached load counts as no map, which leads straight into a full build.
        try { map = await Task.Run(KnowledgeMap.LoadCached); } catch { }
        SetBusy(false, "");
        if (map != null) ShowMap(map);
        else await Rebuild();            // 처음: 지도가 없으면 바로 만든다
    }

    async Task Rebuild()
    {
        // While busy, a second build is refused, whether a search, a classification or an earlier
        // build is running.
        if (_busy) return;
        SetBusy(true, "지도 만드는 중…");
        try
        {
            // Build reports progress on the worker thread. Each report is posted to the UI and
            // shown only while still busy, so a late report cannot overwrite the final status.
            var map = await Task.Run(() => KnowledgeMap.Build(p => Ui(() => { if (_busy) _status.Text = p; })));
            SetBusy(false, "");
            ShowMap(map);
        }
        catch (Exception ex) { SetBusy(false, "지도를 못 만들었어요 — " + ex.Message); }
    }

    /// 새 지도를 보여 준다. 자동 다시 만들기(다른 스레드)에서도 불린다.
    public void ShowMap(KmMap map)
    {
        if (IsDisposed) return;
        // When called from another thread, it reposts itself through Ui and returns at once.
        if (InvokeRequired) { Ui(() => ShowMap(map)); return; }
        _map = map;
        // Docs are merged after Nodes, so when an id appears in both, GroupBy keeps the map node.
        // A selection whose id no longer exists is cleared next.
        _byId = map.Nodes.Concat(map.Docs).GroupBy(n => n.Id).ToDictionary(g => g.Key, g => g.First());
        if (_sel != null && !_byId.ContainsKey(_sel)) _sel = null;
        Arrange();
        if (!_userView) Fit();   // 사용자가 옮기거나 확대하지 않았으면 새 지도 전체를 보인다
        var tp = KnowledgeMap.LoadTopics();
        // The status summary counts drawn nodes and docs together, and adds the topic count and
        // unsorted items only when topics exist.
        _baseStatus = map.Nodes.Count == 0 && map.Docs.Count == 0
            ? "읽을 자료가 없어요 — '자료 폴더 ▾'에서 폴더를 추가하세요"
            : $"지도 {map.Built} · 자료 {map.Nodes.Count + map.Docs.Count:N0}개"
              + (tp.Topics.Count > 0 ? $" · 주제 {tp.Topics.Count}개" + (map.Unsorted > 0 ? $" (주제 없는 것 {map.Unsorted}개)" : "") : " · 아직 주제 정리 전");
        if (KnowledgeMap.LastBuildNote.Length > 0) _baseStatus += " — " + KnowledgeMap.LastBuildNote;
        if (!_busy) _status.Text = _baseStatus;
        // 검색 결과는 새 지도로 다시 (AI 결과는 같은 id 그대로 두고 목록만 새로)
        if (_q.Length > 0 && !_qAi && !_busy) RunSearch(false, _q);
        else ShowHits("");
        ShowNode(_sel);
        _canvas.Invalidate();
        // Indexing is started but not awaited, so ShowMap returns straight away.
        _ = IndexAsync(map);
    }

    /// 첫 검색이 기다리지 않게 본문 색인을 미리 만든다.
    async Task IndexAsync(KmMap map)
    {
        try
        {
            // Progress is shown only while nothing else is busy and this map is still the current
            // one, so indexing an older map stays silent.
            await Task.Run(() => KnowledgeMap.BodyIndex(map, (d, t) => Ui(() => { if (!_busy && _map == map) _status.Text = $"본문 색인 중… {d:N0}/{t:N0}"; })));
            // The summary is put back only if the status still shows indexing text. A message set
            // in the meantime stays.
            Ui(() => { if (!_busy && _map == map && _status.Text.StartsWith("본문 색인 중")) _status.Text = _baseStatus; });
        }
        catch { }
    }

    // ================= 배치: 주제(없으면 자료 폴더)를 한가운데 고리에, 담긴 것은 그 둘레에 =================

    void Arrange()
    {
        // Builds positions for map nodes only, and docs get none, so they are never drawn. Each
        // node is anchored under a parent or topic, sizes are worked out bottom-up by Ext, and
        // Place and Around then set positions top-down.
        _pos.Clear();
        if (_map == null) return;
        var ids = _map.Nodes.Select(n => n.Id).ToHashSet();
        var topicOf = new Dictionary<string, string>(); var workAt = new Dictionary<string, string>();
        foreach (var e in _map.Edges)
        {
            // An edge with exactly one topic end (id starting with "t:") gives the other end its
            // topic. TryAdd keeps the first such edge, so a node linked to several topics sits by
            // the first one.
            if (e.B.StartsWith("t:") && !e.A.StartsWith("t:")) topicOf.TryAdd(e.A, e.B);
            else if (e.A.StartsWith("t:") && !e.B.StartsWith("t:")) topicOf.TryAdd(e.B, e.A);
            // Edges labelled as a work location point a node to its work node. This is used when
            // the node's own Parent is empty or not on the map.
            if (e.Why == "작업 위치") workAt.TryAdd(e.A, e.B);
        }
        string? Anchor(KmNode n)
        {
            if (n.Type == "topic") return null;
            // The parent is Parent if that node is on the map, otherwise the work-location target,
            // otherwise none.
            var par = n.Parent.Length > 0 && ids.Contains(n.Parent) ? n.Parent : workAt.TryGetValue(n.Id, out var w) && ids.Contains(w) ? w : null;
            // 문서·기억은 담은 폴더·작업 곁에, 나머지는 주제 곁에
            if (n.Type is "file" or "memory" && par != null) return par;
            return topicOf.TryGetValue(n.Id, out var t) && ids.Contains(t) ? t : par;
        }
        var kids = new Dictionary<string, List<KmNode>>(); var tops = new List<KmNode>();
        // Type order decides which kinds come first around each ring, then the label. Unknown
        // types get index -1 and sort before topics. Child lists keep this order because they are
        // filled while walking it.
        var order = new[] { "topic", "root", "folder", "work", "memory", "file" };
        foreach (var n in _map.Nodes.OrderBy(n => Array.IndexOf(order, n.Type)).ThenBy(n => n.Label, StringComparer.CurrentCultureIgnoreCase))
        {
            // Nodes with no anchor, such as topics and nodes whose topic and parent are both off
            // the map, become the top level.
            if (Anchor(n) is { } a) (kids.TryGetValue(a, out var l) ? l : kids[a] = new()).Add(n);
            else tops.Add(n);
        }
        var ext = new Dictionary<string, float>(); var ring = new Dictionary<string, float>();
        var seen = new HashSet<string>();
        // 둘레에 자식이 겹치지 않을 만큼의 고리 반지름과, 자식까지 포함한 전체 반지름
        float Ext(KmNode n)
        {
            // A leaf's extent is its own size. For a folder with three file children, each 9: the
            // ring is max(16+9+6, 3×22/2π≈10.5) = 31, and the extent is 31+9 = 40.
            var own = n.Type is "file" or "memory" ? 9f : 16f;
            // A node reached a second time counts only its own size, which stops a loop of anchors
            // from recursing forever.
            if (!seen.Add(n.Id) || !kids.TryGetValue(n.Id, out var ks)) return ext[n.Id] = own;
            var es = ks.Select(Ext).ToList();
            // The ring is at least far enough out to clear the parent and its biggest child, and
            // at least large enough that the children's widths plus 4-unit gaps fit around the
            // circumference.
            var r = Math.Max(own + es.Max() + 6, es.Sum(x => 2 * x + 4) / (2 * (float)Math.PI));
            ring[n.Id] = r;
            return ext[n.Id] = r + es.Max();
        }
        void Around(List<KmNode> ks, float x, float y, float r)
        {
            // Each child gets a share of the full circle in proportion to its width plus 4,
            // starting at the top (−π/2), and sits in the middle of its share. Three equal
            // children sit at −30°, 90° and 210°.
            var sum = ks.Sum(k => 2 * ext[k.Id] + 4); var a = -Math.PI / 2;
            foreach (var k in ks)
            {
                var span = (2 * ext[k.Id] + 4) / sum * 2 * Math.PI;
                Place(k, x + r * (float)Math.Cos(a + span / 2), y + r * (float)Math.Sin(a + span / 2));
                a += span;
            }
        }
        void Place(KmNode n, float x, float y)
        {
            // A node that is already placed keeps its first position.
            if (_pos.ContainsKey(n.Id)) return;
            _pos[n.Id] = new PointF(x, y);
            if (ring.TryGetValue(n.Id, out var r)) Around(kids[n.Id], x, y, r);
        }
        foreach (var t in tops) Ext(t);
        // A single top node sits at the origin. Several share one ring, sized by the same rule as
        // Ext with a 20-unit clearance.
        if (tops.Count == 1) Place(tops[0], 0, 0);
        else if (tops.Count > 1) Around(tops, 0, 0, Math.Max(tops.Max(t => ext[t.Id]) + 20, tops.Sum(t => 2 * ext[t.Id] + 4) / (2 * (float)Math.PI)));
    }

    void Fit()
    {
        // With no positions, or a canvas too small to measure, the view falls back to zoom 1
        // centred on the origin.
        if (_pos.Count == 0 || _canvas.Width < 10) { _zoom = 1; _cx = _cy = 0; _canvas.Invalidate(); return; }
        // Bounds are padded by 40 on the left, top and bottom, and by 120 on the right for labels
        // drawn to the right of dots. For x in −200..200 and y in −150..150 on an 800×600 canvas,
        // the zoom is min(800/560, 600/380) ≈ 1.43.
        float x0 = _pos.Values.Min(p => p.X) - 40, x1 = _pos.Values.Max(p => p.X) + 120, y0 = _pos.Values.Min(p => p.Y) - 40, y1 = _pos.Values.Max(p => p.Y) + 40;
        _zoom = Math.Max(0.05f, Math.Min(2.5f, Math.Min(_canvas.Width / (x1 - x0), _canvas.Height / (y1 - y0))));
        _cx = (x0 + x1) / 2; _cy = (y0 + y1) / 2; _canvas.Invalidate();
    }

    PointF ToScreen(PointF p) => new((p.X - _cx) * _zoom + _canvas.Width / 2f, (p.Y - _cy) * _zoom + _canvas.Height / 2f);
    (float, float) ToWorld(Point p) => ((p.X - _canvas.Width / 2f) / _zoom + _cx, (p.Y - _canvas.Height / 2f) / _zoom + _cy);
    /// <summary>
    /// The base radius grows with the square root of the zoom, kept between 0.6× and 2×. A topic is
    /// 20 px at zoom 4 and 6 px at zoom 0.1, at 96 dpi.
    /// </summary>
    float Rad(string type) => (Kinds.TryGetValue(type, out var k) ? k.R : 4f) * Math.Max(0.6f, Math.Min(2f, (float)Math.Sqrt(_zoom))) * _sc;

    /// <summary>
    /// Returns the closest map node whose hit circle (dot radius plus 4 scaled pixels) contains the
    /// point. Docs are not hit-tested because they have no dot.
    /// </summary>
    string? NodeAt(Point p)
    {
        if (_map == null) return null;
        string? best = null; var bd = float.MaxValue;
        foreach (var n in _map.Nodes)
        {
            if (!_pos.TryGetValue(n.Id, out var w)) continue;
            var s = ToScreen(w); var d = (s.X - p.X) * (s.X - p.X) + (s.Y - p.Y) * (s.Y - p.Y);
            var r = Rad(n.Type) + S(4);
            if (d <= r * r && d < bd) { bd = d; best = n.Id; }
        }
        return best;
    }

    void PaintMap(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_canvas.BackColor);
        // With nothing to draw, it shows the running status while busy, or a hint to add folders.
        if (_map == null || _pos.Count == 0)
        {
            TextRenderer.DrawText(g, _busy ? _status.Text : "지도가 비어 있어요 — '자료 폴더 ▾'에서 폴더를 추가하고 '다시 만들기'를 누르세요",
                Font, _canvas.ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The visible area is widened by 60 scaled pixels so lines and dots just off the edge are
        // still drawn.
        var view = _canvas.ClientRectangle; view.Inflate(S(60), S(60));
        using (var pen = new Pen(Color.FromArgb(50, 100, 116, 139), 1f))
        using (var hot = new Pen(Color.FromArgb(200, Accent), 1.6f * _sc))
        {
            foreach (var ed in _map.Edges)
            {
                if (!_pos.TryGetValue(ed.A, out var a) || !_pos.TryGetValue(ed.B, out var b)) continue;
                var on = _sel != null && (ed.A == _sel || ed.B == _sel);
                var sa = ToScreen(a); var sb = ToScreen(b);
                // Edges of the selected node are always drawn. Other edges are drawn only when at
                // least one end falls inside the widened view.
                if (!on && !view.Contains(Point.Round(sa)) && !view.Contains(Point.Round(sb))) continue;
                g.DrawLine(on ? hot : pen, sa, sb);
            }
        }
        using var small = new Font("맑은 고딕", 8f);
        using var bold = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var ring = new Pen(Color.FromArgb(234, 88, 12), 2.2f * _sc);
        using var selPen = new Pen(Color.Black, 2f * _sc);
        foreach (var n in _map.Nodes)
        {
            if (!_pos.TryGetValue(n.Id, out var w)) continue;
            var s = ToScreen(w); var r = Rad(n.Type);
            // A dot is skipped when its centre lies outside the widened view.
            if (!view.Contains(Point.Round(s))) continue;
            var c = Kinds.TryGetValue(n.Type, out var k) ? k.C : Color.Gray;
            using (var br = new SolidBrush(c)) g.FillEllipse(br, s.X - r, s.Y - r, 2 * r, 2 * r);
            var lit = _lit.Contains(n.Id);
            if (lit) g.DrawEllipse(ring, s.X - r - 3, s.Y - r - 3, 2 * r + 6, 2 * r + 6);
            if (n.Id == _sel) g.DrawEllipse(selPen, s.X - r - 5, s.Y - r - 5, 2 * r + 10, 2 * r + 10);
            // 큰 것(주제·폴더·작업)은 늘, 문서·기억은 가까이 볼 때나 눈에 띌 때만 이름을 쓴다
            if (n.Type is "topic" or "root" or "folder" or "work" || _zoom >= 1.6f || lit || n.Id == _sel)
                g.DrawString(KnowledgeMap.Clip(n.Label, 28), n.Type == "topic" ? bold : small, n.Type == "topic" ? Brushes.Black : Brushes.DimGray, s.X + r + 3, s.Y - S(7));
        }
        // 범례
        var y = S(8f);
        // The legend has one dot and label per Kinds entry, 17 scaled pixels apart. It is drawn in
        // screen space, so it stays put while panning or zooming.
        foreach (var (_, (ko, col, _)) in Kinds)
        {
            using var br = new SolidBrush(col);
            g.FillEllipse(br, S(10), y + S(3), S(9), S(9));
            g.DrawString(ko, small, Brushes.DimGray, S(24), y);
            y += S(17f);
        }
    }
    /// <summary>
    /// Unrounded float overload of S, used for legend spacing.
    /// </summary>
    float S(float v) => v * _sc;

    // ================= 고르기·미리보기·열기 =================

    void SelectNode(string? id, bool fromList)
    {
        _sel = id;
        if (!fromList)
        {
            // 지도에서 고르면 결과 목록에서도 같은 줄을 고른다
            foreach (ListViewItem it in _list.Items) it.Selected = it.Tag is KnowledgeMap.Hit h && h.Id == id;
        }
        else if (id != null && _pos.TryGetValue(id, out var p) && !_canvas.ClientRectangle.Contains(Point.Round(ToScreen(p))))
        { _cx = p.X; _cy = p.Y; }   // 화면 밖이면 그 노드로 옮긴다
        ShowNode(id);
        _canvas.Invalidate();
    }

    async void ShowNode(string? id)
    {
        // Buttons are refreshed first, because they depend on the newly selected node.
        UpdateButtons();
        if (id == null || !_byId.TryGetValue(id, out var n))
        {
            _title.Text = "";
            _preview.Text = _map == null ? "" : "지도에서 점을 누르거나 검색 결과를 고르면 여기에 내용이 나와요.\r\n\r\n· 끌면 옮기고, 휠로 확대·축소, 빈 곳을 두 번 누르면 전체 보기\r\n· 점을 두 번 누르면 탭으로 열어요";
            return;
        }
        _title.Text = $"[{Ko(n.Type)}] {n.Label}";
        var sb = new StringBuilder();
        if (n.Path.Length > 0) sb.Append(n.Path).Append("\r\n");
        if (n.Mtime.Length > 0) sb.Append("고친 날: ").Append(n.Mtime).Append(n.Type == "work" && n.Count > 0 ? $" · 대화 {n.Count}개" : "").Append("\r\n");
        // The raw hit supplies the matching snippet. Its AI reason comes from _why.
        var hit = _raw.FirstOrDefault(h => h.Id == id);
        if (_why.TryGetValue(id, out var why) && why.Length > 0) sb.Append("AI: ").Append(why).Append("\r\n");
        if (hit != null && hit.Snip.Length > 0) sb.Append("찾은 곳: …").Append(hit.Snip).Append("…\r\n");
        if (n.Desc.Length > 0) sb.Append("\r\n").Append(n.Desc).Append("\r\n");
        if (n.Asks.Count > 0) sb.Append("\r\n물었던 것:\r\n").Append(string.Join("\r\n", n.Asks.Select(a => "· " + a))).Append("\r\n");
        // Lists neighbours still on the map with the edge's reason: up to 60 for a topic, 15 for
        // anything else.
        var links = _map!.Edges.Where(e => e.A == id || e.B == id).Select(e => (o: e.A == id ? e.B : e.A, e.Why))
            .Where(x => _byId.ContainsKey(x.o)).Take(n.Type == "topic" ? 60 : 15).ToList();
        if (links.Count > 0)
            sb.Append("\r\n연결:\r\n").Append(string.Join("\r\n", links.Select(x => $"· {x.Why} — [{Ko(_byId[x.o].Type)}] {_byId[x.o].Label}"))).Append("\r\n");
        _preview.Text = sb.ToString();
        // Only files and memories with a path get a body preview. Other nodes stop at the summary.
        if (n.Type is not ("file" or "memory") || n.Path.Length == 0) return;
        // 본문은 UI 밖에서 (pdf·xlsx 는 시간이 걸린다)
        var body = await Task.Run(() => KnowledgeMap.Peek(n.Path, 4000));
        // If another node was chosen while the body was being read, or the window closed, the
        // stale body is dropped.
        if (_sel != id || IsDisposed) return;
        // Line ends are unified to CRLF so the multiline text box shows the breaks. An empty body
        // is shown as an unreadable file.
        _preview.Text = sb.Append("\r\n── 본문 ──\r\n").Append(body.Length > 0 ? body.Replace("\r\n", "\n").Replace("\n", "\r\n") : "(글자를 읽을 수 없는 파일이에요)").ToString();
    }

    static string DirOf(KmNode n)
    {
        // Folder-like nodes use their own path, and files and memories use their containing
        // directory. The result is empty unless that directory exists.
        var p = n.Type switch { "root" or "folder" or "work" => n.Path, "file" or "memory" => Path.GetDirectoryName(n.Path) ?? "", _ => "" };
        return p.Length > 0 && Directory.Exists(p) ? p : "";
    }

    void OpenDir(string id)
    {
        if (!_byId.TryGetValue(id, out var n) || DirOf(n) is not { Length: > 0 } dir) return;
        try
        {
            // For an existing file, Explorer opens with the file selected. Otherwise, or if that
            // start fails, the directory itself is opened.
            if (n.Type is "file" or "memory" && File.Exists(n.Path)) Process.Start("explorer.exe", "/select,\"" + n.Path + "\"");
            else Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch
        {
            try { Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true }); } catch { }
        }
    }

    /// 폴더는 그 폴더에서 새 탭, Claude 작업·기억은 그 대화를 이어서 연다.
    void OpenTab(string id)
    {
        if (!_byId.TryGetValue(id, out var n) || n.Type == "topic") return;
        // A memory resolves to its parent work node, if that node is on the map.
        var work = n.Type == "work" ? n : n.Type == "memory" && _byId.TryGetValue(n.Parent, out var w) ? w : null;
        // A work node with a session id resumes that conversation through MainForm instead of
        // opening a plain tab.
        if (work != null && work.Sid.Length > 0) { _main.KmResume(work.Sid, work.Path); return; }
        // Otherwise a tab opens in the work folder, in the folder node's own path, or in the
        // file's directory.
        var dir = work != null ? work.Path : n.Type is "root" or "folder" ? n.Path : DirOf(n);
        if (dir.Length > 0 && Directory.Exists(dir)) _main.KmNewTabIn(dir);
        else _status.Text = "열 폴더가 없어요 — 옮겨졌거나 지워졌을 수 있어요";
    }

    // ================= 검색 =================

    /// '고른 곳 안에서만': 고른 자료 폴더·폴더·작업·주제와 거기 담긴 것.
    HashSet<string>? Scope()
    {
        // Scoping applies only when the box is checked and an existing node is selected.
        if (!_scope.Checked || _map == null || _sel == null || !_byId.TryGetValue(_sel, out var n)) return null;
        var s = new HashSet<string> { n.Id };
        // A root adds the nodes whose Parent is the root. A topic adds every node joined to it by
        // an edge. A folder or work node scopes to itself alone.
        if (n.Type == "root") foreach (var f in _map.Nodes.Where(x => x.Parent == n.Id)) s.Add(f.Id);
        if (n.Type == "topic")
            foreach (var e in _map.Edges) { if (e.A == n.Id) s.Add(e.B); else if (e.B == n.Id) s.Add(e.A); }
        // Any other selected type gives null, which means the search is not narrowed at all.
        return n.Type is "root" or "folder" or "work" or "topic" ? s : null;
    }

    async void RunSearch(bool ai, string? again = null)
    {
        // again re-runs a stored term after a new map loads, ignoring the text box.
        var map = _map; var q = again ?? _search.Text.Trim();
        if (map == null || _busy) return;
        // An empty query clears the results and the stored term instead of searching.
        if (q.Length == 0) { _q = ""; _raw = new(); _why = new(); ShowHits(""); return; }
        // Scope is taken before going busy, so changing the selection during the search does not
        // affect it.
        var scope = Scope(); var gen = ++_gen;
        SetBusy(true, ai ? "AI 가 검색어를 만드는 중…" : "찾는 중…");
        var note = "";
        List<KnowledgeMap.Hit> hits;
        var why = new Dictionary<string, string>();
        try
        {
            if (!ai)
            {
                (hits, note) = await Task.Run(() =>
                {
                    var h = KnowledgeMap.Search(map, q, scope, out var m, out var t);
                    // Search returns how many query words matched (m) out of t. For 2 of 3 words
                    // the note says so, and the code still tries the natural-language path below.
                    var part = h.Count > 0 && m < t ? $"낱말 {t}개가 다 들어간 건 없어 {m}개 맞는 것" : "";
                    if (h.Count > 0 && m == t) return (h, part);
                    // 말로 물었으면(다 맞는 게 없으면) 조사·흔한 말을 떼고 낱말로 다시
                    var w = KnowledgeMap.AskWords(q);
                    // If stripping particles and common words leaves nothing, or the same words as
                    // the query, the second try is skipped and the partial result stands.
                    var nat = w.Length == 0 || string.Join(" ", w) == q.ToLowerInvariant() ? new() : KnowledgeMap.NaturalCandidates(map, w, scope);
                    return nat.Count > 0 ? (nat, "찾은 낱말: " + string.Join(" ", w)) : (h, part);
                });
            }
            else
            {
                var qs = await Task.Run(() => KnowledgeMap.AiQueries(map, q));
                // Only the first part of InVocab's result is used. When it is empty, the words of
                // the question itself drive NaturalCandidates.
                var (yes, _) = await Task.Run(() => KnowledgeMap.InVocab(map, qs, scope));
                var words = KnowledgeMap.AskWords(q);
                var cands = await Task.Run(() => yes.Length > 0 ? KnowledgeMap.MultiSearch(map, yes, scope) : KnowledgeMap.NaturalCandidates(map, words, scope));
                // A newer search started during the AI calls makes this one stop before asking for
                // picks.
                if (gen != _gen) return;
                if (cands.Count == 0) { hits = cands; note = "AI 검색어(" + string.Join(", ", qs) + ")로 찾은 게 없어요"; }
                else
                {
                    _status.Text = $"AI 가 후보 {cands.Count}개 가운데 고르는 중…";
                    var picks = await Task.Run(() => KnowledgeMap.AiPick(map, q, cands));
                    foreach (var (pid, pw) in picks) why[pid] = pw;
                    // Picked ids come out in the AI's order with their reasons. With no picks, all
                    // candidates are shown unranked.
                    hits = picks.Count > 0 ? picks.Select(p => cands.First(c => c.Id == p.id)).ToList() : cands;
                    note = (picks.Count > 0 ? $"AI 가 {cands.Count}개 가운데 {picks.Count}개를 골랐어요" : "AI 가 딱 맞는 걸 못 골라 후보를 그대로 보여 줘요")
                           + " · 검색어: " + string.Join(", ", yes.Length > 0 ? yes : words);
                }
            }
        }
        catch (Exception ex)
        {
            if (gen == _gen) SetBusy(false, (ai ? "AI 검색 실패 — " : "검색 실패 — ") + ex.Message);
            return;
        }
        // The generation is checked again because AiPick and the word search awaited after the
        // last check.
        if (gen != _gen || IsDisposed) return;
        SetBusy(false, "");
        // The term and mode are stored only after success, so a failed search keeps the earlier
        // results and feedback key.
        _q = q; _qAi = ai; _raw = hits; _why = why;
        ShowHits(note);
    }

    /// 결과 목록을 다시 채운다: 좋아요 한 것이 맨 앞, 싫어요 한 것은 맨 뒤(ApplyFeedback).
    void ShowHits(string note)
    {
        _list.BeginUpdate(); _list.Items.Clear();
        // ApplyFeedback reorders with the votes saved for this exact term. No term means an empty
        // list.
        var hits = _map != null && _q.Length > 0 ? KnowledgeMap.ApplyFeedback(_map, _q, _raw) : new List<KnowledgeMap.Hit>();
        _lit = hits.Select(h => h.Id).ToHashSet();
        foreach (var h in hits)
        {
            if (!_byId.TryGetValue(h.Id, out var n)) continue;
            // The "found in" column prefers the AI reason, then the matched snippet, then the
            // description or the path clipped to 120.
            var where = _why.TryGetValue(h.Id, out var w) && w.Length > 0 ? "AI: " + w : h.Snip.Length > 0 ? h.Snip : KnowledgeMap.Clip(n.Desc.Length > 0 ? n.Desc : n.Path, 120);
            // The first column marks up- or down-voted hits. Extra copies in Also are counted next
            // to the name.
            var it = new ListViewItem(new[] { h.Fb > 0 ? "▲" : h.Fb < 0 ? "▼" : "", n.Label + (h.Also.Length > 0 ? $" (+사본 {h.Also.Length})" : ""), Ko(n.Type), where }) { Tag = h };
            if (h.Fb < 0) it.ForeColor = Color.Gray;
            if (h.Id == _sel) it.Selected = true;
            _list.Items.Add(it);
        }
        _list.EndUpdate();
        if (_q.Length > 0)
            _status.Text = $"'{_q}' — {_list.Items.Count}건" + (note.Length > 0 ? " · " + note : "") + (_list.Items.Count == 0 ? " · 다른 말로, 또는 'AI 검색'으로 찾아 보세요" : "");
        UpdateButtons();
        _canvas.Invalidate();
    }

    /// 같은 표를 다시 누르면 지운다.
    void Vote(int v)
    {
        if (_sel == null || _q.Length == 0) return;
        // Repeating a vote clears it: with a stored +1, voting +1 again saves 0, while voting −1
        // saves −1.
        var now = KnowledgeMap.FeedbackFor(_q).GetValueOrDefault(_sel);
        KnowledgeMap.AddFeedback(_q, _sel, Math.Sign(now) == v ? 0 : v);
        ShowHits("");
        _status.Text = Math.Sign(now) == v ? "표시를 지웠어요" : v > 0 ? "기억했어요 — 다음에 비슷하게 찾으면 이것을 맨 앞에 둘게요" : "기억했어요 — 다음에는 뒤로 보낼게요";
    }

    // ================= 주제·자료 폴더·점검 =================

    async void ClassifyClick()
    {
        var map = _map; if (map == null || _busy) return;
        var onlyNew = false;
        if (KnowledgeMap.LoadTopics().Topics.Count > 0)
        {
            // Yes adds only new items to the existing topics, No redoes the whole classification,
            // and Cancel stops. With no topics yet, it goes straight to a full run.
            var r = MessageBox.Show(this, "새로 생긴 항목만 지금 주제에 넣을까요?\r\n\r\n예 = 새 항목만 (빠름)\r\n아니요 = 처음부터 다시 정리 (1~3분)", "주제 정리", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (r == DialogResult.Cancel) return;
            onlyNew = r == DialogResult.Yes;
        }
        SetBusy(true, "Claude 에게 주제 정리를 맡기는 중…");
        var done = "";
        try
        {
            Action<string> prog = p => Ui(() => { if (_busy) _status.Text = p; });
            if (onlyNew)
            {
                var n = await Task.Run(() => KnowledgeMap.ClassifyNew(map, prog));
                done = n == 0 ? "새로 넣을 항목이 없어요" : $"{n}개를 주제에 넣었어요";
            }
            else { await Task.Run(() => KnowledgeMap.Classify(map, prog)); done = "주제를 새로 정리했어요"; }
            _status.Text = "주제를 반영해 지도를 다시 그리는 중…";
            // The map is rebuilt without progress so the new topic assignments show up in nodes
            // and edges.
            var m2 = await Task.Run(() => KnowledgeMap.Build(_ => { }));
            SetBusy(false, "");
            ShowMap(m2);
            // The outcome is put in front of the fresh summary and kept as the base status.
            _status.Text = _baseStatus = done + " · " + _baseStatus;
        }
        catch (Exception ex) { SetBusy(false, "주제 정리 실패 — " + ex.Message); }
    }

    void RootsMenu()
    {
        var st = KnowledgeMap.LoadSettings();
        var menu = new ContextMenuStrip { Font = Font };
        foreach (var root in st.Roots)
        {
            // Saved folders that do not exist right now stay listed and are only marked.
            var it = new ToolStripMenuItem(root + (Directory.Exists(root) ? "" : "  (지금 안 보임)"));
            it.DropDownItems.Add("폴더 열기", null, (_, _) => { try { Process.Start(new ProcessStartInfo(root) { UseShellExecute = true }); } catch { } });
            it.DropDownItems.Add("지도에서 빼기", null, async (_, _) =>
            {
                if (MessageBox.Show(this, $"'{root}' 를 지도에서 뺄까요?\r\n(폴더와 파일은 그대로예요)", "자료 폴더", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // Settings are reloaded when clicked, and every entry equal to this root ignoring
                // case is removed.
                var s2 = KnowledgeMap.LoadSettings(); s2.Roots.RemoveAll(x => x.Equals(root, StringComparison.OrdinalIgnoreCase));
                await RootsChanged(s2);
            });
            menu.Items.Add(it);
        }
        if (st.Roots.Count == 0) menu.Items.Add(new ToolStripMenuItem("(아직 자료 폴더가 없어요)") { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("자료 폴더 추가…", null, async (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { Description = "지도에 넣을 자료 폴더를 고르세요 (하위 폴더까지 읽어요)", ShowNewFolderButton = false };
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.SelectedPath.Length == 0) return;
            var s2 = KnowledgeMap.LoadSettings();
            // A folder already saved, ignoring case, is not added again.
            if (s2.Roots.Any(x => x.Equals(dlg.SelectedPath, StringComparison.OrdinalIgnoreCase))) return;
            s2.Roots.Add(dlg.SelectedPath);
            await RootsChanged(s2);
        });
        // The menu opens upward from the button, offset by its own preferred height.
        menu.Show(_roots, new Point(0, -menu.GetPreferredSize(Size.Empty).Height));
    }

    /// 자료 폴더가 바뀌면 저장하고, 지켜보는 폴더를 새로 잡고, 지도를 다시 만든다.
    async Task RootsChanged(KmSettings st)
    {
        // The order is save, then reset the folder watch (only when auto-rebuild is on), then
        // rebuild from the saved roots.
        KnowledgeMap.SaveSettings(st);
        if (MainForm.KmAutoOn) _main.KmWatchReset();
        await Rebuild();
    }

    async void HealthClick()
    {
        var map = _map; if (map == null || _busy) return;
        SetBusy(true, "본문을 읽을 수 있는지 살피는 중…");
        (int total, List<KnowledgeMap.HealthItem> items) r;
        try { r = await Task.Run(() => KnowledgeMap.Health(map)); }
        catch (Exception ex) { SetBusy(false, "점검 실패 — " + ex.Message); return; }
        SetBusy(false, "");
        // Lists at most 15 unreadable files, with their size in KB rounded down and shown as at
        // least 1, followed by a count of the rest.
        var msg = r.items.Count == 0
            ? $"본문을 읽을 수 있는 문서 {r.total:N0}개 모두 글자가 잡혀요."
            : $"문서 {r.total:N0}개 가운데 {r.items.Count}개는 글자를 못 읽어서 본문으로는 찾을 수 없어요.\r\n(스캔한 종이나 그림뿐인 파일일 수 있어요 — 이름·폴더로는 찾아져요)\r\n\r\n"
              + string.Join("\r\n", r.items.Take(15).Select(x => $"· {x.Label}  ({x.Ext}, {Math.Max(1, x.Size / 1024):N0}KB)  {x.Path}"))
              + (r.items.Count > 15 ? $"\r\n… 외 {r.items.Count - 15}개" : "");
        MessageBox.Show(this, msg, "본문 점검", MessageBoxButtons.OK, r.items.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
