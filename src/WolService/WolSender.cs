/*
 * Handles wake requests for a MAC address. Repeats for the same MAC are throttled first. The
 * request then either goes to an external command with {MAC} and {IP} filled in, or becomes a
 * magic packet sent over UDP to each target that WolProtocol.Targets derives from the request IP,
 * the local networks and the configured broadcasts. Concurrent callers share the per-MAC
 * timestamps, and LocalNets and SendUdp can be swapped out. Wake returns a result text, or throws
 * when nothing could be sent.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace Solberix.WolService;

// Sends the magic packet — either as UDP broadcast or by starting an external
// program.
internal sealed class WolSender
{
  private readonly WolConfig _config;
  private readonly FileLog _log;
  /// <summary>
  /// Last send time in UTC per MAC string, with keys compared exactly, so differently written MACs
  /// count separately.
  /// </summary>
  private readonly ConcurrentDictionary<string, DateTime> _lastSent = new();

  // a repeated request for the same MAC within this interval sends nothing — no packet storm
  public static TimeSpan SendInterval = TimeSpan.FromSeconds(2);

  // so they can be replaced in the tests
  public Func<IEnumerable<WolProtocol.LocalNet>> LocalNets { get; set; } = ReadLocalNets;
  public Action<WolProtocol.Target, byte[], int> SendUdp { get; set; } = SendUdpPacket;

  public WolSender(WolConfig config, FileLog log)
  {
    _config = config;
    _log = log;
  }

  public string Wake(WolProtocol.Request request)
  {
    // further send requests for the same MAC inside of SendInterval are ignored
    var now = DateTime.UtcNow;
    if (_lastSent.TryGetValue(request.Mac, out var last) && now - last < SendInterval)
    {
      // For example, a send 0.5 s earlier yields "already sent 500 ms ago", and no packet or
      // command goes out.
      return "already sent " + (int)(now - last).TotalMilliseconds + " ms ago";
    }
    // The time is stored before sending, so a failed send also blocks a retry for SendInterval.
    _lastSent[request.Mac] = now;
    // make sure that long-running service does not run out of memory
    // MAC/IP pairs can be queried endlessly
    if (_lastSent.Count > 10000)
    {
      // Pruning only starts above 10000 entries and drops only those older than 10 minutes. ToList
      // takes a snapshot before removing.
      foreach (var pair in _lastSent.Where(p => now - p.Value > TimeSpan.FromMinutes(10)).ToList())
      {
        _lastSent.TryRemove(pair.Key, out _);
      }
    }
    // A non-empty CommandPath replaces UDP sending entirely.
    if (_config.CommandPath.Length > 0)
    {
      return RunCommand(request);
    }
    var packet = WolProtocol.MagicPacket(request.Mac);
    var sent = new List<string>();
    var failed = new List<string>();
    foreach (var target in WolProtocol.Targets(request.Ip, LocalNets(), _config.Broadcasts))
    {
      var name = target.To + ":" + _config.WolPort + (target.From != null ? " from " + target.From : "");
      try
      {
        SendUdp(target, packet, _config.WolPort);
        sent.Add(name);
      }
      catch (Exception ex)
      {
        // One failing target does not stop the sends to the others.
        failed.Add(name + ": " + ex.Message);
      }
    }
    foreach (var failure in failed)
    {
      _log.Warning("Magic packet for " + request.Mac + " to " + failure);
    }
    if (sent.Count == 0)
    {
      // Throws only when no target succeeded, reporting the first failure if there was one.
      throw new InvalidOperationException(failed.Count == 0 ? "no network to send to" : "sending failed: " + failed[0]);
    }
    return "magic packet to " + string.Join(", ", sent);
  }

  private string RunCommand(WolProtocol.Request request)
  {
    // Placeholders match case-insensitively. 00:11:22:33:44:55 becomes 00-11-22-33-44-55, and a
    // missing IP becomes empty.
    var parameters = _config.CommandParams
      .Replace("{MAC}", request.Mac.Replace(':', '-'), StringComparison.OrdinalIgnoreCase)
      .Replace("{IP}", request.Ip?.ToString() ?? "", StringComparison.OrdinalIgnoreCase);
    var info = new ProcessStartInfo(_config.CommandPath, parameters)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    using var process = Process.Start(info) ?? throw new InvalidOperationException("could not start " + _config.CommandPath);
    // Both pipes are drained concurrently before waiting, so the child cannot stall on a full
    // output buffer.
    var output = process.StandardOutput.ReadToEndAsync();
    var error = process.StandardError.ReadToEndAsync();
    if (!process.WaitForExit(10000))
    {
      // Kills the whole process tree, and any failure to kill is ignored.
      try { process.Kill(true); } catch { }
      throw new TimeoutException(Path.GetFileName(_config.CommandPath) + " did not finish within 10 s");
    }
    if (process.ExitCode != 0)
    {
      // The error text is stderr followed by stdout, trimmed.
      throw new InvalidOperationException(Path.GetFileName(_config.CommandPath) + " exit code " + process.ExitCode + ": " + (error.Result + output.Result).Trim());
    }
    return "command " + Path.GetFileName(_config.CommandPath) + " " + parameters;
  }

  // the local, up and running IPv4 networks — excluding link-local
  public static IEnumerable<WolProtocol.LocalNet> ReadLocalNets()
  {
    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
    {
      // Interfaces that are down or are loopback contribute no networks.
      if (nic.OperationalStatus != OperationalStatus.Up ||
          nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
        continue;
      foreach (var address in nic.GetIPProperties().UnicastAddresses)
      {
        if (address.Address.AddressFamily != AddressFamily.InterNetwork)
          continue;
        var bytes = address.Address.GetAddressBytes();
        // link-local 169.254.0.0/16 is skipped
        if (bytes[0] == 169 && bytes[1] == 254)
          continue;
        // Yields one entry per IPv4 address, with its prefix length.
        yield return new WolProtocol.LocalNet(address.Address, address.PrefixLength);
      }
    }
  }

  private static void SendUdpPacket(WolProtocol.Target target, byte[] packet, int port)
  {
    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    socket.EnableBroadcast = true;
    // binding to the interface makes sure to send out over the right network
    if (target.From != null)
    {
      // Port 0 lets the OS choose the source port.
      socket.Bind(new IPEndPoint(target.From, 0));
    }
    socket.SendTo(packet, new IPEndPoint(target.To, port));
  }
}
