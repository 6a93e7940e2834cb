using System.Reflection;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using Microsoft.Extensions.Configuration;

namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// The unit's configuration, read from settings <c>HostConfig</c> and <c>OutputConfig</c>.
/// </summary>
public class ConfigManager : IConfigManager
{
    private readonly IConfiguration configuration;

    public ConfigManager(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    public string GetCurrentVersion(bool includeBuild, Version? version)
    {
        var text = version?.ToString()
            ?? typeof(ConfigManager).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "0.0.0";
        return includeBuild ? text : text.Split('+')[0];
    }

    public HostConfig CurrentHostConfig => configuration.GetSection("HostConfig").Get<HostConfig>() ?? new HostConfig();

    public OutputConfig? CurrentOutputConfig
    {
        get
        {
            var section = configuration.GetSection("OutputConfig");
            return section.Exists() ? section.Get<OutputConfig>() ?? new OutputConfig() : null;
        }
    }

    public bool HasLightingLicense => LicenseTiers.IsLicensed(this, LicensedFeature.Lighting);
}
