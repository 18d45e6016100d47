using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;
using static memo_terminal.Tests.MainFormTests;

namespace memo_terminal.Tests;

/// <summary>PC-to-PC sharing over loopback: the program's own listener on a Tailscale address of this
/// machine, and the client side the program uses (the 다른 PC 세션 열기 dialog, remote tabs, peer commands).</summary>
public class RemoteTests
{
    /// <summary>RvProto.Port is read once: this run listens on a port of its own, not the one other runs on this machine use.</summary>
    [ModuleInitializer]
    internal static void OwnRvPort()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MEMO_TERMINAL_RVPORT"))) return;
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Environment.SetEnvironmentVariable("MEMO_TERMINAL_RVPORT", ((IPEndPoint)l.LocalEndpoint).Port.ToString());
        l.Stop();
    }

    static IPAddress[] TsAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address).Where(RvProto.IsTailscale).ToArray();

    /// <summary>This machine's node in the tailscale stand-in: a 100.64/10 address of this machine, not the one windows
    /// of other tests of this run may listen on and stay on (RvProto.LocalTailscaleIp; the process outlives them).
    /// Added on lo when missing.</summary>
    static string TsIp()
    {
        IPAddress? Pick() => TsAddresses().FirstOrDefault(a => !a.Equals(RvProto.LocalTailscaleIp()));
        for (int i = 1; Pick() == null && i <= 2; i++)
            Process.Start("ip", $"addr add 100.64.0.{20 + i}/32 dev lo")!.WaitForExit();
        var ip = Pick();
        Assert.True(ip != null, "needs a 100.64/10 address on this machine (ip addr add 100.64.0.21/32 dev lo)");
        return ip!.ToString();
    }

    static object? Field(object o, string name) => typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o);

    static T Wait<T>(Task<T> task, int ms)
    {
        Pump(() => task.IsCompleted, ms);
        Assert.True(task.IsCompleted, "no answer");
        return task.Result;
    }

    /// <summary>A window sharing its sessions (on by default), listening on this machine's Tailscale address; with peer,
    /// the stand-in also lists that address as another PC of the same account.</summary>
    static (MainForm f, string host) Host(bool peer = false)
    {
        TestEnv.InstallAgents();
        var ip = TsIp();
        Environment.SetEnvironmentVariable("TAILSCALE_STUB_IP", ip);
        var peers = Path.Combine(TestEnv.TempDir(), "peers.json");
        File.WriteAllText(peers, peer ? $"[{{\"name\": \"다른PC\", \"ip\": \"{ip}\", \"os\": \"windows\"}}]" : "[]");
        Environment.SetEnvironmentVariable("TAILSCALE_STUB_PEERS", peers);
        UiContext.Install();
        var f = NewForm();
        f.Show();
        Pump(() => (string?)Field(f, "_rvBound") == ip, 20000);
        Assert.Equal(ip, (string?)Field(f, "_rvBound"));
        // while the window starts, the tailscale stand-in can miss the 5 s the program gives it: wait until it answers
        var mine = false;
        for (var end = Environment.TickCount + 30000; !mine && Environment.TickCount < end;) mine = Wait(RvIdentity.IsMine(ip), 12000);
        Assert.True(mine);
        return (f, ip);
    }

    static void Down(MainForm f)
    {
        ((TcpListener?)Field(f, "_rvSrv"))?.Stop();   // the next window of this run listens on the same address
        End(f);
        Environment.SetEnvironmentVariable("TAILSCALE_STUB_IP", null);
        Environment.SetEnvironmentVariable("TAILSCALE_STUB_PEERS", null);
    }

    static TabInfo Claude(MainForm f, string name, string dir)
    {
        var t = (TabInfo)Call(f, "NewTab", name, "default", false, "", dir, "claude", "", "", -1)!;
        Call(f, "MarkNewSession", t);
        Call(f, "PlaceNew", t);
        Call(f, "SwitchTo", t.Id);
        Pump(() => Screen(f, t).Contains("Claude Code stand-in"), 30000);
        return t;
    }

    [Fact]
    public void AnotherPcsDialogListsASharedSessionThatOpensAsARemoteTabShowingItAndTakingTyping()
    {
        var (f, host) = Host(peer: true);
        try
        {
            var t = Claude(f, "일터", Path.Combine(TestEnv.TempDir(), "일터"));
            var dlg = new RemoteConnectDialog(96);   // 파일 → 다른 PC 세션 열기
            dlg.Show();
            var list = (ListView)typeof(RemoteConnectDialog).GetField("_list", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dlg)!;
            Pump(() => list.Items.Cast<ListViewItem>().Any(i => i.Tag != null), 15000);
            var row = list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == "일터");
            Assert.Equal("다른PC", row.SubItems[0].Text);
            var (h, info) = ((string, RvSessionInfo))row.Tag;
            dlg.Dispose();

            Call(f, "OpenRemoteTab", h, info.sid, info.name);   // as the dialog's 열기 does
            var r = Tabs(f).Single(x => x.Agent == "remote");
            Call(f, "SwitchTo", r.Id);
            string s = "";
            Pump(() => (s = Screen(f, r)).Contains("─"), 30000);   // that PC's screen (its input box), then its output
            r.Pty.Write(System.Text.Encoding.UTF8.GetBytes("세어 줘 사과 배\r"));   // typed here, into the session there
            Pump(() => Screen(f, t).Contains("사과") && (s = Screen(f, r)).Contains("사과"), 20000);
            Assert.Contains("사과", Screen(f, t));
            Assert.Contains("사과", s);

            var png = new MemoryStream();
            using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            ((RemotePty)r.Pty).SendImage(png.ToArray());   // a picture pasted here (Mono's clipboard gives no image back) goes there as a file of that PC
            Pump(() => Screen(f, t).Contains(".png"), 15000);
            Assert.Contains(".png", Screen(f, t));
        }
        finally { Down(f); }
    }

    [Fact]
    public void TheForwardButtonSendsAReplyToASessionOfAnotherPc()
    {
        var (f, host) = Host(peer: true);
        try
        {
            Claude(f, "저쪽", Path.Combine(TestEnv.TempDir(), "저쪽"));
            var src = Claude(f, "이쪽", Path.Combine(TestEnv.TempDir(), "이쪽"));
            src.Pty.Write(System.Text.Encoding.UTF8.GetBytes("'배는 넷' 한 줄로\r"));
            Pump(() => BossTests.Said(src).Contains("\"text\":\"배는 넷\""), 15000);
            string Js(string js) => PageJs(src.View!, js);
            Js("document.getElementById('fwdbtn').click()");   // ⑬
            Pump(() => Js("document.getElementById('fwd').textContent").Contains("🖥 다른PC"), 20000);   // that PC's first session, listed after this PC's
            Js("[...document.querySelectorAll('#fwd button.grp')].find(b => b.textContent.includes('🖥')).click()");
            Pump(() => Tabs(f).Any(x => x.Agent == "claude" && BossTests.Said(x).Contains("[다른 세션에서 전달 · 이쪽")), 30000);
            Assert.Contains(Tabs(f), x => x.Agent == "claude" && BossTests.Said(x).Contains("배는 넷") && BossTests.Said(x).Contains("[다른 세션에서 전달 · 이쪽"));
        }
        finally { Down(f); }
    }

    [Fact]
    public void APeerOpensWritesToRenamesAndClosesASession()
    {
        var (f, host) = Host();
        try
        {
            var (ok, msg) = Wait(RemoteConnectDialog.Command(host, "", "", "", false, "new", "{\"name\":\"심부름\"}"), 15000);   // in a folder it makes (and trusts)
            Assert.True(ok, msg);
            var t = Tabs(f).Single(x => x.Name.EndsWith("심부름"));
            Pump(() => Screen(f, t).Contains("Claude Code stand-in"), 30000);

            (ok, msg) = Wait(RemoteConnectDialog.Command(host, "", t.Name, "세어 줘 사과 배", queue: true), 10000);   // a letter
            Assert.True(ok, msg);
            Pump(() => Screen(f, t).Contains("사과"), 20000);
            Assert.Contains("사과", Screen(f, t));

            (ok, msg) = Wait(RemoteConnectDialog.Command(host, "", t.Name, "", false, "rename", "새심부름"), 10000);
            Assert.True(ok, msg);
            Assert.EndsWith("새심부름", t.Name);

            (ok, msg) = Wait(RemoteConnectDialog.Command(host, "", t.Name, "", false, "close", "사령관"), 50000);
            Assert.True(ok, msg);
            Assert.DoesNotContain(t, Tabs(f));
        }
        finally { Down(f); }
    }

    [Fact]
    public void TheListenerGivesAPeerTheNotifySettingsAndAStrangerNoGreeting()
    {
        var (f, host) = Host();
        try
        {
            File.WriteAllText(RemoteInputConfig.PathOf, "{\"NotifyUrl\": \"" + TestEnv.ServerUrl + "/ntfy\", \"NotifyToken\": \"tk1\"}");
            var ask = (Task<NotifySettings.Cfg?>)typeof(NotifySettings).GetMethod("Ask", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { host })!;
            var cfg = Wait(ask, 10000);
            Assert.Equal((TestEnv.ServerUrl + "/ntfy", "tk1", host), (cfg?.Url, cfg?.Token, cfg?.From));

            using var stranger = new TcpClient(new IPEndPoint(IPAddress.Loopback, 0));   // not an address of the tailnet
            stranger.Connect(host, RvProto.Port);
            var read = stranger.GetStream().ReadAsync(new byte[16], 0, 16);
            Assert.Equal(0, Wait(read, 10000));   // closed without the greeting
        }
        finally { File.Delete(RemoteInputConfig.PathOf); Down(f); }
    }
}
