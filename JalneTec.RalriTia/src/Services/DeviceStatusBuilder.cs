/*
 * Collects one device status snapshot from the I/O, port operation, configuration, audio and
 * recorder managers into a StatusModel, and turns such a model into a flat DeviceStatusReport. The
 * constructor stores the five dependencies, which only BuildAsync uses. ToReport is static and
 * takes an already built StatusModel plus a caller-supplied timestamp, so it can be fed
 * BuildAsync's result. The report rounds temperatures and CPU usage to one decimal and leaves out
 * host name, app version, nickname and uptimes.
 */
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.WebModel;
using JalneTec.MagnusEngine;
using JalneTec.MagnusEngine.Contract;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Builds the device status model from the I/O, configuration, player, audio and recorder state.
/// </summary>
public sealed class DeviceStatusBuilder
{
    private readonly IIoManager ioManager;
    private readonly IConfigManager configManager;
    private readonly PortOperationManager portOperationManager;
    private readonly IAudioManager audioManager;
    private readonly IRecordManager recordManager;

    public DeviceStatusBuilder(
        IIoManager ioManager,
        IConfigManager configManager,
        PortOperationManager portOperationManager,
        IAudioManager audioManager,
        IRecordManager recordManager)
    {
        this.ioManager = ioManager;
        this.configManager = configManager;
        this.portOperationManager = portOperationManager;
        this.audioManager = audioManager;
        this.recordManager = recordManager;
    }

    public async Task<StatusModel> BuildAsync()
    {
        var deviceStatus = await ioManager.GetDeviceStatus();
        // Read once into a local, so every player field below comes from this one operation status
        // object.
        var operationStatus = portOperationManager.OperationStatus.Value;
        var lastPlayingData = operationStatus.GetLastNonFixturePlayingData();

        // Uptimes are rounded to one decimal of hours, e.g. 2 h 33 min gives 2.55 hours and is
        // stored as 2.6 or 2.5 depending on the double's exact value.
        var model = new StatusModel
        {
            HostName = deviceStatus.HostName,
            AppVersion = configManager.GetCurrentVersion(false, null),
            DeviceNickname = configManager.CurrentHostConfig.DeviceNickname,

            CpuTemperatureC = deviceStatus.CpuTemperature?.DegreesCelsius,
            BoardTemperatureC = deviceStatus.BoardTemperature?.DegreesCelsius,

            SysCpuUsage = deviceStatus.SysCpuUsage,
            AppCpuUsage = deviceStatus.AppCpuUsage,

            AudioAvailable = audioManager.Available,

            SysMemoryTotalMB = deviceStatus.SysMemoryTotalMB,
            SysMemoryUsageMB = deviceStatus.SysMemoryUsageMB,
            AppMemoryUsageMB = deviceStatus.AppMemoryUsageMB,

            StorageTotalMB = deviceStatus.StorageTotalMB,
            StorageUsageMB = deviceStatus.StorageUsageMB,

            NetworkSpeedMbit = deviceStatus.NetworkSpeedMbit,

            PlayerCode = lastPlayingData?.Code,
            PlayerName = lastPlayingData?.Name,
            PlayerActive = operationStatus.IsAnyPlaying,
            LightActive = operationStatus.LightActive,
            SoundActive = operationStatus.SoundActive,

            AppUpTimeH = Math.Round(deviceStatus.AppUpTime.TotalHours, 1),
            SysUpTimeH = Math.Round(deviceStatus.SystemUpTime.TotalHours, 1),

            ShowName = configManager.CurrentHostConfig.ShowName,
            Recorder = GetRecorderStateString(recordManager.CurrentState.Value),
        };

        // Duration and position are filled only for a last playing item with a known duration;
        // otherwise both stay null.
        if (lastPlayingData != null && lastPlayingData.Duration.HasValue)
        {
            // Rounded to two decimals, e.g. 12.3456 seconds becomes 12.35.
            model.PlayerDurationS = Math.Round(lastPlayingData.Duration.Value.ToSeconds(), 2);

            // Only the first tuple item, the position, is used; the player is identified by the
            // last playing item's type and internal id.
            var (position, _, _) = portOperationManager.GetPlayerPositionMS(
                lastPlayingData.Type, lastPlayingData.InternalId);
            // A missing position leaves PlayerPositionS null even though the duration is set.
            model.PlayerPositionS = position.HasValue
                ? Math.Round(position.Value.ToSeconds(), 2)
                : null;
        }
        else
        {
            // Both are set null explicitly so the else branch mirrors the fields the if branch
            // fills.
            model.PlayerDurationS = null;
            model.PlayerPositionS = null;
        }

        return model;
    }

