/*
 * Drives the service and its commands from end to end. Some tests start a WolServer on a free
 * loopback port and talk to it over TCP, while a loopback UDP socket catches the magic packets.
 * Others call Commands.Run with the console redirected, and one starts the built executable as a
 * child process. The class joins the environment collection because most of its tests set the
 * config and log environment variables or redirect the console.
 */
using System.Diagnostics;
using Xunit;
using static Solberix.WolService.Tests.Helpers;

namespace Solberix.WolService.Tests;

// One test a job of shared/JOBS.md, through the classes as Program.cs and Commands join them.
[Collection("environment")]
public class JobTests
{
  [Fact]
  public async Task Service_SendsMagicPacketOnceAndLogsEachRequest()
  {
    using var udp = PacketReceiver();
    var logs = TempDir();
    // The file sets only the magic packet port, to the receiver's port, so every packet the server
    // sends lands on udp.
    var config = WolConfig.Load(Config($"<wolpacket port=\"{PortOf(udp)}\" />"));
    var (server, port) = await StartServer(config, new FileLog(config.Log, false, logs));

    Assert.Equal("OK", await Ask(port, "{WOL}{127.0.0.1}{" + Mac + "}\n"));
    var packet = Receive(udp);
    Assert.Equal(WolProtocol.MagicPacket(Mac), packet);
    // The same MAC in dash form with a lower-case command normalizes to the same request. The
    // server still answers OK but sends nothing, so the 300 ms receive returns null and the log
    // records "already sent".
    Assert.Equal("OK", await Ask(port, "{wol}{127.0.0.1}{00-11-22-33-44-55}\n"));
    Assert.Null(Receive(udp, 300));
    Assert.Equal("ERROR unknown command", await Ask(port, "{WAKE}{" + Mac + "}\n"));
    await server.StopAsync(CancellationToken.None);

    // Single() needs exactly one wol-*.log file in the fresh log folder.
    var log = File.ReadAllText(Directory.GetFiles(logs, "wol-*.log").Single());
    Assert.Contains("magic packet to 127.0.0.255:" + PortOf(udp) + ", 127.0.0.1:" + PortOf(udp), log);
    Assert.Contains("already sent", log);
    Assert.Contains("unknown command", log);
  }

  [Fact]
  public void Service_BrokenConfigEndsTheStart()
  {
    // The port "x" is no number, so loading the file fails. The executable must then exit within
    // 20 s with code 1 and print the path it could not read.
    var path = Config("<wolservice port=\"x\" />");
    var logs = TempDir();
    var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Solberix.Service.WOL")) { RedirectStandardOutput = true };
    start.Environment["WOLSERVICE_CONFIG"] = path;
    start.Environment["WOLSERVICE_LOGDIR"] = logs;
    using var process = Process.Start(start)!;
    // Standard output is read to its end before WaitForExit, so a full pipe cannot stall the
    // child.
    var output = process.StandardOutput.ReadToEnd();
    Assert.True(process.WaitForExit(20000));
    Assert.Equal(1, process.ExitCode);
    Assert.Contains("Cannot read " + path, output);
  }

  [Fact]
  public async Task ProgramMode_RunsTheProgramWithMacAndIp()
  {
    var dir = TempDir();
    // The doubled braces yield literal {MAC} and {IP}, and &quot; and &gt; unescape. The params
    // are therefore -c "echo {MAC} {IP} > dir/woken", and the placeholders are filled in per
    // request.
    var config = WolConfig.Load(Config($"<wolexe path=\"/bin/sh\" params=\"-c &quot;echo {{MAC}} {{IP}} &gt; {dir}/woken&quot;\" />"));
    var (server, port) = await StartServer(config, new FileLog(false, false));

    Assert.Equal("OK", await Ask(port, "{WOL}{127.0.0.1}{" + Mac + "}\n"));
    // The program gets the MAC in dash form, although the request used colons.
    Assert.Equal("00-11-22-33-44-55 127.0.0.1", File.ReadAllText(Path.Combine(dir, "woken")).Trim());
    // The server keeps using this config instance, so changing CommandParams here takes effect on
    // the next request.
    config.CommandParams = "-c \"exit 3\"";
    // A non-zero exit code of the program becomes an ERROR reply that names the program and its
    // code.
    Assert.StartsWith("ERROR sh exit code 3", await Ask(port, "{WOL}{127.0.0.1}{00:11:22:33:44:66}\n"));
    await server.StopAsync(CancellationToken.None);
  }

  [Fact]
  public void Config_ShowsFileSettingsAndLogFolder()
  {
    // UseTempConfig only sets the variables and creates no file, so config reports the file as
    // missing and prints the defaults.
    var path = UseTempConfig();
    var (code, output, _) = Run("config");
    Assert.Equal(0, code);
    Assert.Contains(path + " (fehlt - Vorgaben gelten)", output);
    Assert.Contains("port 8091, listen 0.0.0.0, allow all, magic packet port 9, log on", output);
    Assert.Contains("Protokoll: " + Environment.GetEnvironmentVariable("WOLSERVICE_LOGDIR"), output);
  }

