using System.Collections.Concurrent;
using System.Net;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services.Discovery;
using JalneTec.RalriTia.Services.LinkedUnits;
using Haukcode.Mdns;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Finds DMX Core units on the network — one entry per unit — and turns them into peripheral devices
/// and monitored units.
/// </summary>
/// <remarks>
/// <para>
/// Units are found through their <c>_http._tcp</c> mDNS records and through the linked-unit
/// connections this instance has made.
/// </para>
/// <para>
/// The UUID is the identity of a unit and is the device key, <c>JalneTec:&lt;uuid&gt;</c>, so that
/// re-scanning produces the same identities. A record without a UUID falls back to its serial number,
/// then its host label. When a record names no usable port, port 8000 is assumed.
/// </para>
/// </remarks>
public class JalneTecScanner : IPeripheralDeviceScanner
{
	private readonly ILogger<JalneTecScanner> log;
	private readonly Func<Task<IEnumerable<DiscoveredMainUnit>>> browse;
	private readonly Func<IEnumerable<DiscoveredMainUnit>> browseCached;
	private readonly Func<Guid?> selfUuid;
	private readonly Func<IReadOnlyCollection<LinkedUnitConnection>> linked;

	/// <summary>Prefix of every DMX Core device key; the rest of the key is the unit's UUID.</summary>
	public const string KeyPrefix = "JalneTec:";

	/// <summary>Ports worth probing when neither the stored address nor the mDNS SRV record says which one.</summary>
	public static readonly int[] FallbackPorts = { 80, 8000 };

	/// <summary>
	/// How long a unit's addresses are remembered after mDNS stops reporting them.
	/// </summary>
	/// <remarks>
	/// A browse reports what the mDNS cache holds, so a unit whose answer arrives late can drop out of
	/// one browse and return in the next. Its addresses are kept for this long after they were last
	/// reported, and a unit none of whose addresses was reported within it is forgotten.
	/// </remarks>
	public static readonly TimeSpan AddressMemory = TimeSpan.FromMinutes(10);

	/// <summary>
	/// Remember runs for both ScanDevices and CurrentUnits, which can overlap, so every read and
	/// write of memory happens under this lock.
	/// </summary>
	private readonly object memoryLock = new();
	private readonly Dictionary<string, UnitMemory> memory = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Wall-clock for address memory. Replaced in tests.</summary>
	internal Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

	/// <summary>
	/// Both services are looked up on every call, not at construction. When one is not registered,
	/// the self uuid is null and there are no linked connections.
	/// </summary>
	public JalneTecScanner(
		ILogger<JalneTecScanner> log,
		MdnsService mdnsService,
		IServiceProvider serviceProvider)
		: this(
			log,
			async () => (await mdnsService.GetDiscoveredServicesAsync("_http._tcp"))
				.Select(DiscoveredMainUnit.FromProfile),
			() => mdnsService.GetDiscoveredServices("_http._tcp")
				.Select(DiscoveredMainUnit.FromProfile),
			() => serviceProvider.GetService<NetworkDiscoveryService>()?.Current?.Uuid,
			() => serviceProvider.GetService<LinkedUnitRegistry>()?.Connections
				?? Array.Empty<LinkedUnitConnection>())
	{
	}

	/// <summary>Testable constructor: the mDNS snapshots are injected.</summary>
	internal JalneTecScanner(
		ILogger<JalneTecScanner> log,
		Func<Task<IEnumerable<DiscoveredMainUnit>>> browse,
		Func<IEnumerable<DiscoveredMainUnit>> browseCached,
		Func<Guid?> selfUuid,
		Func<IReadOnlyCollection<LinkedUnitConnection>>? linked = null)
	{
		this.log = log;
		this.browse = browse;
		this.browseCached = browseCached;
		this.selfUuid = selfUuid;
		this.linked = linked ?? (() => Array.Empty<LinkedUnitConnection>());
	}

	/// <summary>
	/// This instance's own identity. No scan ever turns up a device for it: a DMX Core does not need
	/// to be told about itself.
	/// </summary>
	public Guid? SelfUuid => selfUuid();

	/// <summary>
	/// The units remembered through a linked-unit connection: PCs driving them as outputs of a layout.
	/// </summary>
	/// <remarks>
	/// A satellite is not necessarily on the same subnet as this instance, so no mDNS browse may be
	/// expected to find it. It is still a DMX Core unit, so it belongs in the same place the others do.
	/// </remarks>
	public IReadOnlyCollection<LinkedUnitConnection> LinkedConnections => linked();

