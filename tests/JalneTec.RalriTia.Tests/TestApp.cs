using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace JalneTec.RalriTia.Tests;

/// <summary>
/// The real program with the test's settings and a data folder of its own.
/// </summary>
public sealed class TestApp : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> settings;
    private readonly bool ownsDataFolder;

    /// <summary>A Storage:Folder in the settings is used and kept; else the app gets a temporary one.</summary>
    public TestApp(Dictionary<string, string?>? settings = null)
    {
        this.settings = new Dictionary<string, string?>(settings ?? []);
        ownsDataFolder = !this.settings.ContainsKey("Storage:Folder");
        if (ownsDataFolder)
            this.settings["Storage:Folder"] = Directory.CreateTempSubdirectory("ralritia-").FullName;
        DataFolder = this.settings["Storage:Folder"]!;
    }

    public string DataFolder { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings));

    public T Get<T>() where T : notnull => (T)Services.GetService(typeof(T))!;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && ownsDataFolder && Directory.Exists(DataFolder))
            Directory.Delete(DataFolder, true);
    }
}
