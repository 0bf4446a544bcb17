using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Hosting;

namespace Solberix.WolService;

// Accepts the WOL requests.
// The protocol is one TCP connection with one request line and one answer
// line:
//   REQUEST {WOL}{192.168.1.20}{00:11:22:33:44:55} or {WOL}{00:11:22:33:44:55}
//   ANSWER  OK | ERROR <message>
internal sealed class WolServer : BackgroundService
{
  private const int MaxClients = 32;
  private const int MaxRequestBytes = WolProtocol.MaxLine;
  // as timeout for the request as for a connection to stay open idle
  public static TimeSpan ClientTimeout = TimeSpan.FromSeconds(5);

  private readonly WolConfig _config;
  private readonly WolSender _sender;
  private readonly FileLog _log;
  private readonly SemaphoreSlim _slots = new(MaxClients);
  private readonly TaskCompletionSource<int> _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
  private TcpListener? _listener;

  public WolServer(WolConfig config, WolSender sender, FileLog log)
  {
    _config = config;
    _sender = sender;
    _log = log;
  }

  // completes as soon as the listener is up with its port. Port 0 gives an
  // ephemeral one for the tests.
  public Task<int> Started => _started.Task;

  protected override async Task ExecuteAsync(CancellationToken stop)
  {
    try
    {
      _listener = new TcpListener(_config.Listen, _config.Port);
      if (_config.Listen.Equals(IPAddress.IPv6Any))
      {
        // DualMode lets the IPv6 any-address also accept IPv4 clients. Those clients arrive as
        // mapped addresses, which HandleAsync converts back.
        _listener.Server.DualMode = true;
      }
      _listener.Start(100);
    }
    catch (Exception ex)
    {
      _log.Error("Cannot listen on " + _config.Listen + ":" + _config.Port + ": " + ex.Message);
      // TrySetException makes anyone awaiting Started see the failure instead of waiting for ever.
      _started.TrySetException(ex);
      throw;
    }
    // The real port is read back because the configured port may be 0.
    var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    _log.Info("solberix WOL Service (Solberix.Service.WOL) " + Commands.Version + " listening on " + _config.Listen + ":" + port + " (" + _config + ")");
    _started.TrySetResult(port);
    try
    {
      while (!stop.IsCancellationRequested)
      {
        var client = await _listener.AcceptTcpClientAsync(stop);
        // more than MaxClients at the same time are just being rejected
        if (!_slots.Wait(0))
        {
          _log.Warning("Too many connections, " + client.Client.RemoteEndPoint + " rejected");
          client.Dispose();
          continue;
        }
        // Task.Run - Wake is synchronous and may wait for an external command
        _ = Task.Run(async () =>
        {
          try { await HandleAsync(client, stop); }
          finally
          {
            // The slot is released in finally so that a handler that fails or times out never
            // keeps one of the MaxClients slots.
            _slots.Release();
            client.Dispose();
          }
        });
      }
    }
    catch (OperationCanceledException)
    {
      // the service is going to stop
    }
    finally
    {
      _listener.Stop();
      _log.Info("solberix WOL Service stopped");
    }
  }

  // Reads one request and answers with OK or an error.
  private async Task HandleAsync(TcpClient client, CancellationToken stop)
  {
    var endpoint = (IPEndPoint)client.Client.RemoteEndPoint!;
    // reported as 192.168.1.10 instead of ::ffff:192.168.1.10
    var from = endpoint.Address.IsIPv4MappedToIPv6 ? endpoint.Address.MapToIPv4() : endpoint.Address;
    // One deadline covers reading, waking and answering. It is linked to stop, so a shutdown
    // cancels the client as well.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
    timeout.CancelAfter(ClientTimeout);
    var stream = client.GetStream();
    try
    {
      // the allow list is about who is allowed to do something, so it is
      // checked before a single byte of the client gets interpreted.
      if (!_config.IsAllowed(from))
      {
        _log.Warning("Request from " + from + " rejected: not in <allow>");
        await AnswerAsync(stream, "ERROR not allowed", timeout.Token);
        return;
      }
      var line = await ReadLineAsync(stream, timeout.Token);
      if (line == null)
      {
        _log.Warning("Request from " + from + ": no complete line within " + ClientTimeout.TotalSeconds + " s or longer than " + MaxRequestBytes + " bytes");
        await AnswerAsync(stream, "ERROR invalid request", timeout.Token);
        return;
      }
      var request = WolProtocol.Parse(line, out var error);
      if (request == null)
      {
        _log.Warning("Request from " + from + " '" + Shorten(line) + "': " + error);
        await AnswerAsync(stream, "ERROR " + error, timeout.Token);
        return;
      }
      string result;
      try
      {
        result = _sender.Wake(request);
      }
      catch (Exception ex)
      {
        _log.Error("Wake " + request.Mac + " (" + (request.Ip?.ToString() ?? "no IP") + ") for " + from + " failed: " + ex.Message);
        await AnswerAsync(stream, "ERROR " + ex.Message, timeout.Token);
        return;
      }
      _log.Info("Wake " + request.Mac + " (" + (request.Ip?.ToString() ?? "no IP") + ") for " + from + ": " + result);
      await AnswerAsync(stream, WolProtocol.Ok, timeout.Token);
    }
    catch (OperationCanceledException) when (!stop.IsCancellationRequested)
    {
      _log.Warning("Request from " + from + ": timeout");
    }
    catch (IOException ex)
    {
      _log.Warning("Request from " + from + ": " + ex.Message);
    }
  }

  // The request is the first line. Reads it up to its newline, or until it is
  // already a complete request. null - no valid request within the limit; the
  // connection gets closed with an error instead of waiting for ever.
  internal static async Task<string?> ReadLineAsync(Stream stream, CancellationToken token)
  {
    var data = new List<byte>();
    var buffer = new byte[256];
    // The limit is checked at the newline and once per read; the loop ends once more than
    // MaxRequestBytes are buffered.
    while (data.Count <= MaxRequestBytes)
    {
      int read;
      try
      {
        read = await stream.ReadAsync(buffer, token);
      }
      catch (OperationCanceledException)
      {
        // A timeout while reading ends as null, so the caller answers with an error instead of
        // throwing.
        return null;
      }
      // When the client closes its side, whatever arrived is taken as the request. If nothing
      // arrived, the result is null.
      if (read == 0)
        return data.Count > 0 ? Encoding.ASCII.GetString(data.ToArray()) : null;
      for (var i = 0; i < read; i++)
      {
        if (buffer[i] == '\n')
          return data.Count <= MaxRequestBytes ? Encoding.ASCII.GetString(data.ToArray()).TrimEnd('\r') : null;
        data.Add(buffer[i]);
      }
      // already complete? Not waiting for a final newline.
      var candidate = Encoding.ASCII.GetString(data.ToArray()).Trim();
      if (WolProtocol.Parse(candidate, out _) != null &&
          candidate.Count(c => c == '}') >= 2)
        return candidate;
    }
    return null;
  }

  private static async Task AnswerAsync(Stream stream, string answer, CancellationToken token)
  {
    // Every answer is ASCII and ends with exactly one newline, matching the one-answer-per-line
    // protocol.
    var bytes = Encoding.ASCII.GetBytes(answer + "\n");
    await stream.WriteAsync(bytes, token);
    await stream.FlushAsync(token);
  }

  private static string Shorten(string s)
  {
    // This keeps the log line short. More than 80 characters are cut and end with an ellipsis.
    return s.Length <= 80 ? s : s.Substring(0, 80) + "…";
  }
}
