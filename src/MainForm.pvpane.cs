/*
 * Draws the preview pane's file list with hand-painted icons and acts on list activation and pane
 * buttons by changing the current tab's preview target, folder and folder mode. It watches the
 * shown folder and refills the list after a short debounce. Each tab lazily gets one PvView, a
 * WebView2 created by PvGet and set up by PvCreate. That setup uses one shared environment, serves
 * a virtual host from the view's HostDir, routes back/forward into the tab's own preview history,
 * and copies DevTools console output into the view's log. Text files are wrapped in an HTML page
 * of at most 1,000,000 bytes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace memo_terminal;

// 메인 오른쪽 미리보기 패널 — 파일 목록 그리기, 폴더 감시, WebView2 미리보기
sealed partial class MainForm : Form
{
    // ------------------------------------------- 목록 그리기 --------------------------------------------------------------------

    void PvDrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        // Owner-draw events can arrive without an item or subitem, and nothing is painted for
        // them.
        if (e.Item == null || e.SubItem == null)
            return;

        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        ListViewItem item = e.Item;
        Rectangle row = item.Bounds;
        Rectangle cell = e.Bounds;
        bool selected = item.Selected;
        bool hot = item == _pvHot;

        // Selection wins over hover, and hover wins over striping. For example, an unselected,
        // unhovered row at index 3 gets PvStripe and one at index 4 gets PvRowBg. Only the cell is
        // filled, so each subitem event paints just its own area.
        using (var bg = new SolidBrush(selected ? PvSel : hot ? PvHot : item.Index % 2 == 1 ? PvStripe : PvRowBg))
            g.FillRectangle(bg, cell);

        // UiFont is used when the list is null.
        Font font = _pvList?.Font ?? UiFont;
        var (path, isDir) = PvTag(item);

        if (e.ColumnIndex == 0)
        {
            if (selected)
            {
                using var accent = new SolidBrush(PvAccent);
                // The accent bar covers the full row height at the row's left edge and is never
                // narrower than 2 pixels.
                g.FillRectangle(accent, new Rectangle(row.Left, row.Top, Math.Max(2, S(3)), row.Height));
            }

            // The icon is a square 62% of the row height, vertically centered in the cell. For
            // example, a 26 px row gives Math.Round(16.12) = 16 px.
            int size = (int)Math.Round(row.Height * 0.62);
            var icon = new Rectangle(cell.Left + S(10), cell.Top + (cell.Height - size) / 2, size, size);
            // Special rows are recognized by item Name before the directory flag is checked. The
            // up row gets an arrow, the error row a red "!" badge, directories a folder, and other
            // files a colored badge from PvKind.
            if (item.Name == PvUpRow)
                PvDrawUp(g, icon);
            else if (item.Name == PvErrRow)
                PvDrawBadge(g, icon, Color.FromArgb(229, 72, 77), "!");
            else if (isDir)
                PvDrawFolder(g, icon, PvFolderCol);
            else
            {
                var (color, label) = PvKind(path);
                PvDrawBadge(g, icon, color, label);
            }

            var textRect = new Rectangle(icon.Right + S(9), cell.Top, cell.Right - icon.Right - S(12), cell.Height);
            // Text color follows the same row classes: muted for the up row, dark red for the
            // error row, normal ink otherwise.
            Color ink = item.Name == PvUpRow ? PvSub : item.Name == PvErrRow ? Color.FromArgb(192, 48, 48) : PvInk;
            // Only real directory rows are bold. The bold font is made on every paint and disposed
            // in finally, so it is released even if DrawText throws.
            Font? bold = isDir && item.Name != PvUpRow && item.Name != PvErrRow ? new Font(font, FontStyle.Bold) : null;
            try
            {
                TextRenderer.DrawText(g, e.SubItem.Text, bold ?? font, textRect, ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            finally
            {
                bold?.Dispose();
            }
        }
        else
        {
            // Other columns are inset by S(8) on both sides and drawn in PvSub without ellipsis.
            // Column 2 is right-aligned and the rest are left-aligned.
            Rectangle textRect = Rectangle.Inflate(cell, -S(8), 0);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                                    | (e.ColumnIndex == 2 ? TextFormatFlags.Right : TextFormatFlags.Left);
            TextRenderer.DrawText(g, e.SubItem.Text, font, textRect, PvSub, flags);
        }
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four 90-degree corner arcs, going clockwise from the
    /// top-left. The diameter is clamped to the shorter side: a radius of 10 on a 12x16 rectangle
    /// gives d = 12 instead of 20, which keeps the arcs inside the rectangle.
    /// </summary>
    static GraphicsPath PvRound(RectangleF r, float rad)
    {
        var path = new GraphicsPath();
        float d = Math.Min(rad * 2f, Math.Min(r.Width, r.Height));
        path.AddArc(r.Left, r.Top, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Top, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.Left, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// SmoothingMode is saved and restored, so the caller's Graphics is left as it was.
    /// </summary>
    static void PvDrawFolder(Graphics g, Rectangle r, Color c)
    {
        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float w = r.Width;
        // The folder takes 82% of the icon height and is centered vertically.
        float h = r.Height * 0.82f;
        float top = r.Top + (r.Height - h) / 2f;
        // The tab darkens each channel by a different factor. For example, (240, 200, 100) becomes
        // (206, 160, 70).
        Color tabColor = Color.FromArgb(c.A, (int)(c.R * 0.86), (int)(c.G * 0.8), (int)(c.B * 0.7));

        // The tab is drawn first, so the body, which starts 20% lower, covers the tab's lower
        // part.
        using (GraphicsPath tab = PvRound(new RectangleF(r.Left, top, w * 0.48f, h * 0.4f), h * 0.12f))
        using (var brush = new SolidBrush(tabColor))
            g.FillPath(brush, tab);

        using (GraphicsPath body = PvRound(new RectangleF(r.Left, top + h * 0.2f, w, h * 0.8f), h * 0.14f))
        using (var brush = new SolidBrush(c))
            g.FillPath(brush, body);

        // A translucent white stripe runs across the body and is at least one pixel tall.
        using (var shine = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
            g.FillRectangle(shine, r.Left + w * 0.08f, top + h * 0.34f, w * 0.84f, Math.Max(1f, h * 0.07f));

        g.SmoothingMode = old;
    }

    static void PvDrawBadge(Graphics g, Rectangle r, Color c, string label)
    {
        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (GraphicsPath shape = PvRound(r, r.Height * 0.24f))
        using (var brush = new SolidBrush(c))
            g.FillPath(brush, shape);

        // The font shrinks as the label gets longer so it still fits. For a 20 px icon, a label of
        // 4 or more characters gets 5.4 px, 3 characters get 6.2 px, and shorter labels get 8 px.
        // The size never goes below 5 px.
        float em = r.Height * (label.Length >= 4 ? 0.27f : label.Length == 3 ? 0.31f : 0.4f);
        using var font = new Font("Segoe UI", Math.Max(5f, em), FontStyle.Bold, GraphicsUnit.Pixel);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        // The layout box is widened by 2 px on each side and moved down half a pixel, and NoWrap
        // keeps the label on one line.
        g.DrawString(label, font, Brushes.White, new RectangleF(r.Left - 2, r.Top + 0.5f, r.Width + 4, r.Height), format);
        g.SmoothingMode = old;
    }

    static void PvDrawUp(Graphics g, Rectangle r)
    {
        SmoothingMode old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var circle = new SolidBrush(Color.FromArgb(230, 234, 241)))
            g.FillEllipse(circle, r);

        using var pen = new Pen(Color.FromArgb(100, 116, 139), Math.Max(1.5f, r.Width * 0.11f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        float cx = r.Left + r.Width / 2f;
        // The shaft runs between points 28% in from the top and bottom. The two arms are 20% of
        // the width long and form a chevron hanging from the top point.
        float top = r.Top + r.Height * 0.28f;
        float bottom = r.Bottom - r.Height * 0.28f;
        float arm = r.Width * 0.2f;
        g.DrawLine(pen, cx, top, cx, bottom);
        g.DrawLines(pen, new[] { new PointF(cx - arm, top + arm), new PointF(cx, top), new PointF(cx + arm, top + arm) });
        g.SmoothingMode = old;
    }

    // ------------------------------------------- 목록 동작 --------------------------------------------------------------------

    void PvMarkCurrent(TabInfo t)
    {
        // An existing selection is left alone. Otherwise the first file row whose path matches
        // PvTarget, ignoring case, is selected and scrolled into view; directory rows are skipped.
        if (_pvList.SelectedItems.Count > 0)
            return;

        foreach (ListViewItem item in _pvList.Items)
        {
            var (path, isDir) = PvTag(item);
            if (!isDir && path.Equals(t.PvTarget, StringComparison.OrdinalIgnoreCase))
            {
                item.Selected = true;
                item.EnsureVisible();
                return;
            }
        }
    }

    void PvCloseClick()
    {
        TabInfo? t = _cur;
        // With no target, or in folder mode, the pane itself closes. Otherwise the target's parent
        // folder is remembered for local targets and the target is cleared. The tab's view is then
        // torn down, the layout saved and the pane resynced, so the list shows the folder that
        // held the file.
        if (t == null || t.PvTarget.Length == 0 || t.PvFolder)
        {
            PvSetOpen(false, null);
            return;
        }

        if (PvIsLocal(t.PvTarget))
            t.PvDir = Path.GetDirectoryName(t.PvTarget) ?? t.PvDir;
        t.PvTarget = "";
        t.PvFolder = false;
        PvOnTabClosed(t);
        SaveLayout();
        PvSync();
    }

    void PvToggleFolder()
    {
        if (_cur == null || _cur.PvTarget.Length == 0)
            return;

        // When switching into folder mode with a local target, PvDir becomes the target's folder,
        // so the list opens there.
        _cur.PvFolder = !_cur.PvFolder;
        if (_cur.PvFolder && PvIsLocal(_cur.PvTarget))
            _cur.PvDir = Path.GetDirectoryName(_cur.PvTarget) ?? _cur.PvDir;
        PvSync();
    }

    static string PvDirName(string dir)
    {
        // Trimming trailing separators lets GetFileName return the last segment: "C:\work\" gives
        // "work". For a root such as "C:\" the name is empty, so the whole path is shown.
        string name = Path.GetFileName(dir.TrimEnd('\\', '/'));
        return "📁 " + (name.Length > 0 ? name : dir);
    }

    static bool PvIsHtml(string name) =>
        name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);

    static string PvSize(long b)
    {
        // KB values are whole numbers, so 1536 gives "1 KB". MB keeps one optional decimal:
        // 1572864 gives "1.5 MB" and 2097152 gives "2 MB".
        if (b < 1024L)
            return $"{b} B";
        if (b < 1048576L)
            return $"{b / 1024L} KB";
        return $"{b / 1048576.0:0.#} MB";
    }

    void PvListActivate()
    {
        if (_cur == null || _pvList.SelectedItems.Count == 0)
            return;

        // A directory row moves the list in place. A file that can be previewed is shown in the
        // pane. Anything else opens with the shell's default handler, and launch failures are
        // ignored.
        var (path, isDir) = PvTag(_pvList.SelectedItems[0]);
        if (isDir)
        {
            _cur.PvDir = path;
            PvFillList(_cur, false);
            return;
        }
        if (PvCanShow(path))
        {
            PvShow(_cur, path, false);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    // 보고 있는 폴더가 바뀌면 목록을 다시 채운다
    void PvWatchDir(string dir)
    {
        // The old watcher is disposed first, so only one folder is watched at a time. A folder
        // that cannot be watched leaves _pvDirWatcher null without any error.
        try
        {
            _pvDirWatcher?.Dispose();
        }
        catch
        {
        }
        _pvDirWatcher = null;

        try
        {
            var watcher = new FileSystemWatcher(dir)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            };
            // All change kinds lead to PvDirChanged. Renamed needs its own lambda because its
            // handler type is different.
            FileSystemEventHandler changed = (_, _) => PvDirChanged();
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Changed += changed;
            watcher.Renamed += (_, _) => PvDirChanged();
            watcher.EnableRaisingEvents = true;
            _pvDirWatcher = watcher;
        }
        catch
        {
        }
    }

    void PvDirChanged()
    {
        // Debounce: each event bumps the generation and waits 400 ms, and only the callback whose
        // generation is still the newest goes on. A burst of file events therefore causes one
        // refill, 400 ms after the last event. The continuation runs off the UI thread, so it goes
        // through BeginInvoke, and the catch covers BeginInvoke failing once the form handle is
        // gone.
        int gen = Interlocked.Increment(ref _pvDirGen);
        Task.Delay(400).ContinueWith(_ =>
        {
            if (gen != Volatile.Read(ref _pvDirGen) || IsDisposed)
                return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // Conditions are checked again when the refill runs, because the tab, the list
                    // visibility or the pane state may have changed during the delay.
                    if (_cur != null && (_pvList?.Visible ?? false) && PvIsOpen)
                        PvFillList(_cur, true);
                }));
            }
            catch
            {
            }
        });
    }

    static string PvName(string target)
    {
        // An empty target gets the placeholder title, any target starting with "http" is shown
        // whole, and any other target shows only its file name.
        if (target.Length == 0)
            return "미리보기";
        if (target.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return target;
        return Path.GetFileName(target);
    }

    void PvUpdateCover()
    {
        if (_pvCover == null)
            return;

        // The cover shows while panic is set or the current tab is covered. It is raised to the
        // front only when it becomes visible, and nothing changes if it is already in the right
        // state.
        bool covered = _panic || (_cur?.Covered ?? false);
        if (_pvCover.Visible != covered)
        {
            _pvCover.Visible = covered;
            if (covered)
                _pvCover.BringToFront();
        }
    }

    bool PvPointerInside() =>
        PvIsOpen && _pvPanel != null && _pvPanel.RectangleToScreen(_pvPanel.ClientRectangle).Contains(Cursor.Position);

    void PvOnTabChanged()
    {
        (_cur?.Pty as RemotePty)?.Take();
        PvSync();
        PvUpdateCover();
    }

    void PvOnTabClosed(TabInfo t)
    {
        // The view is detached from the tab first and its watch stopped. Any pending navigation
        // task then completes with false so code awaiting it does not hang. The control is removed
        // and disposed last, and failures there are ignored.
        PvView? view = t.Pv;
        if (view == null)
            return;

        t.Pv = null;
        PvStopWatch(view);
        view.Nav?.TrySetResult(false);
        try
        {
            _pvBody?.Controls.Remove(view.V);
            view.V.Dispose();
        }
        catch
        {
        }
    }

    void PvOnEdited(TabInfo t, string file)
    {
        if (file.Length == 0)
            return;

        // Every non-empty edit goes to PvNote. Only .html and .htm edits go on to retarget the
        // preview.
        PvNote(t, PvProjectsFrom(file, ""), 3);
        string ext = Path.GetExtension(file);
        if (!ext.Equals(".html", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".htm", StringComparison.OrdinalIgnoreCase))
            return;

        t.PvTarget = file;
        t.PvFolder = false;
        // If the tab already has a view that wants a different file, the edited file is shown at
        // once. Otherwise only the current tab resyncs.
        if (t.Pv != null && t.Pv.Want != file)
        {
            PvShow(t, file, false);
            return;
        }
        if (t == _cur)
            PvSync();
    }

    void PvOpenHereInExplorer()
    {
        if (_cur == null)
            return;

        // While the list is visible the target is empty, so the folder branch runs. Only an
        // existing local file is selected in Explorer with /select; everything else opens the
        // folder.
        string target = (_pvList?.Visible ?? false) ? "" : _cur.Pv?.Target ?? "";
        try
        {
            if (target.Length > 0 && PvIsLocal(target) && File.Exists(target))
                Process.Start("explorer.exe", "/select,\"" + target + "\"");
            else
                Process.Start(new ProcessStartInfo(PvFolderOf(_cur)) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    void PvOpenExternal()
    {
        if (_cur == null)
            return;

        // Opens the listed folder, or the previewed target, with the shell. Nothing happens when
        // the target is empty.
        string target = (_pvList?.Visible ?? false) ? PvFolderOf(_cur) : _cur.Pv?.Target ?? "";
        if (target.Length == 0)
            return;
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    // ------------------------------------------- 미리보기 화면 --------------------------------------------------------------------

    // 텍스트 파일은 앞 1MB 만 읽어 <pre> 로 보여 준다 — UTF-8 이 아니면 CP949 로 읽는다
    static string PvTextPage(string file)
    {
        byte[] bytes;
        // The share flags let other programs keep writing or deleting the file while it is read.
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            bytes = new byte[Math.Min(fs.Length, 1000000L)];
            fs.ReadExactly(bytes);
        }
        // Truncation is decided by a second size lookup on the file.
        bool truncated = new FileInfo(file).Length > 1000000L;

        string text;
        try
        {
            // The strict decoder throws on invalid bytes instead of replacing them. A cut-off
            // buffer may split a multibyte character, so it falls back to lenient UTF-8. A whole
            // file that fails is read as code page 949 once the code pages provider is registered.
            text = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            if (truncated)
                text = Encoding.UTF8.GetString(bytes);
            else
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                text = Encoding.GetEncoding(949).GetString(bytes);
            }
        }

        string notice = truncated ? "<p style=\"color:#a33\">파일이 커서 앞부분 1MB 만 보여 줍니다. 전체는 ↗ 로 여세요.</p>" : "";
        // The text is HTML-encoded and a leading BOM character is removed before it goes into the
        // pre block.
        return "<!doctype html><meta charset=\"utf-8\"><style>body{margin:12px;background:#fff;color:#222}pre{margin:0;white-space:pre-wrap;overflow-wrap:anywhere;font:14px/1.55 D2Coding,Consolas,'Malgun Gothic',monospace}</style>"
               + notice + "<pre>" + WebUtility.HtmlEncode(text.TrimStart('\uFEFF')) + "</pre>";
    }

    PvView PvGet(TabInfo t)
    {
        if (t.Pv != null)
            return t.Pv;

        Rectangle area = _pvBody.ClientRectangle;
        // A view for a tab that is not current is placed at x = -30000 with the body's size, so it
        // can start up without covering the visible preview. Init holds the PvCreate task so
        // callers can wait for setup.
        var web = new WebView2
        {
            Bounds = t == _cur ? area : new Rectangle(-30000, 0, area.Width, area.Height),
        };
        var view = new PvView { Tab = t, V = web };
        t.Pv = view;
        _pvBody.Controls.Add(web);
        view.Init = PvCreate(view);
        return view;
    }

    // charset 표시도 BOM 도 없는데 내용이 올바른 UTF-8 인 HTML 인지
    static bool PvNeedsUtf8(string full)
    {
        try
        {
            // Returns true only when the file is .html or .htm, is at most 20,000,000 bytes, has
            // no UTF-8 or UTF-16 BOM, has no "charset" in its first 2048 bytes, has at least one
            // byte of 128 or more, and decodes strictly as UTF-8. Pure ASCII returns false because
            // it needs no charset. Any exception also returns false.
            if (!full.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && !full.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                return false;
            if (new FileInfo(full).Length > 20000000L)
                return false;

            byte[] bytes = File.ReadAllBytes(full);
            if (bytes.Length >= 2)
            {
                // Only the first two bytes of each BOM are compared.
                if ((bytes[0] == 0xEF && bytes[1] == 0xBB) || (bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF))
                    return false;
            }
            if (Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 2048)).Contains("charset", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!bytes.Any(x => x >= 128))
                return false;

            new UTF8Encoding(false, true).GetString(bytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // 가상 호스트로 들어온 요청을 HostDir 안의 파일로 돌려준다
    void PvServeU(PvView p, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Only requests for this view's UHost are handled, and only when both UHost and HostDir
        // are set. Other requests get no Response, so WebView2 loads them as usual.
        if (p.UHost.Length == 0 || p.HostDir.Length == 0
            || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? uri)
            || !uri.Host.Equals(p.UHost, StringComparison.OrdinalIgnoreCase))
            return;

        // The trailing separator stops the prefix check from accepting a sibling. For example,
        // root C:\site\ does not match C:\site2\a.html.
        string root = Path.GetFullPath(p.HostDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string file;
        try
        {
            // The URL path is unescaped, the leading slash dropped and slashes converted.
            // GetFullPath then resolves ".." so the prefix check sees the real location. A path
            // that cannot be resolved becomes empty and ends in a 404.
            file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        }
        catch
        {
            file = "";
        }
        // A folder request is served that folder's index.html.
        if (Directory.Exists(file))
            file = Path.Combine(file, "index.html");

        if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
        {
            e.Response = _env.CreateWebResourceResponse(null, 404, "Not Found", "Content-Type: text/plain");
            return;
        }

        string ext = Path.GetExtension(file);
        string mime;
        // HTML gets an explicit utf-8 charset only when PvNeedsUtf8 agrees. Other extensions map
        // through PvMime, or fall back to octet-stream.
        if (ext.Equals(".html", StringComparison.OrdinalIgnoreCase) || ext.Equals(".htm", StringComparison.OrdinalIgnoreCase))
            mime = PvNeedsUtf8(file) ? "text/html; charset=utf-8" : "text/html";
        else
            mime = PvMime.TryGetValue(ext, out string? known) ? known : "application/octet-stream";

        // The open stream is handed to the response, which is sent with no-cache and a wildcard
        // CORS header.
        Stream body = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        e.Response = _env.CreateWebResourceResponse(body, 200, "OK",
            "Content-Type: " + mime + "\r\nCache-Control: no-cache\r\nAccess-Control-Allow-Origin: *");
    }

    async Task PvCreate(PvView p)
    {
        WebView2 v = p.V;
        // The environment is created once, with its data folder under Program.LocalDir, and reused
        // by every later view.
        if (_env == null)
            _env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.LocalDir, "WebView2"), null);
        await v.EnsureCoreWebView2Async(_env);

        CoreWebView2 core = v.CoreWebView2;
        v.DefaultBackgroundColor = Color.White;
        core.Settings.AreBrowserAcceleratorKeysEnabled = true;
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.IsStatusBarEnabled = false;

        try
        {
            // The filter covers every subdomain of memopreview.local. Errors in registering or
            // serving are written to the view log with the "[utf8]" tag instead of being thrown.
            core.AddWebResourceRequestedFilter("https://*.memopreview.local/*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            core.WebResourceRequested += (_, e) =>
            {
                try
                {
                    PvServeU(p, e);
                }
                catch (Exception ex)
                {
                    p.AddLog("[utf8] " + ex.Message);
                }
            };
        }
        catch (Exception ex)
        {
            p.AddLog("[utf8] " + ex.Message);
        }

        core.NavigationStarting += (_, e) =>
        {
            // Redirects keep the log. Every other navigation start clears it while holding a lock
            // on Log.
            if (e.IsRedirected)
                return;
            lock (p.Log)
                p.Log.Clear();

            // Each flag is used only once. HostNav resets the in-page back and forward counts, and
            // HistNav lets a history move through without counting it.
            if (p.HostNav)
            {
                p.HostNav = false;
                p.InBack = p.InFwd = 0;
                return;
            }
            if (p.HistNav)
            {
                p.HistNav = false;
                return;
            }
            if (e.NavigationKind == CoreWebView2NavigationKind.BackOrForward)
            {
                // 브라우저 자체 뒤로/앞으로 대신 미리보기 기록으로 이동
                e.Cancel = true;
                // The move counts as forward only if the next history entry matches e.Uri by
                // PvHistUrlIs; otherwise it goes back. It is posted with BeginInvoke so it runs
                // after this handler returns.
                bool fwd = p.Tab.PvHistPos + 1 < p.Tab.PvHist.Count && PvHistUrlIs(p, p.Tab.PvHist[p.Tab.PvHistPos + 1], e.Uri);
                BeginInvoke(new Action(() => PvHistGo(p.Tab, fwd ? 1 : -1)));
                return;
            }
            // A navigation to a different URL adds one in-page back step and clears the forward
            // count.
            if (!string.Equals(e.Uri, core.Source, StringComparison.Ordinal))
            {
                p.InBack++;
                p.InFwd = 0;
            }
        };

        core.WebMessageReceived += (_, e) =>
        {
            string msg;
            try
            {
                // Only the exact "pvnav:-1" and "pvnav:1" messages move history. Any other
                // message, or one that cannot be read as a string, is ignored.
                msg = e.TryGetWebMessageAsString() ?? "";
            }
            catch
            {
                return;
            }
            if (msg == "pvnav:-1")
                PvHistGo(p.Tab, -1);
            else if (msg == "pvnav:1")
                PvHistGo(p.Tab, 1);
        };

        // Alt+←/→, 브라우저 키, 마우스 뒤로/앞으로 버튼을 호스트로 보낸다
        await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(()=>{if(window.top!==window)return;\n" +
            "const go=s=>{try{chrome.webview.postMessage('pvnav:'+s)}catch(x){}};\n" +
            "addEventListener('keydown',e=>{const b=e.key==='BrowserBack'||(e.altKey&&!e.ctrlKey&&!e.shiftKey&&e.key==='ArrowLeft'),f=e.key==='BrowserForward'||(e.altKey&&!e.ctrlKey&&!e.shiftKey&&e.key==='ArrowRight');if(!b&&!f)return;e.preventDefault();e.stopPropagation();go(b?-1:1)},true);\n" +
            "const mb=e=>{if(e.button!==3&&e.button!==4)return;e.preventDefault();e.stopPropagation();return true};\n" +
            "addEventListener('mousedown',mb,true);\n" +
            "addEventListener('mouseup',e=>{if(mb(e))go(e.button===3?-1:1)},true);\n" +
            "})()");

        core.NavigationCompleted += (_, e) =>
        {
            // Failed navigations are logged with their error status. The pending Nav task gets the
            // success flag, and TrySetResult tolerates a task that is already complete.
            if (!e.IsSuccess)
                p.AddLog($"[nav] 실패: {e.WebErrorStatus}");
            p.Nav?.TrySetResult(e.IsSuccess);
        };

        core.NewWindowRequested += (_, e) =>
        {
            // Popups open in the same view instead of a new window.
            e.Handled = true;
            core.Navigate(e.Uri);
        };

        // These DevTools domains turn on the console, exception and log events subscribed to
        // below. They also disable the network cache, so edited files load fresh.
        await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
        await core.CallDevToolsProtocolMethodAsync("Log.enable", "{}");
        await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
        await core.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}");

        core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived +=
            (_, e) => PvOnConsole(p, e.ParameterObjectAsJson);
        core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived +=
            (_, e) => PvOnException(p, e.ParameterObjectAsJson);
        core.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived +=
            (_, e) => PvOnLogEntry(p, e.ParameterObjectAsJson);
    }

    static void PvOnConsole(PvView p, string json)
    {
        // Each argument contributes its value, else its description, else its type name. The parts
        // are joined with spaces and prefixed with the console call type, so console.log("a", 2)
        // becomes "[log] a 2". Malformed payloads are ignored.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            var parts = new List<string>();
            foreach (JsonElement arg in root.GetProperty("args").EnumerateArray())
            {
                if (arg.TryGetProperty("value", out JsonElement value))
                    parts.Add(value.ToString());
                else if (arg.TryGetProperty("description", out JsonElement description))
                    parts.Add(description.GetString() ?? "");
                else
                    parts.Add(arg.GetProperty("type").GetString() ?? "");
            }
            p.AddLog("[" + root.GetProperty("type").GetString() + "] " + string.Join(' ', parts));
        }
        catch
        {
        }
    }
}
