using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services.LinkedUnits;
using JalneTec.RalriTia.WebModel;
using Microsoft.Extensions.DependencyInjection;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Device details provider for JalneTec units: reads each unit's own status through
/// the unit monitor protocol at its known endpoints and applies the answers to the
/// details model (name, firmware, serial, model), together with the unit's link state.
/// </summary>
public class JalneTecDeviceDetailsProvider : IDeviceDetailsProvider
{
    public const string Kind = "jalnetec";

    // LinkState values.
    public const string LinkConnected = "CONNECTED";
    public const string LinkNotConnected = "NOTCONNECTED";

    private readonly JalneTecScanner scanner;
    private readonly UnitMonitorClient client;
    private readonly IServiceProvider serviceProvider;

    public JalneTecDeviceDetailsProvider(JalneTecScanner scanner, UnitMonitorClient client, IServiceProvider? serviceProvider = null)
    {
        this.scanner = scanner;
        this.client = client;
        // May be null; GetDetailsAsync reaches it only through ?., so without it the stored
        // address is used.
        this.serviceProvider = serviceProvider!;
    }

    public bool CanHandle(PeripheralDevice device) =>
        device.Type == PeripheralDeviceTypes.JalneTec;

    public int Priority => 100;

    public async Task<DeviceDetailsModel> GetDetailsAsync(PeripheralDevice device, CancellationToken cancellationToken = default)
    {
        var model = GenericDeviceDetailsProvider.BuildBaseModel(device);
        model.Kind = Kind;
        model.WebUrl = device.WebUrl;

        // May be null; then no answer is rejected for a UUID mismatch.
        var expected = JalneTecScanner.UuidOf(device.Key);
        // The device monitor's address beats the stored one.
        var host = serviceProvider?.GetService<IDeviceMonitorService>()?.MonitoredDevices
            .FirstOrDefault(d => d.DeviceKey == device.Key)?.IPAddress ?? device.IPAddress?.ToString();

        // Probe every known endpoint of the unit.
        foreach (var (probeHost, port) in scanner.Endpoints(device.Key, host))
        {
            // Endpoints are probed one after another, and the first accepted answer ends the loop,
            // so later endpoints are not probed.
            var result = await client.GetStatusAsync(probeHost, port, cancellationToken);
            if (!result.IsAvailable)
                continue;

            // Skip a different device answering at this address — pass only matching
            // answers or those without a UUID.
            if (expected.HasValue && System.Guid.TryParse(result.Status?.Uuid, out var answered) && answered != expected.Value)
                continue;

            // Replaces the stored web URL with the endpoint that actually answered.
            model.WebUrl = JalneTecScanner.WebUrl(probeHost, port);
            model.LinkState = LinkState(result.Status, expected, scanner.SelfUuid, scanner.LinkedConnections);
            // The unit answered but without a status body. The link state is already set and the
            // base details are kept.
            if (result.Status is null)
            {
                model.Note = UnitMonitorClient.LegacyNote;
                return model;
            }
            Apply(result.Status, model);
            return model;
        }

        // Reached when every endpoint was unavailable or answered with another UUID. WebUrl stays
        // the device's stored one.
        model.Reachable = false;
        // Not reachable: the link state is judged from the known UUID only.
        model.LinkState = LinkState(null, expected, scanner.SelfUuid, scanner.LinkedConnections);
        return model;
    }

    /// <summary>
    /// The device's effective link state — the UI renders the vocabulary, this only
    /// classifies. CONNECTED when its known UUID sits in the unit's saved connections;
    /// NOTCONNECTED when a satellite points at this unit's UUID but no connection
    /// without a UUID exists. Null otherwise.
    /// </summary>
    internal static string? LinkState(UnitMonitorStatusModel? status, Guid? deviceUuid, Guid? selfUuid,
        IReadOnlyCollection<LinkedUnitConnection> connections)
    {
        // An answered, parseable UUID wins over the expected one. Otherwise the expected UUID is
        // used.
        var uuid = System.Guid.TryParse(status?.Uuid, out var answered) ? answered : deviceUuid;
        if (uuid.HasValue && connections.Any(x => x.Uuid == uuid))
            return LinkConnected;

        var claimsUs = selfUuid.HasValue
            && string.Equals(status?.LinkedUnitRole, "SATELLITE", System.StringComparison.OrdinalIgnoreCase)
            && System.Guid.TryParse(status?.MainUnitUuid, out var claimed)
            && claimed == selfUuid.Value;
        if (claimsUs)
            return connections.Any(x => x.Uuid == null) ? null : LinkNotConnected;

        return null;
    }

    /// <summary>Replaces the (blank) /status data with the unit's own answers.</summary>
    internal static void Apply(UnitMonitorStatusModel status, DeviceDetailsModel model)
    {
        model.UnitStatus = status;
        // Blank answers never overwrite values already in the model.
        if (!string.IsNullOrWhiteSpace(status.Name))
            model.Name = status.Name;
        if (!string.IsNullOrWhiteSpace(status.Version))
            model.FirmwareVersion = status.Version;
        if (!string.IsNullOrWhiteSpace(status.Serial))
            model.SerialNumber = status.Serial;
        // Keeps the existing model name when the label lookup gives null.
        model.ModelName = JalneTecScanner.ModelLabel(status.Model) ?? model.ModelName;
    }
}