    /// <summary>Maps the rich <see cref="StatusModel"/> to the device-monitor wire report.</summary>
    public static DeviceStatusReport ToReport(StatusModel status, DateTimeOffset at)
    {
        // Values that already have one decimal pass through unchanged; memory, storage, network
        // and player fields are copied as they are.
        return new DeviceStatusReport
        {
            At = at,
            CpuTemperatureC = Round1(status.CpuTemperatureC),
            BoardTemperatureC = Round1(status.BoardTemperatureC),
            SysCpuUsage = Round1(status.SysCpuUsage),
            AppCpuUsage = Round1(status.AppCpuUsage),
            SysMemoryUsageMB = status.SysMemoryUsageMB,
            SysMemoryTotalMB = status.SysMemoryTotalMB,
            AppMemoryUsageMB = status.AppMemoryUsageMB,
            StorageUsageMB = status.StorageUsageMB,
            StorageTotalMB = status.StorageTotalMB,
            NetworkSpeedMbit = status.NetworkSpeedMbit,
            AudioAvailable = status.AudioAvailable,
            PlayerActive = status.PlayerActive,
            PlayerName = status.PlayerName,
            PlayerCode = status.PlayerCode,
            PlayerPositionS = status.PlayerPositionS,
            PlayerDurationS = status.PlayerDurationS,
            LightActive = status.LightActive,
            SoundActive = status.SoundActive,
            ShowName = status.ShowName,
            Recorder = status.Recorder,
        };
    }

    /// <summary>
    /// Null passes through as null, e.g. 47.26 becomes 47.3 and null stays null.
    /// </summary>
    private static double? Round1(double? value) => value is null ? null : Math.Round(value.Value, 1);

    /// <summary>
    /// The Active state maps to "ACTIVE"; any other state gives its enum name in upper case.
    /// </summary>
    private static string GetRecorderStateString(RecordStates state)
    {
        return state == RecordStates.Active ? "ACTIVE" : state.ToString().ToUpper();
    }
}

/// <summary>
/// The device-monitoring status report of a device.
/// </summary>
public class DeviceStatusReport
{
    /// <summary>
    /// Taken from ToReport's at argument, not from the status model.
    /// </summary>
    public DateTimeOffset? At { get; set; }
    public double? CpuTemperatureC { get; set; }
    public double? BoardTemperatureC { get; set; }
    public double? SysCpuUsage { get; set; }
    public double? AppCpuUsage { get; set; }
    public int? SysMemoryUsageMB { get; set; }
    public int? SysMemoryTotalMB { get; set; }
    public int? AppMemoryUsageMB { get; set; }
    public int? StorageUsageMB { get; set; }
    public int? StorageTotalMB { get; set; }
    public int? NetworkSpeedMbit { get; set; }
    public bool? AudioAvailable { get; set; }
    public bool? PlayerActive { get; set; }
    public string? PlayerName { get; set; }
    public string? PlayerCode { get; set; }
    /// <summary>
    /// Seconds with two decimals, null when no duration or no position was available.
    /// </summary>
    public double? PlayerPositionS { get; set; }
    public double? PlayerDurationS { get; set; }
    public bool? LightActive { get; set; }
    public bool? SoundActive { get; set; }
    public string? ShowName { get; set; }
    /// <summary>
    /// Upper-case recorder state text as produced by GetRecorderStateString.
    /// </summary>
    public string? Recorder { get; set; }
}
