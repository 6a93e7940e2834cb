namespace JalneTec.RalriTia.BusinessObject.Interfaces;

public interface IConfigManager
{
    /// <summary>
    /// The given version, else the running app's; the "+build" part only when asked for.
    /// </summary>
    string GetCurrentVersion(bool includeBuild, Version? version);

    HostConfig CurrentHostConfig { get; }

    /// <summary>Null when there is no output configuration.</summary>
    OutputConfig? CurrentOutputConfig { get; }

    bool HasLightingLicense { get; }
}
