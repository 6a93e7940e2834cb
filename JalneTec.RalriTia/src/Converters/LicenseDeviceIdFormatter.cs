/*
 * Computes a device identifier with the DeviceId library's default V6 formatter. It also stores
 * that identifier and each component's value in the dictionary it was given, under the version key
 * passed to the constructor.
 */
using DeviceId;

namespace JalneTec.RalriTia.Converters;

using JalneTec.RalriTia.BusinessObject;

class LicenseDeviceIdFormatter : IDeviceIdFormatter
{
    public LicenseDeviceIdFormatter(IDictionary<int, LicenseDeviceId> data, int version)
    {
        this.data = data;
        this.version = version;
    }

    private readonly IDictionary<int, LicenseDeviceId> data;
    private readonly int version;

    public string GetDeviceId(IDictionary<string, IDeviceIdComponent> components)
    {
        var hardwareId = new LicenseDeviceId() { HardwareId = DeviceIdFormatters.DefaultV6.GetDeviceId(components) };
        foreach (var component in components)
        {
            hardwareId.Tags.Add(component.Key, component.Value.GetValue());
        }

        // A later call with the same version replaces the earlier entry rather than adding a
        // second one.
        data[version] = hardwareId;
        return hardwareId.HardwareId;
    }
}
