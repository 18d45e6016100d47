using System.Text.Json;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Named teams whose work+review members are BOTH currently in `strip` (own-computer, ready rows —
    /// caller supplies the ready list), mapped by strip id (TeamStripPre+teamName) → (def, work, review).
    /// </summary>
    private Dictionary<string, (TeamDef Def, TabInfo Work, TabInfo Review)> TeamPairsIn(List<TabInfo> strip)
    {
        var r = new Dictionary<string, (TeamDef, TabInfo, TabInfo)>();
        var memberIds = new HashSet<string>(); // a session can back two teams — first match wins, never a tab twice
        foreach (var td in Teams())
        {
            // Tabs with no session never match. A tab whose session was replaced still matches
            // through its previous session ids.
            var w = strip.FirstOrDefault(x => x.SessionId.Length > 0 && (x.SessionId == td.WorkSid || x.PrevSessionIds.Contains(td.WorkSid)));
            var rv = strip.FirstOrDefault(x => x.SessionId.Length > 0 && (x.SessionId == td.ReviewSid || x.PrevSessionIds.Contains(td.ReviewSid)));
            // A tab already claimed by an earlier team skips this whole team, so the order of
            // Teams() decides which team gets a shared session. A team whose two roles resolve to
            // the same tab is skipped too.
            if (w is null || rv is null || ReferenceEquals(w, rv) || memberIds.Contains(w.Id) || memberIds.Contains(rv.Id)) continue;
            memberIds.Add(w.Id); memberIds.Add(rv.Id);
            r[TeamStripPre + td.Name] = (td, w, rv);
        }
        return r;
    }

    private List<TabStrip.Item> StripItems()
    {
        var strip = StripTabs.ToList();
        _stripTeams = TeamPairsIn(strip);
        var memberKey = new Dictionary<string, string>(); // tab id → strip id
        foreach (var (sid, th) in _stripTeams) { memberKey[th.Work.Id] = sid; memberKey[th.Review.Id] = sid; }
        var r = new List<TabStrip.Item>();
        var emitted = new HashSet<string>();
        foreach (var t in strip)
        {
            // The team item takes the strip position of whichever member comes first. The
            // `emitted` set drops the second member. Cached items are reused, so the strip keeps
            // the same object across rebuilds.
            if (memberKey.TryGetValue(t.Id, out var sid)) { if (emitted.Add(sid)) { if (!_teamStripItems.TryGetValue(sid, out var it)) _teamStripItems[sid] = it = new TabStrip.Item { Id = sid }; SyncTeamItem(sid, it); r.Add(it); } }
            else r.Add(t.Item); // the SAME object as TabStrip._items — pushes/busy/remote/title all show on the strip
        }
        // ToList snapshots the keys, because removing from the dictionary while enumerating its
        // Keys would throw.
        foreach (var k in _teamStripItems.Keys.Where(k => !_stripTeams.ContainsKey(k)).ToList()) _teamStripItems.Remove(k); // dissolved teams
        return r;
    }

    /// <summary>Synthesize a team strip item from its two member tabs (strip ring shows work primary / review secondary inside the unchanged shape).</summary>
    private void SyncTeamItem(string key, TabStrip.Item it)
    {
        if (!_stripTeams.TryGetValue(key, out var th)) return;
        it.Title = th.Def.Name.EndsWith("팀") ? th.Def.Name : th.Def.Name + " 팀";
        it.Kind = th.Work.Item.Kind; it.ReviewKind = th.Review.Item.Kind; it.PcIcon = "none";
        // The team reads busy if either member is busy, but remote only if both are remote.
        it.Busy = th.Work.Item.Busy || th.Review.Item.Busy;
        it.Dot = th.Work.Item.Dot.IsEmpty ? th.Review.Item.Dot : th.Work.Item.Dot;
        it.Remote = th.Work.Item.Remote && th.Review.Item.Remote;
        // The merged item never shows pinned or usage; pinning is reflected in the menu check
        // instead.
        it.Pinned = false; it.Usage = "";
    }

    /// <summary>Per push: refresh synthesized team items from their (already usage-refreshed) member tabs.</summary>
    private void SyncTeamStripItems() { foreach (var (key, it) in _teamStripItems) SyncTeamItem(key, it); }

    /// <summary>For a tab: its team's strip id while the strip shows one merged item (not in team view), else the tab's own id.</summary>
    private string StripId(string tabId)
    {
        foreach (var (key, th) in _stripTeams)
            if (th.Work.Id == tabId || th.Review.Id == tabId) return key;
        return tabId;
    }

    // ---- team strips: interaction ------------------------------------------------------------

    private bool TeamViewOn => _teamViewSnap is not null && _layoutActive;

    /// <summary>The selection id the strip renders: the open team's strip id while in team view, else the shown tab's strip id.</summary>
    private string? StripSelId()
    {
        if (TeamViewOn) return TeamStripPre + _teamViewName;
        return _cur is not null ? StripId(_cur.Id) : null;
    }

    /// <summary>Primary action on a team item: show BOTH members side by side (enter team view).</summary>
    private void TeamStripOpen(string key)
    {
        var name = key[TeamStripPre.Length..];
        if (TeamViewOn && _teamViewName!.Equals(name, StringComparison.OrdinalIgnoreCase)) return; // already both shown
        using var doc = JsonDocument.Parse(TeamView(name));
        // On failure the message is flashed, but the strip is still rebuilt and the switcher
        // refreshed.
        if (!doc.RootElement.GetProperty("ok").GetBoolean()) FlashLong(doc.RootElement.GetProperty("msg").GetString() ?? "", 6000);
        RebuildTabStrip();
        RefreshSwitcher(); // work/review ends take the red seat dot (TeamView issues no pushes when it enters/rides)
    }

    /// <summary>Right-click a team item: open · single either member · pin both · split (tabs live).</summary>
    private void TeamStripMenu(string key)
    {
        if (!_stripTeams.TryGetValue(key, out var th)) return;
        var menu = new ContextMenuStrip();
        menu.Font = UiFontDpi();
        menu.Items.Add("둘 나란히 보기", null, (_, _) => TeamStripOpen(key));
        // Team view is left first, so the switch lands in a plain single-tab layout.
        menu.Items.Add("작업 탭만 보기 — " + th.Work.Name, null, (_, _) => { if (_teamViewSnap is not null) TeamView(""); SwitchTo(th.Work.Id); RebuildTabStrip(); });
        menu.Items.Add("검토 탭만 보기 — " + th.Review.Name, null, (_, _) => { if (_teamViewSnap is not null) TeamView(""); SwitchTo(th.Review.Id); RebuildTabStrip(); });
        menu.Items.Add(new ToolStripSeparator());
        bool both = th.Work.Pinned && th.Review.Pinned;
        var pin = new ToolStripMenuItem("고정 — 두 탭 다 가리지 않기") { Checked = both };
        // This brings both members to one state. If both are pinned, both are unpinned. Otherwise
        // only the unpinned ones are toggled, so both end up pinned.
        pin.Click += (_, _) => { if (th.Work.Pinned == both) TogglePin(th.Work.Id); if (th.Review.Pinned == both) TogglePin(th.Review.Id); };
        menu.Items.Add(pin);
        menu.Items.Add("팀 분리하기 (두 탭을 따로 — 탭은 안 닫힘)", null, (_, _) => TeamStripSplit(th.Def.Name));
        // Disposal is deferred to a later message, so the menu is not disposed while its close and
        // click handling are still running.
        menu.Closed += (_, _) => BeginInvoke(() => menu.Dispose());
        menu.Show(Cursor.Position);
    }

    /// <summary>Splits a team from the strip, as the switcher does: the team is disbanded and its tabs stay open.</summary>
    private void TeamStripSplit(string name)
    {
        if (TeamViewOn && _teamViewName!.Equals(name, StringComparison.OrdinalIgnoreCase)) TeamView(""); // ride back to 1+1 first (never disband an open team)
        // The first try does not force. Only a failure flagged `ask` (a job is running) leads to the confirm and the
        // forced retry. Declining returns with no message and no rebuild.
        var r = TeamDisband(name, false);
        using (var doc = JsonDocument.Parse(r))
            if (!doc.RootElement.GetProperty("ok").GetBoolean() && doc.RootElement.TryGetProperty("ask", out var b) && b.ValueKind == JsonValueKind.True)
            {
                if (MessageBox.Show(this, doc.RootElement.GetProperty("msg").GetString() + "\n\n멈추고 팀을 분리할까요?", "팀 분리하기", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                r = TeamDisband(name, true);
            }
        // The final message is flashed whether the disband succeeded or not.
        using (var doc = JsonDocument.Parse(r)) FlashLong(doc.RootElement.GetProperty("msg").GetString() ?? "", 5000);
        RebuildTabStrip();
        RefreshSwitcher(); // new plain owns take the red seat dot (tabs live)
    }

    /// <summary>Close both member tabs (existing confirm path).</summary>
    private void TeamStripClose(string key)
    {
        if (!_stripTeams.TryGetValue(key, out var th)) return;
        if (MessageBox.Show(this, $"'{th.Def.Name}' 팀의 두 탭을 다 닫을까요?\n\n작업 {th.Work.Name} · 검토 {th.Review.Name}\n(한 탭만 닫으려면 우클릭 → 팀 분리하기 뒤에 닫으세요)", "팀 탭 닫기", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        if (_teamViewSnap is not null) TeamView(""); // restore the single-frame layout BEFORE the tabs go (SwitchTo would switch mid-entry)
        // Each close goes through the warning path, so each member can still be kept on its own
        // prompt.
        CloseTab(th.Work.Id, warn: true); CloseTab(th.Review.Id, warn: true);
    }

    /// <summary>Expands strip ids into real tab ids: a team item's id becomes its work and review tab ids, so reordering the strip moves both members.</summary>
    private IReadOnlyList<string> ExpandStripIds(IReadOnlyList<string> ids)
    {
        var outIds = new List<string>();
        foreach (var id in ids)
            if (_stripTeams.TryGetValue(id, out var th)) { outIds.Add(th.Work.Id); outIds.Add(th.Review.Id); }
            else outIds.Add(id);
        return outIds;
    }
}
