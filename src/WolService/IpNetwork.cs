using System.Net;
using System.Net.Sockets;

namespace Solberix.WolService;

/// <summary>An IPv4 network in address/prefix notation; a single address has prefix 32.</summary>
internal readonly record struct IpNetwork(uint Address, int Prefix)
{
    /// <summary>
    /// Prefix 0 is special cased because shifting a uint by 32 in C# uses only the low five bits
    /// and would leave the mask unchanged; e.g. prefix 24 gives 0xFFFFFF00.
    /// </summary>
    public uint Mask => Prefix == 0 ? 0 : uint.MaxValue << (32 - Prefix);

    /// <summary>Tells if an IPv4 address belongs to the network.</summary>
    public bool Contains(IPAddress ip) =>
        ip.AddressFamily == AddressFamily.InterNetwork
        && (WolProtocol.ToUInt(ip) & Mask) == (Address & Mask);

    /// <summary>Parses "a.b.c.d" or "a.b.c.d/prefix".</summary>
    public static bool TryParse(string s, out IpNetwork network)
    {
        network = default;
        var parts = s.Trim().Split('/');
        // More than one '/' is rejected; TryParseIPv4 requires four dotted parts, so shorthand
        // forms such as "10.1" are refused.
        if (parts.Length > 2 || !WolProtocol.TryParseIPv4(parts[0], out var ip)) return false;
        int prefix = 32;
        if (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix < 0 || prefix > 32))
            return false;
        network = new IpNetwork(WolProtocol.ToUInt(ip!), prefix);
        return true;
    }

    /// <summary>
    /// A /32 network prints as a bare address, matching the form it can be written in.
    /// </summary>
    public override string ToString() =>
        WolProtocol.FromUInt(Address) + (Prefix == 32 ? "" : "/" + Prefix);
}
