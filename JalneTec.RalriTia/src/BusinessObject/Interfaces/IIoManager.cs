namespace JalneTec.RalriTia.BusinessObject.Interfaces;

public interface IIoManager
{
    Task<DeviceStatus> GetDeviceStatus();

    Task<NetworkSettings> GetNetworkSettings();
}
