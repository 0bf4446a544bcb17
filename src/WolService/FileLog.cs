/*
 * Writes one-line, timestamped messages to the console, to daily files named wol-yyyyMMdd.log, or
 * to both, serialising every write with a lock. The directory is the given one, else
 * WOLSERVICE_LOGDIR, else logs beside the executable. At most every 12 hours a write also deletes
 * log files older than 30 days, and file errors are ignored.
 */
using System.IO;

namespace Solberix.WolService;

sealed class FileLog(bool enabled, bool console, string? directory = null)
{
  public bool Enabled => enabled;
  public string Directory { get; } = directory is null
    ? Environment.GetEnvironmentVariable("WOLSERVICE_LOGDIR") is { Length: > 0 } overridden
      ? Path.GetFullPath(overridden)
      : Path.Combine(AppContext.BaseDirectory, "logs")
    : Path.GetFullPath(directory);

  readonly object sync = new();
  DateTime lastCleanup = DateTime.MinValue;

  public void Info(string message) => Write("INFO ", message);
  public void Warning(string message) => Write("WARN ", message);
  public void Error(string message) => Write("ERROR", message);

  void Write(string level, string message)
  {
    // Console output still works with file logging disabled.
    if (!Enabled && !console)
      return;

    var now = DateTime.Now;
    var line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message
      .Replace("\r", " ").Replace("\n", " ");
    lock (sync)
    {
      if (console)
        Console.WriteLine(line);
      if (!Enabled)
        return;
      try
      {
        System.IO.Directory.CreateDirectory(Directory);
        File.AppendAllText(Path.Combine(Directory, "wol-" + now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
        // lastCleanup starts at MinValue, so the first file write also cleans up.
        if (now - lastCleanup > TimeSpan.FromHours(12))
        {
          lastCleanup = now;
          foreach (var stale in System.IO.Directory.GetFiles(Directory, "wol-*.log"))
            if (File.GetLastWriteTime(stale) < now.AddDays(-30))
              File.Delete(stale);
        }
      }
      catch
      {
        // Protokoll darf den Dienst nie aufhalten.
      }
    }
  }
}
