using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace memo_terminal.Tests;

/// <summary>The tab strip, the switcher bar and the drag ghost, driven through their mouse handlers.</summary>
public class TabsTests
{
    static void Mouse(Control c, string what, MouseButtons b, Point p, int clicks = 1)
    {
        c.GetType().GetMethod("On" + what, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)!
            .Invoke(c, new object[] { new MouseEventArgs(b, clicks, p.X, p.Y, 0) });
    }

    static void Click(Control c, MouseButtons b, Point p) { Mouse(c, "MouseDown", b, p); Mouse(c, "MouseUp", b, p); }

    static void Drag(Control c, Point from, Point to)
    {
        Mouse(c, "MouseDown", MouseButtons.Left, from);
        for (int i = 1; i <= 4; i++)
            Mouse(c, "MouseMove", MouseButtons.Left, new Point(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4));
        Mouse(c, "MouseUp", MouseButtons.Left, to);
    }

    static void Pump(Func<bool> until, int ms = 3000)
    {
        var end = Environment.TickCount + ms;
        while (!until() && Environment.TickCount < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    [Fact]
    public void TheStripSelectsClosesRenamesReordersAndReportsADragOut()
    {
        using var f = new Form { Bounds = new Rectangle(20, 20, 900, 400), StartPosition = FormStartPosition.Manual };
        var ts = new TabStrip { Dock = DockStyle.Top };
        f.Controls.Add(ts);
        var items = new[] { "a", "b", "c" }.Select(id => new TabStrip.Item { Id = id, Title = "탭 " + id, Kind = "claude" }).ToList();
        items[1].PcIcon = "laptop"; items[1].Usage = "12k"; items[2].ReviewKind = "codex"; items[2].Busy = true;
        ts.SetItems(items);
        ts.SelectedId = "a";
        var log = new List<string>();
        ts.TabSelected += id => log.Add("select " + id);
        ts.TabClosed += id => log.Add("close " + id);
        ts.TabMenuRequested += id => log.Add("menu " + id);
        ts.TabRenameRequested += id => log.Add("rename " + id);
        ts.TabsReordered += ids => log.Add("order " + string.Join(",", ids));
        ts.TabDraggedOut += (id, _) => log.Add("out " + id);
        ts.TabDragEnded += () => log.Add("ended");
        f.Show();
        Pump(() => f.Visible, 500);
        Rectangle R(string id) => ts.RectangleToClient(ts.TabScreenRect(id)!.Value);
        Point Mid(Rectangle r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);

        Click(ts, MouseButtons.Left, Mid(R("b")));
        Assert.Equal("b", ts.SelectedId);
        Click(ts, MouseButtons.Left, new Point(R("b").Right - 14, Mid(R("b")).Y));
        Click(ts, MouseButtons.Middle, Mid(R("c")));
        Click(ts, MouseButtons.Right, Mid(R("a")));
        Mouse(ts, "MouseDoubleClick", MouseButtons.Left, Mid(R("a")), 2);
        Assert.Equal(new[] { "select b", "close b", "close c", "menu a", "rename a" }, log);

        log.Clear();
        Drag(ts, Mid(R("a")), new Point(R("c").Right - 5, Mid(R("c")).Y));
        Assert.Contains("order b,c,a", log);
        Assert.Equal(new[] { "b", "c", "a" }, ts.Items.Select(i => i.Id));

        log.Clear();
        Drag(ts, Mid(R("c")), new Point(Mid(R("c")).X, ts.Height + 200));
        Assert.Equal(new[] { "select c", "out c", "ended" }, log);

        ts.DropHint = "집PC_떼어진 탭";
        ts.Pulse("a");
        using var bmp = new Bitmap(ts.Width, ts.Height);
        ts.DrawToBitmap(bmp, new Rectangle(Point.Empty, ts.Size));
        Assert.Null(ts.TabScreenRect("없음"));
    }

    [Fact]
    public void TheSwitcherBarPicksAndReportsADrop()
    {
        using var owner = new Form { Bounds = new Rectangle(20, 20, 600, 300), StartPosition = FormStartPosition.Manual };
        owner.Show();
        using var bar = new SwitcherBar(1f);
        var one = new List<SwitchItem> { new() { Key = "a", Kind = "claude", Label = "가", Active = true } };
        bar.SetItems(one);
        int w1 = bar.Width;
        bar.SetItems(new List<SwitchItem> { one[0], new() { Key = "b", Kind = "codex", Label = "나나나나", Pinned = true, Dot = Color.Gold } });
        Assert.True(bar.Width > w1);
        var log = new List<string>();
        bar.OnPick = k => log.Add("pick " + k);
        bar.OnRightPick = k => log.Add("right " + k);
        bar.OnItemDropped = (k, _) => log.Add("drop " + k);
        bar.Show(owner);
        bar.Location = new Point(100, 400);
        bar.EnsureTopmost();
        int y = bar.Height / 2, xb = bar.Width - 30;
        Click(bar, MouseButtons.Left, new Point(20, y));
        Click(bar, MouseButtons.Right, new Point(xb, y));
        Cursor.Position = new Point(bar.Left + xb, 150);
        Drag(bar, new Point(xb, y), new Point(xb, y - 250));
        Assert.Equal(new[] { "pick a", "right b", "drop b" }, log);
    }

    [Fact]
    public void TheNewTabDialogOpensWithTheDefaultAgentsChoices()
    {
        using var d = new NewTabDialog("나", "default");
        var boxes = d.Controls.OfType<TextBox>().ToList();   // name, folder, command
        Assert.True(d.Controls.OfType<CheckBox>().Single().Enabled);   // Claude takes the phone link
        Assert.False(boxes[2].Enabled);                                 // the command is for custom, preview and web
        Assert.Equal(License.IsPro, boxes[1].Enabled);                  // free: the folder follows the name
    }

    [Fact]
    public void ThePrefixDialogShowsEveryTileInsideTheWindow()
    {
        using var d = new PrefixDialog("PC_가", "", TabStrip.PcIconChoices);
        var tiles = d.Controls.OfType<Button>().Where(b => b.Tag is string).ToList();
        Assert.Equal(TabStrip.PcIconChoices.Length, tiles.Count);
        Assert.All(d.Controls.OfType<Button>(), b => Assert.InRange(b.Left, 0, d.ClientSize.Width - b.Width));
    }

    [Fact]
    public void TheGhostGrabsTheScreenAndAnimatesToItsTarget()
    {
        using (var shot = TabGhost.Shot(new Rectangle(0, 0, 64, 48))) Assert.Equal(new Size(64, 48), shot.Size);
        using (var none = TabGhost.Shot(Rectangle.Empty)) Assert.Equal(new Size(1, 1), none.Size);
        int done = 0;
        TabGhost.Run(new Rectangle(0, 0, 200, 100), new Rectangle(10, 10, 100, 30), new Rectangle(300, 200, 400, 260), 0.5, 1, 120, () => done++);
        Pump(() => done > 0);
        Pump(() => false, 300);
        Assert.Equal(1, done);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), x => x is TabGhost);
    }
}
