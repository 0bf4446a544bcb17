/*
 * Runs the built executable as a child process for install, update, uninstall, start and test.
 * PATH begins with the stubs folder, and config, log and stub state sit under one temporary folder
 * per test instance. Each instance gets a free TCP port and its own UDP receiver, and Dispose
 * uninstalls so a service does not outlive its test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static Solberix.WolService.Tests.Helpers;

namespace Solberix.WolService.Tests;

// install, uninstall and start as users run them: the built exe with the sc.exe and netsh.exe
// stand-ins of stubs/ first on PATH and their state in a temporary folder.
public sealed class ServiceCommandTests : IDisposable
{
  readonly string dir = TempDir();
  readonly int port;
  readonly UdpClient udp = PacketReceiver();

  public ServiceCommandTests()
  {
    // Binding to port 0 and releasing it again yields a free port, which install then receives
    // through --port.
    var listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    File.WriteAllText(Path.Combine(dir, WolConfig.FileName),
      $"<config><wolservice listen=\"127.0.0.1\" /><wolpacket port=\"{PortOf(udp)}\" /></config>");
  }

  public void Dispose()
  {
    Exe("uninstall");
    udp.Dispose();
  }

  static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
  string Service => Path.Combine(dir, "state", "services", Commands.ServiceName);
  string Rules => File.ReadAllText(Path.Combine(dir, "state", "firewall.rules"));

  (int Code, string Output) Exe(params string[] args) => Start(Path.Combine(AppContext.BaseDirectory, "Solberix.Service.WOL"), args);

  (int Code, string Output) Start(string file, params string[] args)
  {
    var start = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
    start.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
    start.Environment["WOLSERVICE_CONFIG"] = Path.Combine(dir, WolConfig.FileName);
    start.Environment["WOLSERVICE_LOGDIR"] = Path.Combine(dir, "logs");
    start.Environment["WOL_STUBS_STATE"] = Path.Combine(dir, "state");
    using var process = Process.Start(start)!;
    // Standard output is read asynchronously while standard error is read to its end, so neither
    // pipe can fill and block the child.
    var output = process.StandardOutput.ReadToEndAsync();
    var error = process.StandardError.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, output.Result + error);
  }

  // The service answers "test" with OK; it may still be starting.
  bool Answers()
  {
    // Polls every 200 ms for up to 20 s.
    for (var stopwatch = Stopwatch.StartNew(); stopwatch.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(200))
      if (Exe("test", "127.0.0.1:" + port, "127.0.0.1", Mac).Code == 0)
        return true;
    return false;
  }

  bool Listening()
  {
    using var client = new TcpClient();
    try { client.Connect(IPAddress.Loopback, port); return true; }
    catch (SocketException) { return false; }
  }

  [Fact]
  public void Install_StartsTheServiceAndAddsTheRule()
  {
    Assert.Equal(0, Exe("install", "--port", port.ToString(), "--allow", "127.0.0.1").Code);
    Assert.True(Answers());
    // Each rule is one line of tab-separated fields.
    Assert.Contains("localport=" + port + "\tremoteip=127.0.0.1", Rules);
    Assert.Equal(0, Exe("update").Code);
    Assert.True(Answers());
    // update replaces the rule instead of adding a second one.
    Assert.Single(Rules.Split('\n', StringSplitOptions.RemoveEmptyEntries));
  }

  [Fact]
  public void Uninstall_EndsTheServiceAndRemovesRecordAndRule()
  {
    // "/i" is accepted as install, as is "-i" below.
    Assert.Equal(0, Exe("/i", "--port", port.ToString()).Code);
    Assert.True(Answers());
    Assert.Equal(0, Exe("uninstall").Code);
    // Waits up to 5 s for the port to close.
    for (var wait = 0; wait < 50 && Listening(); wait++)
      Thread.Sleep(100);
    Assert.False(Listening());
    Assert.False(Directory.Exists(Service));
    Assert.Equal("", Rules);
  }

  [Fact]
  public void Start_StartsTheStoppedService()
  {
    Assert.Equal(0, Exe("-i", "--port", port.ToString()).Code);
    Assert.True(Answers());
    Assert.Equal(0, Start(Path.Combine(Stubs, "sc.exe"), "stop", Commands.ServiceName).Code);
    // Waits up to 5 s until the stopped service no longer queries as RUNNING.
    for (var wait = 0; wait < 50 && Start(Path.Combine(Stubs, "sc.exe"), "query", Commands.ServiceName).Output.Contains("RUNNING"); wait++)
      Thread.Sleep(100);
    Assert.Equal(0, Exe("start").Code);
    Assert.True(Answers());
  }
}
