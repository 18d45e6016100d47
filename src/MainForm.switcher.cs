namespace memo_terminal;

// 전환바 — 본 창 아래(또는 옮겨 둔 자리)에 떠서 띠의 탭들과 따로 띄운 탭들을 늘어놓는다.
// 누르면 그 탭으로(따로 띄운 것은 그 창을 앞으로), 오른쪽 단추는 탭 메뉴, 칸을 본 창 밖에 놓으면 떼고
// 따로 띄운 탭의 칸을 본 창에 놓으면 합친다. 핀(붙여 둠)이면 본 창을 따라다니고, 손잡이로 옮기면 그 자리에 머문다.
sealed partial class MainForm
{
    System.Windows.Forms.Timer? _swTimer;
    bool _swHooked;
    static readonly Color SwBusy = Color.FromArgb(47, 128, 237);

    /// <summary>전환바 칸의 이름 — 앞의 PC 별명(`PC_`)을 뗀 것.</summary>
    static string SwitcherLabel(string name) => TabStrip.ShortLabel(name);

    /// <summary>전환바·떼어진 창 줄의 상태 점: 알려 온 색 → 끝났는데 못 봄 → 일하는 중 → 없음.</summary>
    static Color SwDot(TabInfo t)
    {
        if (!t.Item.Dot.IsEmpty) return t.Item.Dot;
        if (t.Alert) return SwDoneUnseen;
        if (t.Item.Busy) return SwBusy;
        return Color.Empty;
    }

    /// <summary>본 창에 지금 보이는 탭인가(빨간 자리 점).</summary>
    bool SwOnShow(TabInfo t) => t.Detached == null && (t == _cur || (t.View != null && !t.View.IsDisposed && t.View.Visible));

    List<SwitchItem> SwitcherItems()
    {
        var list = new List<SwitchItem>();
        var seen = new HashSet<string>();
        foreach (var it in _tabStrip.Items)
        {
            var t = _tabs.FirstOrDefault(x => ReferenceEquals(x.Item, it)) ?? _tabs.FirstOrDefault(x => x.Id == it.Id);
            if (t != null)
            {
                if (!seen.Add(t.Id)) continue;
                list.Add(new SwitchItem { Key = t.Id, Kind = it.Kind, Label = SwitcherLabel(it.Title), Name = it.Title,
                    Active = SwOnShow(t), Pinned = t.Pinned, Dot = SwDot(t) });
            }
            else if (_stripTeams.TryGetValue(it.Id, out var th) && seen.Add(it.Id))
                list.Add(new SwitchItem { Key = it.Id, Kind = it.Kind, ReviewKind = it.ReviewKind, Label = it.Title,
                    Name = $"{it.Title}  (작업 {th.Work.Name} · 검토 {th.Review.Name})",
                    Active = SwOnShow(th.Work) || SwOnShow(th.Review), Pinned = th.Work.Pinned && th.Review.Pinned,
                    Dot = it.Dot });
        }
        foreach (var w in _detached.ToList())
        {
            var t = w.Tab;
            if (w.IsDisposed || !seen.Add(t.Id)) continue;
            list.Add(new SwitchItem { Key = t.Id, Kind = t.Item.Kind, Label = SwitcherLabel(t.Item.Title),
                Name = t.Item.Title + "  (따로 띄운 창 — 칸을 본 창에 놓으면 합쳐져요)", Pinned = t.Pinned, Dot = SwDot(t) });
        }
        return list;
    }

    /// <summary>전환바를 지금 탭들에 맞춘다 — 내용이 같으면 자리만 본다. 켜져 있지 않거나 본 창이 안 보이면 숨긴다.</summary>
    void RefreshSwitcher()
    {
        SwitcherHook();
        bool want = _ui.SwitcherOn && !IsDisposed && IsHandleCreated && Visible && WindowState != FormWindowState.Minimized;
        var items = want ? SwitcherItems() : new List<SwitchItem>();
        if (items.Count == 0)
        {
            if (_switcher is { IsDisposed: false, Visible: true }) _switcher.Hide();
            _switcherIds.Clear();
            _switcherSig = "";
            return;
        }
        if (_switcher == null || _switcher.IsDisposed)
        {
            _switcher = new SwitcherBar(TabStrip.UiScale(this)) { ShowPin = true };
            _switcher.OnPick = SwitcherPick;
            _switcher.OnRightPick = key =>
            {
                if (key.StartsWith(TeamStripPre)) TeamStripMenu(key);
                else if (_tabs.FirstOrDefault(x => x.Id == key) is { } t)
                {
                    if (t.Detached != null) { TogglePin(t.Id); _switcherSig = ""; RefreshSwitcher(); }
                    else TabMenu(t.Id);
                }
            };
            _switcher.OnItemDropped = SwitcherDropped;
            _switcher.OnPin = () =>
            {
                _ui.SwitcherPinned = !_ui.SwitcherPinned;
                if (_ui.SwitcherPinned) { _ui.SwitcherX = -1; _ui.SwitcherY = -1; }
                else { _ui.SwitcherX = _switcher.Left; _ui.SwitcherY = _switcher.Top; }
                SaveUi();
                _switcherSig = "";
                RefreshSwitcher();
            };
            _switcher.OnMoved = () =>
            {
                // 손잡이로 옮기면 그 자리에 머문다(핀을 푼다)
                if (_switcher is not { IsDisposed: false } b) return;
                _ui.SwitcherPinned = false; _ui.SwitcherX = b.Left; _ui.SwitcherY = b.Top;
                SaveUi();
                _switcherSig = "";
                RefreshSwitcher();
            };
            _switcherSig = "";
        }
        var sig = string.Join("\n", items.Select(i => $"{i.Key}|{i.Label}|{i.Kind}|{i.ReviewKind}|{i.Active}|{i.Pinned}|{i.Dot.ToArgb()}"))
            + "|" + _ui.SwitcherPinned;
        if (sig != _switcherSig)
        {
            _switcherSig = sig;
            _switcherIds.Clear();
            _switcherIds.AddRange(items.Select(i => i.Key));
            _switcher.Pinned = _ui.SwitcherPinned;
            _switcher.SetItems(items);
        }
        if (!_switcher.Visible) { try { _switcher.Show(this); } catch { } }
        PlaceSwitcher();
    }

