namespace JalneTec.RalriTia.Common;

public enum DeploymentEnvironment
{
    Development,
    Production,
}

/// <summary>
/// Where this process runs, read once from the process environment.
/// </summary>
public sealed class PlatformEnvironment
{
    public static PlatformEnvironment Current { get; } = new();

    private PlatformEnvironment()
    {
        IsBalena = Environment.GetEnvironmentVariable("BALENA") == "1";
        var name = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        Deployment = string.Equals(name, "Development", StringComparison.OrdinalIgnoreCase)
            ? DeploymentEnvironment.Development
            : DeploymentEnvironment.Production;
    }

    public bool IsBalena { get; }

    public DeploymentEnvironment Deployment { get; }
}
