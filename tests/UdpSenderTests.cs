/*
 * xUnit tests that pair two udpSender instances on loopback with swapped local and target ports,
 * so each sends straight to the other's bound port. Received data is gathered through the Receive
 * helper, which polls GetQue until enough datagrams arrive or five seconds pass. Each test uses
 * its own port numbers and closes every instance it opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SerialDebugger3;
using Xunit;

public class UdpSenderTests
{
    /// <summary>
    /// The .invalid top-level domain is reserved and never resolves, so name lookups on it always
    /// fail.
    /// </summary>
    const string BadHost = "no-such-host.invalid";

    // GetQue を最大 5 秒ポーリングし、count 件そろうまで集める
    static List<byte[]> Receive(udpSender s, int count)
    {
        var all = new List<byte[]>();
        var msg = new List<byte[]>();
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // On timeout fewer than count items are returned, so a later Single() or sequence
        // comparison fails the test instead of hanging.
        while (all.Count < count && DateTime.UtcNow < deadline)
        {
            // GetQue replaces the contents of msg on each call, so each batch is copied into all
            // before the next poll.
            if (s.GetQue(ref msg)) all.AddRange(msg);
            else Thread.Sleep(10);
        }
        return all;
    }

    [Fact]
    public void Open_ReceivesInBackground_AndInitReportsFailures()
    {
        var a = new udpSender("127.0.0.1", 42101, 42102);
        var b = new udpSender("127.0.0.1", 42102, 42101);
        Assert.True(a.alived && b.alived);
        Assert.True(a.SendMesssage("hello"));
        Assert.Equal("hello", Encoding.UTF8.GetString(Receive(b, 1).Single()));

        // 閉じたポートへの送信で受信がエラー終了しても受信を続ける
        b.udpClient.Connect("127.0.0.1", 42100);
        b.udpClient.Send(new byte[] { 1 }, 1);
        // Reconnecting to a's port restores b's target after the send to the closed port 42100.
        b.udpClient.Connect("127.0.0.1", 42101);
        Assert.True(a.SendMesssage("again"));
        Assert.Equal("again", Encoding.UTF8.GetString(Receive(b, 1).Single()));
        a.Close();
        b.Close();

        string err;
        var c = new udpSender("127.0.0.1", 42103, 42104);
        // Closing c first releases its socket so init can be called again on the same instance.
        c.Close();
        using (var holder = new UdpClient(AddressFamily.InterNetwork))
        {
            // Holding 42105 exclusively makes c's bind fail when init reopens on that port.
            holder.ExclusiveAddressUse = true;
            holder.Client.Bind(new IPEndPoint(IPAddress.Any, 42105));
            c.localPort = 42105;
            Assert.False(c.init(out err));
            Assert.StartsWith("ソケットオープンエラー", err);
            Assert.Null(c.udpClient);
        }

        // The using block has released 42105 by now, so this failure comes from resolving the host
        // name.
        c.TargetIpString = BadHost;
        Assert.False(c.init(out err));
        Assert.NotEqual("", err);
        Assert.Null(c.udpClient);
    }

    [Fact]
    public void SendMesssage_DeliversUtf8Text()
    {
        // Using "localhost" as the target makes the sender go through name resolution.
        var a = new udpSender("localhost", 42111, 42112);
        var b = new udpSender("127.0.0.1", 42112, 42111);
        Assert.True(a.SendMesssage("テスト送信 abc"));
        Assert.Equal("テスト送信 abc", Encoding.UTF8.GetString(Receive(b, 1).Single()));
        a.Close();
        b.Close();
    }

    [Fact]
    public void Send_DeliversOnlyLengthBytes()
    {
        var a = new udpSender("127.0.0.1", 42121, 42122);
        var b = new udpSender("127.0.0.1", 42122, 42121);
        Assert.True(a.Send(new byte[] { 1, 2, 3, 4, 5 }, 3));
        Assert.Equal(new byte[] { 1, 2, 3 }, Receive(b, 1).Single());
        a.Close();
        b.Close();
    }

    [Fact]
    public void GetQue_ReturnsEachDatagramInOrder_AndNamesSender()
    {
        var a = new udpSender("127.0.0.1", 42131, 42132);
        var b = new udpSender("127.0.0.1", 42132, 42131);
        // msg is pre-filled to show that GetQue empties it even when it returns false.
        var msg = new List<byte[]> { new byte[] { 9 } };
        Assert.False(b.GetQue(ref msg));
        Assert.Empty(msg);

        foreach (var s in new[] { "one", "two", "three" })
        {
            a.SendMesssage(s);
        }
        var got = Receive(b, 3).Select(x => Encoding.UTF8.GetString(x));
        Assert.Equal(new[] { "one", "two", "three" }, got);
        // The reported sender is a, whose local port is 42131.
        Assert.Equal("127.0.0.1", b.recieveAddress);
        Assert.Equal(42131, b.recievePort);
        a.Close();
        b.Close();
    }

    [Fact]
    public void ClearQue_DropsWhatIsQueued()
    {
        var a = new udpSender("127.0.0.1", 42141, 42142);
        var b = new udpSender("127.0.0.1", 42142, 42141);
        a.SendMesssage("drop me");
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // Polling recvQue directly waits for the background receive without draining it, so
        // ClearQue is tested on a non-empty queue.
        while (b.recvQue.IsEmpty && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(10);
        }
        Assert.False(b.recvQue.IsEmpty);
        b.ClearQue();
        var msg = new List<byte[]>();
        Assert.False(b.GetQue(ref msg));
        a.Close();
        b.Close();
    }

    [Fact]
    public void IpFromHostName_ResolvesNames()
    {
        var s = new udpSender("127.0.0.1", 42151, 42152);
        Assert.Equal("127.0.0.1", s.IpFromHostName("127.0.0.1"));
        Assert.True(IPAddress.IsLoopback(IPAddress.Parse(s.IpFromHostName("localhost"))));
        // Unlike init, which reports failure through its return value, IpFromHostName lets the
        // socket error escape.
        Assert.ThrowsAny<SocketException>(() => s.IpFromHostName(BadHost));
        s.Close();
    }

    [Fact]
    public void Close_StopsSending_AndCanBeRepeated()
    {
        var s = new udpSender("127.0.0.1", 42161, 42162);
        s.Close();
        Assert.False(s.SendMesssage("x"));
        Assert.False(s.Send(new byte[] { 1 }, 1));
        // A second Close must not throw.
        s.Close();
    }
}
