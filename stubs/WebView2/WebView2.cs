// Stand-in for Microsoft's WebView2 control on machines without it (Linux/Mono): hands on to
// headless Chromium over the Chrome DevTools protocol. This file: the WinForms control. It paints
// the page's screencast frames, keeps the page's viewport at the control's size, and passes mouse,
// wheel, keys and dropped files on to the page.
#nullable disable
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    static readonly Dictionary<Keys, string> Named = new()
    {
        [Keys.Enter] = "Enter", [Keys.Back] = "Backspace", [Keys.Tab] = "Tab", [Keys.Escape] = "Escape",
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown",
        [Keys.Home] = "Home", [Keys.End] = "End", [Keys.PageUp] = "PageUp", [Keys.PageDown] = "PageDown",
        [Keys.Insert] = "Insert", [Keys.Delete] = "Delete", [Keys.F1] = "F1", [Keys.F2] = "F2", [Keys.F3] = "F3",
        [Keys.F4] = "F4", [Keys.F5] = "F5", [Keys.F6] = "F6", [Keys.F7] = "F7", [Keys.F8] = "F8", [Keys.F9] = "F9",
        [Keys.F10] = "F10", [Keys.F11] = "F11", [Keys.F12] = "F12",
    };

    Task _init;
    Bitmap _frame;
    readonly object _frameLock = new();
    bool _casting;
    int _clicks;
    Color _background = Color.White;

    public WebView2()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        AllowDrop = true;
    }

    /// Null until EnsureCoreWebView2Async has finished.
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => _background;
        set { _background = value; BackColor = value; CoreWebView2?.SetBackground(value); }
    }

    /// Opens this control's page in the environment's browser (a new default environment if none).
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) => _init ??= Init(environment);

    async Task Init(CoreWebView2Environment env)
    {
        var ui = SynchronizationContext.Current;
        env ??= await CoreWebView2Environment.CreateAsync();
        var core = await CoreWebView2.CreateAsync(env, this, ui);
        if (IsDisposed) { core.Close(); throw new ObjectDisposedException(nameof(WebView2)); }
        CoreWebView2 = core;
        SendSize();
        if (_background != Color.White) core.SetBackground(_background);
        UpdateCast();
    }

    internal void SendSize() => CoreWebView2?.SetSize(ClientSize.Width, ClientSize.Height);

    /// Frames come only while the control can be seen and the page is not set to Low memory use.
    internal void UpdateCast()
    {
        bool want = CoreWebView2 != null && !IsDisposed && IsHandleCreated && Visible
            && CoreWebView2.MemoryUsageTargetLevel == CoreWebView2MemoryUsageTargetLevel.Normal;
        if (want == _casting || CoreWebView2 == null) return;
        _casting = want;
        CoreWebView2.Cast(want);
    }

    /// A JPEG frame from the socket thread.
    internal void OnFrame(byte[] jpeg)
    {
        Bitmap bmp;
        try { bmp = new Bitmap(new MemoryStream(jpeg)); } catch { return; }
        lock (_frameLock) { _frame?.Dispose(); _frame = bmp; }
        try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(Invalidate)); } catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int w = 0, h = 0;
        lock (_frameLock)
            if (_frame != null) { e.Graphics.DrawImageUnscaled(_frame, 0, 0); w = _frame.Width; h = _frame.Height; }
        using var brush = new SolidBrush(BackColor);
        if (w < Width) e.Graphics.FillRectangle(brush, w, 0, Width - w, Height);
        if (h < Height) e.Graphics.FillRectangle(brush, 0, h, Math.Min(w, Width), Height - h);
        base.OnPaint(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); SendSize(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateCast(); }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); UpdateCast(); }
    protected override void OnHandleDestroyed(EventArgs e) { base.OnHandleDestroyed(e); UpdateCast(); }

    // ---- mouse ----
    static int Modifiers() => ((ModifierKeys & Keys.Alt) != 0 ? 1 : 0) | ((ModifierKeys & Keys.Control) != 0 ? 2 : 0) | ((ModifierKeys & Keys.Shift) != 0 ? 8 : 0);

    static string Button(MouseButtons b) => b switch
    {
        MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle",
        MouseButtons.XButton1 => "back", MouseButtons.XButton2 => "forward", _ => "none",
    };

    void Mouse(string type, MouseEventArgs e, MouseButtons button, int clicks, int deltaY = 0)
    {
        var held = MouseButtons;
        int buttons = ((held & MouseButtons.Left) != 0 ? 1 : 0) | ((held & MouseButtons.Right) != 0 ? 2 : 0) | ((held & MouseButtons.Middle) != 0 ? 4 : 0);
        CoreWebView2?.Input("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = Button(button), buttons, clickCount = clicks, modifiers = Modifiers(), deltaX = 0, deltaY });
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (!Focused) Focus();
        _clicks = Math.Max(1, e.Clicks);
        Mouse("mousePressed", e, e.Button, _clicks);
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e) { Mouse("mouseReleased", e, e.Button, _clicks); base.OnMouseUp(e); }
    protected override void OnMouseMove(MouseEventArgs e) { Mouse("mouseMoved", e, MouseButtons.None, 0); base.OnMouseMove(e); }
    protected override void OnMouseWheel(MouseEventArgs e) { Mouse("mouseWheel", e, MouseButtons.None, 0, -e.Delta); base.OnMouseWheel(e); }

    // ---- keys: text goes in as Input.insertText, other keys as key events ----
    protected override bool IsInputKey(Keys keyData) => true;
    // typed characters are the page's, not menu mnemonics of the form (Alt+letter comes as WM_SYSCHAR and still opens the menu)
    protected override bool IsInputChar(char charCode) => charCode >= ' ' && charCode != '\x7f';

    bool KeyOf(KeyEventArgs e, out string key, out string code)
    {
        var k = e.KeyCode;
        if (Named.TryGetValue(k, out key)) { code = key; return true; }   // DOM code = key name for these
        code = null;
        if (!e.Control && !e.Alt) return false;       // plain text keys arrive through KeyPress
        if (k >= Keys.A && k <= Keys.Z) { key = ((char)('a' + (k - Keys.A))).ToString(); if (e.Shift) key = key.ToUpperInvariant(); code = "Key" + (char)('A' + (k - Keys.A)); return true; }
        if (k >= Keys.D0 && k <= Keys.D9) { key = ((char)('0' + (k - Keys.D0))).ToString(); code = "Digit" + key; return true; }
        if (k == Keys.Space) { key = " "; code = "Space"; return true; }
        return false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || CoreWebView2 == null || !KeyOf(e, out var key, out var code)) return;
        bool enter = e.KeyCode == Keys.Enter && !e.Control && !e.Alt;
        CoreWebView2.Input("Input.dispatchKeyEvent", new
        {
            type = enter ? "keyDown" : "rawKeyDown", key, code, text = enter ? "\r" : "", unmodifiedText = enter ? "\r" : "",
            windowsVirtualKeyCode = (int)e.KeyCode, nativeVirtualKeyCode = (int)e.KeyCode, modifiers = Modifiers(),
        });
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Handled || CoreWebView2 == null || !KeyOf(e, out var key, out var code)) return;
        CoreWebView2.Input("Input.dispatchKeyEvent", new { type = "keyUp", key, code, windowsVirtualKeyCode = (int)e.KeyCode, nativeVirtualKeyCode = (int)e.KeyCode, modifiers = Modifiers() });
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        bool ctrlOnly = (ModifierKeys & Keys.Control) != 0 && (ModifierKeys & Keys.Alt) == 0;
        if (e.Handled || CoreWebView2 == null || e.KeyChar < ' ' || e.KeyChar == '\x7f' || ctrlOnly) return;
        CoreWebView2.Input("Input.insertText", new { text = e.KeyChar.ToString() });
        e.Handled = true;
    }

    // ---- files dropped from the desktop reach the page as a drop event with those files ----
    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true) e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        if (CoreWebView2 == null || e.Data?.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files) return;
        var at = PointToClient(new Point(e.X, e.Y));
        _ = CoreWebView2.DropFiles(files, at.X, at.Y);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { CoreWebView2?.Close(); } catch { }
            CoreWebView2 = null;
            lock (_frameLock) { _frame?.Dispose(); _frame = null; }
        }
        base.Dispose(disposing);
    }
}
