/*
 * Gives each team, meaning a pair of work and review session tabs, one supervisor tab and shows
 * that supervisor in the right-side panel. A tab counts as a supervisor only because of where its
 * working folder sits: TeamRoot\<team>\TeamOfficerLeaf. TeamOf maps any tab back to its team,
 * either from that folder path or from its current or earlier session ids. TeamOfficerToggle and
 * TeamOfficerFocus edit the _pvOffHidden set and open or resync the panel, and TeamOfficerPvSync
 * moves the wanted supervisor's view between _content and _pvBody. The tab context menu and
 * TeamPickFlow create teams through TeamSet. TeamFromOrder turns text commands into a status
 * reply, a TeamView call or a TeamStart call, and TeamView snapshots the grid so that a second
 * call restores it.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace memo_terminal
{
    internal sealed partial class MainForm : Form
    {
        // ---------- 팀 소대장: 팀마다 한 명. 🎖 단추로 본 창 오른쪽에 여는 '따로 떼어 낸 탭' ----------

        // 팀 소대장 CLAUDE.md — 지휘 체계와 편지 규칙. 소대장 탭을 만들 때 그 폴더에 두고, 🎖 로 다시 열 때마다 새로 쓴다.
        private string TeamOfficerGuide(TeamDef d)
        {
            // Mail addresses are written as name@agent so that two tabs sharing a name can still
            // be addressed apart, and the shared CommonGuide text is always appended last.
            return
"# 너는 '" + d.Name + "' 팀 소대장 — " + TeamOfficerName(d) + "\n\n" +
"지휘 체계: 사장님 → 사령관 → 중대장(`" + OfficerName + "`, 이 PC 하나) → 팀 소대장(너) → 팀원 둘.\n" +
"- 작업 탭: `" + d.WorkName + "` (" + AgentWord(d.WorkAgent) + ") — 코드를 고치고 만든다.\n" +
"- 검토 탭: `" + d.ReviewName + "` (" + AgentWord(d.ReviewAgent) + ") — 작업 결과를 검토한다.\n" +
"같은 이름의 탭이 둘이면 편지 주소에 AI 를 붙인다: `" + d.WorkName + "@" + d.WorkAgent + "` · `" + d.ReviewName + "@" + d.ReviewAgent + "`.\n\n" +
"너는 직접 코드를 고치지 않는다. 팀원에게 일을 나눠 주고, 결과를 검토하고, 위로 보고한다. " +
              "읽기·확인(git diff, 파일 보기, 시험 결과 보기)은 직접 해도 된다.\n\n" +
"## 일을 받으면 (중대장·사령관 편지, 또는 사장님이 이 탭에 직접 친 말)\n" +
"1. 작업 → 검토 → 고치기를 한 번에 돌리려면: `bash \"" + PvShPath + "\" team " + d.Name + " \"할 일 + 끝 기준\"` — 앱이 작업 탭에 시키고, 끝나면 검토 탭에 넘기고, 지적이 있으면 최대 3번 고치게 한 뒤 너에게 한 번 보고한다. 상태: `bash \"" + PvShPath + "\" team`.\n" +
"2. 한 탭에만 시킬 일(확인·조사·작은 수정)은 편지로: `bash \"" + PvShPath + "\" mail " + d.WorkName + "@" + d.WorkAgent + " \"할 일 + 끝 기준 + 끝나면 " + TeamOfficerName(d) + " 에게 보고\"`.\n" +
"3. 일이 팀 범위(이 팀 폴더·저장소)를 벗어나면 하지 말고 중대장에게 그대로 알린다.\n\n" +
"## 보고를 받으면 — 검토\n" +
"- 시킨 일과 한 일이 맞는지, 바뀐 것(`git status`·`git diff --stat`·새 커밋), 시험·화면 확인을 했는지, 못 한 것을 밝혔는지.\n" +
"- 통과 → 위로 보고 / 보완 → 팀원에게 구체적으로 다시(한 일에 최대 3번) / 막힘 → 이유와 함께 위로.\n" +
"- 중대장·사령관 편지로 받은 일이면 그 보낸이에게 한 통으로 보고(`mail " + OfficerName + " \"…\"`). 사장님이 이 탭에 직접 친 일이면 편지하지 말고 이 탭 마지막 답에만.\n\n" +
"## 보고 규칙(사장님)\n" +
"- 위로 보내는 보고는 **결과와 결정 필요한 것만 5줄 안으로**. 과정 설명 금지. 첫 줄은 결과 한 줄.\n" +
CommonGuide();
        }

        // 팀 소대장 폴더 — <TeamRoot>\<팀>\소대장
        private static string TeamOfficerDir(TeamDef d)
        {
            // Example: with TeamRoot C:\teams and team "web", this gives
            // C:\teams\web\<TeamOfficerLeaf>. IsTeamOfficerDir accepts exactly this shape.
            return Path.Combine(TeamRoot, d.Name, TeamOfficerLeaf);
        }

        // 팀 소대장 탭 이름 — 이 PC 별명 + 팀 이름.
        private string TeamOfficerName(TeamDef d)
        {
            // Example: PcNick "home" and team "web" give "home_web_팀소대장".
            return PcNick() + "_" + d.Name + "_팀소대장";
        }

        /// <summary>
        /// Decides by path shape alone. The last segment must equal TeamOfficerLeaf, ignoring case,
        /// and its grandparent must be TeamRoot. The team folder in between is not checked against
        /// Teams(). Blank input returns false, and so does any exception from path normalization.
        /// </summary>
        private static bool IsTeamOfficerDir(string wd)
        {
            if (string.IsNullOrWhiteSpace(wd)) return false;
            try
            {
                // Trimming the trailing backslash matters because GetFileName on "...\leaf\"
                // returns an empty string, not the leaf.
                var full = Path.GetFullPath(wd).TrimEnd('\\');
                // <TeamRoot 팀들 폴더>\<팀>\소대장 ─ 팀 루트 바로 아래의 소대장 폴더
                if (!string.Equals(Path.GetFileName(full), TeamOfficerLeaf, StringComparison.OrdinalIgnoreCase)) return false;
                var team = Path.GetDirectoryName(full);
                // The parent of a root-level path is null, so a supervisor folder placed directly
                // under a drive root is rejected here.
                return team != null && SameDir(Path.GetDirectoryName(team), TeamRoot);
            }
            catch { return false; }
        }

        /// <summary>
        /// WorkDir is the only thing that marks a supervisor tab; its name is never consulted.
        /// </summary>
        private static bool IsTeamOfficerTab(TabInfo t)
        {
            return IsTeamOfficerDir(t.WorkDir);
        }

        // 이 탭이 속한 팀(작업탭·검토탭·팀 소대장 탭 다 같음). 어느 팀에도 안 들었으면 null.
        private TeamDef TeamOf(TabInfo t)
        {
            // The two branches exist because supervisor tabs are found by folder while member tabs
            // are found by session id.
            if (t == null) return null;
            var teams = Teams();
            if (IsTeamOfficerTab(t))
            {
                // The team name is the supervisor folder's parent folder name, the same shape
                // IsTeamOfficerDir checked. If no TeamDef has that name, the result is null.
                var team = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(t.WorkDir).TrimEnd('\\')));
                return teams.FirstOrDefault(d => d.Name.Equals(team, StringComparison.OrdinalIgnoreCase));
            }
            // A tab without a session id cannot match WorkSid or ReviewSid, so it belongs to no
            // team.
            if (t.SessionId.Length == 0) return null;
            // PrevSessionIds lets a tab still map to its team when the team recorded one of the
            // tab's earlier session ids. The first team that matches wins.
            return teams.FirstOrDefault(d => d.WorkSid == t.SessionId || d.ReviewSid == t.SessionId ||
                                             t.PrevSessionIds.Contains(d.WorkSid) || t.PrevSessionIds.Contains(d.ReviewSid));
        }

        /// <summary>
        /// If several tabs share the supervisor folder, the one earliest in _tabs is returned.
        /// </summary>
        private TabInfo TeamOfficerTab(TeamDef d)
        {
            return _tabs.FirstOrDefault(x => SameDir(x.WorkDir, TeamOfficerDir(d)));
        }

        // 지금 오른쪽 빈 자리(우리 창의 패널)에 얹혀 있는 팀 소대장 탭(없으면 null).
        private TabInfo PvOfficerTab
        {
            get
            {
                // A supervisor sits in the panel exactly when its Detached field points at _pvBody
                // itself. This is how TeamOfficerPvSync marks it when mounting.
                return _pvBody == null ? null : _tabs.FirstOrDefault(x => x.Detached != null && x.Detached == _pvBody);
            }
        }

        private bool PvOfficerWanted(TabInfo t)
        {
            // Four conditions must all hold: the panel is open, the tab is in a team, that team is
            // not in _pvOffHidden, and the team's supervisor tab exists outside a DetachedWindow.
            if (!PvIsOpen) return false;
            var d = TeamOf(t);
            if (d == null || _pvOffHidden.Contains(d.Name)) return false;
            var off = TeamOfficerTab(d);
            return off != null && !(off.Detached is DetachedWindow); // 밖으로 떼 둔 소대장은 여기 두지 않는다
        }

        // 현재 탭(또는 _pvOffHidden 으로 숨긴 팀)에 맞춰 팀 소대장 패널을 갱신한다.
        //   · 소대장 탭이 있고 여기 둘 만하면 → 오른쪽 자리에 얹음(옛 감시자 패널에 있던 것이면 먼저 되돌려 옴)
        //   · 여기 둘 수 없는 상황이면 → 그 소대장 탭만 본 창으로 돌린다(띄워 둔 채) — 독립 창으로 미리 뜯어낸 것은 존중
        //   · 소대장을 얹었으면 위에 팀 이름 표지를 보이고, 🎖 단추로 상태를 보인다.
        private void TeamOfficerPvSync()
        {
            // Nothing can be mounted until the panel body control exists.
            if (_pvBody == null) return;
            var curTeam = TeamOf(_cur);
            TabInfo wantT = null;
            if (PvOfficerWanted(_cur))
            {
                var off = TeamOfficerTab(curTeam);
                if (off != null && !(off.Detached is DetachedWindow)) wantT = off;
            }
            var curOff = PvOfficerTab;
            // The current occupant is sent back before a different supervisor is mounted, so at
            // most one supervisor view lives in _pvBody. When the current tab is in no team, wantT
            // is null and the occupant simply leaves.
            if (curOff != null && curOff != wantT) PvOfficerReturn(curOff);
            if (wantT != null)
            {
                // EnsureView creates the view for a supervisor tab that has never been shown, so
                // the move below has a control to reparent.
                if (wantT.View == null) EnsureView(wantT); // 새로 만든 소대장 탭(아직 안 뜸)
                if (wantT.Detached != null && wantT.Detached == _offPanel) // 옛날 감시자 패널에 있으면 되돌림
                {
                    ReturnFromOfficerSide(wantT);
                    if (_offPanel != null) _offPanel.Visible = false;
                    RefreshRoleButtons();
                }
                // The move happens only when the tab is attached to the main window. A tab whose
                // Detached is already _pvBody skips it and is just made visible again.
                if (wantT.Detached == null && wantT.View != null)
                {
                    _content.Controls.Remove(wantT.View);
                    wantT.View.Dock = DockStyle.Fill;
                    _pvBody.Controls.Add(wantT.View);
                    wantT.Detached = _pvBody;
                    if (wantT.Band != null) wantT.Band.Visible = false; // 오른쪽 패널이 대신해 준다
                    // A tab that is Ready but has no Pty gets StartRoleSoon, so mounting also
                    // starts the supervisor's process.
                    if (wantT.Ready && wantT.Pty == null) StartRoleSoon(wantT);
                }
                if (wantT.View != null) { wantT.View.Visible = true; wantT.View.BringToFront(); }
            }
            if (wantT != null)
            {
                if (_pvOffHead == null)
                {
                    _pvOffHead = new Label
                    {
                        Dock = DockStyle.Top,
                        Height = S(28),
                        Font = new Font(UiFont, FontStyle.Bold),
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(S(10), 0, 0, 0),
                        BackColor = Color.FromArgb(236, 232, 246),
                        ForeColor = Color.FromArgb(74, 63, 122)
                    };
                    _pvBody.Controls.Add(_pvOffHead);
                }
                // curTeam cannot be null here, because wantT is only set when
                // PvOfficerWanted(_cur) found a team.
                _pvOffHead.Text = "🎖 소대장 — " + curTeam.Name + " 팀";
                _pvOffHead.Visible = true;
                // The header is added to _pvBody after the view. Without this call, the
                // Fill-docked view would be laid out first and take the area the header needs.
                _pvOffHead.SendToBack(); // 먼저 도킹되어 맨 위 줄을 차지한다
            }
            else if (_pvOffHead != null) _pvOffHead.Visible = false;
            if (_pvOffBtn != null)
            {
                var inTeam = curTeam != null;
                // The separator's visibility follows the button's, and both change only when team
                // membership actually flips.
                if (_pvOffBtn.Visible != inTeam) { _pvOffBtn.Visible = inTeam; if (_pvOffSep != null) _pvOffSep.Visible = inTeam; }
                _pvOffBtn.Text = "🎖";
                // The highlighted background is the only on-button sign that a supervisor is being
                // shown.
                _pvOffBtn.BackColor = wantT != null ? Color.FromArgb(236, 232, 246) : Color.Transparent;
                _pvTip.SetToolTip(_pvOffBtn, wantT != null ? "팀 소대장 보는 중 — 누르면 폴더 보기 (소대장은 계속 일해요)"
                    : (curTeam != null ? curTeam.Name : null) + " 팀 소대장 보기");
            }
            RefreshTopRoleButtons();
        }

        // 팀 소대장 탭을 오른쪽에서 본 창으로 돌린다(일은 멈추지 않음).
        private void PvOfficerReturn(TabInfo t)
        {
            // The view is parked hidden in _content rather than disposed, so the supervisor's
            // session keeps running. Clearing Detached is what stops PvOfficerTab from finding the
            // tab.
            if (t.View != null)
            {
                _pvBody?.Controls.Remove(t.View);
                t.View.Dock = DockStyle.None;
                t.View.Visible = false;
                _content.Controls.Add(t.View);
            }
            t.Detached = null;
        }

        // 🎖 단추 — 현재 탭의 팀 소대장 보기를 켜고 끈다(보기를 끄면 숨김에 담아 아예 띄우지 않음).
        private void TeamOfficerToggle()
        {
            // The button works on the team of the current tab; outside a team it only shows a
            // hint.
            var d = TeamOf(_cur);
            if (d == null)
            {
                FlashStatus("팀 탭을 보고 있을 때 쓸 수 있어요 — 위 탭 줄에서 'OO 팀'을 먼저 눌러 주세요");
                return;
            }
            var off = TeamOfficerTab(d);
            // Pressing while this team's supervisor is already in the panel hides it. The team
            // name goes into _pvOffHidden, which PvOfficerWanted checks, so the supervisor stays
            // out until shown again.
            if (off != null && PvIsOpen && PvOfficerTab == off) { _pvOffHidden.Add(d.Name); PvSync(); return; }
            // Any other press removes the team from the hidden set before showing the supervisor.
            _pvOffHidden.Remove(d.Name);
            if (off == null)
            {
                // The first press for a team creates the supervisor tab and its folder through
                // EnsureRoleTab. If the lookup still finds no tab afterwards, the method stops.
                EnsureRoleTab(TeamOfficerDir(d), TeamOfficerName(d), TeamOfficerGuide(d));
                off = TeamOfficerTab(d);
                if (off == null) return;
            }
            else
            {
                // The guide is rewritten as UTF-8 without a byte-order mark, and write failures
                // are ignored so that showing the panel still proceeds.
                try { File.WriteAllText(Path.Combine(TeamOfficerDir(d), "CLAUDE.md"), TeamOfficerGuide(d), new UTF8Encoding(false)); } catch { }
                if (off.Ready && off.Pty == null) StartRoleSoon(off);
            }
            // Opening the panel or resyncing it is what causes the supervisor to be mounted.
            if (!PvIsOpen) PvSetOpen(true, null); else PvSync();
            try { off.View?.Focus(); } catch { }
        }

        // '팀 소대장 보기' — 팀에 든 탭을 고르면 그 팀으로 옮기고 그 팀의 소대장을 띄운다.
        private void TeamOfficerFocus(TabInfo t)
        {
            var d = TeamOf(t);
            // tm is another non-role tab of the same team that is attached to the main window. It
            // serves as the switch target, because switching to a detached or supervisor tab would
            // not put a team tab in front.
            var tm = d == null ? null : _tabs.FirstOrDefault(x => x != t && TeamOf(x)?.Name == d.Name && !IsRoleTab(x) && x.Detached == null);
            if (d == null || tm == null) { FlashStatus("'" + t.Name + "' 팀의 탭이 열려 있지 않아요"); return; }
            // The switch is skipped when the current tab already belongs to that team, so the
            // user's position within the team is kept.
            if (TeamOf(_cur)?.Name != d.Name) SwitchTo(tm.Id);
            _pvOffHidden.Remove(d.Name);
            if (!PvIsOpen) PvSetOpen(true, null); else PvSync();
            // Focus goes to the chosen tab t, not to the supervisor.
            try { t.View?.Focus(); } catch { }
        }

        // 탭 우클릭 메뉴 — 고정 + 팀 분리하기/팀 정하기.
        private void TabMenu(string id)
        {
            var t = _tabs.FirstOrDefault(x => x.Id == id);
            if (t == null) return;
            var m = new ContextMenuStrip { Font = UiFontDpi() };
            var pinItem = new ToolStripMenuItem("고정 — 이 탭은 가리지 않기") { Checked = t.Pinned };
            pinItem.Click += (_, __) => TogglePin(t.Id);
            m.Items.Add(pinItem);
            m.Items.Add(new ToolStripSeparator());
            // The menu offers exactly one of splitting or forming a team, depending on whether
            // TeamOf finds a team for this tab.
            var td = TeamOf(t);
            if (td != null)
                m.Items.Add("팀 분리하기 — '" + td.Name + "' 팀 (탭은 안 닫힘)", null, (_, __) => TeamStripSplit(td.Name));
            else
            {
                var pick = new ToolStripMenuItem("팀 정하기… (이 탭과 다른 세션 하나를 팀으로)");
                // The item stays visible but disabled for tabs that cannot be grouped, and the
                // tooltip explains why.
                pick.Enabled = TeamPickable(t);
                if (!pick.Enabled) pick.ToolTipText = "AI(Claude·Codex 등) 탭이 켜져 있을 때만 팀을 만들 수 있어요";
                pick.Click += (_, __) => TeamPickFlow(t);
                m.Items.Add(pick);
            }
            // Disposal is posted with BeginInvoke so that it runs after the current menu event
            // processing, not inside the Closed handler.
            m.Closed += (_, __) => BeginInvoke(new Action(() => m.Dispose()));
            m.Show(Cursor.Position);
        }

        // 팀으로 묶을 수 있는 탭: 우리 창의, (개인) AI(Claude·Codex 계열) 세션 탭이고 아직 어느 팀에도 안 든 것.
        private bool TeamPickable(TabInfo t)
        {
            // The final TeamOf check keeps tabs that already belong to a team from being offered
            // again.
            return _tabs.Contains(t) && t.Pty != null && t.SessionId.Length > 0 && !IsRoleTab(t) && !IsBrowser(t) && IsAiAgent(t.Agent ?? "") && TeamOf(t) == null;
        }

        // '팀 정하기…' — 작업 탭 + (반대 AI 의) 검토 탭을 골라 이름 붙인다. 나머지는 작은 대화상자(기존 UI와 같은 결).
        private void TeamPickFlow(TabInfo first)
        {
            // Candidates are recomputed when the dialog opens. Both combo boxes list the same
            // cands in the same order, so a combo index is also an index into cands.
            var cands = _tabs.Where(TeamPickable).ToList();
            if (cands.Count < 2) { FlashLong("팀으로 묶을 다른 AI 탭이 없어요 — 켜져 있고 다른 팀에 안 든 Claude·Codex 탭이 둘 있어야 해요", 5000); return; }
            const string FONT = "Malgun Gothic"; const float FS = 10f;
            // Sizes are scaled by the window's DPI. At 144 DPI k is 1.5, so s(460) becomes 690
            // pixels.
            var k = DeviceDpi / 96f; Func<int, int> s = v => (int)Math.Round(v * k);
            var f = new Form { Text = "팀 정하기", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(s(460), s(250)), Font = new Font(FONT, FS), ShowInTaskbar = false };
            try
            {
            Func<string, int, Label> lab = (t, y) => { var l = new Label { Text = t, Location = new Point(s(16), y), AutoSize = true }; f.Controls.Add(l); return l; };
            Func<int, ComboBox> row = y =>
            {
                var c = new ComboBox { Location = new Point(s(110), y), Width = s(330), DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var w in cands) c.Items.Add((AgentWord(w.Agent ?? "")) + " — " + w.Name + ((w.Note ?? "").Length > 0 ? "  ☆" + w.Note : ""));
                f.Controls.Add(c); return c;
            };
            lab("작업 탭", s(20)); var cw = row(s(20));
            lab("검토 탭", s(62)); var cr = row(s(62));
            lab("팀 이름", s(104));
            var tn = new TextBox { Location = new Point(s(110), s(101)), Width = s(330) };
            f.Controls.Add(tn);
            var hint = new Label { Location = new Point(s(16), s(140)), Size = new Size(s(430), s(44)), ForeColor = Color.FromArgb(102, 102, 102), Text = "보통은 작업 = Claude, 검토 = Codex. 결성하면 오른쪽에 이 팀의 팀 소대장이 생겨요(🎖 단추로 열기)." };
            f.Controls.Add(hint);
            var ok = new Button { Text = "팀 결성", DialogResult = DialogResult.OK, Location = new Point(s(250), s(200)), Size = new Size(s(95), s(32)) };
            var ca = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(s(350), s(200)), Size = new Size(s(90), s(32)) };
            f.Controls.Add(ok); f.Controls.Add(ca);
            f.AcceptButton = ok; f.CancelButton = ca;
            // 기본안: 고르던 탭을 작업 탭으로, 반대 AI 의 나머지 탭을 검토 탭으로.
            var firstIsCx = first.Agent == "codex";
            var firstIndex = cands.IndexOf(first);
            // The proposed partner is the first candidate of the other agent kind, or any other tab
            // when there is none. Tabs noted "검토용" come first, then the tab whose id is SelectedTabId.
            var partner = cands.Where(x => IsCxAgent(x.Agent ?? "") != firstIsCx).OrderByDescending(x => string.Equals(x.Note ?? "", "검토용", StringComparison.OrdinalIgnoreCase)).ThenByDescending(x => x.Id == SelectedTabId).FirstOrDefault() ?? cands.First(x => x != first);
            // Example: with cands [A, B], first = A of the non-cx kind and partner = B, the work
            // box gets index 0 and the review box index 1. If first is the cx kind, the two are
            // swapped.
            var partnerIndex = cands.IndexOf(partner);
            cw.SelectedIndex = firstIsCx ? partnerIndex : firstIndex;
            cr.SelectedIndex = firstIsCx ? firstIndex : partnerIndex;
            // The suggested name is based on whichever tab ends up in the work box.
            tn.Text = TeamSuggestName(cands[cw.SelectedIndex]);
            // Changing the work box regenerates the name, overwriting anything typed, but only
            // when both boxes hold different tabs.
            cw.SelectedIndexChanged += (_, __) => { if (cw.SelectedIndex >= 0 && cr.SelectedIndex >= 0 && cw.SelectedIndex != cr.SelectedIndex) tn.Text = TeamSuggestName(cands[cw.SelectedIndex]); };
            // The dialog is shown again after each rejected attempt, keeping the user's choices.
            // Cancel or close returns, and the finally block disposes the form either way.
            while (true)
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                var iw = cw.SelectedIndex; var ir = cr.SelectedIndex;
                if (iw < 0 || ir < 0 || iw == ir) { MessageBox.Show(f, "작업 탭과 검토 탭을 서로 다른 탭으로 골라 주세요.", "팀 정하기"); continue; }
                var w = cands[iw]; var r = cands[ir];
                // TeamSet answers with JSON carrying "ok" and an optional "msg". A failure message
                // is shown and the dialog reopens.
                using var res = JsonDocument.Parse(TeamSet(tn.Text.Trim(), w, r, "", true));
                var msg = res.RootElement.TryGetProperty("msg", out var mm) ? (mm.GetString() ?? "") : "";
                if (!res.RootElement.GetProperty("ok").GetBoolean()) { MessageBox.Show(f, msg, "팀 정하기"); continue; }
                RoleLog("팀 직접 결성: " + msg);
                // The new team is looked up again by either member, so its supervisor tab and
                // folder can be created right away.
                var teamAfter = Teams().FirstOrDefault(d2 => TeamOf(w) == d2 || TeamOf(r) == d2);
                if (teamAfter != null) EnsureRoleTab(TeamOfficerDir(teamAfter), TeamOfficerName(teamAfter), TeamOfficerGuide(teamAfter));
                RebuildTabStrip(); RefreshSwitcher();
                FlashLong("🤝 " + msg + " — 🎖 팀 소대장 단추로 오른쪽에 열 수 있어요", 6000);
                return;
            }
            }
            finally { f.Dispose(); }
        }

        // 팀 이름 기본안 — 작업 탭의 라벨에서 공백→밑줄로. 겹치면 숫자를 붙인다.
        private string TeamSuggestName(TabInfo w)
        {
            // Example: the label "web app" becomes "web_app". If a team with that name exists, the
            // next tries are "web_app2", then "web_app3", and so on. A label rejected by
            // TeamNameOk falls back to the base "팀".
            var b = SwitcherLabel(w.Name).Trim().Replace(' ', '_');
            if (!TeamNameOk(b)) b = "팀";
            var name = b; var n = 2;
            while (Teams().Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) name = b + (n++);
            return name;
        }

        // /team 의 해석 — null 이면 일반 요청. "팀 상태" / "팀 <이름> 보기" / "팀 <이름>: <할 일>".
        private string TeamFromOrder(string order)
        {
            // Plan re-wraps a TeamView or TeamStart JSON result as a "plan" object that keeps ok
            // and msg. When msg is missing, it supplies a status-command hint.
            string Plan(string json)
            {
                using var res = JsonDocument.Parse(json);
                return JsonSerializer.Serialize(new { @type = "plan", ok = res.RootElement.GetProperty("ok").GetBoolean(), msg = res.RootElement.TryGetProperty("msg", out var mm) ? mm.GetString() : "팀 상태: pv.sh team" });
            }
            // Matches only the whole phrase "팀 상태", with any spacing, and answers it directly with
            // the status text.
            if (System.Text.RegularExpressions.Regex.IsMatch(order, @"^\s*팀\s*상태\s*$"))
                return JsonSerializer.Serialize(new { @type = "plan", ok = true, msg = TeamStatusText() });
            // "팀 <name> 보기" captures a name without spaces. Example: "팀 web 보기" calls
            // TeamView("web").
            var mv = System.Text.RegularExpressions.Regex.Match(order, @"^\s*팀\s+(\S+?)\s+보기\s*$");
            if (mv.Success) return Plan(TeamView(mv.Groups[1].Value));
            // Accepts an ASCII or a full-width colon, and the task may span several lines.
            // Example: "팀 web: fix login" calls TeamStart("web", "fix login").
            var md = System.Text.RegularExpressions.Regex.Match(order, @"^\s*팀\s+(\S+?)\s*[:：]\s*([\s\S]+)$");
            if (!md.Success) return null;
            return Plan(TeamStart(md.Groups[1].Value, md.Groups[2].Value));
        }

        // 팀 단위 '팀 보기' — 그 팀의 작업탭·검토탭만 나와 있는 가로 2칸 모습으로 바꾼다. 이름을 비우거나 지금
        //   보고 있는 팀의 이름이면 접는다(원래 배치로). 그 밖의 이름이면 그 팀으로 갈아 보여 준다.
        private string TeamView(string name)
        {
            // The closing branch applies only while a snapshot exists, and only for a blank name
            // or the team currently shown.
            if (_teamViewSnap != null && (string.IsNullOrWhiteSpace(name) || name.Trim().Equals(_teamViewName, StringComparison.OrdinalIgnoreCase)))
            {
                foreach (var x in _tabs)
                {
                    // Tabs opened after the snapshot was taken have no saved entry, so they are
                    // left unplaced and no longer excluded.
                    if (_teamViewSnap.TryGetValue(x.Id, out var saved)) { x.Col = saved.Col; x.Row = saved.Row; x.ColSpan = saved.ColSpan; x.RowSpan = saved.RowSpan; x.Placed = saved.Placed; x.Excluded = saved.Excluded; }
                    else { x.Placed = false; x.Excluded = false; }
                }
                _gridCols = _teamViewCols; _gridRows = _teamViewRows;
                var closedName = _teamViewName;
                _teamViewSnap = null; _teamViewName = "";
                _ui.LayoutView = _teamViewUiGrid; SaveUi();
                // If grid view was active before, it is re-entered. Otherwise the view returns to
                // the previously current tab, or to the first attached non-officer tab. With
                // neither available, layout mode is turned off.
                if (_teamViewWasGrid) EnterGridView();
                else
                {
                    var cur = _tabs.FirstOrDefault(x => x.Id == _teamViewCur && x.Detached == null)
                        ?? _tabs.FirstOrDefault(x => x.Detached == null && !IsOfficerTab(x));
                    if (cur != null) SwitchTo(cur.Id); else { _layoutActive = false; _tabStrip.LayoutActive = false; RelayoutView(); }
                    if (_ui.LayoutView != _teamViewUiGrid) { _ui.LayoutView = _teamViewUiGrid; SaveUi(); }
                    SaveLayout();
                }
                RebuildTabStrip();
                return Json(new { ok = true, msg = "팀 '" + closedName + "' 보기를 닫고 원래 배치로 돌렸어요" });
            }
            var d = Teams().FirstOrDefault(x => x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
            // The error message lists the existing team names to help correct a mistyped name.
            if (d == null) return Json(new { ok = false, msg = "'" + name + "' 팀이 없어요" + (Teams().Count > 0 ? " (있는 팀: " + string.Join(", ", Teams().Select(x => x.Name)) + ")" : "") });
            var w = TeamTab(d.WorkSid); var r = TeamTab(d.ReviewSid);
            // Both member tabs must be open. If both are closed, only the work tab is named.
            if (w == null || r == null) return Json(new { ok = false, msg = (w == null ? d.WorkName : d.ReviewName) + " 탭이 닫혀 있어요" });
            if (w.Detached != null || r.Detached != null) return Json(new { ok = false, msg = "따로 떼어 낸 탭이 있어요 — 본 창에 합친 뒤 보세요" });
            // 기존 배치를 스냅샷한 뒤 가로 2칸으로 바꾼다(왼쪽 작업 · 오른쪽 검토).
            if (_teamViewSnap == null)
            {
                // A snapshot is taken only when none exists. Going from team A's view straight to
                // team B's keeps the layout from before A, and the closing call returns to that
                // layout.
                _teamViewSnap = _tabs.ToDictionary(t => t.Id, t => (t.Col, t.Row, t.ColSpan, t.RowSpan, t.Placed, t.Excluded));
                _teamViewCols = _gridCols; _teamViewRows = _gridRows;
                _teamViewWasGrid = _layoutActive; _teamViewUiGrid = _ui.LayoutView;
                _teamViewCur = _cur?.Id ?? "";
            }
            _teamViewName = d.Name;
            // Every tab is excluded first, so only the two placed below appear in the 2×1 grid.
            foreach (var x in _tabs) { x.Placed = false; x.Excluded = true; }
            _gridCols = 2; _gridRows = 1;
            foreach (var (t, c) in new[] { (w, 0), (r, 1) })
            {
                t.Col = c; t.Row = 0; t.ColSpan = 1; t.RowSpan = 1; t.Placed = true; t.Excluded = false;
            }
            // The work tab is made current before EnterGridView, so the grid opens with the left
            // cell current.
            _cur = w;
            EnterGridView();
            // 보기 설정은 팀 보기를 열기 전 값으로 둔다
            if (_ui.LayoutView != _teamViewUiGrid) { _ui.LayoutView = _teamViewUiGrid; SaveUi(); }
            RebuildTabStrip();
            return Json(new { ok = true, msg = $"팀 '{d.Name}': 왼쪽 {w.Name}({AgentWord(w.Agent)}) · 오른쪽 {r.Name}({AgentWord(r.Agent)}) — 다시 부르면 원래 배치로" });
        }
    }
}
