/*
 * Lays out the main form's file-preview panel and holds a few Windows helper routines used
 * elsewhere in the form. The preview's open state and width ratio come from the shared _ui
 * settings when _layoutActive is set, and otherwise from the current tab. PvSetOpen records the
 * state and calls PvPlacePanel, which repairs the docking order and either docks the panel on the
 * right or parks it off screen, then refreshes the menu check, cover and list. PvFollowView
 * re-applies placement or width after the current tab or layout mode changes, and remembers what
 * it last saw. The helpers find the process behind a local TCP connection, test process ancestry,
 * and pick one mail item for a box.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using UglyToad.PdfPig;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Replaces a stalled tab view with a new one. The old control is removed from _content and
    /// View is cleared before disposal so that EnsureView builds a fresh control. The fail counter
    /// is reset, and the tab's Ready value is copied into Revived.
    /// </summary>
    private void RevivePage(TabInfo t)
    {
        var view = t.View;
        if (view == null)
            return;
        RoleLog($"탭 화면이 멈춰 새로 띄움: {t.Name} (답 없음 {t.PageFail}번)");
        FlashLong("🔄 '" + t.Name + "' 화면이 멈춰 있어 화면만 새로 띄웠어요(세션은 그대로)", 6000);
        t.PageFail = 0;
        t.Revived = t.Ready;
        try { _content.Controls.Remove(view); } catch { }
        t.View = null;
        try { view.Dispose(); } catch { }
        EnsureView(t);
        RelayoutView();
    }

    // 로컬 TCP 연결(clientPort → serverPort)을 가진 프로세스 id. 못 찾으면 0.
    internal static int TcpOwnerPid(int clientPort, int serverPort)
    {
        if (clientPort <= 0 || serverPort <= 0)
            return 0;
        const int AfInet = 2;
        const int TcpTableOwnerPidAll = 5;
        const int RowSize = 24;
        int size = 0;
        // The first call passes no buffer so that size receives the needed length. Each failed
        // attempt leaves the updated size in place for the next allocation, which covers a table
        // that grows between calls, and the loop allows three tries.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0u);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            nint buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buf, ref size, false, AfInet, TcpTableOwnerPidAll, 0u) != 0u)
                    continue;
                int count = Marshal.ReadInt32(buf);
                for (int i = 0; i < count; i++)
                {
                    // The table starts with a 4-byte row count, and each 24-byte row has the local
                    // port at offset 8, the remote port at offset 16 and the pid at offset 20.
                    // Ports are stored in network byte order, so port 8080 is stored as bytes 0x1F
                    // and 0x90, and (0x1F<<8)|0x90 gives 8080.
                    nint row = buf + 4 + i * RowSize;
                    int localPort = Marshal.ReadByte(row, 8) << 8 | Marshal.ReadByte(row, 9);
                    int remotePort = Marshal.ReadByte(row, 16) << 8 | Marshal.ReadByte(row, 17);
                    if (localPort == clientPort && remotePort == serverPort)
                        return Marshal.ReadInt32(row, 20);
                }
                // A table read that succeeds but has no matching row ends the search without
                // another try.
                return 0;
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        return 0;
    }

    /// <summary>
    /// Takes a snapshot of all processes, maps each pid to its parent, and walks upward from pid. A
    /// pid equal to root counts as a match. The walk stops at a missing or self-referencing parent,
    /// or after 64 steps, which keeps a looping parent chain from running forever.
    /// </summary>
    private static bool IsDescendantOf(int pid, int root)
    {
        if (pid <= 0 || root <= 0)
            return false;
        var parents = new Dictionary<int, int>();
        nint snap = CreateToolhelp32Snapshot(2u, 0u);
        if (snap == IntPtr.Zero || snap == -1)
            return false;
        try
        {
            // dwSize must be filled in before Process32FirstW reads the first entry.
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (Process32FirstW(snap, ref entry))
            {
                do
                {
                    parents[(int)entry.th32ProcessID] = (int)entry.th32ParentProcessID;
                } while (Process32NextW(snap, ref entry));
            }
        }
        finally
        {
            CloseHandle(snap);
        }
        int cur = pid;
        for (int depth = 0; cur > 0 && depth < 64; depth++)
        {
            if (cur == root)
                return true;
            if (!parents.TryGetValue(cur, out int parent) || parent == cur)
                return false;
            cur = parent;
        }
        return false;
    }

    /// <summary>
    /// Tries three tiers and stops at the first one with any hits: a whole match for any candidate,
    /// then intact candidates with BoxIsMail(false), then intact candidates with BoxIsMail(true).
    /// An item is returned only when exactly one candidate hits. Two hits give (null, true) and
    /// none gives (null, false). Distinct keeps a repeated item from counting twice.
    /// </summary>
    internal static (MailItem, bool) PressEnterMatch(CxBox box, IEnumerable<MailItem> cands, Func<MailItem, bool> intact)
    {
        var all = cands.Distinct().ToList();
        var hits = all.Where(x => BoxIsMailWhole(box, x.Text)).ToList();
        if (hits.Count == 0)
            hits = all.Where(x => intact(x) && BoxIsMail(box, x.Text, false)).ToList();
        if (hits.Count == 0)
            hits = all.Where(x => intact(x) && BoxIsMail(box, x.Text, true)).ToList();
        if (hits.Count != 1)
            return (null, hits.Count > 1);
        return (hits[0], false);
    }

    /// <summary>
    /// Converts 96-DPI pixels to device pixels, so at 144 DPI S(16) is 24.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * DeviceDpi / 96d);

    private bool PvIsOpen => _layoutActive ? _ui.PreviewOpen : (_cur?.PvOpen ?? false);

    private static bool PvIsPdf(string p) =>
        Path.GetExtension(p).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    private static bool PvIsText(string p) => PvTextExt.Contains(Path.GetExtension(p));

    private static bool PvCanShow(string p) =>
        PvIsHtml(p) || PvIsPdf(p) || PvIsText(p) || PvImageExt.Contains(Path.GetExtension(p));

    /// <summary>
    /// Any non-empty target that does not begin with "http" counts as local, and "https" addresses
    /// are excluded as well.
    /// </summary>
    private static bool PvIsLocal(string target) =>
        target.Length > 0 && !target.StartsWith("http", StringComparison.OrdinalIgnoreCase);

    private void PvRescaleFont()
    {
        if (_pvList == null || _pvHint == null)
            return;
        Font baseFont = UiFontDpi();
        // The scaled font is rebuilt only when UiFontDpi returns a different Font instance.
        if (_pvFontBase != baseFont)
        {
            _pvFontBase = baseFont;
            _pvFont = new Font(baseFont.FontFamily, baseFont.Size * PvListScale, baseFont.Style);
        }
        Font f = _pvFont;
        int Fit(string t) => TextRenderer.MeasureText(t, f).Width + S(16);

        if (Math.Abs(_pvHint.Font.Size - f.Size) > 0.01f)
            _pvHint.Font = f;
        // Row height and column widths are recalculated only when the list font size actually
        // changes. The date and size columns get the width of sample text plus 16 scaled pixels.
        if (Math.Abs(_pvList.Font.Size - f.Size) <= 0.01f)
            return;
        _pvList.Font = f;
        PvListRowHeight(_pvList);
        if (_pvList.Columns.Count != 3)
            return;
        _pvList.Columns[1].Width = Fit("00-00 00:00 ▼");
        _pvList.Columns[2].Width = Fit("999.9 MB");
        PvSync();
    }

    private bool PvOrderOk()
    {
        if (_pvPanel?.Parent != this || _pvSplit?.Parent != this)
            return true;
        var controls = Controls;
        int content = controls.GetChildIndex(_content, false);
        int split = controls.GetChildIndex(_pvSplit, false);
        int panel = controls.GetChildIndex(_pvPanel, false);
        int status = controls.GetChildIndex(_statusBar, false);
        // Docking runs from the highest child index down. The status bar therefore claims its edge
        // first, then the panel, then the splitter, and _content fills whatever space is left.
        return content < split && split < panel && panel < status;
    }

    private void PvFixOrder()
    {
        if (_pvPanel == null || _pvSplit == null || IsDisposed || PvOrderOk())
            return;
        SuspendLayout();
        // Moving the three controls to the front leaves the status bar behind them.
        Controls.SetChildIndex(_content, 0);
        Controls.SetChildIndex(_pvSplit, 1);
        Controls.SetChildIndex(_pvPanel, 2);
        ResumeLayout(true);
    }

    private double PvRatio()
    {
        if (_layoutActive)
        {
            if (_ui.LayoutPreviewRatio > 0d)
                return _ui.LayoutPreviewRatio;
        }
        else if (_cur != null && _cur.PvRatio > 0d)
        {
            return _cur.PvRatio;
        }
        return PvDefaultRatio();
    }

    /// <summary>
    /// Uses the saved ratio first. With no saved pixel width the result is 0.45. Otherwise the
    /// width is divided by the wider of the screen work area and the client area and clamped to
    /// 0.15–0.7, so 800 px on a 1920 px screen gives about 0.417.
    /// </summary>
    private double PvDefaultRatio()
    {
        if (_ui.PreviewRatio > 0d)
            return _ui.PreviewRatio;
        if (_ui.PreviewWidth <= 0)
            return 0.45;
        int screenWidth = Screen.FromControl(this).WorkingArea.Width;
        return Math.Clamp((double)_ui.PreviewWidth / Math.Max(1, Math.Max(screenWidth, ClientSize.Width)), 0.15, 0.7);
    }

    private int PvOpenWidth() => PvOpenWidth(PvRatio());

    private int PvOpenWidth(double ratio)
    {
        // The panel leaves at least 300 scaled pixels for content and is never narrower than 240
        // unless that limit is smaller. At 96 DPI, a 500 px client at ratio 0.45 gives 225, which
        // is raised to 240.
        int max = Math.Max(S(300), ClientSize.Width - S(300));
        return Math.Clamp((int)Math.Round(ClientSize.Width * ratio), Math.Min(S(240), max), max);
    }

    private void PvKeepRatio()
    {
        if (_pvPanel == null || !PvIsOpen || _pvPanel.Dock != DockStyle.Right)
            return;
        // A minimized window reports no usable client width.
        if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0)
            return;
        int width = PvOpenWidth();
        if (_pvPanel.Width == width)
            return;
        SuspendLayout();
        _pvPanel.Width = width;
        ResumeLayout(true);
        if (IsHandleCreated)
        {
            // A second layout pass is queued on the message loop after the width change.
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                    PerformLayout();
            }));
        }
    }

    private void PvPlacePanel()
    {
        if (_pvPanel == null || _pvSplit == null)
            return;
        PvFixOrder();
        SuspendLayout();
        if (PvIsOpen)
        {
            _pvPanel.Dock = DockStyle.Right;
            _pvPanel.Width = PvOpenWidth();
            _pvSplit.Visible = true;
        }
        else
        {
            // 닫혀 있을 때도 화면 밖에 두어 내용이 계속 그려지게 해요
            int width = Math.Max(S(600), (int)(ClientSize.Width * PvRatio()));
            _pvSplit.Visible = false;
            _pvPanel.Dock = DockStyle.None;
            // The parked panel is at least 600 by 400 scaled pixels and uses the current ratio.
            _pvPanel.Bounds = new Rectangle(-30000, 0, width, Math.Max(S(400), _content.Height));
        }
        ResumeLayout(true);
        if (_pvMenuItem != null)
            _pvMenuItem.Checked = PvIsOpen;
        PvUpdateCover();
        PvSync();
    }

    /// <summary>
    /// In layout mode the setting is saved only when it changes. Otherwise it goes to the given tab
    /// or the current one. Closing the panel returns focus to the current tab's terminal.
    /// </summary>
    private void PvSetOpen(bool open, TabInfo t = null)
    {
        if (_layoutActive)
        {
            if (_ui.PreviewOpen != open)
            {
                _ui.PreviewOpen = open;
                SaveUi();
            }
        }
        else
        {
            var tab = t ?? _cur;
            if (tab != null)
                tab.PvOpen = open;
        }
        PvPlacePanel();
        if (open)
        {
            FlashStatus("미리보기 켜짐");
            return;
        }
        if (_cur != null)
            ScheduleTermFocus(_cur);
    }

    private void PvFollowView()
    {
        if (_pvPanel == null)
            return;
        // A mismatch between the open state and the dock style needs full placement. Otherwise
        // only the width is refitted, and the list is synced when the tab changed.
        if (PvIsOpen != (_pvPanel.Dock == DockStyle.Right))
        {
            PvPlacePanel();
        }
        else
        {
            if (_pvLastCur != _cur || _pvLastLayout != _layoutActive)
                PvKeepRatio();
            if (_pvLastCur != _cur)
                PvSync();
        }
        _pvLastCur = _cur;
        _pvLastLayout = _layoutActive;
    }
}
