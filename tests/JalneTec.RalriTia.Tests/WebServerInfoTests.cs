/*
 * Starts the real app on Kestrel at an OS-chosen port. It checks that IWebServerInfo reports that
 * port as HttpPort and no HTTPS port.
 */
using JalneTec.RalriTia.Common;
using Microsoft.AspNetCore.Mvc.Testing;

namespace JalneTec.RalriTia.Tests;

public class WebServerInfoTests
{
    [Fact]
    public async Task The_started_server_hands_its_port_to_the_web_server_info()
    {
        await using var factory = new WebApplicationFactory<Program>();
        factory.UseKestrel(0);
        factory.StartServer();

        var info = factory.Services.GetService(typeof(IWebServerInfo)) as IWebServerInfo;

        Assert.Equal(factory.ClientOptions.BaseAddress.Port, info!.HttpPort);
        Assert.Null(info.HttpsPort);
        // An unknown path must still be answered, with 404.
        Assert.True((await factory.CreateClient().GetAsync("/nothing")).StatusCode == System.Net.HttpStatusCode.NotFound);
    }
}
