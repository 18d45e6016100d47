/*
 * Runs the file-viewer side of the main form: a ListView of folder entries with its right-click
 * menu and keys, file operations on those entries, a per-tab back/forward history, a DevTools
 * screenshot of the preview WebView2, and DPI scaling helpers. Menu items and key presses route to
 * the same actions. Those actions read the selection through PvSelItem/PvSelPaths, skip the up and
 * error rows, and take each entry's (path, isDirectory) tuple from its Tag. Copy and cut put a
 * file drop list plus a Preferred DropEffect value on the clipboard, and PvPaste reads that value
 * back to choose between copying and moving into _pvListDir. Paste, rename, delete and new-folder
 * call PvRefreshList once they have touched the disk. History entries are strings whose first
 * character is 'd' for a folder, with the location from the third character on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using UglyToad.PdfPig;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace memo_terminal;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Uses the window's own DPI from GetDpiForWindow once a handle exists and that call returns
    /// non-zero. Before the handle is created, or on a zero result, it falls back to DeviceDpi.
    /// </summary>
    public int RealDpi()
    {
        if (IsHandleCreated)
        {
            uint d = GetDpiForWindow(Handle);
            if (d > 0) return (int)d;
        }
        return DeviceDpi;
    }
    /// <summary>
    /// Gives the system DPI, or 96 when the call returns zero, so UiFontDpi always has a non-zero
    /// divisor.
    /// </summary>
    private static int SysDpi() { uint d = GetDpiForSystem(); return d > 0 ? (int)d : 96; }

    /// <summary>
    /// Waits for PvSettle, optionally forces the viewport size, captures a PNG through DevTools,
    /// and writes it to the "out" path or to preview/shot.png. It returns JSON with the file path,
    /// byte count, target, open state and log snapshot.
    /// </summary>
    private async Task<string> PvShot(PvView p, NameValueCollection a)
    {
        await PvSettle(p);
        var core = p.V.CoreWebView2!;
        // A missing or unparsable w or h leaves 0. Only w > 0 turns on the override, and a missing
        // h becomes 800. For example, w=1280 with no h emulates 1280x800 at scale factor 1.
        int.TryParse(a["w"], out int vw); int.TryParse(a["h"], out int vh);
        bool resized = vw > 0;
        if (resized)
        {
            await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride",
                JsonSerializer.Serialize(new { width = vw, height = vh > 0 ? vh : 800, deviceScaleFactor = 1, mobile = false }));
            // Gives the page a short pause after the metrics override before anything is captured.
            await Task.Delay(250);
        }
        // The finally block clears the override even when the capture, decoding or file write
        // throws, so the view does not stay at the emulated size.
        try
        {
            string capture;
            if (a["full"] == "1")
            {
                // With full=1, the clip covers the whole CSS content size, with the height capped
                // at 16000. A 30000-pixel-tall page is therefore cut to its top 16000.
                using var lm = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}"));
                var cs = lm.RootElement.GetProperty("cssContentSize");
                capture = JsonSerializer.Serialize(new
                {
                    format = "png", fromSurface = true,
                    clip = new { x = 0, y = 0, width = cs.GetProperty("width").GetDouble(),
                        height = Math.Min(cs.GetProperty("height").GetDouble(), 16000), scale = 1 }
                });
            }
            else capture = "{\"format\":\"png\"}";
            using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", capture));
            // The screenshot arrives base64-encoded in the "data" field of the DevTools result.
            var png = Convert.FromBase64String(doc.RootElement.GetProperty("data").GetString()!);
            var dir = Path.Combine(Program.LocalDir, "preview"); Directory.CreateDirectory(dir);
            var outPath = a["out"];
            // A relative "out" path is resolved against the process's current directory. The
            // preview folder is created even when "out" is given.
            var file = outPath is { Length: > 0 } ? Path.GetFullPath(outPath) : Path.Combine(dir, "shot.png");
            File.WriteAllBytes(file, png);
            return JsonSerializer.Serialize(new { path = file, bytes = png.Length, target = p.Target, open = p.Tab.PvOpen, log = p.LogSnapshot() });
        }
        finally
        {
            // Runs only when the override was actually set, so a plain capture sends no extra
            // DevTools call.
            if (resized)
                await core.CallDevToolsProtocolMethodAsync("Emulation.clearDeviceMetricsOverride", "{}");
        }
    }

    // 인라인 리네임·Delete·우클릭 메뉴는 파일 뷰어가 직접 처리한다.
    private void PvMenuInit(ListView list)
    {
        var cm = new ContextMenuStrip();
        list.ContextMenuStrip = cm;
        cm.Opening += (_, e) =>
        {
            // 우클릭 위치를 실시간으로 잰다. MouseDown 보다 Opening 이 더 신뢰할 만하다.
            var cp = list.PointToClient(Cursor.Position);
            // If the cursor is outside the list, for example when the menu is opened from the
            // keyboard, the first selected real entry is used instead of a hit test.
            ListViewItem? hit = list.ClientRectangle.Contains(cp)
                ? list.HitTest(cp).Item
                : PvSelItem(list);
            // Up and error rows count as empty space, so right-clicking them gives the background
            // menu.
            if (hit is not null && hit.Name is not (PvUpRow or PvErrRow))
            {
                // Right-clicking an unselected item replaces the selection so the menu acts on
                // that item. Right-clicking an already selected item keeps a multi-selection
                // intact.
                if (!hit.Selected) { list.SelectedItems.Clear(); hit.Selected = true; }
                hit.Focused = true;   // 선택이 비활성(창이 떠 있음) 상태에서도 하이라이트가 남게
            }
            else hit = null;
            PvFillMenu(cm, list, hit);
            // An empty menu is not shown at all.
            e.Cancel = cm.Items.Count == 0;
        };
        list.KeyDown += (_, e) =>
        {
            // The item and paths are read before dispatch. The branch order matters: Ctrl+Shift+C
            // must be tested before Ctrl+C, or it would put files on the clipboard instead of
            // copying their paths.
            var it = PvSelItem(list);
            var paths = PvSelPaths(list);
            bool handled = true;
            // History keys do nothing without a current tab. Plain Backspace (no Alt or Ctrl) also
            // goes back.
            if (_cur is not null && ((e.Alt && e.KeyCode == Keys.Left) || e.KeyCode == Keys.BrowserBack
                || (e.KeyCode == Keys.Back && !e.Alt && !e.Control))) PvHistGo(_cur, -1);
            else if (_cur is not null && ((e.Alt && e.KeyCode == Keys.Right) || e.KeyCode == Keys.BrowserForward)) PvHistGo(_cur, 1);
            else if (e.KeyCode == Keys.F2 && it is not null) PvRenameStart(list, it);
            else if (e.KeyCode == Keys.Delete && paths.Count > 0) PvDelete(paths);
            else if (e.Control && e.Shift && e.KeyCode == Keys.C && paths.Count > 0) PvCopyPath(paths);
            else if (e.Control && e.KeyCode == Keys.C && paths.Count > 0) PvClipSetPaths(paths, cut: false);
            else if (e.Control && e.KeyCode == Keys.X && paths.Count > 0) PvClipSetPaths(paths, cut: true);
            else if (e.Control && e.KeyCode == Keys.V) PvPaste();
            else if (e.Control && e.KeyCode == Keys.A)   // Ctrl+A = 파일 전체 선택 (터미널로는 보내지 않는다)
            {
                foreach (ListViewItem item in list.Items) item.Selected = item.Name is not (PvUpRow or PvErrRow);
            }
            else handled = false;
            if (handled)
            {
                e.Handled = true;          // 비프·키 누출 방지
                e.SuppressKeyPress = true;
            }
        };
        // 마우스 측면 버튼 — 파일 뷰어 안을 들어간/나간 순서대로.
        list.MouseDown += (_, e) =>
        {
            // Without a current tab there is no history to walk, so side buttons are ignored.
            if (_cur is null) return;
            if (e.Button == MouseButtons.XButton1) PvHistGo(_cur, -1);   // 뒤로
            else if (e.Button == MouseButtons.XButton2) PvHistGo(_cur, 1); // 앞으로
        };
        list.AfterLabelEdit += (_, e) =>
        {
            list.LabelEdit = false;   // 인라인 리네임은 F2를 직접 처리한다 (Windows가 가로채지 않게)
            // The edited index is range-checked against the current items before use.
            var it = e.Item >= 0 && e.Item < list.Items.Count ? list.Items[e.Item] : null;
            // The editor's text is never accepted. The label only changes when PvRename's refresh
            // reloads the list, so a rejected or failed rename leaves the old name showing.
            e.CancelEdit = true;
            if (it is null || string.IsNullOrWhiteSpace(e.Label)) return;
            PvRename(it, e.Label.Trim());
        };
    }
    /// <summary>
    /// Returns the first selected entry that is not an up or error row, or null when there is none.
    /// </summary>
    private ListViewItem? PvSelItem(ListView list)
    {
        foreach (ListViewItem x in list.SelectedItems)
            if (x.Name is not (PvUpRow or PvErrRow)) return x;
        return null;
    }
    /// <summary>
    /// Collects paths only from selected items whose Tag is the (path, isDirectory) tuple, in
    /// SelectedItems order.
    /// </summary>
    private List<string> PvSelPaths(ListView list)
    {
        var l = new List<string>();
        foreach (ListViewItem x in list.SelectedItems)
            if (x.Name is not (PvUpRow or PvErrRow) && x.Tag is ValueTuple<string, bool> t) l.Add(t.Item1);
        return l;
    }
    /// <summary>
    /// An unchecked cast: it throws if the Tag is not that tuple, so callers must pass a real file
    /// entry.
    /// </summary>
    private static (string, bool) PvTag(ListViewItem it) => ((string, bool))it.Tag!;

    /// <summary>
    /// Rebuilds the menu on every opening. A null item gives the background menu (paste, new
    /// folder, open in Explorer). Otherwise the labels add a count suffix such as " (3개)" when
    /// several items are selected.
    /// </summary>
    private void PvFillMenu(ContextMenuStrip m, ListView list, ListViewItem? it)
    {
        m.Items.Clear();
        m.Font = UiFontDpi();   // 항목 글자도 화면 스냅과 맞춘다 (고정 픽셀 Segoe는 작게 보였음)
        // Paste is enabled only when the clipboard holds a file list and the listed folder still
        // exists.
        bool canPaste = PvClipFiles().Count > 0 && Directory.Exists(_pvListDir);
        if (it is null)
        {
            PvMi("붙여넣기", "Ctrl+V", PvPaste, canPaste);
            PvMi("새 폴더", "", PvNewFolder, Directory.Exists(_pvListDir));
            m.Items.Add(new ToolStripSeparator());
            PvMi("탐색기에서 열기", "", PvOpenHereInExplorer, true);
            return;
        }
        // path and isDir come from the right-clicked item, while sel covers every selected entry.
        // The lambdas capture sel as it was when the menu opened.
        var (path, isDir) = PvTag(it);
        var sel = PvSelPaths(list);
        bool multi = sel.Count > 1;
        string many = multi ? $" ({sel.Count}개)" : "";
        if (!multi)
        {
            PvMi("열기", "Enter", PvListActivate);
            if (!isDir) PvMi("기본 프로그램으로 열기", "", () => ShellOpen(path));
        }
        // Enabled only when the current tab has a Pty. The clicked item's isDir is passed along
        // even for a multi-selection.
        PvMi("터미널에 경로 넣기" + many, "", () => PvTerm(sel, isDir), _cur?.Pty is not null);
        PvMi("경로 복사" + many, "Ctrl+Shift+C", () => PvCopyPath(sel));
        m.Items.Add(new ToolStripSeparator());
        PvMi("잘라내기" + many, "Ctrl+X", () => PvClipSetPaths(sel, cut: true));
        PvMi("복사" + many + " — 메일에 붙여넣기로 첨부", "Ctrl+C", () => PvClipSetPaths(sel, cut: false));
        PvMi("붙여넣기", "Ctrl+V", PvPaste, canPaste);
        m.Items.Add(new ToolStripSeparator());
        if (!multi) PvMi("이름 바꾸기", "F2", () => PvRenameStart(list, it));
        PvMi("삭제(휴지통으로)" + many, "Delete", () => PvDelete(sel));
        m.Items.Add(new ToolStripSeparator());
        PvMi("탐색기에서 보기", "", () => PvRevealPaths(sel));

        // The shortcut text is display only; the keys themselves are handled in the KeyDown
        // handler.
        void PvMi(string text, string keys, Action act, bool enabled = true)
        {
            var mi = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = keys, Enabled = enabled };
            mi.Click += (_, _) => act();
            m.Items.Add(mi);
        }
    }

    /// <summary>
    /// Joins the paths with newlines. A clipboard that cannot be opened is reported through the
    /// status line instead of throwing.
    /// </summary>
    private void PvCopyPath(List<string> paths)
    {
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, paths));
            FlashStatus(paths.Count > 1 ? $"경로 {paths.Count}개를 복사했어요" : "경로를 복사했어요");
        }
        catch { FlashStatus("클립보드를 못 열었어요"); }
    }

    // ---- 파일 클립보드 (탐색기와 같은 CF_HDROP 명령이라 이쪽 복사 → 저쪽 붙여넣기 양방향) ----
    private void PvClipSetPaths(List<string> paths, bool cut)
    {
        // An empty selection leaves the clipboard untouched.
        if (paths.Count == 0) return;
        var d = new DataObject();
        var sc = new System.Collections.Specialized.StringCollection();
        sc.AddRange(paths.ToArray()); // 5=COPY|LINK, 2=MOVE — 탐색기의 붙여넣기 동사와 짝
        d.SetFileDropList(sc);
        // The drop effect is stored as a 4-byte integer in a MemoryStream, the shape PvClipIsCut
        // reads back: cut writes 2, copy writes 5.
        d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
        string many = paths.Count > 1 ? $"{paths.Count}개를 " : "";
        try
        {
            // Passing true keeps the data on the clipboard after this process exits.
            Clipboard.SetDataObject(d, true);
            FlashStatus(cut ? many + "잘라냈어요 — 붙일 폴더에서 붙여넣기" : many + "복사했어요 — 메일·폴더에 붙여넣기");
        }
        catch { FlashStatus("클립보드를 못 열었어요"); }
    }
    /// <summary>
    /// Any clipboard error gives an empty list, so callers simply see nothing to paste.
    /// </summary>
    private static List<string> PvClipFiles()
    {
        try { return Clipboard.ContainsFileDropList() ? Clipboard.GetFileDropList().Cast<string>().ToList() : new(); }
        catch { return new(); }
    }
    private static bool PvClipIsCut()
    {
        try
        {
            // Works with a drop effect from any source, testing only bit 2. For example, 5 & 2 = 0
            // means copy, and 2 & 2 means cut. A missing or short value counts as copy.
            if (Clipboard.GetData("Preferred DropEffect") is MemoryStream ms && ms.Length >= 4)
            {
                var b = new byte[4]; ms.Position = 0; ms.Read(b, 0, 4);
                return (BitConverter.ToInt32(b, 0) & 2) != 0; // 2=MOVE(잘라냄)
            }
        }
        catch { }
        return false;
    }

    /// <summary>클립보드의 파일을 현재 폴더에 넣는다 — 복사한 것은 Copy, 잘라 온 것은 Move(휴지통 없이 바로 이동).</summary>
    private void PvPaste()
    {
        // A null folder becomes "", which fails Directory.Exists, so nothing is pasted.
        string dir = _pvListDir ?? "";
        var files = PvClipFiles();
        if (files.Count == 0 || !Directory.Exists(dir)) return;
        bool cut = PvClipIsCut();
        int done = 0;
        foreach (var src in files)
        {
            // Trailing backslashes are trimmed so that a folder path still yields its name; for
            // example "C:\a\b\" gives "b".
            string name = Path.GetFileName(src.TrimEnd('\\'));
            string dest = Path.Combine(dir, name);
            // Sources that no longer exist as a file or folder are skipped silently.
            bool isDir = Directory.Exists(src);
            if (!isDir && !File.Exists(src)) continue;
            // Pasting onto itself: a cut is skipped, and a copy gets a free "- 복사본" name through
            // PvFreeName.
            if (string.Equals(Path.GetFullPath(src).TrimEnd('\\'), Path.GetFullPath(dest).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                if (cut) continue;          // 제자리에 붙여넣기는 아무 일도 하지 않는다
                dest = PvFreeName(dir, name, isDir); // 같은 폴더에 복사해 붙여넣기 — 이름을 -복사본 으로
            }
            // Refuses to put a folder inside itself. Copying C:\a into C:\a\b gives dest C:\a\b\a,
            // which starts with "C:\a\", so it is rejected and the next item is tried.
            if (isDir && dest.StartsWith(Path.GetFullPath(src).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                FlashStatus("폴더를 자기 안으로는 못 넣어요");
                continue;
            }
            try
            {
                // AllDialogs shows the shell's progress and conflict dialogs. Cancelling one
                // throws OperationCanceledException, which is swallowed so the remaining items
                // still run.
                if (isDir)
                {
                    if (cut) Microsoft.VisualBasic.FileIO.FileSystem.MoveDirectory(
                        src, dest, Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                    else Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(
                        src, dest, Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                }
                else if (cut) Microsoft.VisualBasic.FileIO.FileSystem.MoveFile(
                    src, dest, Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                else Microsoft.VisualBasic.FileIO.FileSystem.CopyFile(
                    src, dest, Microsoft.VisualBasic.FileIO.UIOption.AllDialogs);
                // Counts only finished transfers; skipped, cancelled and failed items are not
                // included.
                done++;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { FlashStatus("못 붙였어요: " + ex.Message); }
        }
        if (cut && done > 0) { try { Clipboard.Clear(); } catch { } } // 이동은 한 번—다시 붙여넣으면 원본이 없으니 비운다
        if (done > 0) FlashStatus(cut ? $"{done}개 옮겼어요" : $"{done}개 붙였어요");
        PvRefreshList();
    }
    /// <summary>
    /// Tries " - 복사본", then " - 복사본 (2)", " - 복사본 (3)" and so on, until no file or folder has that
    /// name. For example, if "a - 복사본.txt" exists, the result is "a - 복사본 (2).txt". Folder names
    /// keep any dot as part of the stem.
    /// </summary>
    private static string PvFreeName(string dir, string name, bool isDir)
    {
        string stem = isDir ? name : Path.GetFileNameWithoutExtension(name);
        string ext = isDir ? "" : Path.GetExtension(name);
        for (int i = 1; ; i++)
        {
            string cand = Path.Combine(dir, stem + (i == 1 ? " - 복사본" : $" - 복사본 ({i})") + ext);
            if (!File.Exists(cand) && !Directory.Exists(cand)) return cand;
        }
    }

    /// <summary>
    /// LabelEdit is switched on only for this edit; AfterLabelEdit switches it off again.
    /// </summary>
    private void PvRenameStart(ListView list, ListViewItem it)
    {
        list.LabelEdit = true;
        it.BeginEdit();
    }
    private void PvRename(ListViewItem it, string newName)
    {
        var (path, isDir) = PvTag(it);
        // The name is already trimmed. Invalid characters are rejected before anything on disk is
        // touched.
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            FlashStatus("이름에 쓸 수 없는 글자가 있어요"); return;
        }
        // The compare is ordinal, so a rename that only changes case still goes through, by way of a
        // temporary name, since on a case-insensitive drive the new name is taken by the item itself.
        if (newName == Path.GetFileName(path)) return;
        try
        {
            // For a case-only change, the item first moves to its path plus "." and 8 hex
            // characters, then is renamed from there. For example, Readme.md goes to a temporary
            // name and then becomes README.md.
            if (string.Equals(newName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))
            { var tmp = path + "." + Guid.NewGuid().ToString("N")[..8]; if (isDir) Directory.Move(path, tmp); else File.Move(path, tmp); path = tmp; }
            // These VisualBasic calls take only the new name, not a full path, so the item stays
            // in its folder.
            if (isDir) Microsoft.VisualBasic.FileIO.FileSystem.RenameDirectory(path, newName);
            else Microsoft.VisualBasic.FileIO.FileSystem.RenameFile(path, newName);
            FlashStatus("이름을 바꿨어요");
        }
        catch (Exception ex) { FlashStatus("이름을 못 바꿨어요: " + ex.Message); }
        // Refreshes whether or not the rename worked.
        PvRefreshList();
    }
    private void PvDelete(List<string> paths)
    {
        int done = 0; string one = "";
        foreach (var p in paths)
        {
            try
            {
                // OnlyErrorDialogs sends each item to the Recycle Bin without a confirmation
                // prompt. Per-item failures are reported and the loop carries on.
                if (Directory.Exists(p))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(
                        p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else if (File.Exists(p))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                        p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else continue; // 이미 비워짐
                done++; one = p;
            }
            catch (OperationCanceledException) { /* 대화상자에서 취소 — 조용히 건너뜀 */ }
            catch (Exception ex) { FlashStatus("못 지웠어요: " + ex.Message); }
        }
        // A single success names the file; several give a count.
        if (done > 0) FlashStatus(done == 1 ? "휴지통으로 보냈어요: " + Path.GetFileName(one) : $"{done}개를 휴지통으로 보냈어요");
        PvRefreshList();
    }
    private void PvNewFolder()
    {
        string dir = _pvListDir ?? "";
        if (!Directory.Exists(dir)) return;
        string name = Path.Combine(dir, "새 폴더");
        // Picks "새 폴더", then "새 폴더 (2)", "새 폴더 (3)" and so on, whichever is first unused as a file
        // or folder name.
        for (int i = 2; Directory.Exists(name) || File.Exists(name); i++) name = Path.Combine(dir, $"새 폴더 ({i})");
        try { Directory.CreateDirectory(name); }
        catch (Exception ex) { FlashStatus("폴더를 못 만들었어요: " + ex.Message); return; }
        // After the refresh, the new folder is found by a case-insensitive path match and put
        // straight into rename. If the list was not refilled, no item matches and nothing further
        // happens.
        PvRefreshList();
        // 만든 폴더를 곧바로 이름 짓기 상태로
        var list = _pvList!;
        foreach (ListViewItem x in list.Items)
            if (x.Tag is ValueTuple<string, bool> t && string.Equals(t.Item1, name, StringComparison.OrdinalIgnoreCase))
            {
                x.Selected = true; x.Focused = true; x.EnsureVisible();
                PvRenameStart(list, x);
                break;
            }
    }

    // 앞으로 기록을 기억한다 — (분할창 구조라 탭 객체마다 목록) 되돌아간 다음에 새 길로 들어서면,
    // 이전에 갔던 길은 버리고 새 길만 남긴다.
    private void PvHistNote(TabInfo t, string key)
    {
        // Leaves the history alone when the key matches the current entry. Otherwise it drops any
        // forward entries, appends the key, trims the oldest past 100 entries, and points at the
        // end. For example, [A,B,C] at position 0 plus D gives [A,D] at position 1.
        var hist = t.PvHist;
        if (t.PvHistPos >= 0 && t.PvHistPos < hist.Count && hist[t.PvHistPos] == key) return;
        if (t.PvHistPos + 1 < hist.Count) hist.RemoveRange(t.PvHistPos + 1, hist.Count - t.PvHistPos - 1);
        hist.Add(key);
        if (hist.Count > 100) hist.RemoveAt(0);
        t.PvHistPos = hist.Count - 1;
    }
    // 기록 키가 이 주소의 문서(url·로컬 파일)를 가리키는가.
    private static bool PvHistUrlIs(PvView p, string key, string uri)
    {
        // Only non-folder keys are compared. Web sources must equal the URI as a whole, ignoring
        // case. A local file matches when its name equals the URI's decoded path without the
        // leading slash; for example, a path of /a%20b.pdf matches "a b.pdf". An unparsable URI
        // counts as no match.
        if (key.Length < 3 || key[0] != 'f') return false;
        string src = key[2..];
        if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return string.Equals(src, uri, StringComparison.OrdinalIgnoreCase);
        try
        {
            var shown = Path.GetFileName(src);
            return Uri.UnescapeDataString(new Uri(uri).AbsolutePath.TrimStart('/'))
                .Equals(shown, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>파일 뷰어 되짚기 — 보던 창이 목록(PvList)이면 목록 안의 이력을, 미리보기면 그 창의
    /// WebView2 가 갔던 화면을 되짚는다 (파일을 연 다음 뒤로가기=목록은 이쪽 WebView2 이력일 수 있다).</summary>
    private void PvHistGo(TabInfo t, int step)
    {
        // Acts only for the current tab while the viewer is open.
        if (!ReferenceEquals(t, _cur) || !PvIsOpen) return;
        long now = Environment.TickCount64;
        if (now - _pvHistTick < 300) return;   // 마우스 옆버튼 한 번에 이벤트가 겹쳐 들어온다
        _pvHistTick = now;
        var p = t.Pv;
        if (p is not null)
        {
            var core = p.V.CoreWebView2;
            // When the list is hidden, pages visited inside the preview are stepped first. InBack
            // and InFwd move in pairs, and HistNav is set before GoBack/GoForward is called.
            // Otherwise the tab history below is used.
            if (core is not null && _pvList?.Visible != true)
            {
                // WebView2 쪽 이력이 우선 — 브라우저처럼 한 칸(페이지 이동) 되짚는다
                if (step < 0 && p.InBack > 0 && core.CanGoBack) { p.InBack--; p.InFwd++; p.HistNav = true; core.GoBack(); return; }
                if (step > 0 && p.InFwd > 0 && core.CanGoForward) { p.InFwd--; p.InBack++; p.HistNav = true; core.GoForward(); return; }
            }
        }
        int pos = t.PvHistPos;
        // Steps one entry at a time, skipping missing folders and missing local files; non-local
        // targets always count as live. For example, [dA, fB (deleted), dC] at position 2 going
        // back lands on A at position 0. Running off either end leaves the position unchanged.
        while (true)
        {
            pos += step;
            if (pos < 0 || pos >= t.PvHist.Count) { FlashStatus(step < 0 ? "더 뒤로 갈 곳이 없어요" : "더 앞으로 갈 곳이 없어요"); return; }
            var key = t.PvHist[pos];
            string tgt = key[2..];
            bool live = key[0] == 'd' ? Directory.Exists(tgt) : (!PvIsLocal(tgt) || File.Exists(tgt)); // 지워진 위치는 건너뛴다
            if (live) break;
        }
        t.PvHistPos = pos;
        var k = t.PvHist[pos];
        string at = k[2..];
        // A folder entry sets the tab's folder and resyncs, refilling the list if it is visible.
        // Other entries reopen through PvShow.
        if (k[0] == 'd')
        {
            t.PvDir = at;
            if (t.PvTarget.Length > 0) t.PvFolder = true; // 폴더를 띄운 연은 그 묶음에 머문다(폴더 끌 때까지)
            PvSync();
            if (_pvList?.Visible == true) PvFillList(t, keepSel: false);
        }
        else PvShow(t, at, remember: false);
    }

    /// <summary>폴더 목록을 다시 읽는다 (붙여넣기·삭제·이름 변경 뒤).</summary>
    private void PvRefreshList()
    {
        // Refills only the current tab's list, and only while it is visible, keeping the
        // selection.
        if (_cur is not null && _pvList?.Visible == true) PvFillList(_cur, keepSel: true);
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to the window's DPI with Math.Round's default to-even rounding.
    /// For example, 31 at 144 DPI is 46.5, which rounds to 46, so BandH is 46.
    /// </summary>
    private int Sc(int v) => (int)Math.Round(v * RealDpi() / 96.0);
    private int BandH => Sc(31);

    private Font UiFontDpi()
    {
        // Scales UiFont by window DPI over system DPI and caches one font per DPI. Equal DPIs
        // reuse UiFont itself, and a 9pt font at 144 over 96 becomes 13.5pt. A zero DPI falls back
        // to UiFont rather than dividing.
        int dpi = RealDpi(), sys = SysDpi();
        if (dpi <= 0 || sys <= 0) return UiFont;
        if (!_uiFontCache.TryGetValue(dpi, out var f))
            _uiFontCache[dpi] = f = dpi == sys ? UiFont : new Font(UiFont.FontFamily, UiFont.Size * dpi / sys, UiFont.Style);
        return f;
    }

    private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

    // 창(=pane)마다 고유 색 — 원격 창은 고정 강조색, 나머지는 ColorIndex 로 팔레트를 순환한다.
    private Color PaneColor(TabInfo t) => t.Agent == "remote"
        ? TabStrip.RemoteAccent
        : Palette[Math.Abs(t.ColorIndex) % Palette.Length];
}