    /// <summary>핀이면 본 창 아래 가운데(화면 밖이면 상태줄 위), 아니면 옮겨 둔 자리.</summary>
    void PlaceSwitcher()
    {
        if (_switcher is not { IsDisposed: false } b || !b.Visible) return;
        var sz = b.Size;
        float s = TabStrip.UiScale(this);
        Rectangle r;
        if (!_ui.SwitcherPinned && _ui.SwitcherX >= 0 && _ui.SwitcherY >= 0)
            r = FitToScreens(new Rectangle(_ui.SwitcherX, _ui.SwitcherY, sz.Width, sz.Height));
        else
        {
            var wa = Screen.FromControl(this).WorkingArea;
            int x = Left + (Width - sz.Width) / 2, y = Bottom + (int)(4 * s);
            if (y + sz.Height > wa.Bottom)
            {
                // 창이 화면 아래 끝까지 오면(최대화 등) 상태줄 가운데에 얹는다
                var sb = _statusBar.Visible ? _statusBar.RectangleToScreen(_statusBar.ClientRectangle) : Rectangle.Empty;
                y = sb.Height > 0 ? sb.Top + (sb.Height - sz.Height) / 2 : Bottom - sz.Height - (int)(12 * s);
            }
            r = FitToScreens(new Rectangle(x, y, sz.Width, sz.Height));
        }
        if (b.Bounds != r) b.Bounds = r;
        b.EnsureTopmost();
    }

    void SwitcherPick(string key)
    {
        if (key.StartsWith(TeamStripPre)) { TeamStripOpen(key); return; }
        var t = _tabs.FirstOrDefault(x => x.Id == key);
        if (t == null) return;
        if (t.Detached is DetachedWindow w)
        {
            if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
            w.Activate();
            return;
        }
        if (_teamViewSnap != null) TeamView("");
        if (Form.ActiveForm != this) Activate();
        SwitchTo(t.Id);
        _switcherSig = "";
        RefreshSwitcher();
    }

    // 칸을 끌어 놓음: 본 창 밖이면 떼고, 따로 띄운 탭을 본 창에 놓으면 합친다
    void SwitcherDropped(string key, Point pt)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == key);
        if (t == null) return;
        if (t.Detached is DetachedWindow) { if (OverMain(pt)) MergeTabAnimated(t); }
        else if (!OverMain(pt)) TabDraggedOut(t.Id, pt);
    }

    /// <summary>전환바 켜고 끄기(보기 메뉴의 전환바) — 떼어진 창들의 줄도 함께.</summary>
    void SetSwitcherOn(bool on)
    {
        _ui.SwitcherOn = on;
        SaveUi();
        if (_switcherMenuItem != null) _switcherMenuItem.Checked = on;
        foreach (var w in _detached.ToList())
        {
            if (!on && w.Bar != null) { try { w.Bar.Close(); w.Bar.Dispose(); } catch { } w.Bar = null; }
            else if (on && (w.Bar == null || w.Bar.IsDisposed)) MakeDetachedBar(w);
        }
        if (!on && _switcher != null) { try { _switcher.Close(); _switcher.Dispose(); } catch { } _switcher = null; }
        _switcherSig = "";
        RefreshSwitcher();
    }

    // 본 창을 옮기거나 숨기면 전환바도 따라가고, 0.5초마다 상태 점·목록을 맞춘다(같으면 그대로)
    void SwitcherHook()
    {
        if (_swHooked) return;
        _swHooked = true;
        Move += (_, _) => PlaceSwitcher();
        Resize += (_, _) => RefreshSwitcher();
        VisibleChanged += (_, _) => RefreshSwitcher();
        Activated += (_, _) => _switcher?.EnsureTopmost();
        _swTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _swTimer.Tick += (_, _) =>
        {
            if (IsDisposed) return;
            try { RefreshSwitcher(); RefreshDetachedBars(); } catch { }
        };
        _swTimer.Start();
        FormClosed += (_, _) =>
        {
            _swTimer?.Stop(); _swTimer?.Dispose(); _swTimer = null;
            try { _switcher?.Close(); _switcher?.Dispose(); } catch { }
            _switcher = null;
        };
    }
}
