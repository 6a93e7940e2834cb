using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using UnitsNet;

namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// Reads this machine's health from /proc and /sys, and its network address.
/// </summary>
public class IoManager : IIoManager
{
    private static readonly TimeSpan CpuSampleTime = TimeSpan.FromMilliseconds(250);

    private readonly string dataFolder;

    public IoManager(IConfiguration configuration, IHostEnvironment environment)
    {
        dataFolder = StorageManager.DataFolder(configuration, environment);
    }

    public async Task<DeviceStatus> GetDeviceStatus()
    {
        using var process = Process.GetCurrentProcess();
        var systemBefore = ReadCpuTimes();
        var appBefore = process.TotalProcessorTime;
        var clock = Stopwatch.StartNew();
        await Task.Delay(CpuSampleTime);
        var systemAfter = ReadCpuTimes();
        process.Refresh();
        var appUsed = (process.TotalProcessorTime - appBefore).TotalMilliseconds;

        var memory = ReadMemInfo();
        var storage = ReadStorage();
        return new DeviceStatus
        {
            HostName = Dns.GetHostName(),
            CpuTemperature = ReadThermalZone(type => type.Contains("cpu") || type.Contains("x86_pkg") || type.Contains("soc")),
            BoardTemperature = ReadThermalZone(type => type.Contains("board")),
            SysCpuUsage = systemBefore is { } before && systemAfter is { } after && after.Total > before.Total
                ? 100.0 * (1 - (double)(after.Idle - before.Idle) / (after.Total - before.Total))
                : null,
            AppCpuUsage = 100.0 * appUsed / (clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount),
            SysMemoryTotalMB = memory.TotalMB,
            SysMemoryUsageMB = memory.TotalMB - memory.AvailableMB,
            AppMemoryUsageMB = (int)(process.WorkingSet64 / (1024 * 1024)),
            StorageTotalMB = storage.TotalMB,
            StorageUsageMB = storage.UsedMB,
            NetworkSpeedMbit = ReadNetworkSpeed(),
            SystemUpTime = ReadSystemUpTime(),
            AppUpTime = DateTime.Now - process.StartTime,
        };
    }

    public Task<NetworkSettings> GetNetworkSettings()
    {
        var address = UpInterfaces()
            .SelectMany(x => x.GetIPProperties().UnicastAddresses)
            .Select(x => x.Address)
            .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));
        return Task.FromResult(new NetworkSettings { Address = address?.ToString() });
    }

    private static IEnumerable<NetworkInterface> UpInterfaces() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback);

    /// <summary>The "cpu" line of /proc/stat: all jiffies, and those idle or waiting on I/O.</summary>
    private static (long Total, long Idle)? ReadCpuTimes()
    {
        var line = ReadLines("/proc/stat").FirstOrDefault(x => x.StartsWith("cpu "));
        if (line is null)
            return null;

        var values = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
        return (values.Sum(), values[3] + (values.Length > 4 ? values[4] : 0));
    }

    private static (int? TotalMB, int? AvailableMB) ReadMemInfo()
    {
        var values = ReadLines("/proc/meminfo")
            .Select(x => x.Split(':', 2))
            .Where(x => x.Length == 2)
            .ToDictionary(x => x[0], x => long.Parse(x[1].Trim().Split(' ')[0], CultureInfo.InvariantCulture) / 1024);
        return (values.TryGetValue("MemTotal", out var total) ? (int)total : null,
            values.TryGetValue("MemAvailable", out var available) ? (int)available : null);
    }

    /// <summary>The drive that holds the data folder, or the nearest folder above it that exists.</summary>
    private (int? TotalMB, int? UsedMB) ReadStorage()
    {
        var folder = new DirectoryInfo(dataFolder);
        while (folder is { Exists: false })
            folder = folder.Parent;
        if (folder is null)
            return (null, null);

        var drive = new DriveInfo(folder.FullName);
        return ((int)(drive.TotalSize / (1024 * 1024)), (int)((drive.TotalSize - drive.TotalFreeSpace) / (1024 * 1024)));
    }

    private static Temperature? ReadThermalZone(Func<string, bool> isType)
    {
        if (!Directory.Exists("/sys/class/thermal"))
            return null;

        foreach (var zone in Directory.EnumerateDirectories("/sys/class/thermal", "thermal_zone*"))
        {
            var type = ReadLines(Path.Combine(zone, "type")).FirstOrDefault()?.ToLowerInvariant() ?? "";
            if (isType(type) && long.TryParse(ReadLines(Path.Combine(zone, "temp")).FirstOrDefault(), out var milliDegrees))
                return Temperature.FromDegreesCelsius(milliDegrees / 1000.0);
        }
        return null;
    }

    /// <summary>The link speed of the first up interface that reports one.</summary>
    private static int? ReadNetworkSpeed()
    {
        foreach (var networkInterface in UpInterfaces())
        {
            if (int.TryParse(ReadLines($"/sys/class/net/{networkInterface.Name}/speed").FirstOrDefault(), out var speed) && speed > 0)
                return speed;
        }
        return null;
    }

    private static TimeSpan ReadSystemUpTime()
    {
        var seconds = ReadLines("/proc/uptime").FirstOrDefault()?.Split(' ')[0];
        return double.TryParse(seconds, CultureInfo.InvariantCulture, out var value)
            ? TimeSpan.FromSeconds(value)
            : TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    /// <summary>The file's lines, none when it can't be read.</summary>
    private static IEnumerable<string> ReadLines(string path)
    {
        try
        {
            return File.ReadAllLines(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
