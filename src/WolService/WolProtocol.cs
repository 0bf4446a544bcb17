using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Solberix.WolService;

/// <summary>
/// WolService protocol: wake up command and magic packet.
/// </summary>
/// <remarks>
/// <para>
/// The object which wants to wake up a machine sends one line of ASCII text ending with a
/// line feed (LF). The service answers with one line of ASCII text, "OK" when a magic packet
/// was sent to every local network, otherwise a text starting with "ERROR". The connection
/// is closed after a reply.
/// </para>
/// <para>
/// The command <c>{WOL}{<i>address</i>}{<i>MAC</i>}</c> is case insensitive. The address can
/// be empty or a numeric IPv4 address (e.g. "192.168.0.255").
/// </para>
/// <para>
/// A command without the address is also accepted, with only the MAC address
/// inside the brackets <c>{WOL}{<i>MAC</i>}</c>.
/// </para>
/// <para>
/// Many kinds of formats are accepted for the MAC address (e.g. 01:02:03:04:05:06,
/// 010203040506, 01-02-03-04-05-06, 0102.0304.0506) and the MAC address can contain empty
/// spaces before and after the value. The service accepts only valid values for the IPv4
/// address and the MAC address.
/// </para>
/// <para>
/// The magic packet is six bytes of 0xFF followed by the MAC address repeated 16 times,
/// for a total of 102 bytes. It is sent to the broadcast address of every local network
/// with the configured UDP port.
/// </para>
/// </remarks>
internal static partial class WolProtocol
{
    /// <summary>The only successful reply, without the line feed.</summary>
    public const string Ok = "OK";

    /// <summary>Most of a command or reply, without the line feed.</summary>
    public const int MaxLine = 512;

    /// <summary>
    /// Group 1 holds the address or, with a single pair of braces, the MAC; group 2 succeeds only
    /// when a second pair follows. Braces cannot appear inside a value.
    /// </summary>
    [GeneratedRegex(@"^\{WOL\}\{([^{}]*)\}(?:\{([^{}]*)\})?$", RegexOptions.IgnoreCase)]
    private static partial Regex RequestPattern();

    /// <summary>
    /// The backreference forces one separator used throughout, so "01:02-03:04:05:06" is refused
    /// while "010203040506" passes with an empty separator.
    /// </summary>
    [GeneratedRegex(@"^[0-9A-Fa-f]{2}([-:]?)(?:[0-9A-Fa-f]{2}\1){4}[0-9A-Fa-f]{2}$")]
    private static partial Regex MacPattern();

    [GeneratedRegex(@"^[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4}\.[0-9A-Fa-f]{4}$")]
    private static partial Regex DottedMac();

    /// <summary>A parsed command.</summary>
    /// <param name="Mac">MAC address as six colon separated pairs, uppercase.</param>
    /// <param name="Ip">IPv4 address, or null when the command only has the MAC address.</param>
    public sealed record Request(string Mac, IPAddress? Ip);

    /// <summary>Parses a command line. Null is returned for a broken command.</summary>
    public static Request? Parse(string line, out string error)
    {
        error = "";
        var m = RequestPattern().Match(line.Trim());
        if (!m.Success)
        {
            error = "unknown command";
            return null;
        }
        var who = m.Groups[1].Value.Trim();
        var mac = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;

        // With a single bracket pair the first group is the MAC, so it must parse as a MAC and not
        // as an address.
        if (mac is null) // {WOL}{MAC}
        {
            var only = NormalizeMac(who);
            if (only is null) error = "invalid MAC"; else return new Request(only, null);
            return null;
        }
        var normalized = NormalizeMac(mac);
        if (normalized is null)
        {
            error = "invalid MAC";
            return null;
        }
        // An empty address in the two bracket form means no address, like the single bracket form.
        if (who.Length == 0) return new Request(normalized, null);
        if (!TryParseIPv4(who, out var ip))
        {
            error = "invalid IPv4 address";
            return null;
        }
        return new Request(normalized, ip);
    }

