using System.Collections.Concurrent;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.WebModel;
using Microsoft.Extensions.Logging;
using System.Net;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Resolves a device key to an enriched <see cref="DeviceDetailsModel"/>
/// by finding the device record the monitor knows and handing it to the provider that
/// understands it. Caches enriched models, and collapses concurrent requests
/// for the same device into one read-back.
/// </summary>
public class DeviceDetailsResolver : IDeviceDetailsResolver
{
  private readonly ILogger<DeviceDetailsResolver> log;
  private readonly IDeviceMonitorService monitorService;
  private readonly IReadOnlyList<IDeviceDetailsProvider> providers;
  /// <summary>
  /// Completed models, each with its fetch time. Nothing is cached when no device or provider is
  /// found, so those keys are looked up on every call.
  /// </summary>
  private readonly ConcurrentDictionary<string, CacheEntry> cache = new();
  /// <summary>
  /// Unfinished enrichments, keyed by device key and shared by concurrent callers.
  /// </summary>
  private readonly ConcurrentDictionary<string, Task<DeviceDetailsModel>> inFlight = new();

  public DeviceDetailsResolver(ILogger<DeviceDetailsResolver> log, IDeviceMonitorService monitorService,
    IEnumerable<IDeviceDetailsProvider> providers)
  {
    this.log = log;
    this.monitorService = monitorService;
    this.providers = providers.ToList();
  }

  /// <inheritdoc cref="IDeviceDetailsResolver.GetAsync" />
  public async Task<DeviceDetailsModel> GetAsync(string deviceKey, TimeSpan maxAge,
    CancellationToken cancellationToken = default)
  {
    // A zero or negative maxAge never hits the cache.
    if (cache.TryGetValue(deviceKey, out CacheEntry entry) && DateTimeOffset.UtcNow - entry.At < maxAge)
      return entry.Model;
    return await EnrichAsync(deviceKey, cancellationToken);
  }

  /// <inheritdoc cref="IDeviceDetailsResolver.RefreshAsync" />
  public Task<DeviceDetailsModel> RefreshAsync(string deviceKey, CancellationToken cancellationToken = default) =>
    EnrichAsync(deviceKey, cancellationToken);

  /// <summary>One enrichment per device key: concurrent callers share the in-flight task.</summary>
  private Task<DeviceDetailsModel> EnrichAsync(string deviceKey, CancellationToken cancellationToken)
  {
    // Each pass either returns an existing task or registers a new one. It repeats only when
    // another caller registers between the two steps.
    while (true)
    {
      if (inFlight.TryGetValue(deviceKey, out Task<DeviceDetailsModel> existing))
        return existing;

      // The enrichment runs without the caller's token, since other callers may share it.
      TaskCompletionSource<DeviceDetailsModel> tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
      if (inFlight.TryAdd(deviceKey, tcs.Task))
      {
        // Not awaited; RunEnrichmentAsync moves every failure into tcs.
        _ = RunEnrichmentAsync(deviceKey, tcs);
        return tcs.Task;
      }
      // Lost the race; take whichever enrichment was registered first.
    }
  }

  /// <summary>Runs one enrichment to completion and releases the in-flight slot.</summary>
  private async Task RunEnrichmentAsync(string deviceKey,
    TaskCompletionSource<DeviceDetailsModel> tcs)
  {
    try
    {
      tcs.TrySetResult(await EnrichCoreAsync(deviceKey));
    }
    catch (Exception x)
    {
      tcs.TrySetException(x);
    }
    finally
    {
      // This removes the entry only while it still maps to this task, so a later registration for
      // the key is kept.
      inFlight.TryRemove(new KeyValuePair<string, Task<DeviceDetailsModel>>(deviceKey, tcs.Task));
    }
  }

  private async Task<DeviceDetailsModel> EnrichCoreAsync(string deviceKey)
  {
    // A detected device comes first; the stored monitored record is only the fallback.
    PeripheralDevice device = monitorService.DetectedDevices.FirstOrDefault(d => d.Key == deviceKey)
      ?? MonitoredUnit(deviceKey);
    if (device == null)
      return null;

    IDeviceDetailsProvider provider = providers
      .Where(p => p.CanHandle(device)).OrderByDescending(p => p.Priority).FirstOrDefault();
    if (provider == null)
    {
      log.LogWarning("No device details provider for {Key}", deviceKey);
      return null;
    }

    DeviceDetailsModel result = await provider.GetDetailsAsync(device, CancellationToken.None);
    // The cache is written before the in-flight entry is removed, so a caller arriving afterwards
    // finds this result. A null model from the provider is cached too.
    cache[deviceKey] = new CacheEntry(result, DateTimeOffset.UtcNow);
    return result;
  }

  /// <summary>
  /// The device record of a monitored DMX Core unit that is not detected now, built from its
  /// stored details.
  /// </summary>
  private PeripheralDevice MonitoredUnit(string deviceKey)
  {
    MonitoredDeviceInfo unit = monitorService.MonitoredDevices.FirstOrDefault(d =>
      d.DeviceKey == deviceKey && d.DeviceType == PeripheralDeviceTypes.JalneTec);
    if (unit == null)
      return null;

    // IPAddress stays null when the stored host is not an IP literal.
    string host = JalneTecScanner.SplitHostPort(unit.IPAddress).Host;
    PeripheralDevice device = PeripheralDevice.FromKey(deviceKey, PeripheralDeviceTypes.JalneTec);
    device.Connection = PeripheralDeviceConnections.WebAPI;
    device.LongName = unit.Name;
    device.SerialNumber = unit.SerialNumber;
    device.UniverseIds = Array.Empty<int>();
    device.IPAddress = IPAddress.TryParse(host, out IPAddress address) ? address : null;
    return device;
  }

  private readonly record struct CacheEntry(DeviceDetailsModel Model, DateTimeOffset At);
}