	/// <summary>
	/// The remembered connections rendered as units. A connection with no uuid is not a unit: the
	/// uuid <em>is</em> the unit's identity, and without it there is nothing to key the device by.
	/// </summary>
	internal static DiscoveredMainUnit? FromConnection(LinkedUnitConnection connection)
	{
		// The address must be an IP literal; a host name gives no unit.
		if (connection.Uuid is null || !IPAddress.TryParse(connection.Address, out var ip))
		{
			return null;
		}

		// A missing web port becomes 0 here, which Build turns into 8000.
		return new DiscoveredMainUnit(
			$"Satellite Unit at {ip}",
			null,
			null,
			null,
			new[] { ip },
			connection.Uuid,
			connection.WebPort ?? 0,
			connection.AppVersion,
			null,
			"satellite");
	}

	/// <summary>
	/// The units on the network, provided by their own DMX Core.
	/// </summary>
	private IReadOnlyList<JalneTecUnit> Units(IEnumerable<DiscoveredMainUnit> browsed)
	{
		// A connection this instance has made is a unit even when mDNS does not report it — the PCs
		// driving it can be on another network entirely.
		var connections = linked();
		// Browsed records come before the linked connections. When both name the same unit, Build
		// keeps the mDNS record's port, name and version, and only adds the connection's address.
		var units = Remember(Build(browsed.Concat(connections.Select(FromConnection)), selfUuid()));

		// A unit this instance drives is marked as its own satellite.
		var ours = connections.Select(c => c.Uuid).Where(u => u.HasValue).Select(u => u!.Value).ToHashSet();
		// With no linked connections the list is returned as it is. Otherwise a unit whose uuid
		// matches one of them comes back with OwnSatellite set.
		return ours.Count == 0
			? units
			: units.Select(x => x.Uuid is { } uuid && ours.Contains(uuid) ? x with { OwnSatellite = true } : x).ToList();
	}

	/// <inheritdoc />
	public IObservable<PeripheralDevice> ScanDevices(CancellationToken cancellationToken = default)
	{
		return System.Reactive.Linq.Observable.Create<PeripheralDevice>(async (observer, ct) =>
		{
			try
			{
				foreach (var unit in Units(await browse()))
				{
					observer.OnNext(ToPeripheralDevice(unit));
				}
			}
			catch (Exception ex)
			{
				log.LogDebug(ex, "DMX Core unit scan failed: {Message}", ex.Message);
			}

			// OnCompleted runs after a failure too, so subscribers see a failed browse as a scan
			// that found nothing. OnError is never raised.
			observer.OnCompleted();
		});
	}

	/// <summary>
	/// The units named by the current mDNS cache, without waiting for a new browse.
	/// </summary>
	public IReadOnlyList<JalneTecUnit> CurrentUnits()
	{
		try
		{
			// Any failure in the cached browse or in merging gives an empty list.
			return Units(browseCached());
		}
		catch (Exception ex)
		{
			// With mDNS unreachable there is simply no cached answer.
			log.LogDebug(ex, "Could not read the DMX Core units from the mDNS browse: {Message}", ex.Message);
			return Array.Empty<JalneTecUnit>();
		}
	}

	/// <summary>Merges this browse into what was seen before, tracking each unit's current address per key.</summary>
	private IReadOnlyList<JalneTecUnit> Remember(IReadOnlyList<JalneTecUnit> units)
	{
		// One clock reading per pass, so every address in this browse gets the same timestamp and
		// the window is measured against a single instant.
		var now = Clock();
		var result = new List<JalneTecUnit>(units.Count);
		lock (memoryLock)
		{
			foreach (var unit in units)
			{
				if (!memory.TryGetValue(unit.Key, out var entry))
				{
					entry = new UnitMemory { Address = unit.Address };
					memory[unit.Key] = entry;
				}

				// A record in THIS browse refreshes its addresses. A browse that omits one is a
				// snapshot losing it, not a verdict that it is gone.
				foreach (var address in unit.Addresses)
				{
					entry.Seen[address] = now;
				}

				// Forget what has been unreported past the window, and move the preferred address on
				// when it was forgotten.
				foreach (var stale in entry.Seen
					.Where(x => now - x.Value > AddressMemory)
					.Select(x => x.Key)
					.ToList())
				{
					entry.Seen.Remove(stale);
				}

				if (!entry.Seen.ContainsKey(entry.Address))
				{
					entry.Address = unit.Address;
				}

				// This browse's addresses come first, then the remembered ones not among them.
				var addresses = unit.Addresses.Concat(entry.Seen.Keys).Distinct().ToList();
				result.Add(unit with { Address = entry.Address, Addresses = addresses });
			}

			// A unit whose whole record has gone is dropped, along with what it remembered.
			foreach (var key in memory
				.Where(x => x.Value.Seen.Values.All(seen => now - seen > AddressMemory))
				.Select(x => x.Key)
				.ToList())
			{
				// A unit left with no remembered address at all is removed too, since All is true
				// on an empty set.
				memory.Remove(key);
			}
		}

		// Only units in this browse are returned. A remembered unit missing from it only adds its
		// addresses again if it comes back within the window.
		return result;
	}

