using System.Net;
using System.Xml.Linq;

namespace Solberix.WolService;

/// <summary>
/// WolService configuration, read from an XML file.
/// </summary>
/// <remarks>
/// <para>
/// The settings:
/// <list type="bullet">
/// <item><description><c>&lt;wollog&gt;</c> 1 || 0 writes a log or not</description></item>
/// <item><description><c>&lt;wolservice&gt;</c> the service which receives wake up commands
/// (WolService): <c>port</c>, <c>listen</c>, <c>allow</c> (from which networks remote commands
/// are accepted; network/prefix notation works, empty, one or several, separated with commas
/// or spaces)</description></item>
/// <item><description><c>&lt;wolpacket&gt;</c> where the tool sends the magic packet:
/// <c>port</c> (9 by default), <c>broadcasts</c> (extra broadcast addresses,
/// separated with commas or spaces; by default from the local networks)</description></item>
/// <item><description><c>&lt;wolexe&gt;</c> the program which is started instead of sending the packet:
/// <c>path</c>, <c>params</c> (parameters when an IPv4 is known:
/// {MAC} = MAC address, {IP} = IPv4 address; otherwise just {MAC}),
/// default "{MAC} /d {IP}"</description></item>
/// </list>
/// </para>
/// <para>
/// The file is looked for from the environment variable WOLSERVICE_CONFIG, next to the
/// application, and when running with dotnet run from the source code folder.
/// </para>
/// </remarks>
internal sealed class WolConfig
{
    /// <summary>Name of the configuration file.</summary>
    public const string FileName = "wol_config.xml";

    /// <summary>Default port of the WolService listener.</summary>
    public const int DefaultPort = 8091;

    /// <summary>Default port of the magic packet.</summary>
    public const int DefaultWolPort = 9;

    /// <summary>Whether a log is written.</summary>
    public bool Log { get; set; } = true;

    /// <summary>Listener port.</summary>
    public int Port { get; set; } = DefaultPort;

    /// <summary>Listener address.</summary>
    public IPAddress Listen { get; set; } = IPAddress.Any;

    /// <summary>IPv4 networks allowed to send commands. Empty allows all connections.</summary>
    public List<IpNetwork> Allow { get; set; } = [];

    /// <summary>Port where the magic packet is sent.</summary>
    public int WolPort { get; set; } = DefaultWolPort;

    /// <summary>Extra broadcast addresses where the magic packet is sent.</summary>
    public List<IPAddress> Broadcasts { get; set; } = [];

    /// <summary>Program path. Empty sends the magic packet by UDP.</summary>
    public string CommandPath { get; set; } = "";

    /// <summary>Program parameters, {MAC} and {IP} are replaced.</summary>
    public string CommandParams { get; set; } = "";