    /// <summary>
    /// Turns a MAC address into six uppercase colon separated pairs. Many formats work:
    /// 01:02:03:04:05:06, 010203040506, 01-02-03-04-05-06 and 0102.0304.0506.
    /// </summary>
    public static string? NormalizeMac(string mac)
    {
        var s = (mac ?? "").Trim();
        if (!MacPattern().IsMatch(s) && !DottedMac().IsMatch(s)) return null;
        // After either pattern matches exactly twelve hex digits remain, so the six two-character
        // slices below never go out of range.
        var hex = Regex.Replace(s, "[^0-9A-Fa-f]", "").ToUpperInvariant();
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>Builds the magic packet: FF FF FF FF FF FF + MAC x 16 (102 bytes).</summary>
    public static byte[] MagicPacket(string mac)
    {
        var m = NormalizeMac(mac) ?? throw new ArgumentException("invalid MAC", nameof(mac));
        var data = Convert.FromHexString(m.Replace(":", ""));
        // 6 bytes of 0xFF plus 16 copies of the 6 byte MAC gives 6 + 96 = 102 bytes.
        var p = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++) p[i] = 0xFF;
        for (int i = 0; i < 16; i++) Buffer.BlockCopy(data, 0, p, 6 + i * 6, 6);
        return p;
    }

    /// <summary>Parses a dotted IPv4 address ("a.b.c.d").</summary>
    public static bool TryParseIPv4(string s, out IPAddress? ip)
    {
        ip = null;
        s = s.Trim();
        // The four part check refuses forms IPAddress.TryParse would accept, such as "10.1" or a
        // single integer.
        return s.Split('.').Length == 4 && IPAddress.TryParse(s, out ip)
            && ip.AddressFamily == AddressFamily.InterNetwork;
    }

    public static uint ToUInt(IPAddress ip)
    {
        var b = ip.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    public static IPAddress FromUInt(uint v) => new(
    [
        (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v,
    ]);

    /// <summary>One UDP destination: magic packet is sent to <see cref="To"/> from <see cref="From"/>.</summary>
    public sealed record Target(IPAddress To, IPAddress? From);

    /// <summary>An address network of a local adapter.</summary>
    public sealed record LocalNet(IPAddress Address, int Prefix)
    {
        public uint Mask => Prefix == 0 ? 0 : uint.MaxValue << (32 - Prefix);
        public IPAddress Broadcast => FromUInt(ToUInt(Address) | ~Mask);
        public bool Contains(IPAddress ip) => (ToUInt(ip) & Mask) == (ToUInt(Address) & Mask);
    }

    /// <summary>
    /// The destinations; to "255.255.255.255" and the local network broadcast address
    /// of every network, from that network's own address so that the datagram
    /// leaves through the correct adapter.
    /// <paramref name="ip"/> narrows the destinations to the local networks containing it.
    /// An address outside every local network gets its guessed /24 broadcast address and
    /// a unicast packet, which can cross a router. The extra addresses are always added.
    /// </summary>
    public static List<Target> Targets(IPAddress? ip, IEnumerable<LocalNet> localNets,
        IEnumerable<IPAddress> extra)
    {
        var list = new List<Target>();
        void Add(IPAddress to, IPAddress? from)
        { if (!list.Contains(new Target(to, from))) list.Add(new(to, from)); }

        // Prefixes 0, 31 and 32 are left out, because such networks have no separate broadcast
        // address worth sending to.
        var nets = localNets.Where(n => n.Prefix is > 0 and < 31).ToList();
        if (ip is null)
        {
            foreach (var n in nets) { Add(n.Broadcast, n.Address); Add(IPAddress.Broadcast, n.Address); }
            // Without a usable local network a limited broadcast with no source address is still
            // sent.
            if (nets.Count == 0) Add(IPAddress.Broadcast, null);
        }
        else
        {
            var containing = nets.Where(n => n.Contains(ip)).ToList();
            foreach (var n in containing) { Add(n.Broadcast, n.Address); Add(IPAddress.Broadcast, n.Address); }
            if (containing.Count == 0)
            {
                // The best guess for the containing network
                var bytes = ip.GetAddressBytes();
                Add(new IPAddress([bytes[0], bytes[1], bytes[2], 255]), null);
                Add(ip, null);
            }
        }
        foreach (var e in extra) Add(e, null);
        return list;
    }
}