	/// <summary>A unit's addresses and the moment each of them was last reported.</summary>
	private sealed class UnitMemory
	{
		public IPAddress? Address { get; set; }
		public Dictionary<IPAddress, DateTime> Seen { get; } = new();
	}

	/// <summary>
	/// The current mDNS addresses for a peripheral device key, otherwise the stored address with
	/// whatever port it carried, otherwise the stored address on each of <see cref="FallbackPorts"/>.
	/// </summary>
	public IReadOnlyList<(string Host, int Port)> Endpoints(string deviceKey, string? storedAddress)
	{
		// Going through CurrentUnits runs Remember as well, so resolving endpoints also refreshes
		// the address memory.
		return Endpoints(CurrentUnits().FirstOrDefault(x => string.Equals(x.Key, deviceKey, StringComparison.OrdinalIgnoreCase)), storedAddress);
	}

	internal static IReadOnlyList<(string Host, int Port)> Endpoints(JalneTecUnit? unit, string? storedAddress)
	{
		var result = new List<(string Host, int Port)>();
		void Add(string host, int port)
		{
			// Host is matched ignoring case, together with the port, so each endpoint appears
			// once, at the place it was first added.
			if (result.All(x => x.Port != port || !string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase)))
			{
				result.Add((host, port));
			}
		}

		if (unit is not null)
		{
			Add(unit.Address.ToString(), unit.Port);
			foreach (var address in unit.Addresses)
			{
				Add(address.ToString(), unit.Port);
			}
		}

		var (storedHost, storedPort) = SplitHostPort(storedAddress);
		if (storedHost is not null)
		{
			if (storedPort is { } port)
			{
				Add(storedHost, port);
			}
			else
			{
				// Prefer the port the unit was found on, then the usual ones.
				if (unit is not null)
				{
					Add(storedHost, unit.Port);
				}

				foreach (var candidate in FallbackPorts)
				{
					Add(storedHost, candidate);
				}
			}
		}

