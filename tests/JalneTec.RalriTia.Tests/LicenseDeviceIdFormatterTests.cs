/*
 * Checks that LicenseDeviceIdFormatter, given a dictionary keyed by version and version 6, returns
 * the same id as the library's DefaultV6 formatter. It also checks that the formatter writes that
 * id and the component names and values into the version 6 entry, replacing the old one.
 */
using DeviceId;
using DeviceId.Components;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Converters;

namespace JalneTec.RalriTia.Tests;

public class LicenseDeviceIdFormatterTests
{
    [Fact]
    public void The_id_is_the_default_one_and_its_components_are_kept_under_the_version()
    {
        var data = new Dictionary<int, LicenseDeviceId> { [6] = new LicenseDeviceId { HardwareId = "old" } };
        // A local builder so both formatters see the same two components.
        DeviceIdBuilder Builder() => new DeviceIdBuilder().AddComponent("Board", new DeviceIdComponent("B-1")).AddComponent("Disk", new DeviceIdComponent("D-2"));

        var id = Builder().UseFormatter(new LicenseDeviceIdFormatter(data, 6)).ToString();

        Assert.Equal(Builder().UseFormatter(DeviceIdFormatters.DefaultV6).ToString(), id);
        Assert.Equal(id, data[6].HardwareId);
        Assert.Equal(new Dictionary<string, string> { ["Board"] = "B-1", ["Disk"] = "D-2" }, data[6].Tags);
    }
}