    /// <summary>Configuration file the application uses.</summary>
    public static string FilePath
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("WOLSERVICE_CONFIG");
            if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
            var beside = Path.Combine(AppContext.BaseDirectory, FileName);
            var dev = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", FileName));
            // The source folder copy is used only when there is no copy beside the application and
            // the source folder one exists; when neither exists the path beside the application is
            // returned, so Load gives defaults and Set creates the file there.
            return File.Exists(beside) || !File.Exists(dev) ? beside : dev;
        }
    }

    /// <summary>Reads the configuration file.</summary>
    /// <exception cref="FormatException">The file contains an unknown or invalid value.</exception>
    public static WolConfig Load(string? path = null)
    {
        path ??= FilePath;
        var cfg = new WolConfig();
        if (!File.Exists(path)) return cfg;

        // A missing file gives defaults, but an existing file without a root element is an error.
        var root = XDocument.Load(path).Root
            ?? throw new FormatException(FileName + " has no root element");

        string? Value(string element, string attribute) =>
            root.Element(element)?.Attribute(attribute)?.Value.Trim();

        var log = root.Element("wollog")?.Value.Trim();
        // Any non-empty value other than "0" turns the log on, so "no" or "false" still enable it.
        if (log is { Length: > 0 }) cfg.Log = log != "0";

        var port = Value("wolservice", "port");
        if (port is { Length: > 0 }) cfg.Port = ParsePort(port, "wolservice port");

        var listen = Value("wolservice", "listen");
        if (listen is { Length: > 0 })
            cfg.Listen = IPAddress.TryParse(listen, out var ip) ? ip
                : throw new FormatException("wolservice listen: no IP address: " + listen);

        // Every allow entry must parse; one bad entry fails the whole load instead of being
        // skipped, so no network is silently dropped.
        foreach (var net in Split(Value("wolservice", "allow")))
            cfg.Allow.Add(IpNetwork.TryParse(net, out var n) ? n
                : throw new FormatException("wolservice allow: no IPv4 address or network: " + net));

        var wolPort = Value("wolpacket", "port");
        if (wolPort is { Length: > 0 }) cfg.WolPort = ParsePort(wolPort, "wolpacket port");

        foreach (var b in Split(Value("wolpacket", "broadcasts")))
            cfg.Broadcasts.Add(WolProtocol.TryParseIPv4(b, out var ip) ? ip!
                : throw new FormatException("wolpacket broadcasts: no IPv4 address: " + b));

        // Missing path and params become empty strings; the default "{MAC} /d {IP}" is written
        // only when Set creates the file.
        cfg.CommandPath = Value("wolexe", "path") ?? "";
        cfg.CommandParams = Value("wolexe", "params") ?? "";

        return cfg;
    }

    /// <summary>
    /// Changes values in the configuration file. The file layout (comments, order)
    /// is kept. Values can also be added to sections which are not on the file yet,
    /// and the file is created if it does not exist.
    /// </summary>
    /// <param name="values">Keys are "section" or "section@attribute".</param>
    /// <exception cref="FormatException">The result would not validate (the original file is not changed).</exception>
    public static void Set(IReadOnlyDictionary<string, string> values, string? path = null)
    {
        path ??= FilePath;
        if (!File.Exists(path))
            new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("config",
                new XElement("wollog", "1"),
                new XElement("wolservice", new XAttribute("port", DefaultPort)),
                new XElement("wolexe",
                    new XAttribute("path", ""), new XAttribute("params", "{MAC} /d {IP}")))).Save(path);

        // Whitespace is preserved so that saving keeps the file's own formatting and comments.
        var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        var root = doc.Root!;
        foreach (var (key, value) in values)
        {
            // A key with more than one '@' uses only the first two parts; the rest are dropped.
            var parts = key.Split('@');
            var element = root.Element(parts[0]);
            if (element is null)
            {
                // A new section is added with indentation and a line break so the preserved layout
                // of the file stays readable.
                root.Add("  ", element = new XElement(parts[0]), Environment.NewLine);
            }
            if (parts.Length == 1) element.Value = value;
            else element.SetAttributeValue(parts[1], value);
        }
        // Check saves to a side file and loads it, so a FormatException is thrown before the real
        // file is overwritten.
        Check(path, doc); // validates, the original file is not overwritten
        doc.Save(path);
    }

    private static void Check(string path, XDocument doc)
    {
        var tmp = path + ".check";
        // The temporary file is deleted even when Load throws, so a failed check leaves only the
        // original file.
        try { doc.Save(tmp); Load(tmp); }
        finally { File.Delete(tmp); }
    }

    /// <summary>Tells if a connection may send commands.</summary>
    public bool IsAllowed(IPAddress client)
    {
        if (Allow.Count == 0) return true; // nothing defined, nothing can be checked
        // An IPv4 client accepted on a dual mode socket arrives as ::ffff:a.b.c.d and must be
        // mapped back, or no IPv4 network would contain it.
        if (client.IsIPv4MappedToIPv6) client = client.MapToIPv4();
        return Allow.Any(n => n.Contains(client));
    }

    /// <summary>One summary row for the log.</summary>
    public override string ToString() =>
        $"port {Port}, listen {Listen}, " +
        $"allow {(Allow.Count == 0 ? "all" : string.Join(", ", Allow))}, " +
        $"magic packet port {WolPort}" +
        (Broadcasts.Count > 0 ? ", extra broadcasts " + string.Join(", ", Broadcasts) : "") +
        (CommandPath.Length > 0 ? ", program " + CommandPath + " " + CommandParams : "") +
        ", log " + (Log ? "on" : "off");

    /// <summary>
    /// Port 0 and values above 65535 are rejected; e.g. "65536" fails and "9" passes.
    /// </summary>
    internal static int ParsePort(string s, string setting) =>
        int.TryParse(s, out var port) && port is > 0 and < 65536 ? port
            : throw new FormatException(setting + ": no port 1..65535: " + s);

    /// <summary>
    /// Commas, semicolons and any whitespace separate entries; a null or empty setting gives no
    /// entries.
    /// </summary>
    internal static IEnumerable<string> Split(string? s) =>
        (s ?? "").Split([',', ';', ' ', '\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries);
}