		return result;
	}


	/// <summary>
	/// Splits host:port, [IPv6]:port and bare IPv4 or IPv6 addresses. An unparseable port is kept as
	/// part of the host.
	/// </summary>
	public static (string? Host, int? Port) SplitHostPort(string? value)
	{
		value = value?.Trim();
		if (string.IsNullOrEmpty(value))
		{
			return (null, null);
		}

		if (value.StartsWith('['))
		{
			var close = value.IndexOf(']');
			if (close < 0)
			{
				return (value.Trim('[', ']'), null);
			}

			var host = value.Substring(1, close - 1);
			var rest = value.Substring(close + 1);
			// After the closing bracket, anything but a valid ":port" is dropped. "[fe80::1]:8080"
			// gives ("fe80::1", 8080) and "[fe80::1]x" gives ("fe80::1", null). Without a closing
			// bracket the brackets are only stripped.
			return rest.StartsWith(':') && TryParsePort(rest.Substring(1), out var port)
				? (host, port)
				: (host, null);
		}

		// More than one colon is an IPv6 address, not host:port.
		var colon = value.LastIndexOf(':');
		return colon > 0 && value.IndexOf(':') == colon && TryParsePort(value.Substring(colon + 1), out var port2)
			? (value.Substring(0, colon), port2)
			: (value, null);
	}

	private static bool TryParsePort(string text, out int port)
	{
		// Port 0, anything above 65535 and non-numeric text are all refused.
		return int.TryParse(text, out port) && port is >= 1 and <= 65535;
	}

	/// <summary>The unit's UUID from its device key, when the key is a DMX Core one.</summary>
	public static Guid? UuidOf(string? deviceKey)
	{
		// A key without the prefix gives null, as does one built from a serial or host label. The
		// prefix is matched ignoring case.
		return deviceKey is not null
			&& deviceKey.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)
			&& Guid.TryParse(deviceKey[KeyPrefix.Length..], out var uuid) ? uuid : null;
	}

	/// <summary>
	/// Collapses discovered records into one per unit, skipping whatever is this instance. Duplicates
	/// merge: the first record's identity is kept and the addresses are the union of them all.
	/// </summary>
	internal static IReadOnlyList<JalneTecUnit> Build(IEnumerable<DiscoveredMainUnit?> records, Guid? selfUuid)
	{
		var merged = new Dictionary<string, JalneTecUnit>(StringComparer.OrdinalIgnoreCase);
		foreach (var record in records)
		{
			if (record is null)
			{
				continue;
			}

			// Self is the UUID, not "not the local interfaces": a unit behind a NAT presents addresses
			// that are not its own.
			if (selfUuid is not null && record.Uuid == selfUuid)
			{
				continue;
			}

			// A record with no address is skipped, even when it carries a uuid.
			var address = MainUnitResolver.PreferIPv4(record.Addresses);
			if (address is null)
			{
				continue;
			}

			// A uuid is written in "D" form, lowercase hex with hyphens, so the same unit always
			// gives the same key.
			var identity = record.Uuid?.ToString("D") ?? record.Serial ?? record.HostLabel;
			if (string.IsNullOrWhiteSpace(identity))
			{
				continue;
			}

			var key = KeyPrefix + identity;
			// A port of 0 or outside 1..65535 becomes 8000, including a satellite with no web
			// port.
			var port = record.Port is >= 1 and <= 65535 ? record.Port : 8000;
			if (merged.TryGetValue(key, out var existing))
			{
				// On a duplicate only the addresses merge, and the preferred address is re-chosen
				// from the union. Uuid, port and record stay the first record's.
				var addresses = existing.Addresses.Concat(record.Addresses).Distinct().ToList();
				merged[key] = existing with
				{
					Addresses = addresses,
					Address = MainUnitResolver.PreferIPv4(addresses) ?? existing.Address
				};
			}
			else
			{
				merged[key] = new JalneTecUnit(
					Key: key,
					Uuid: record.Uuid,
					Address: address,
					Port: port,
					Addresses: record.Addresses.Distinct().ToList(),
					Record: record,
					OwnSatellite: false);
			}
		}

		// Sorted by announced name, else instance name, ignoring case, so the order does not
		// depend on which answer arrived first.
		return merged.Values.OrderBy(x => x.Record.Name ?? x.Record.InstanceName, StringComparer.CurrentCultureIgnoreCase).ToList();
	}

	/// <summary>
	/// The unit as the device list and the add-device dialog see it, from what the unit itself says.
	/// </summary>
	internal static PeripheralDevice ToPeripheralDevice(JalneTecUnit unit)
	{
		var record = unit.Record;
		// The device id is the key without its prefix: the uuid, or the serial or host label it
		// fell back to.
		return new PeripheralDevice(PeripheralDeviceTypes.JalneTec, unit.Key[KeyPrefix.Length..])
		{
			Connection = PeripheralDeviceConnections.Network,
			IPAddress = unit.Address,
			UniverseIds = Array.Empty<int>(),
			LongName = string.IsNullOrWhiteSpace(record.Name) ? record.InstanceName : record.Name,
			ModelName = ModelLabel(record.Model),
			FirmwareVersion = record.Version,
			SerialNumber = record.Serial,
			WebUrl = WebUrl(unit.Address.ToString(), unit.Port),
			OwnSatellite = unit.OwnSatellite
		};
	}

	/// <summary>
	/// What a unit announces as its own model, worded as the product:
	/// "DMX Core 100" on its display, "DMX Core 100 (headless)", "DMX Core 100 (desktop software)".
	/// An unrecognised value is shown verbatim, and an absent one is no claim at all.
	/// </summary>
	public static string? ModelLabel(string? model)
	{
		// Matched ignoring case. An unrecognised value keeps its original casing.
		return model?.ToLowerInvariant() switch
		{
			null or "" => null,
			"display" => "DMX Core 100",
			"headless" => "DMX Core 100 (headless)",
			"desktop" => "DMX Core 100 (desktop software)",
			_ => model
		};
	}

	/// <summary>The unit's own web UI; port 80 is left implicit.</summary>
	public static string WebUrl(string host, int port)
	{
		var formatted = IPAddress.TryParse(host, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
			? "[" + host + "]"
			: host;
		return port == 80 ? $"http://{formatted}/" : $"http://{formatted}:{port}/";
	}
}
