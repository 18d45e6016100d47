using System.Net;
using System.Net.Sockets;
using Xunit;

namespace memo_terminal.Tests;

public class RvProtoTests
{
    [Fact]
    public async Task FramesRoundTripOverLoopback()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        using var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        using var s = await l.AcceptTcpClientAsync();
        l.Stop();
        var w = c.GetStream();
        var big = new byte[70000];
        new Random(1).NextBytes(big);
        await w.WriteAsync(RvProto.Frame(RvProto.Input, "안녕"), 0, 11);
        var f2 = RvProto.Frame(RvProto.Image, big);
        await w.WriteAsync(f2, 0, f2.Length);
        await w.WriteAsync(RvProto.Frame(RvProto.Ping, ""), 0, 5);
        var r = s.GetStream();
        var (t1, b1) = await RvProto.ReadFrame(r, RvProto.MaxFrame, default);
        Assert.Equal(RvProto.Input, t1);
        Assert.Equal("안녕", System.Text.Encoding.UTF8.GetString(b1));
        var (t2, b2) = await RvProto.ReadFrame(r, RvProto.MaxFrame, default);
        Assert.Equal(RvProto.Image, t2);
        Assert.Equal(big, b2);
        var (t3, b3) = await RvProto.ReadFrame(r, RvProto.MaxFrame, default);
        Assert.Equal(RvProto.Ping, t3);
        Assert.Empty(b3);
    }

    [Fact]
    public async Task RefusesAFrameLongerThanTheLimit()
    {
        var ms = new MemoryStream(RvProto.Frame(RvProto.Output, new byte[100]));
        await Assert.ThrowsAsync<InvalidDataException>(() => RvProto.ReadFrame(ms, 99, default));
    }
}
