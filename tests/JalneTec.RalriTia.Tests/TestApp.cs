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

    public TestApp(Dictionary<string, string?>? settings = null)
    {
        DataFolder = Directory.CreateTempSubdirectory("ralritia-").FullName;
        this.settings = new Dictionary<string, string?>(settings ?? []) { ["Storage:Folder"] = DataFolder };
    }

    public string DataFolder { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(settings));

    public T Get<T>() where T : notnull => (T)Services.GetService(typeof(T))!;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && Directory.Exists(DataFolder))
            Directory.Delete(DataFolder, true);
    }
}
