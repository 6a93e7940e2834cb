using System.Collections.Concurrent;
using System.Net;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Monitors a DMX Core unit through its status endpoint and reports whether it is there.
/// </summary>
/// <remarks>
/// This is device <em>presence</em> only: the checker reports an answer or the reason there is none.
/// </remarks>
public class JalneTecStatusChecker : IDeviceChecker
{
	private readonly JalneTecScanner scanner;
	private readonly UnitMonitorClient client;

	/// <summary>The endpoint that answered last per device key, probed first next time.</summary>
	private readonly ConcurrentDictionary<string, (string Host, int Port)> lastGood = new(StringComparer.OrdinalIgnoreCase);

	public JalneTecStatusChecker(JalneTecScanner scanner, UnitMonitorClient client)
	{
		this.scanner = scanner;
		this.client = client;
	}

	/// <inheritdoc />
	public MonitoredDeviceCheckMethods Method => MonitoredDeviceCheckMethods.DeviceStatus;

	/// <summary>
	/// Answering at one of the unit's endpoints is present; anything else is absent, with what the
	/// endpoints reported as the reason — or that there is no address at all.
	/// </summary>
	public async Task<DeviceCheckResult> CheckAsync(MonitoredDeviceInfo device, CancellationToken cancellationToken = default)
	{
		var candidates = scanner.Endpoints(device.DeviceKey, device.IPAddress).ToList();
		if (candidates.Count == 0)
		{
			return new DeviceCheckResult(false, "No address configured");
		}

		// The last endpoint that answered is tried first, but only while it is still a candidate.
		// An endpoint no longer listed is not probed.
		if (lastGood.TryGetValue(device.DeviceKey, out var remembered) && candidates.Remove(remembered))
		{
			candidates.Insert(0, remembered);
		}

		// Null for a key that is not uuid-based, and then any answer counts as present.
		var expected = JalneTecScanner.UuidOf(device.DeviceKey);
		string? wrongUnit = null;

		// Every candidate, in order, until one answers as this DMX Core unit. A uuid that answers as a
		// different unit is treated as not-that-endpoint rather than proof of absence.
		foreach (var candidate in candidates)
		{
			var (host, port) = candidate;
			UnitMonitorResult result;
			try
			{
				result = await client.GetStatusAsync(host, port, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends the check with a result rather than an exception.
				return new DeviceCheckResult(false, "Check canceled");
			}

			if (result.IsAvailable)
			{
				// An answer without a parseable uuid is accepted as this unit.
				if (expected is not null && Guid.TryParse(result.Status?.Uuid, out var got) && got != expected.Value)
				{
					wrongUnit = DifferentUnitMessage;
					continue;
				}

				lastGood[device.DeviceKey] = candidate;
				return new DeviceCheckResult(true);
			}

			// The first failure is the reason shown, unless a later endpoint refused the connection.
			if (wrongUnit is null || result.Outcome == UnitMonitorOutcome.Refused)
			{
				// Once a reason is set, including DifferentUnitMessage, only a refusal replaces
				// it.
				wrongUnit = result.Error;
			}
		}

		// It is not answering: a remembered address must not keep it "present" forever.
		lastGood.TryRemove(device.DeviceKey, out _);
		// A failure with no error text is reported as "No answer".
		return new DeviceCheckResult(false, wrongUnit ?? "No answer");
	}

	/// <summary>The reason presence fails when the endpoint answers as a different unit.</summary>
	public const string DifferentUnitMessage = "A different unit answers at this address";
}
