/*
 * Handles the main window's close request and holds helpers and nested data types shared across
 * MainForm. Closing checks run in a fixed order, and only a close that passes every check tears
 * the session down. Pane menu items are refreshed from each tab's remote state, and static helpers
 * turn sessions and tabs into display words and labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;

using Microsoft.Web.WebView2.Core;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// An update in progress cancels the close outright; the later checks each cancel and return,
    /// so the shutdown steps run only when none of them applies.
    /// </summary>
    private void OnMainFormClosing(object sender, FormClosingEventArgs e)
    {
        if (IsUpdating) { e.Cancel = true; ShowUpdatingDialog(); return; }
        if (ClosingIsPointless(e.CloseReason))
        {
            e.Cancel = true;
            Hide();
            RearmCaptionOnMin();
            return;
        }
        // Close-to-tray applies only to a user close while _reallyExit is unset; the balloon shows
        // once per run because _trayTipShown stays true.
        if (!_reallyExit && _ui.CloseToTray && e.CloseReason == CloseReason.UserClosing)
        { e.Cancel = true; WindowState = FormWindowState.Minimized; if (!_trayTipShown) { _trayTipShown = true; _tray?.ShowBalloonTip(2000, "메모", "세션은 계속 돌아가요 — 작업표시줄/트레이에서 다시 열기. 완전 종료는 파일→끝내기", ToolTipIcon.Info); } return; }
        // _endingSession is set before remote input stops and window and layout are saved, so
        // other code can see that shutdown has begun.
        _endingSession = true; StopRemoteInput(); SaveWindow(); SaveLayout();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
        // Resetting the hook handle to zero keeps a second pass through this path from unhooking
        // it again.
        if (_fgHook != IntPtr.Zero) { UnhookWinEvent(_fgHook); _fgHook = IntPtr.Zero; }
    }

    private void OnMonitorFontClick(object sender, EventArgs e) { ApplyMonitorFont(); }

    private void UpdatePaneMenuItem(ToolStripMenuItem item, TabInfo? tab, string who, bool show = true)
    {
        // A null tab hides the item even when show is true.
        item.Visible = tab != null && show;   // show=false: 외부 창 칸은 메뉴에서 뺀다
        if (tab == null) return;
        // "busy", "needs-approval" and "stopped" get their own words; any other state, including
        // unknown ones, reads as waiting for input.
        var st = RemoteState(tab) == "busy" ? "일하는 중" : RemoteState(tab) == "needs-approval" ? "허락 대기" : RemoteState(tab) == "stopped" ? "꺼짐" : "입력 대기";
        // The item is checked only for the current tab, and never while a layout is active.
        item.ToolTipText = $"{who} 화면 — {tab.Name} · {st}"; item.Checked = _cur == tab && !_layoutActive;
        item.BackColor = RemoteState(tab) == "needs-approval" ? Color.FromArgb(246, 200, 194) : Color.FromArgb(236, 232, 246);
    }

    /// <summary>
    /// With `a &amp;&amp; b || c`, the plain command also runs when the `--remote` form itself
    /// fails, not only when `paths.Ready` fails. `paths.Delete` and `paths.Socket` are appended in both
    /// cases.
    /// </summary>
    private static string WrapRemoteCommand(string command, ref RemoteLaunch plan, ref RemotePaths paths)
        => $"{(plan.Tab.Remote ? $"{paths.Ready} >nul 2>&1 && {command} --remote unix://{paths.Socket} || {command}" : command)}{paths.Delete}{paths.Socket}";

    /// <summary>
    /// A path counts as existing when it is either a file or a directory.
    /// </summary>
    internal static bool PathExists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Precedence: off beats state 3, which beats busy; only an off value of exactly true counts.
    /// </summary>
    internal static string SessionStateWord(RvSessionInfo session) =>
        session.off == true ? "꺼짐" : session.state == 3 ? "승인 필요" : session.busy ? "작업 중" : "입력 대기";

    /// <summary>
    /// A null or empty agent falls back to "claude".
    /// </summary>
    internal static string AgentOf(TabInfo tab) => string.IsNullOrEmpty(tab.Agent) ? "claude" : tab.Agent;

    /// <summary>
    /// Two spaces separate the name from the bracketed agent word.
    /// </summary>
    internal static string TabLabel(TabInfo tab) => tab.Name + "  (" + AgentWord(AgentOf(tab)) + ")";

    private sealed record CxSession(string Id, string Cwd, DateTime StartUtc, DateTime WriteUtc, string File);


    private sealed class CxPvState
    {
        public long Pos;
        public bool CwdOk;
        public string File = "";
        public string Cwd = "";
    }

    private sealed class CxPvResult
    {
        /// <summary>
        /// Keys are compared ignoring case, so "A" and "a" share one count.
        /// </summary>
        public readonly Dictionary<string, int> Hits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string Html = "";
    }

    private sealed class Assignment
    {
        public string? Host;
        public long Sent;
        public long Nudged;
        public bool ByCommander;
        public string Worker = "";
    }

    internal sealed class CxBox
    {
        public bool f { get; set; }
        public bool st { get; set; }
        public bool cu { get; set; }
        public bool cd { get; set; }
        public bool ph { get; set; }
        public bool s0 { get; set; }
        public string t { get; set; } = "";
        public string w { get; set; } = "";
        public string t0 { get; set; } = "";
    }

    private sealed record ConvHit(string Sid, string Cwd, DateTime T, string Who, string Snippet);

    private sealed class FlatBtn : Button
    {
        public FlatBtn()
        {
            SetStyle(ControlStyles.Selectable, false);
        }

        protected override bool ShowFocusCues => false;

        /// <summary>
        /// Always passing false keeps the button from ever drawing as the form's default button.
        /// </summary>
        public override void NotifyDefault(bool value) => base.NotifyDefault(false);
    }

    private sealed record OffRow(string Key, string Sid, string Name, string Agent, string State, string Pc, string Reply, DateTime When = default, string TabId = "");

    private sealed class WorkspaceDto
    {
        /// <summary>
        /// When deserialized data omits them, the grid defaults to 8 columns by 4 rows with no
        /// panes.
        /// </summary>
        public int Cols { get; set; } = 8;
        public int Rows { get; set; } = 4;
        public List<PaneDto> Panes { get; set; } = new List<PaneDto>();
    }

    private sealed class QueuedMsg
    {
        public DateTime At { get; set; }
        public string SessionId { get; set; } = "";
        public string TabName { get; set; } = "";
        public string Text { get; set; } = "";
    }

    private sealed class TidyRun
    {
        public long SentTick;
        public long InputTick;
        public DateTime SentWall;
        public int K;
        public string Kind = "";
    }
}