  [Fact]
  public void Port_WritesAValidPortOnly()
  {
    var path = UseTempConfig();
    Assert.Equal(0, Run("port", "9123").Code);
    Assert.Equal(9123, WolConfig.Load().Port);
    var before = File.ReadAllText(path);
    // A port out of range throws FormatException out of Commands.Run, and the file text stays as
    // it was. A missing argument returns 2 instead.
    Assert.Throws<FormatException>(() => Run("port", "65536"));
    Assert.Equal(before, File.ReadAllText(path));
    Assert.Equal(2, Run("port").Code);
  }

  [Fact]
  public void Log_SwitchesTheLog()
  {
    var path = UseTempConfig();
    Assert.Equal(0, Run("log", "off").Code);
    Assert.Contains("<wollog>0</wollog>", File.ReadAllText(path));
    Assert.False(WolConfig.Load().Log);
    // Only known switch values are taken; any other value ends with code 2.
    Assert.Equal(2, Run("log", "maybe").Code);
  }

  [Fact]
  public void Allow_WritesTheListAndRefusesAnInvalidEntry()
  {
    var path = UseTempConfig();
    // Entries are split at commas and across arguments, and their order is kept.
    Assert.Equal(0, Run("allow", "127.0.0.1,10.0.0.0/8", "192.168.0.0/16").Code);
    Assert.Equal("127.0.0.1, 10.0.0.0/8, 192.168.0.0/16", string.Join(", ", WolConfig.Load().Allow));
    var before = File.ReadAllText(path);
    Assert.Throws<FormatException>(() => Run("allow", "10.0.0.0/33"));
    Assert.Equal(before, File.ReadAllText(path));
    // allow with no arguments empties the list, which then lets every client in (see ConfigTests).
    Assert.Equal(0, Run("allow").Code);
    Assert.Empty(WolConfig.Load().Allow);
  }

  [Fact]
  public void Wake_SendsFromHere()
  {
    using var udp = PacketReceiver();
    File.WriteAllText(UseTempConfig(), $"<config><wolpacket port=\"{PortOf(udp)}\" /></config>");
    // wake sends from this process, with no server involved, and prints the targets it used.
    var (code, output, _) = Run("wake", "00-11-22-33-44-77", "127.0.0.1");
    Assert.Equal(0, code);
    Assert.Contains("magic packet to 127.0.0.255:" + PortOf(udp) + ", 127.0.0.1:" + PortOf(udp), output);
    Assert.Equal(WolProtocol.MagicPacket("00-11-22-33-44-77"), Receive(udp));
    // Invalid input exits with 2, prints nothing on standard output and writes the reason to
    // standard error.
    Assert.Equal((2, "", "invalid MAC\n"), Run("wake", "00-11"));
    Assert.Equal((2, "", "invalid IPv4 address\n"), Run("wake", Mac, "127.1"));
  }

  [Fact]
  public async Task Test_SendsTheRequestToARunningService()
  {
    using var udp = PacketReceiver();
    var config = WolConfig.Load(Config($"<wolpacket port=\"{PortOf(udp)}\" />"));
    var (server, port) = await StartServer(config, new FileLog(false, false));

    // A MAC without separators goes out in dash form, and the service's reply is quoted.
    var (code, output, _) = Run("test", "127.0.0.1:" + port, "127.0.0.1", "001122334488");
    Assert.Equal(0, code);
    Assert.Contains("gesendet: {WOL}{127.0.0.1}{00-11-22-33-44-88}  Antwort: 'OK'", output);
    // An invalid IP ends with 1 and an invalid MAC with 2.
    Assert.Equal(1, Run("test", "127.0.0.1:" + port, "127.0.0.300", Mac).Code);
    Assert.Equal(2, Run("test", "127.0.0.1:" + port, "127.0.0.1", "bad").Code);
    await server.StopAsync(CancellationToken.None);
    // Once the server has stopped, the connection is refused: exit code 1, and standard error
    // names the endpoint.
    var refused = Run("test", "127.0.0.1:" + port, "127.0.0.1", Mac);
    Assert.Equal(1, refused.Code);
    Assert.StartsWith("Keine Verbindung zu 127.0.0.1:" + port, refused.Error);
  }

  [Fact]
  public void Version_ShowsMajorMinorBuild()
  {
    var version = typeof(Commands).Assembly.GetName().Version!;
    // version prints three parts of the assembly version and leaves out the revision.
    Assert.Equal($"{version.Major}.{version.Minor}.{version.Build}", Run("version").Out.Trim());
  }

  [Fact]
  public void UnknownCommand_IsRefused()
  {
    var (code, _, error) = Run("foo");
    Assert.Equal(2, code);
    Assert.Equal("Unbekannter Befehl: foo", error.Trim());
  }
}
