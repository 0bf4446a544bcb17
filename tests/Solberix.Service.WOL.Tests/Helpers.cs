using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Solberix.WolService.Tests;

// Tests that set WOLSERVICE_CONFIG or WOLSERVICE_LOGDIR, redirect the console or change
// WolServer.ClientTimeout run alone.
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection;

static class Helpers
{
  public const string Mac = "00:11:22:33:44:55";

  public static string TempDir()
  {
    var dir = Path.Combine(Path.GetTempPath(), "wol-tests-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    return dir;
  }

  // A wol_config.xml in a folder of its own with the given elements inside <config>.
  public static string Config(string elements)
  {
    var path = Path.Combine(TempDir(), WolConfig.FileName);
    File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<config>\n" + elements + "\n</config>\n");
    return path;
  }

  // A UDP socket on loopback whose port serves as the magic packet port.
  public static UdpClient PacketReceiver() => new(new IPEndPoint(IPAddress.Loopback, 0));

  public static int PortOf(UdpClient udp) => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

  public static byte[]? Receive(UdpClient udp, int milliseconds = 2000)
  {
    var task = udp.ReceiveAsync();
    return task.Wait(milliseconds) ? task.Result.Buffer : null;
  }

  // Starts the service as Program.cs joins it, on an ephemeral port of 127.0.0.1.
  public static async Task<(WolServer Server, int Port)> StartServer(WolConfig config, FileLog log)
  {
    config.Listen = IPAddress.Loopback;
    config.Port = 0;
    var server = new WolServer(config, new WolSender(config, log), log);
    await server.StartAsync(CancellationToken.None);
    return (server, await server.Started);
  }

  public static async Task<string> Ask(int port, string request)
  {
    using var client = new TcpClient();
    await client.ConnectAsync(IPAddress.Loopback, port);
    var stream = client.GetStream();
    await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
    return await new StreamReader(stream, Encoding.ASCII).ReadLineAsync() ?? "";
  }

  // Runs a command as Program.cs does and returns its exit code with what it printed.
  public static (int Code, string Out, string Error) Run(params string[] args)
  {
    var output = new StringWriter();
    var error = new StringWriter();
    var (oldOut, oldError) = (Console.Out, Console.Error);
    Console.SetOut(output);
    Console.SetError(error);
    try
    {
      return (Commands.Run(args), output.ToString(), error.ToString());
    }
    finally
    {
      Console.SetOut(oldOut);
      Console.SetError(oldError);
    }
  }

  // Points WOLSERVICE_CONFIG and WOLSERVICE_LOGDIR at a new temporary folder.
  public static string UseTempConfig()
  {
    var dir = TempDir();
    Environment.SetEnvironmentVariable("WOLSERVICE_LOGDIR", Path.Combine(dir, "logs"));
    var path = Path.Combine(dir, WolConfig.FileName);
    Environment.SetEnvironmentVariable("WOLSERVICE_CONFIG", path);
    return path;
  }
}
