using System.Net;
using System.Net.Sockets;
using Haukcode.Mdns;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// A unit as its mDNS record announces it.
    /// </summary>
    public sealed record DiscoveredMainUnit(string? Name, string? InstanceName, string? HostLabel, string? Serial,
        IReadOnlyList<IPAddress> Addresses, Guid? Uuid, int Port, string? Version, string? Model, string? LinkedUnitRole)
    {
        /// <summary>Reads the TXT keys uuid, name, serial, version, model and role.</summary>
        public static DiscoveredMainUnit FromProfile(MdnsServiceProfile profile)
        {
            string? Text(string key) => profile.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

            return new DiscoveredMainUnit(Text("name"), profile.InstanceName, profile.HostName?.Split('.')[0], Text("serial"),
                profile.Addresses, Guid.TryParse(Text("uuid"), out var uuid) ? uuid : null, profile.Port,
                Text("version"), Text("model"), Text("role"));
        }
    }
}

namespace JalneTec.RalriTia.Services.Discovery
{
    public static class MainUnitResolver
    {
        /// <summary>The first IPv4 address, else the first address, else null.</summary>
        public static IPAddress? PreferIPv4(IEnumerable<IPAddress> addresses) =>
            addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
    }
}
