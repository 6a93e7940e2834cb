// Stand-in for the Haukcode.Mdns package (not served by any registry): browses DNS-SD services over
// mDNS with Makaretu.Dns.Multicast and keeps what the network answers until its TTL runs out.
using System.Net;
using Makaretu.Dns;

namespace Haukcode.Mdns;

/// <summary>A service instance as DNS-SD describes it.</summary>
public sealed record MdnsServiceProfile(
    string InstanceName,
    string? HostName,
    int Port,
    IReadOnlyList<IPAddress> Addresses,
    IReadOnlyDictionary<string, string> Properties);

public sealed class MdnsService : IDisposable
{
    /// <summary>How long a browse waits for answers to its query.</summary>
    public static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(2);

    private readonly object gate = new();
    private readonly Dictionary<(string Name, DnsType Type), Dictionary<string, (ResourceRecord Record, DateTime Expires)>> records = [];
    private MulticastService? multicast;

    /// <summary>Queries for the service type, waits briefly for answers and returns what is known.</summary>
    public async Task<IEnumerable<MdnsServiceProfile>> GetDiscoveredServicesAsync(string serviceType)
    {
        Start().SendQuery(ServiceName(serviceType), type: DnsType.PTR);
        await Task.Delay(AnswerWait);
        return GetDiscoveredServices(serviceType);
    }

    /// <summary>What is known of the service type now, without a query.</summary>
    public IEnumerable<MdnsServiceProfile> GetDiscoveredServices(string serviceType)
    {
        Start();
        lock (gate)
        {
            var profiles = new List<MdnsServiceProfile>();
            foreach (var pointer in Find<PTRRecord>(ServiceName(serviceType), DnsType.PTR))
            {
                var instance = pointer.DomainName;
                var service = Find<SRVRecord>(instance, DnsType.SRV).FirstOrDefault();
                var properties = Find<TXTRecord>(instance, DnsType.TXT)
                    .SelectMany(x => x.Strings)
                    .Select(x => x.Split('=', 2))
                    .GroupBy(x => x[0], StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First().ElementAtOrDefault(1) ?? string.Empty, StringComparer.OrdinalIgnoreCase);
                var addresses = service is null
                    ? []
                    : Find<AddressRecord>(service.Target, DnsType.A).Concat(Find<AddressRecord>(service.Target, DnsType.AAAA)).Select(x => x.Address).ToList();
                profiles.Add(new MdnsServiceProfile(instance.Labels[0], service?.Target.ToString(), service?.Port ?? 0, addresses, properties));
            }
            return profiles;
        }
    }

    private static DomainName ServiceName(string serviceType) => new($"{serviceType}.local");

    private MulticastService Start()
    {
        lock (gate)
        {
            if (multicast is null)
            {
                multicast = new MulticastService();
                multicast.AnswerReceived += (_, e) => Remember(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                multicast.Start();
            }
            return multicast;
        }
    }

    private void Remember(IEnumerable<ResourceRecord> answers)
    {
        lock (gate)
        {
            foreach (var record in answers)
            {
                var key = (record.Name.ToString().ToLowerInvariant(), record.Type);
                if (!records.TryGetValue(key, out var known))
                    records[key] = known = [];

                // A TTL of zero says goodbye.
                if (record.TTL <= TimeSpan.Zero)
                    known.Remove(record.ToString());
                else
                    known[record.ToString()] = (record, DateTime.UtcNow + record.TTL);
            }
        }
    }

    private IEnumerable<T> Find<T>(DomainName name, DnsType type) where T : ResourceRecord =>
        records.TryGetValue((name.ToString().ToLowerInvariant(), type), out var known)
            ? known.Values.Where(x => x.Expires > DateTime.UtcNow).Select(x => x.Record).OfType<T>().ToList()
            : [];

    public void Dispose()
    {
        lock (gate)
        {
            multicast?.Stop();
            multicast?.Dispose();
            multicast = null;
        }
    }
}
