/*
 * Carries out the command-line verbs by editing wol_config.xml through WolConfig, driving sc.exe
 * and netsh.exe as child processes, or sending a request to a WolService directly. Run normalises
 * the verb and dispatches it. The port and allow verbs only write the file, so Install must run
 * again before the service and firewall rule pick the change up; a log change needs a service
 * restart. Each verb returns a process exit code: 0 on success, 1 on failure, 2 on a usage error,
 * or the exit code of sc.exe itself.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Solberix.WolService;
// Alles was an Prozessen und sonstigen Arbeiten auf dem Rechner zu tun hat.

//   install [--port N] [--allow IP,IP]  Dienst anlegen und starten (ersetzt eine alte Version, uebernimmt den Port aus der wol_config.xml)
//   uninstall                         Dienst beenden und entfernen
//   start                             Dienst starten
//   config                            die wirksamen Einstellungen zeigen
//   port <N>                          Port in die wol_config.xml eintragen
//   log on|off                        Protokoll ein- oder ausschalten
//   allow <IP,IP,...>                 bzw. "allow" (leer) = jede Adresse
//   wake <MAC> [<IPv4>]               Ziel von hier aus wecken
//   test host[:port] <IPv4> <MAC>     Request an einen anderen WolService senden
//   version                           Version zeigen

static class Commands
{
  public const string ServiceName = "WOLService";
  public const string DisplayName = "solberix WOL Service";
  public const string FirewallRule = DisplayName;

  public static string Version =>
    typeof(Commands).Assembly.GetName().Version is { } version
      ? $"{version.Major}.{version.Minor}.{version.Build}"
      : "?";

  public static int Run(string[] args)
  {
    // TrimStart drops any mix of leading slashes and dashes, so "/i", "-i" and "--install" all
    // reach the same case.
    var command = args[0].ToLowerInvariant().TrimStart('/', '-');
    var rest = args.Skip(1).ToArray();
    switch (command)
    {
      case "install":
      case "update":
      case "i":
        return Install(rest);
      case "uninstall":
      case "u":
        return Uninstall();
      case "start":
      case "s":
        return Sc($"start {ServiceName}");
      case "config":
        return ShowConfig();
      case "port":
        if (rest.Length < 1)
        {
          Console.Error.WriteLine("port <N>");
          return 2;
        }
        // Called only to validate the value; its result is discarded and the raw text is stored.
        WolConfig.ParsePort(rest[0], "port");
        WolConfig.Set(new Dictionary<string, string> { ["wolservice@port"] = rest[0] }, null);
        Console.WriteLine("Port " + rest[0] + " eingetragen in " + WolConfig.FilePath + ".");
        Console.WriteLine("Damit er gilt: \"Solberix.Service.WOL.exe /i\" erneut ausfuehren (Dienst und Firewall-Regel).");
        return 0;
      case "log":
        {
          // Accepts on, off, 1 or 0 in any case; the value is always stored as "1" or "0".
          if (rest.Length < 1 || rest[0].ToLowerInvariant() is not ("on" or "off" or "1" or "0"))
          {
            Console.Error.WriteLine("log on|off");
            return 2;
          }
          var on = rest[0].ToLowerInvariant() is "on" or "1";
          WolConfig.Set(new Dictionary<string, string> { ["wollog"] = on ? "1" : "0" }, null);
          Console.WriteLine("Protokoll " + (on ? "an" : "aus") + $" - Dienst neu starten, damit es gilt (net stop {ServiceName} & net start {ServiceName}).");
          return 0;
        }
      case "allow":
        {
          // Joining with commas accepts both "allow a,b" and "allow a b"; with no arguments the
          // value is empty and printed as "alle".
          var allow = string.Join(",", rest).Trim();
          WolConfig.Set(new Dictionary<string, string> { ["wolservice@allow"] = allow }, null);
          Console.WriteLine("Erlaubt: " + (allow.Length == 0 ? "alle" : allow) + ".");
          Console.WriteLine("Damit es gilt: \"Solberix.Service.WOL.exe /i\" erneut ausfuehren (Dienst und Firewall-Regel).");
          return 0;
        }
      case "wake":
        return WakeHere(rest);
      case "test":
        return Test(rest);
      case "version":
        Console.WriteLine(Version);
        return 0;
      default:
        Console.Error.WriteLine("Unbekannter Befehl: " + args[0]);
        return 2;
    }
  }

  /// <summary>
  /// Stores any --port/--allow values, reloads the config, removes an old service, then recreates
  /// it, sets its description and restart policy, replaces the firewall rule and starts it. The
  /// result is the exit code of the final sc start.
  /// </summary>
  public static int Install(string[] args)
  {
    var settings = new Dictionary<string, string>();
    var index = Array.IndexOf(args, "--port");
    if (index >= 0 && index + 1 < args.Length)
    {
      WolConfig.ParsePort(args[index + 1], "port");
      settings["wolservice@port"] = args[index + 1];
    }
    index = Array.IndexOf(args, "--allow");
    if (index >= 0 && index + 1 < args.Length)
      settings["wolservice@allow"] = args[index + 1];
    if (settings.Count > 0 || !File.Exists(WolConfig.FilePath))
      WolConfig.Set(settings, null);

    var config = WolConfig.Load();
    Console.WriteLine(WolConfig.FilePath + ": " + config);

    // Stop and delete run quietly because they fail when no older service exists.
    Sc($"stop {ServiceName}", quiet: true);
    // Polls up to 20 times at 250 ms, about 5 s, until sc query shows neither RUNNING nor
    // STOP_PENDING.
    for (var wait = 0; wait < 20 && QueryRunning(); wait++)
      Thread.Sleep(250);
    Sc($"delete {ServiceName}", quiet: true);

    var exe = Environment.ProcessPath;
    var result = -1;
    // The create is retried up to 20 times 500 ms apart, about 10 s, stopping at the first exit
    // code 0; only the last attempt is not quiet, so only its error text is printed. The escaped
    // quotes keep an executable path with spaces as one binPath value.
    for (var attempt = 0; attempt < 20 && (result = Sc($"create {ServiceName} binPath= \"\\\"{exe}\\\"\" start= auto DisplayName= \"{DisplayName}\"", quiet: attempt < 19)) != 0; attempt++)
      Thread.Sleep(500);
    if (result != 0)
      return 1;

    Sc($"description {ServiceName} \"Weckt PCs per Wake-on-LAN im Auftrag von solberix Remote (TCP-Port {config.Port}, Einstellungen in wol_config.xml).\"");
    // The failure count resets after 86400 s; the first two failures restart after 5 s, the third
    // after 60 s.
    Sc($"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/60000");
    // The old rule is deleted first so repeated installs do not add further rules with the same
    // name.
    Netsh($"advfirewall firewall delete rule name=\"{FirewallRule}\"", quiet: true);
    var remote = config.Allow.Count == 0 ? "any" : string.Join(",", config.Allow);
    Netsh($"advfirewall firewall add rule name=\"{FirewallRule}\" dir=in action=allow protocol=TCP localport={config.Port} remoteip={remote} program=\"{exe}\" profile=any");
    return Sc($"start {ServiceName}");
  }

  public static int Uninstall()
  {
    Sc($"stop {ServiceName}", quiet: true);
    var result = Sc($"delete {ServiceName}", quiet: true);
    Netsh($"advfirewall firewall delete rule name=\"{FirewallRule}\"", quiet: true);
    return result;
  }

  /// <summary>
  /// True while the service is RUNNING or STOP_PENDING; a missing service gives neither word, so
  /// the result is false.
  /// </summary>
  static bool QueryRunning()
  {
    var startInfo = new ProcessStartInfo("sc.exe", $"query {ServiceName}")
    {
      UseShellExecute = false,
      RedirectStandardOutput = true
    };
    using var process = Process.Start(startInfo)!;
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return output.Contains("STOP_PENDING") || output.Contains("RUNNING");
  }

  static int Sc(string arguments, bool quiet = false)
  {
    return RunTool("sc.exe", arguments, quiet);
  }

  static int Netsh(string arguments, bool quiet = false)
  {
    return RunTool("netsh.exe", arguments, quiet);
  }

  /// <summary>
  /// Starts the tool, collects stdout then stderr, and returns its exit code. Output is printed
  /// unless quiet is set and the tool failed.
  /// </summary>
  static int RunTool(string file, string arguments, bool quiet)
  {
    var startInfo = new ProcessStartInfo(file, arguments)
    {
      UseShellExecute = false,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    using var process = Process.Start(startInfo)!;
    var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
    process.WaitForExit();
    // The summary keeps one word of sc arguments and four of netsh, e.g. "sc stop: OK" or "netsh
    // advfirewall firewall delete rule: OK"; on failure the tool's output replaces OK.
    if (!quiet || process.ExitCode == 0)
      Console.WriteLine(Path.GetFileNameWithoutExtension(file) + " " + string.Join(' ', arguments.Split(' ').Take(file == "sc.exe" ? 1 : 4)) + ": " + (process.ExitCode == 0 ? "OK" : output.Trim()));
    return process.ExitCode;
  }

  public static int ShowConfig()
  {
    Console.WriteLine(WolConfig.FilePath + (File.Exists(WolConfig.FilePath) ? "" : " (fehlt - Vorgaben gelten)"));
    var config = WolConfig.Load();
    Console.WriteLine(config);
    if (config.Log)
      Console.WriteLine("Protokoll: " + new FileLog(enabled: true, console: false).Directory);
    return 0;
  }

  public static int WakeHere(string[] args)
  {
    if (args.Length < 1)
    {
      Console.Error.WriteLine("wake <MAC> [<IPv4>]");
      return 2;
    }
    var request = WolProtocol.Parse(args.Length > 1 ? "{WOL}{" + args[1] + "}{" + args[0] + "}" : "{WOL}{" + args[0] + "}", out var error);
    if (request == null)
    {
      Console.Error.WriteLine(error);
      return 2;
    }
    var config = WolConfig.Load();
    // Console output is on so the sender's log lines show in the terminal.
    var sender = new WolSender(config, new FileLog(config.Log, true));
    Console.WriteLine(sender.Wake(request));
    return 0;
  }

  /// <summary>
  /// Sends one request line to a remote WolService and prints its reply and round-trip time.
  /// Connecting is limited to 3 s and each read to 3 s. The exit code is 0 only when the reply
  /// equals WolProtocol.Ok.
  /// </summary>
  public static int Test(string[] args)
  {
    if (args.Length < 3)
    {
      Console.Error.WriteLine("test <host>[:<port>] <IPv4> <MAC>");
      return 2;
    }
    var host = args[0];
    var port = WolConfig.DefaultPort;
    var colon = host.LastIndexOf(':');
    // Only a single colon after the first character splits off a port, e.g. "pc1:9000" gives pc1
    // and 9000; a host with several colons keeps the default port.
    if (colon > 0 && host.IndexOf(':') == colon)
    {
      port = WolConfig.ParsePort(host[(colon + 1)..], "port");
      host = host[..colon];
    }
    var mac = WolProtocol.NormalizeMac(args[2]);
    if (mac == null)
    {
      Console.Error.WriteLine("Ungueltige MAC: " + args[2]);
      return 2;
    }
    // The normalised MAC has its colons turned into dashes, e.g. "00:11:22:33:44:55" becomes
    // "00-11-22-33-44-55".
    var request = "{WOL}{" + args[1] + "}{" + mac.Replace(':', '-') + "}";
    var stopwatch = Stopwatch.StartNew();
    using var client = new TcpClient();
    try
    {
      // Wait bounds the connect to 3 s; a refused or unresolved connect surfaces from Wait as an
      // AggregateException.
      if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(3)))
      {
        Console.Error.WriteLine($"Keine Verbindung zu {host}:{port} innerhalb von 3 s");
        return 1;
      }
    }
    catch (AggregateException e)
    {
      Console.Error.WriteLine($"Keine Verbindung zu {host}:{port}: {e.InnerException?.Message}");
      return 1;
    }
    client.ReceiveTimeout = 3000;
    var stream = client.GetStream();
    stream.Write(Encoding.ASCII.GetBytes(request + "\n"));
    var received = new List<byte>();
    var buffer = new byte[256];
    try
    {
      int count;
      // Reads until a received chunk holds a newline or the peer closes; a read timeout throws
      // IOException, which ends reading with whatever arrived.
      while (!received.Contains((byte)'\n') && (count = stream.Read(buffer)) > 0)
        received.AddRange(buffer.Take(count));
    }
    catch (IOException)
    {
    }
    // Only the first line counts, trimmed; with nothing received the answer is empty and the exit
    // code is 1.
    var answer = Encoding.ASCII.GetString(received.ToArray()).Split('\n')[0].Trim();
    Console.WriteLine($"{host}:{port}  gesendet: {request}  Antwort: '{answer}'  ({stopwatch.ElapsedMilliseconds} ms)");
    return answer == WolProtocol.Ok ? 0 : 1;
  }
}
