namespace JalneTec.RalriTia.Common;

/// <summary>
/// Info about the built-in webserver.
/// </summary>
public interface IWebServerInfo
{
    int? HttpPort { get; }
    int? HttpsPort { get; }
    bool UsingDefaultPorts { get; }
    void SetPorts(int? httpPort, int? httpsPort);
}
