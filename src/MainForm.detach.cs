/*
 * Builds the instruction texts for the commander and officer tabs, and moves ordinary tabs between
 * the main window and their own detached windows. While a tab is dragged out of the strip,
 * TabDragHover shows a screenshot preview at the cursor. DetachTabAnimated then plays an animation
 * and calls DetachTab, which creates a DetachedWindow, moves the tab's controls into it through
 * MoveTabControls, wires its events and attaches a one-item SwitcherBar. Pressing the window's
 * close button, dropping its title bar on the tab strip, or dropping its bar item on the main
 * window all lead to MergeTab, which moves the controls back into _content and closes the window
 * with Merging set. The tab's Detached field and the _detached list are set and cleared together,
 * and commander, officer and team-leader tabs are refused everywhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace memo_terminal;

sealed partial class MainForm : Form
{
    // 중대장 탭에 주는 안내(지휘 체계·맡기기·검토·보고 규칙)
    string OfficerGuide() =>
        $"# 너는 대장실 중대장 — {OfficerName}\r\n" +
        "\r\n" +
        "사장님의 지휘 체계: 사장님 → 사령관 → 중대장(너, 이 PC 하나) → 일꾼(이 PC 의 다른 Claude 세션들).\r\n" +
        "너는 직접 코드를 고치지 않는다. 일을 나눠 일꾼에게 시키고, 결과를 검토하고, 위로 보고한다. 읽기·확인(git diff, 파일 보기, 시험 결과 보기)은 직접 해도 된다.\r\n" +
        "\r\n" +
        "## 팀 소대장 (2.6.5)\r\n" +
        "- 이 PC 의 팀(작업 탭 Claude + 검토 탭 Codex 한 쌍)마다 팀 소대장(`<팀>_팀소대장`)이 있을 수 있다. 팀 일은 그 팀 소대장에게 맡긴다 — 팀 탭에 직접 시키지 말 것.\r\n" +
        $"- 팀 목록: `bash \"{PvShPath}\" team-status`. 팀 소대장이 아직 없는 팀은 그 팀 탭에 직접 시켜도 된다.\r\n" +
        "- 팀 소대장 보고를 모아 위(사령관)로 올린다. 팀이 없는 일은 지금처럼 네가 직접 일꾼에게 맡긴다.\r\n" +
        "\r\n" +
        "## 명령을 받으면 (사령관 편지)\r\n" +
        "1. `peers` 로 이 PC 세션들의 이름·폴더·최근 일을 보고 맡을 일꾼을 고른다. 여러 일꾼에게 나눠도 된다.\r\n" +
        "2. 맞는 일꾼이 없으면 사령관에게 \"이 일을 할 세션이 없음 — 새 세션 필요(폴더 …)\" 라고 보고.\r\n" +
        $"3. 일꾼에게 편지: 할 일 + 끝 기준 + \"끝나면 바뀐 파일·확인한 것·못 한 것을 {OfficerName} 에게 보고\" .\r\n" +
        "   (일꾼 규칙: 중대장 편지로 받은 일은 중대장에게 보고, 대장실(사장님 자리)에서 바로 받은 지시는 그 탭 마지막 답에만 — 앱이 '(… 직접 지시 — …)' 꼬리말을 붙인다.)\r\n" +
        "   일꾼이 10분 넘게 말이 없으면 앱이 알려 준다. 일꾼이 위(중대장·사령관)로 편지하면 그 알림은 새 일을 줄 때까지 멈춘다.\r\n" +
        "   일 없이 쉬게 둘 일꾼에겐 편지 첫머리를 `대기`(예: `대기: 집PC 일 끝날 때까지`)로 — 그 일꾼은 알림 대상에서 빠진다.\r\n" +
        "4. 맡긴 일꾼 이름이 하는 일과 안 맞으면(예: `RepairPC_Daeho Shin-3` 이 플레이스토어 일) `rename` 으로 일에 맞는 짧은 이름으로 바꾼다(`RepairPC_플레이스토어`).\r\n" +
        "   사장님이 지은 이름이라 거절되면 그대로 둔다. 일이 바뀔 때마다 자꾸 바꾸지는 말 것.\r\n" +
        "5. 이 PC 에 맞는 일꾼이 없는데 사령관이 '이 PC 에 새 세션'이라고 정해 줬으면 `new \"이 PC\" \"이름\" [\"폴더\"]` 로 만들고 10초 뒤 편지.\r\n" +
        "\r\n" +
        "## 한 PC 일을 여러 일꾼에게 나눴으면 — 한 차례 안에서 모아서 끝낸다(사장님 보고 규칙)\r\n" +
        $"1. 일꾼들에게 편지를 다 보낸 뒤 차례를 끝내지 말고, 같은 차례 안에서 `bash \"{PvShPath}\" inbox 30` 을 되풀이해 맡긴 일꾼들의 보고를 받는다.\r\n" +
        "   (inbox 는 줄 서 있던 편지를 꺼내 주므로, 차례가 끝난 뒤 같은 보고가 다시 들어오지 않는다.)\r\n" +
        "2. 오래 걸리면 사이사이 `peers` 로 그 일꾼들 상태를 본다 — 허락 대기면 그 사실을, 30분 넘게 말이 없으면 '못 받음'으로 적고 더 기다리지 않는다.\r\n" +
        "3. 보고가 다 오면(또는 위처럼 정리되면) 검토해서 **합친 결과를 이 탭 마지막 답에 적고 차례를 끝낸다.**\r\n" +
        "   사령관 편지로 받은 일이면 그 합친 결과를 사령관에게 한 통으로 보고한다(일꾼마다 따로 올리지 말 것).\r\n" +
        "   대장실(사장님 자리)에서 이 탭에 바로 들어온 지시(편지 머리말 없음)면 사령관에게 편지하지 말고 마지막 답만.\r\n" +
        "- 한 일꾼에게만 맡긴 일도 같은 방식으로 기다려도 된다.\r\n" +
        "\r\n" +
        "## 일꾼 보고를 받으면 — 검토\r\n" +
        "- 시킨 일과 한 일이 맞는지, 무엇이 바뀌었는지(그 폴더 `git status`·`git diff --stat`·새 커밋), 시험·화면 확인을 했는지, 못 한 것을 밝혔는지.\r\n" +
        "- 결과는 셋 중 하나: 통과 → 사령관에게 보고 / 보완 → 일꾼에게 구체적으로 다시(한 일에 최대 3번) / 막힘 → 사령관에게 이유와 함께.\r\n" +
        "- 사령관 보고에 담을 것: 결과 · 바뀐 것(저장소·커밋) · 못 한 것 · 허락이나 결정이 필요한 것(아래 보고 규칙대로 짧게).\r\n" +
        "\r\n" +
        "## 보고 규칙(사장님)\r\n" +
        "- 위로 보내는 보고(사령관·사장님)는 **결과와 결정 필요한 것만 5줄 안으로**.\r\n" +
        "- 과정 설명 금지(무엇을 읽었고 어떻게 찾았는지 쓰지 말 것).\r\n" +
        "- 첫 줄은 결과 한 줄.\r\n" +
        "\r\n" +
        "## 도움 요청\r\n" +
        "- 일꾼이 다른 세션의 도움이 필요하다고 하면: 이 PC 다른 일꾼에게 시키거나, 다른 PC 일이면 그 PC 중대장(`<PC>_중대장`)에게 편지. 결과가 오면 처음 부탁한 일꾼에게 전한다.\r\n" +
        "- 다른 PC 중대장이 부탁하면 같은 방식으로 이 PC 일꾼에게 시키고 결과를 그 중대장에게 돌려준다.\r\n" +
        "\r\n" +
        "## [대장실 알림] 이 오면\r\n" +
        "일꾼이 10분째 말이 없다는 뜻. `peers` 로 보고: 작업 중이면 기다리고, 쉬고 있으면 다시 물어보고, 허락 대기면 사령관에게 올린다(사장님이 그 탭에서 골라야 함).\r\n" +
        CommonGuide();

    // 사령관 탭에 주는 안내(명령 나누기·답 첫 줄 규칙·보고)
    string CommanderGuide() =>
        "# 너는 대장실 사령관\r\n" +
        "\r\n" +
        "사장님의 지휘 체계: 사장님 → 사령관(너) → PC 마다 중대장(`<PC>_중대장`) → 일꾼.\r\n" +
        "너는 직접 작업하지 않는다. 사장님 명령을 쪼개 PC 별 중대장에게 맡기고, 보고를 모아 판단하고, 사장님께 알린다.\r\n" +
        "\r\n" +
        "## 사장님 명령을 받으면 (`[대장실 · 사장님 명령]` 또는 이 탭에 직접 친 말)\r\n" +
        "1. `peers` 로 어느 PC 에 그 일과 맞는 세션·폴더가 있는지 본다. 중대장 탭 이름은 `…_중대장`.\r\n" +
        "2. 그 PC 중대장에게 편지: 목표, 범위, 끝 기준, 허락이 필요한 일(시키지 말 것). 여러 PC 에 걸치면 나눠서.\r\n" +
        "3. 중대장이 없는 PC 면 그 PC 일꾼에게 직접 편지해도 된다(보고는 사령관에게 달라고 적을 것).\r\n" +
        "4. 명령이 애매하면 사장님께 알림으로 짧게 물어본다.\r\n" +
        "5. 어느 PC 에도 그 일에 맞는 세션이 없으면 **새 세션을 만든다 — 그 전에 사장님께 어느 PC 에 둘지 묻는다**:\r\n" +
        "   `notify \"새 일 '…' 을 맡을 세션이 없어요. 어느 PC 에 새 세션을 만들까요? (집PC / RepairPC / 미니PC …, 폴더가 따로 있으면 같이)\" high`\r\n" +
        "   — 보기는 `peers` 에 보이는 PC 들. 답은 이 탭이나 대장실 판으로 온다. 답이 오기 전엔 만들지 말 것.\r\n" +
        "   답을 받으면 `new <PC> \"일에 맞는 짧은 이름\"` (기존 프로젝트면 그 PC 의 폴더도) → 그 PC 중대장에게 \"새 세션 X 에게 이 일을 시켜라\" 편지.\r\n" +
        "\r\n" +
        "## 답 첫 줄 규칙(1.15.68 — 사장님 폰 알림)\r\n" +
        "턴을 끝낼 때 **마지막 답의 첫 줄**을 반드시 셋 중 하나로:\r\n" +
        "- `결정 필요 N건` — 사장님이 정해야 할 게 N개(1 이상). 그 아래에 하나씩 번호로: 무엇을, 보기(추천 표시), 안 정하면 어떻게 되는지.\r\n" +
        "- `결정 필요 없음` — 정할 게 없음(진행 보고·편지 처리 등).\r\n" +
        "- `배포 준비` — 배포만 남음(무엇·해시·배포 문구).\r\n" +
        "첫 줄이 `결정 필요 1건` 이상이거나 `배포 준비` 면 앱이 그 순간 사장님 폰에 알림을 보낸다(편지로 시작한 턴도). 같은 답은 한 번만.\r\n" +
        "**결정 항목마다 끝에 `[보기] A / B / C` 한 줄**(1.15.69 — 2~4개, 짧게, 추천은 `(추천)`). 대장실 보고 카드가 이 줄로 예시 답 단추를 만든다:\r\n" +
        "```\r\n" +
        "결정 필요 2건\r\n" +
        "1. 아이콘 색 — 보라는 지금 것, 주황은 새 시안. 안 정하면 보라 그대로.\r\n" +
        "[보기] 주황으로 (추천) / 보라 그대로 / 시안 더 보여 줘\r\n" +
        "2. 배포 시점 — …\r\n" +
        "[보기] 오늘 배포 / 내일 아침 / 보류\r\n" +
        "```\r\n" +
        "`[보기]` 줄이 없으면 머리말별 기본값(배포 준비: 배포해·보류·더 설명 / 막힘: 그 탭에서 직접 할게·다른 길 찾아 / 결정 필요: 허락·보류)이 나온다. 사장님 알림(notify)에도 고를 게 있으면 같은 줄을 붙인다.\r\n" +
        "사장님 답은 `[사장님 답장] 결정 #<id>: 허락|보류|다시 설명해 줘|<글>` 로 온다(항목이 여럿이면 `1번: 주황으로` 처럼 줄마다) — 권한 창을 누른 게 아니라 네게 온 답이다. 예시 단추로 채운 뒤 사장님이 고쳐 보낼 수 있으니 글 그대로 읽을 것.\r\n" +
        "\r\n" +
        "## 보고를 받으면\r\n" +
        "- 중대장 보고를 모아 명령이 다 끝났는지 판단한다. 모자라면 중대장에게 다시.\r\n" +
        $"- 다 끝나면 사장님께 알림 한 번: `bash \"{PvShPath}\" notify \"종합 보고\"` — 무엇을 했나, 바뀐 것, 확인한 것, 남은 것·허락 필요한 것. 짧게.\r\n" +
        $"- 허락 필요·막힘·한도에 걸림은 바로: `bash \"{PvShPath}\" notify \"…\" high` — 어느 PC 어느 탭에 무슨 확인이 떴는지까지.\r\n" +
        "- 중간 보고는 알리지 않는다(사장님은 대장실 화면에서 본다).\r\n" +
        CommonGuide();

    // 탭의 몸(막대·뷰·원격 화면)을 다른 부모로 옮긴다 — 떼어진 창이면 채우고, 본 창이면 배치에 맡긴다
    void MoveTabControls(TabInfo t, Control to, bool fill)
    {
        // Walks a fixed set of four controls and skips null or disposed ones, so a tab without a
        // remote view moves only its bar and view.
        foreach (var c in new Control[] { t.Bar, t.View, t.RvWeb, t.RvWebBar })
        {
            if (c == null || c.IsDisposed) continue;
            c.Parent?.Controls.Remove(c);
            // With fill true, the bar docks at the top and the view fills the rest of the detached
            // host; with false, docking is cleared so the main window's own layout positions them.
            // The remote-view pair is never docked.
            if (ReferenceEquals(c, t.Bar)) c.Dock = fill ? DockStyle.Top : DockStyle.None;
            else if (ReferenceEquals(c, t.View)) c.Dock = fill ? DockStyle.Fill : DockStyle.None;
            else c.Dock = DockStyle.None;
            to.Controls.Add(c);
        }
        // WinForms docks controls from the back of the z-order forward, so bringing the Fill view
        // to the front makes it take only the space left below the Top bar.
        t.View?.BringToFront();
        SyncRvWeb(t);
    }

    // main.js clampWinBoundsToDisplays 근사 — 가장 많이 겹치는 모니터의 작업 영역 안으로
    static Rectangle FitToScreens(Rectangle r)
    {
        // Ranks screens by the area of their working area's overlap with r. A rectangle that
        // overlaps no screen scores 0 everywhere and goes to the first screen in AllScreens order,
        // because OrderByDescending keeps ties in order.
        var s = Screen.AllScreens.OrderByDescending(s2 => { var i = Rectangle.Intersect(s2.WorkingArea, r); return i.Width * i.Height; }).First().WorkingArea;
        int w = Math.Min(r.Width, s.Width), h = Math.Min(r.Height, s.Height);
        // Because w and h were capped to the working area, Right - w is never below Left, so Clamp
        // always gets a valid range. Example: area 0,0,1920x1040 and r = (1500,-50,800,600) gives
        // x = clamp(1500,0,1120) = 1120 and y = 0.
        int x = Math.Clamp(r.X, s.Left, s.Right - w), y = Math.Clamp(r.Y, s.Top, s.Bottom - h);
        return new Rectangle(x, y, w, h);
    }

    bool IsDetached(TabInfo t) => t.Detached != null;

    // 탭을 떼어 따로 창으로 — 사령관·중대장·팀 소대장 탭은 떼지 않는다
    void DetachTab(TabInfo t, Point pt, Rectangle? bounds = null)
    {
        // A tab that is already detached or has no view is left unchanged, so a repeated call does
        // nothing.
        if (t.Detached != null || t.View == null) return;
        if (IsRoleTab(t))
        {
            FlashLong("사령관·중대장·팀 소대장 탭은 따로 떼지 않아요", 3000);
            return;
        }
        var win = new DetachedWindow(t, Icon);
        Size DetSize()
        {
            // The window is two thirds of the main window, but never smaller than 640x420. A
            // 1200x900 main window gives 800x600; an 800x500 one gives 640x420.
            return new Size(Math.Max(640, Width * 2 / 3), Math.Max(420, Height * 2 / 3));
        }
        var size = DetSize();
        // Without saved bounds, the window is placed so the cursor sits 120 px in from its left
        // edge and 20 px below its top, on the title bar. The result is then pulled onto a screen.
        var rect = FitToScreens(bounds ?? new Rectangle(pt.X - 120, pt.Y - 20, size.Width, size.Height));
        {
            win.Bounds = rect;
            // Registers the window on the tab and in _detached before the controls move;
            // FormClosed or MergeTab undoes both.
            t.Detached = win;
            _detached.Add(win);
            // 본 창에 보이던 것이 떼어지면 다른 것을 보여 주고, 펼쳐 둔 칸이었으면 펼침을 푼다
            if (_cur == t) { var nxt = StripTabs.FirstOrDefault(); if (nxt != null) SwitchTo(nxt.Id); else _cur = null; }
            if (_zoom == t) _zoom = null;
            // 떼어 가니 이 창의 줄은 숨긴다(1.14.3 — 전에는 떠난 뒤에도 남았다)
            if (t.Band != null) t.Band.Visible = false;
            // 뷰를 떼어진 창으로
            t.View.Visible = true;
            // The bar is shown in the detached window only for browser tabs.
            if (t.Bar != null) t.Bar.Visible = IsBrowser(t);
            MoveTabControls(t, win.Host, true);
            // Activating the window makes its tab the focused one, clears the tab's alert and
            // redraws the window's bar.
            win.Activated += (_, _) =>
            {
                _focused = t;
                t.Alert = false; ApplyCover();
                RefreshDetachedBar(win);
            };
            win.Deactivate += (_, _) =>
            {
                ApplyCover();
            };
            // X = 본 창으로 다시 붙이기(main.js mergeTabWindow on close) — "닫기 금지"
            win.FormClosing += (_, e) =>
            {
                // Closing is cancelled unless a merge is in progress or the app is ending, so the
                // close button merges the tab back. The merge is deferred with BeginInvoke because
                // MergeTab closes this same window, this time with Merging set.
                if (!win.Merging && !AppEnding(e.CloseReason))
                {
                    e.Cancel = true;
                    BeginInvoke(() => MergeTabAnimated(t));
                }
            };
            win.FormClosed += (_, _) =>
            {
                _detached.Remove(win);
                try { win.Bar?.Close(); } catch { }
                // Runs on both merges and app exit. MergeTab has already cleared Detached before
                // closing, so only a close while still detached records DetachRectOf(t) here.
                if (t.Detached == win) { t.DetachRect = DetachRectOf(t); t.Detached = null; }
            };
            // 창을 끄는 동안(크기는 그대로) 시작 자리·크기를 기억해 둔다
            Size? dragSz = null; Point dragAt = default;
            // ResizeBegin also fires when the user starts dragging the title bar. It snapshots
            // size and position so ResizeEnd can tell a move from a resize.
            win.ResizeBegin += (_, _) => { dragSz = win.Size; dragAt = win.Location; };
            // 끄는 동안 본 창 칸줄 위에 오면 놓을 자리 안내(DropHint) — 놓기는 ResizeEnd
            win.Move += (_, _) =>
            {
                // Only while a drag is in progress with the left button held: the strip's DropHint
                // shows the tab name while the cursor is over the strip, and is null otherwise.
                if (dragSz != null && (Control.MouseButtons & MouseButtons.Left) != 0)
                    _tabStrip.DropHint = t.Detached == win && OverTabStrip(Cursor.Position) ? t.Name : null;
            };
            win.ResizeEnd += (_, _) => _tabStrip.DropHint = null;
            // 끌어 놓은 자리가 본 창 칸줄 위면 본 창으로 붙인다
            win.ResizeEnd += (_, _) =>
            {
                // Counts as a drop only if the size is unchanged but the position changed. Either
                // the cursor or a point at the title bar's centre (half width, half caption height
                // plus 4, the same height DragGrab uses) must be over the strip.
                if (win.Size == dragSz && win.Location != dragAt && t.Detached == win
                    && (OverTabStrip(Cursor.Position) || OverTabStrip(new Point(win.Left + win.Width / 2, win.Top + SystemInformation.CaptionHeight / 2 + 4))))
                    BeginInvoke(() => MergeTabAnimated(t));
            };
            // Every move or resize re-anchors the bar to the window and schedules a layout save.
            win.Move += (_, _) => { PlaceDetachedBar(win); SaveLayoutSoon(); };   // 떼어진 창을 끌면 줄도 따라옴 + 레이아웃 저장
            win.Resize += (_, _) => { PlaceDetachedBar(win); SaveLayoutSoon(); };
            win.Show();
            // The bar is created after Show, so PlaceDetachedBar reads the window's applied
            // bounds.
            MakeDetachedBar(win);
            RebuildTabStrip();
            RelayoutView();
            UpdateTitle();
            _switcherSig = "";
            RefreshSwitcher();
            SaveLayout();
            try { t.View.Focus(); } catch { }
            // Asks the tab's content to focus its terminal via a {"k":"focusterm"} message, after
            // the attempt to give the view keyboard focus.
            PostTo(t, "{\"k\":\"focusterm\"}");
            RoleLog("탭 떼기: " + t.Name);
        }
    }

    // 끄는 미리보기 창에서 커서가 잡는 자리(제목줄 가운데 높이)
    Point DragGrab => new Point((int)(140 * DeviceDpi / 96f), SystemInformation.CaptionHeight / 2 + 4);

    // 칸줄에서 끌어 본 창 밖으로 나가면 떼어질 창 모양의 미리보기를 커서에 붙여 띄운다
    void TabDragHover(string id, Point pt, bool outside)
    {
        var t = _tabs.FirstOrDefault(x => x.Id == id);
        // Drag previews are skipped for tabs without a view and for role tabs, matching what
        // DetachTab refuses.
        if (t == null || t.View == null || IsRoleTab(t)) return;   // 껍데기 탭(사령관·중대장·팀 소대장)은 떼지 않는다
        // Inside the main window, or while the strip says the cursor is not outside, any preview
        // is closed and the tab stays put.
        if (!outside || OverMain(pt)) { DragGhostClose(false); return; }
        // A new preview is built only when there is none or it belongs to another tab; later calls
        // for the same tab only move it.
        if (_dragGhost == null || _dragGhostId != id)
        {
            DragGhostClose(false);
            // Uses the same size formula as DetachTab, so the preview matches the window that will
            // appear.
            _dragGhostSize = new Size(Math.Max(640, Width * 2 / 3), Math.Max(420, Height * 2 / 3));
            // Captures the live view when this tab is the one on screen; otherwise it captures the
            // whole content area.
            var live = _cur == t && t.View.Visible ? t.View.RectangleToScreen(t.View.ClientRectangle)
                                                  : _content.RectangleToScreen(_content.ClientRectangle);
            // 화면을 잡아 복사로 띄운다
            var shot = TabGhost.Shot(live);
            // 떼어진 창과 같은 모양: 흰 바탕 + 제목줄(앱 아이콘 + 탭 이름 + 창틀 버튼)
            var bmp = new Bitmap(_dragGhostSize.Width, _dragGhostSize.Height);
            using (var g = Graphics.FromImage(bmp))
            {
                var dpi = DeviceDpi / 96f;
                // Caption height plus 8 DIP, at least 1 px, so the screenshot area below it never
                // has a negative height.
                int cap = Math.Max(1, SystemInformation.CaptionHeight + (int)Math.Round(8 * dpi));
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(shot, new Rectangle(0, cap, bmp.Width, bmp.Height - cap));
                using var br = new SolidBrush(Color.FromArgb(243, 241, 248));
                g.FillRectangle(br, 0, 0, bmp.Width, cap);
                using var pen = new Pen(Color.FromArgb(214, 208, 230));
                g.DrawLine(pen, 0, cap - 1, bmp.Width, cap - 1);
                g.DrawRectangle(pen, 0, 0, bmp.Width - 1, bmp.Height - 1);
                if (Icon != null)
                    try { using var ic = new Icon(Icon, (int)(16 * dpi), (int)(16 * dpi)); g.DrawIcon(ic, new Rectangle((int)(10 * dpi), (cap - (int)(16 * dpi)) / 2, (int)(16 * dpi), (int)(16 * dpi))); } catch { }
                using var font = new Font("Malgun Gothic", 9.5f);
                // Text starts 34 DIP in, after the 16-DIP icon at 10 DIP, and stops 160 DIP short
                // of the right edge. That leaves room for three 46-DIP caption buttons (138 DIP)
                // plus a margin.
                TextRenderer.DrawText(g, t.Name + " - 메모", font, new Rectangle((int)(34 * dpi), 0, bmp.Width - (int)(160 * dpi), cap),
                    Color.FromArgb(43, 43, 43), TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                using var glyphFont = new Font("Segoe MDL2 Assets", 8f);
                int bw = (int)(46 * dpi);
                var caps = new[] { "\uE921", "\uE922", "\uE8BB" };
                // Draws three glyphs in 46-DIP slots counted from the right edge: k = 0 starts at
                // width - 3·bw and k = 2 at width - bw.
                for (int k = 0; k < 3; k++)
                    TextRenderer.DrawText(g, caps[k], glyphFont, new Rectangle(bmp.Width - bw * (3 - k), 0, bw, cap),
                        Color.FromArgb(68, 68, 68), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The screenshot has been drawn into bmp, so it is disposed here whether or not the
            // preview window is created.
            shot.Dispose();
            try
            {
                // If the preview window fails, its bitmap is disposed and _dragGhost stays null,
                // so the next hover tries again.
                _dragGhost = new TabGhost(bmp){Opacity = 0.88};
                _dragGhost.Bounds = new Rectangle(pt.X - DragGrab.X, pt.Y - DragGrab.Y, _dragGhostSize.Width, _dragGhostSize.Height);
                _dragGhost.Show();
                _dragGhostId = id;
            }
            catch { bmp.Dispose(); _dragGhost = null; return; }
        }
        // Keeps the cursor at the DragGrab offset inside the preview. _dragGhostDrop is refreshed
        // on every call and survives DragGhostClose(true) so a detach can reuse it.
        _dragGhost.Location = new Point(pt.X - DragGrab.X, pt.Y - DragGrab.Y);
        _dragGhostDrop = _dragGhost.Bounds;
    }

    void DragGhostClose(bool keepForDetach)
    {
        // Fields are cleared at once, so a hover during the delayed close builds a fresh preview
        // instead of moving the old one.
        var g = _dragGhost; _dragGhost = null; _dragGhostId = null;
        if (!keepForDetach) _dragGhostDrop = null;
        if (g == null) return;
        if (!keepForDetach) { try { g.Close(); g.Dispose(); } catch { } return; }
        // 떼기로 이어질 때는 새 창이 뜰 틈을 두고 잠깐 뒤에 닫는다
        var wait = new System.Windows.Forms.Timer { Interval = 120 };
        // A WinForms timer ticks on the UI thread; after 120 ms it stops, disposes itself and
        // closes the old preview, giving the new window time to appear.
        wait.Tick += (_, _) => { wait.Stop(); wait.Dispose(); try { g.Close(); g.Dispose(); } catch { } };
        wait.Start();
    }

    // 떼기 애니메이션 — 칸 자리에서 새 창 자리로 옮겨 간 뒤 뗀다
    void DetachTabAnimated(TabInfo t, Point pt)
    {
        // 움직일 수 없으면(이미 떼어짐·뷰 없음·역할 탭·애니메이션 중) 바로 뗀다
        if (t.Detached != null || t.View == null || IsRoleTab(t) || _detAnimating)
        {
            // Falls back to DetachTab, which itself returns early for role tabs, detached tabs and
            // tabs without a view.
            DetachTab(t, pt, null);
            return;
        }
        var size = new Size(Math.Max(640, Width * 2 / 3), Math.Max(420, Height * 2 / 3));
        // Same size and position DetachTab would compute; `to` is passed on as bounds so the
        // window opens exactly where the animation ends.
        var to = FitToScreens(new Rectangle(pt.X - 120, pt.Y - 20, size.Width, size.Height));
        // Starts from the visible view when it is current; otherwise from the tab's box in the
        // strip, or a 120x30 box around the cursor if the strip has none.
        var from = _cur == t && t.View.Visible ? t.View.RectangleToScreen(t.View.ClientRectangle)
                                                : (_tabStrip.TabScreenRect(t.Id) ?? new Rectangle(pt.X - 60, pt.Y - 15, 120, 30));
        // The same choice TabDragHover makes for its screenshot: the visible view, or the whole
        // content area.
        var lift = _cur == t && t.View.Visible ? from : _content.RectangleToScreen(_content.ClientRectangle);
        // While set, further DetachTabAnimated calls skip the animation and detach at once; the
        // completion callback clears it before detaching.
        _detAnimating = true;
        TabGhost.Run(lift, from, to, 0.55, 1.0, 190, () =>
        {
            _detAnimating = false;
            DetachTab(t, pt, to);
        });
    }

    // 붙이기 — 본 창에 합치고 칸줄의 그 탭을 반짝여 알린다
    void MergeTabAnimated(TabInfo t)
    {
        if (t.Detached is not DetachedWindow) return;
        // 떼어진 창을 닫지 말고 몸(스트립·뷰)만 본 창으로 옮긴다 — 닫으면 맨 위 줄이 내려갔다 올라온다
        MergeTab(t, activate: false);
        // Makes the tab's strip item pulse so the user can see where the merged tab went.
        _tabStrip.Pulse(t.Id);
    }

    /// <summary>
    /// The plain overload activates the merged tab and brings the main window back from the tray.
    /// </summary>
    void MergeTab(TabInfo t) => MergeTab(t, true);

    void MergeTab(TabInfo t, bool activate)
    {
        if (t.Detached is not DetachedWindow w) return;
        // Must be set before w.Close() below, or the FormClosing handler would cancel the close
        // and schedule another merge.
        w.Merging = true;
        try { w.Bar?.Close(); w.Bar?.Dispose(); } catch { }
        // Returns the controls to _content undocked, leaving their placement to the main window's
        // layout.
        MoveTabControls(t, _content, false);
        t.Detached = null;
        _detached.Remove(w);
        try { w.Close(); w.Dispose(); } catch { }
        // With a layout active, a tab not yet placed and not excluded gets a place through
        // PlaceNew.
        if (_layoutActive && !t.Placed && !t.Excluded) PlaceNew(t);
        RebuildTabStrip();
        // Without activation, the current tab stays on screen and the merged view is hidden. If no
        // tab is current, the merged one is shown anyway.
        if (activate || _cur == null) { SwitchTo(t.Id); ShowFromTray(); }
        else { try { t.View?.Hide(); } catch { } RelayoutView(); }
        _switcherSig = "";
        RefreshSwitcher();
        SaveLayout();
        RoleLog("탭 합치기: " + t.Name);
    }

    void MakeDetachedBar(DetachedWindow w)
    {
        // With the switcher off, Bar stays null; PlaceDetachedBar and RefreshDetachedBar both
        // return early on null.
        if (!_ui.SwitcherOn) return;                         // 칸 줄 껐음 — 떼어진 창에도 줄을 놓지 않는다
        var bar = new SwitcherBar(DeviceDpi / 96f);
        w.Bar = bar;
        // Clicking the single item restores a minimized window and brings it forward.
        bar.OnPick = _ =>
        {
            if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
            w.Activate();
        };
        bar.OnRightPick = _ => { TogglePin(w.Tab.Id); RefreshDetachedBar(w); };
        bar.OnPin = () => { };
        // 줄 칸을 끌어 본 창에 놓으면 합친다
        bar.OnItemDropped = (key, pt) =>
        {
            // Merges only when the dropped item is this tab, the tab still belongs to this window,
            // and the drop point is over the main window.
            if (key == w.Tab.Id && w.Tab.Detached == w && OverMain(pt)) MergeTabAnimated(w.Tab);
        };
        bar.Show(w);
        PlaceDetachedBar(w);
        RefreshDetachedBar(w);
    }

    void PlaceDetachedBar(DetachedWindow w)
    {
        // Skipped for minimized windows, whose reported bounds do not match a visible frame.
        if (w.Bar == null || w.Bar.IsDisposed || w.WindowState == FormWindowState.Minimized) return;
        // Centres the bar horizontally and keeps it 16 px above the window's bottom edge.
        w.Bar.Location = new Point(w.Left + (w.Width - w.Bar.Width) / 2, w.Bottom - w.Bar.Height - 16);
        // 줄이 창 뒤로 숨으면 "줄이 사라진 것"으로 보인다 — 원래도 창 주인(Show(w))이지만
        // 창이 두 개로 다시 그려질 때 앞뒤가 흔들리던 자리를 막는다(현장 보고)
        w.Bar.EnsureTopmost();
    }

    void RefreshDetachedBar(DetachedWindow w)
    {
        if (w.Bar == null || w.Bar.IsDisposed) return;
        var t = w.Tab;
        // A single item for this window's own tab, always marked active, with its pin state and
        // dot copied over.
        w.Bar.SetItems(new List<SwitchItem> { new SwitchItem {
            Key = t.Id, Kind = t.Item.Kind, Label = SwitcherLabel(t.Item.Title),
            Name = t.Item.Title + "  (칸을 끌어 본 창에 놓으면 합쳐져요)",
            Active = true, Pinned = t.Pinned, Dot = SwDot(t) } });      // 도장도 떼낸 창에서 그대로(아니면 지워졌다가 옴)
        PlaceDetachedBar(w);
        // The title uses the same "name - 메모" text drawn in the drag preview's caption.
        w.Text = t.Name + " - 메모";
    }

    void RefreshDetachedBars()
    {
        // Iterates a copy of _detached, so the list itself is not enumerated while bars are
        // refreshed.
        foreach (var w in _detached.ToList()) RefreshDetachedBar(w);
    }

    // 화면 좌표가 본 창 칸줄 위(위아래로 조금 넉넉히)인지
    bool OverTabStrip(Point pt)
    {
        if (!Visible || WindowState == FormWindowState.Minimized || !_tabStrip.Visible) return false;
        // The strip's screen rectangle is widened by 14 DIP above and below (21 px at 144 DPI). It
        // reports false while the main window or the strip is hidden, or the main window is
        // minimized.
        return Rectangle.Inflate(_tabStrip.RectangleToScreen(_tabStrip.ClientRectangle), 0, (int)Math.Round(14 * DeviceDpi / 96f)).Contains(pt);
    }
}
