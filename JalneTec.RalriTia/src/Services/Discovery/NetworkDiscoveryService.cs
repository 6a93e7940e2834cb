using System.Net;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace JalneTec.RalriTia.Services.Discovery;

/// <summary>
/// Describes this unit once it starts, from settings <c>Discovery</c>. A unit without a Uuid in
/// settings gets a new one for the run.
/// </summary>
public class NetworkDiscoveryService : IHostedService
{
    private readonly IConfiguration configuration;
    private readonly IConfigManager configManager;

    public NetworkDiscoveryService(IConfiguration configuration, IConfigManager configManager)
    {
        this.configuration = configuration;
        this.configManager = configManager;
    }

    /// <summary>Null until the service has started.</summary>
    public DiscoveryInfo? Current { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var info = configuration.GetSection("Discovery").Get<DiscoveryInfo>() ?? new DiscoveryInfo();
        if (info.Uuid == Guid.Empty)
            info.Uuid = Guid.NewGuid();

        var nickname = configManager.CurrentHostConfig.DeviceNickname;
        info.FriendlyName = string.IsNullOrWhiteSpace(nickname) ? Dns.GetHostName() : nickname;
        info.FirmwareVersion = configManager.GetCurrentVersion(false, null);
        Current = info;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
