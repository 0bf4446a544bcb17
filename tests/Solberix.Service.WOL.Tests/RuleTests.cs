/*
 * Tests the rules underneath the jobs. They cover request parsing and MAC normalization, the magic
 * packet layout, the choice of broadcast targets, IpNetwork parsing, loading and writing the
 * config, the allow list, the sender's repeat check, the server's limits, and the TCPListener of
 * Solberix.Cloud.Server.Tools. The sender test swaps in the LocalNets and SendUdp delegates, so
 * nothing goes onto the network. ServerTests joins the environment collection because it changes
 * the static WolServer.ClientTimeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Solberix.Cloud.Server.Tools;
using Xunit;
using static Solberix.WolService.Tests.Helpers;

namespace Solberix.WolService.Tests;

// The rules the jobs rest on.
public class ProtocolTests
{
  [Fact]
  public void Parse_AcceptsBothFormsAndNamesEachError()
  {
    // Whitespace around the line and inside a field is trimmed, the command is matched
    // case-insensitively, and the MAC comes back in upper-case colon form.
    var full = WolProtocol.Parse(" {wol}{127.0.0.1}{ 00-11-22-33-44-aa } ", out var error);
    Assert.Equal(new WolProtocol.Request("00:11:22:33:44:AA", IPAddress.Loopback), full);
    // Both the two-field form and an empty IP field give a request without an IP.
    Assert.Equal(new WolProtocol.Request(Mac, null), WolProtocol.Parse("{WOL}{001122334455}", out _));
    Assert.Equal(new WolProtocol.Request(Mac, null), WolProtocol.Parse("{WOL}{}{" + Mac + "}", out _));

    // Each line makes Parse return null with a named error. Missing braces or an extra field give
    // "unknown command", a missing or short MAC gives "invalid MAC", and a short or IPv6 address
    // gives "invalid IPv4 address".
    foreach (var (line, expected) in new[]
    {
      ("{WOL}" + Mac, "unknown command"),
      ("{WOL}{127.0.0.1}{" + Mac + "}{x}", "unknown command"),
      ("{WOL}{127.0.0.1}", "invalid MAC"),
      ("{WOL}{127.0.0.1}{00:11:22}", "invalid MAC"),
      ("{WOL}{127.1}{" + Mac + "}", "invalid IPv4 address"),
      ("{WOL}{::1}{" + Mac + "}", "invalid IPv4 address"),
    })
    {
      Assert.Null(WolProtocol.Parse(line, out error));
      Assert.Equal(expected, error);
    }
  }

  [Fact]
  public void NormalizeMac_AcceptsItsFormsOnly()
  {
    // Colon, dash, bare twelve-digit and dotted four-digit forms are accepted, surrounding
    // whitespace is dropped and lower-case hex is raised to upper case.
    foreach (var mac in new[] { "01:02:03:04:05:0a", "01020304050a", "01-02-03-04-05-0A", "0102.0304.050a", " 01:02:03:04:05:0A\t" })
      Assert.Equal("01:02:03:04:05:0A", WolProtocol.NormalizeMac(mac));
    // Mixed separators, a wrong count of bytes, a non-hex digit or an empty string give null.
    foreach (var mac in new[] { "01:02-03:04:05:06", "01:02:03:04:05", "01:02:03:04:05:06:07", "0102.0304.05", "01:02:03:04:05:0g", "" })
      Assert.Null(WolProtocol.NormalizeMac(mac));
  }

  [Fact]
  public void MagicPacket_IsSixFFAndSixteenMacs()
  {
    var packet = WolProtocol.MagicPacket("01-02-03-04-05-06");
    // Six 0xFF bytes plus sixteen copies of the six MAC bytes make 6 + 16 × 6 = 102 bytes.
    Assert.Equal(102, packet.Length);
    Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
    for (var i = 0; i < 16; i++)
      Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, packet[(6 + i * 6)..(12 + i * 6)]);
    // A MAC that does not normalize throws ArgumentException instead of yielding a packet.
    Assert.Throws<ArgumentException>(() => WolProtocol.MagicPacket("01-02"));
  }

  [Fact]
  public void Targets_FollowTheAddressAndTheLocalNets()
  {
    // Show prints each target and, where one is set, the local address it is sent from.
    static string Show(List<WolProtocol.Target> targets) => string.Join(", ", targets.Select(t => t.To + (t.From is null ? "" : " from " + t.From)));
    var home = new WolProtocol.LocalNet(IPAddress.Parse("192.168.1.10"), 24);
    var office = new WolProtocol.LocalNet(IPAddress.Parse("10.1.2.3"), 16);
    var nets = new[]
    {
      home, office,
      new WolProtocol.LocalNet(IPAddress.Parse("172.16.0.1"), 0),
      new WolProtocol.LocalNet(IPAddress.Parse("172.16.0.2"), 31),
      new WolProtocol.LocalNet(IPAddress.Parse("172.16.0.3"), 32),
    };
    IPAddress[] extra = [IPAddress.Parse("192.168.9.255")];

    Assert.Equal("192.168.1.255 from 192.168.1.10, 255.255.255.255 from 192.168.1.10, 10.1.255.255 from 10.1.2.3, 255.255.255.255 from 10.1.2.3",
      Show(WolProtocol.Targets(null, nets, [])));
    Assert.Equal("255.255.255.255", Show(WolProtocol.Targets(null, nets[2..], [])));
    Assert.Equal("10.1.255.255 from 10.1.2.3, 255.255.255.255 from 10.1.2.3, 192.168.9.255",
      Show(WolProtocol.Targets(IPAddress.Parse("10.1.200.7"), nets, extra)));
    // Loopback lies in no local net, so the targets are its .255 address and the address itself,
    // followed by the extras.
    Assert.Equal("127.0.0.255, 127.0.0.1, 192.168.9.255",
      Show(WolProtocol.Targets(IPAddress.Loopback, nets, extra)));
  }

  [Fact]
  public void IpNetwork_ParsesAndContains()
  {
    // Whitespace is trimmed, and an IPv6 address never lies in an IPv4 network.
    Assert.True(IpNetwork.TryParse(" 10.0.0.0/8 ", out var net));
    Assert.True(net.Contains(IPAddress.Parse("10.255.0.1")));
    Assert.False(net.Contains(IPAddress.Parse("11.0.0.1")));
    Assert.False(net.Contains(IPAddress.IPv6Loopback));
    Assert.True(IpNetwork.TryParse("0.0.0.0/0", out var all));
    Assert.True(all.Contains(IPAddress.Parse("203.0.113.9")));
    // An address without a prefix becomes a /32 that contains only itself.
    Assert.True(IpNetwork.TryParse("127.0.0.1", out var single));
    Assert.Equal(("127.0.0.1", 32), (single.ToString(), single.Prefix));
    Assert.False(single.Contains(IPAddress.Parse("127.0.0.2")));
    foreach (var bad in new[] { "10.1", "10.0.0.0/33", "10.0.0.0/-1", "10.0.0.0/x", "10.0.0.0/8/8", "::1" })
      Assert.False(IpNetwork.TryParse(bad, out _));
  }
}

public class ConfigTests
{
  [Fact]
  public void Load_ReadsTheSettingsAndRefusesEachInvalidValue()
  {
    // The allow list takes commas and semicolons as separators, broadcasts are split at spaces,
    // and listen accepts the IPv6 "::".
    var config = WolConfig.Load(Config("""
      <wollog>0</wollog>
      <wolservice port="9100" listen="::" allow="127.0.0.1, 10.0.0.0/8;192.168.0.0/16" />
      <wolpacket port="7" broadcasts="127.0.0.255 127.255.255.255" />
      <wolexe path="/bin/true" params="{MAC}" />
      """));
    // ToString keeps a fixed order, and lists extra broadcasts and the program only when they are
    // set.
    Assert.Equal("port 9100, listen ::, allow 127.0.0.1, 10.0.0.0/8, 192.168.0.0/16, magic packet port 7, extra broadcasts 127.0.0.255, 127.255.255.255, program /bin/true {MAC}, log off",
      config.ToString());
    // A missing file gives the defaults instead of an exception.
    Assert.Equal(WolConfig.DefaultPort, WolConfig.Load(Path.Combine(TempDir(), "missing.xml")).Port);

    // Each invalid value throws FormatException whose message is "element attribute: reason:
    // value".
    foreach (var (elements, message) in new[]
    {
      ("<wolservice port=\"0\" />", "wolservice port: no port 1..65535: 0"),
      ("<wolservice listen=\"localhost\" />", "wolservice listen: no IP address: localhost"),
      ("<wolservice allow=\"127.0.0.1,10.1\" />", "wolservice allow: no IPv4 address or network: 10.1"),
      ("<wolpacket port=\"65536\" />", "wolpacket port: no port 1..65535: 65536"),
      ("<wolpacket broadcasts=\"::1\" />", "wolpacket broadcasts: no IPv4 address: ::1"),
    })
      Assert.Equal(message, Assert.Throws<FormatException>(() => WolConfig.Load(Config(elements))).Message);
  }

  [Fact]
  public void Set_KeepsCommentsAndLeavesTheFileOnAnInvalidValue()
  {
    var path = Config("  <!-- the office -->\n  <wolservice port=\"9100\" />");
    // A "element@attribute" key sets an attribute and a bare name sets an element's text, while
    // the comment already in the file survives.
    WolConfig.Set(new Dictionary<string, string> { ["wolservice@allow"] = "127.0.0.1", ["wolpacket@port"] = "7", ["wollog"] = "0" }, path);
    var text = File.ReadAllText(path);
    Assert.Contains("<!-- the office -->", text);
    Assert.Equal("port 9100, listen 0.0.0.0, allow 127.0.0.1, magic packet port 7, log off", WolConfig.Load(path).ToString());

    // A value that fails validation throws, leaves the file text as it was and leaves no other
    // file in the folder.
    Assert.Throws<FormatException>(() => WolConfig.Set(new Dictionary<string, string> { ["wolservice@port"] = "x" }, path));
    Assert.Equal(text, File.ReadAllText(path));
    Assert.Equal([WolConfig.FileName], Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName));
  }

  [Fact]
  public void IsAllowed_MapsIPv6ClientsAndAllowsAllWhenEmpty()
  {
    // An empty allow list lets any client in.
    var config = new WolConfig();
    Assert.True(config.IsAllowed(IPAddress.Parse("203.0.113.9")));
    Assert.True(IpNetwork.TryParse("127.0.0.0/8", out var loopback));
    config.Allow.Add(loopback);
    // IPv4-mapped IPv6 clients are checked as their IPv4 address, while a plain IPv6 client
    // matches no IPv4 entry.
    Assert.True(config.IsAllowed(IPAddress.Parse("::ffff:127.0.0.5")));
    Assert.False(config.IsAllowed(IPAddress.Parse("::ffff:10.0.0.1")));
    Assert.False(config.IsAllowed(IPAddress.IPv6Loopback));
  }
}

public class SenderTests
{
  [Fact]
  public void Wake_SendsASameMacOnceWithinTwoSecondsAndFailsOnlyWhenNoTargetWorks()
  {
    var sent = new List<string>();
    var sender = new WolSender(new WolConfig { WolPort = 7 }, new FileLog(false, false))
    {
      LocalNets = () => [new WolProtocol.LocalNet(IPAddress.Parse("127.0.0.1"), 8)],
      SendUdp = (target, packet, port) =>
      {
        if (target.To.Equals(IPAddress.Broadcast)) throw new SocketException((int)SocketError.NetworkUnreachable);
        sent.Add(target.To + ":" + port + " " + packet.Length);
      },
    };
    // The reply names the target that worked; the failed limited broadcast does not make Wake
    // fail.
    Assert.StartsWith("magic packet to 127.255.255.255:7 from 127.0.0.1", sender.Wake(new WolProtocol.Request(Mac, null)));
    // The same MAC again within two seconds sends nothing, even with an IP given, so sent holds
    // one 102-byte packet.
    Assert.StartsWith("already sent", sender.Wake(new WolProtocol.Request(Mac, IPAddress.Loopback)));
    Assert.Equal(["127.255.255.255:7 102"], sent);

    sender.LocalNets = () => [];
    var error = Assert.Throws<InvalidOperationException>(() => sender.Wake(new WolProtocol.Request("00:11:22:33:44:66", null)));
    Assert.StartsWith("sending failed: 255.255.255.255:7", error.Message);
  }
}

[Collection("environment")]
public class ServerTests
{
  [Fact]
  public async Task Server_RefusesOtherClientsLongLinesAndSlowRequests()
  {
    var logs = TempDir();
    var config = WolConfig.Load(Config("<wolservice allow=\"10.0.0.0/8\" />"));
    var (server, port) = await StartServer(config, new FileLog(true, false, logs));
    Assert.Equal("ERROR not allowed", await Ask(port, ""));

    // The server reads this same config instance, so clearing Allow opens it to the next
    // connection.
    config.Allow.Clear();
    // 500 spaces plus {WOL}{x} and the newline (509 bytes) still reach the parser, while 513
    // spaces plus the newline (514 bytes) are refused as too long.
    Assert.Equal("ERROR invalid request", await Ask(port, new string(' ', 513) + "\n"));
    Assert.Equal("ERROR invalid MAC", await Ask(port, new string(' ', 500) + "{WOL}{x}\n"));

    var timeout = WolServer.ClientTimeout;
    // ClientTimeout is static and shared, so it is restored in finally.
    WolServer.ClientTimeout = TimeSpan.FromMilliseconds(300);
    try
    {
      using var client = new TcpClient();
      await client.ConnectAsync(IPAddress.Loopback, port);
      // The request has no newline. After 300 ms the server closes the connection without a reply,
      // so the read returns 0 and the log records a timeout.
      await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("{WOL}{127.0.0.1}"));
      Assert.Equal(0, await client.GetStream().ReadAsync(new byte[16]));
    }
    finally
    {
      WolServer.ClientTimeout = timeout;
    }
    await server.StopAsync(CancellationToken.None);
    Assert.Contains("Request from 127.0.0.1: timeout", File.ReadAllText(Directory.GetFiles(logs).Single()));
  }
}

// The listener of the earlier version in src/Cloud/Server/Tools.
public class CloudListenerTests
{
  [Fact]
  public void Listener_WaitsForABusyPortAndClosesEndedConnections()
  {
    // Holding the port first forces the TCPListener to wait until busy.Stop() frees it.
    var busy = new TcpListener(IPAddress.Loopback, 0);
    busy.Start();
    var port = ((IPEndPoint)busy.LocalEndpoint).Port;
    var listener = new CloudListenerService.TCPListener(port);
    Socket? accepted = null;
    listener.NewSocketEvent += (sender, socket) => accepted = socket;
    listener.SocketReceivedEvent += (sender, data) => data.SendLine("got " + data.ReadLine()!.Trim());
    listener.Start();
    try
    {
      Thread.Sleep(300);
      busy.Stop();
      using var client = new TcpClient();
      for (var deadline = DateTime.UtcNow.AddSeconds(3); !client.Connected; Thread.Sleep(100))
      {
        // The filter swallows connection failures only until the deadline; after it the exception
        // escapes and fails the test.
        try { client.Connect(IPAddress.Loopback, port); }
        catch (SocketException) when (DateTime.UtcNow < deadline) { }
      }
      client.GetStream().Write(Encoding.ASCII.GetBytes("{WOL}{127.0.0.1}{" + Mac + "}\n"));
      Assert.Equal("got {WOL}{127.0.0.1}{" + Mac + "}", new StreamReader(client.GetStream()).ReadLine());
      client.Close();
      // After the client closes, the listener should close the accepted socket within about 3 s.
      for (var i = 0; i < 30 && !accepted!.SafeHandle.IsClosed; i++) Thread.Sleep(100);
      Assert.True(accepted!.SafeHandle.IsClosed);
    }
    finally
    {
      listener.Stop();
    }
  }
}
