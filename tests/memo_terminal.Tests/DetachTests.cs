/*
 * Tests detaching a tab into its own window and using the switcher bar. The controls' protected
 * mouse handlers are called directly with made-up events, so no real mouse input is needed. F
 * reads private fields, Mouse calls an On<event> handler by name, and Click presses and releases
 * at the middle of a rectangle. The detach test drags a tab off the strip, merges it back, then
 * detaches it at known bounds and checks that the window returns there after a restart.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>Detached tab windows and the switcher bar, driven through MainForm's strip and bars with the mouse handlers.</summary>
public class DetachTests
{
    static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

    /// <summary>
    /// Finds the protected handler that takes one MouseEventArgs, such as OnMouseDown, and calls it
    /// with one click at point p.
    /// </summary>
    static void Mouse(Control c, string what, MouseButtons b, Point p) =>
        c.GetType().GetMethod("On" + what, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)!
            .Invoke(c, new object[] { new MouseEventArgs(b, 1, p.X, p.Y, 0) });

    static void Click(Control c, Rectangle r)
    {
        // This is the middle of the rectangle: Rectangle(10, 20, 40, 10) gives (30, 25).
        var p = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
        Mouse(c, "MouseDown", MouseButtons.Left, p);
        Mouse(c, "MouseUp", MouseButtons.Left, p);
    }

    [Fact]
    public void ATabDraggedOffTheStripWorksInItsOwnWindowMergesBackAndComesBackAfterARestart()
    {
        var f = Start();
        // The window is only 240 pixels tall, so a drag that ends 360 pixels below the tab lands
        // outside it.
        f.Bounds = new Rectangle(0, 0, 500, 240);
        var t = (TabInfo)Call(f, "NewTab", "떼기", "default", false, "", Path.Combine(TestEnv.TempDir(), "떼기"), "claude", "", "", -1)!;
        Call(f, "PlaceNew", t);
        Call(f, "SwitchTo", t.Id);
        Pump(() => Screen(f, t).Contains("Claude Code stand-in"), 30000);

        var strip = F<TabStrip>(f, "_tabStrip");   // drag the tab below the window and let go
        // TabScreenRect gives screen coordinates. They are turned into the strip's client
        // coordinates because the handlers take client points.
        var r = strip.RectangleToClient(strip.TabScreenRect(t.Id)!.Value);
        var from = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
        Mouse(strip, "MouseDown", MouseButtons.Left, from);
        // Four moves of 90 pixels carry the drag down step by step to where MouseUp lets go.
        for (int i = 1; i <= 4; i++) Mouse(strip, "MouseMove", MouseButtons.Left, new Point(from.X, from.Y + 90 * i));
        Mouse(strip, "MouseUp", MouseButtons.Left, new Point(from.X, from.Y + 360));
        Pump(() => t.Detached != null, 5000);
        var win = Assert.IsType<DetachedWindow>(t.Detached);
        // The tab's view now sits in the detached window rather than the main form.
        Assert.Same(win, t.View!.FindForm());
        Assert.DoesNotContain(strip.Items, x => x.Id == t.Id);
        t.Pty!.Write("세어 줘 포도\r");   // the tab goes on working in its window
        Pump(() => Screen(f, t).Contains("포도"), 15000);
        Assert.Contains("포도", Screen(f, t));

        // _merge is the rectangle of the merge button drawn on the window's bar.
        Click(win.Bar!, F<Rectangle>(win.Bar!, "_merge"));   // its bar's merge button
        Pump(() => t.Detached == null, 5000);
        Assert.True(win.IsDisposed);
        Assert.Same(f, t.View.FindForm());
        Assert.Contains(strip.Items, x => x.Id == t.Id);

        // The tab is detached again at known bounds before ending, so the restart can be checked
        // against exactly these bounds.
        Call(f, "DetachTab", t, new Point(60, 60), (Rectangle?)new Rectangle(60, 50, 520, 360));
        End(f);
        var g = Start(restart: true);   // the detached window comes back where it was
        TabInfo? back = null;
        // Tabs come back after the form shows, so the test polls until the restored tab has a
        // window.
        Pump(() => (back = Tabs(g).FirstOrDefault(x => x.Name == "떼기")) is { Detached: not null }, 30000);
        Assert.Equal(new Rectangle(60, 50, 520, 360), back!.Detached!.Bounds);
        Call(g, "CloseTab", back.Id, false);
        End(g);
    }

    [Fact]
    public void TheSwitcherBarListsTheTabsAndSwitchesToTheOneClicked()
    {
        var f = Start();
        var a = (TabInfo)Call(f, "NewTab", "전환가", "default", false, "", "", "web", "about:blank", "", -1)!;
        var b = (TabInfo)Call(f, "NewTab", "전환나", "default", false, "", "", "web", "about:blank", "", -1)!;
        Call(f, "SwitchTo", a.Id);
        var bar = F<SwitcherBar?>(f, "_switcher");
        // The bar may start hidden. The View menu item turns it on, and the field is read again
        // after RefreshSwitcher because it may only hold the bar from then on.
        if (bar is not { Visible: true }) F<ToolStripMenuItem>(f, "_switcherMenuItem").PerformClick();   // 보기 → 전환바
        Call(f, "RefreshSwitcher");
        bar = F<SwitcherBar>(f, "_switcher");
        Assert.True(bar.Visible);
        var items = F<List<SwitchItem>>(bar, "_items");
        Assert.Contains(items, x => x.Key == a.Id && x.Label == "전환가" && x.Active);
        int ib = items.FindIndex(x => x.Key == b.Id);
        // _chips holds one rectangle for each entry of _items, in the same order, so the index
        // found by key picks b's chip.
        Click(bar, F<Rectangle[]>(bar, "_chips")[ib]);
        Assert.Equal(b.Id, F<TabStrip>(f, "_tabStrip").SelectedId);
        Call(f, "CloseTab", a.Id, false);
        Call(f, "CloseTab", b.Id, false);
        End(f);
    }
}
