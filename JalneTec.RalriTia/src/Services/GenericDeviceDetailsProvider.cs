using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.WebModel;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The fallback for every device: the details the device record itself holds.
/// </summary>
public class GenericDeviceDetailsProvider : IDeviceDetailsProvider
{
    public bool CanHandle(PeripheralDevice device) => true;

    public int Priority => 0;

    public Task<DeviceDetailsModel> GetDetailsAsync(PeripheralDevice device, CancellationToken cancellationToken = default) =>
        Task.FromResult(BuildBaseModel(device));

    public static DeviceDetailsModel BuildBaseModel(PeripheralDevice device) => new()
    {
        DeviceKey = device.Key,
        Name = device.LongName,
        SerialNumber = device.SerialNumber,
        FirmwareVersion = device.FirmwareVersion,
        ModelName = device.ModelName,
        WebUrl = device.WebUrl,
        Reachable = true,
    };
}
