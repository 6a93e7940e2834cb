using JalneTec.RalriTia.Common;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// Info about the built-in webserver.
    /// </summary>
    public class WebServerInfo : IWebServerInfo
    {
        private int? httpPort;
        private int? httpsPort;

        /// <summary>
        /// The HTTP port of the webserver.
        /// </summary>
        public int? HttpPort { get { return this.httpPort; } }

        /// <summary>
        /// The HTTPS port of the webserver.
        /// </summary>
        public int? HttpsPort { get { return this.httpsPort; } }

        /// <summary>
        /// Determines if the webserver is using the standard ports: always in production, otherwise when on 8000/8001.
        /// </summary>
        public bool UsingDefaultPorts
        {
            get
            {
                // Production counts as default whatever the ports. Elsewhere both ports must
                // match, so 8000 with a null HTTPS port is not default.
                return PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Production
                    || (this.httpPort == 8000 && this.httpsPort == 8001);
            }
        }

        /// <summary>
        /// Both ports are replaced together, and passing null clears a port.
        /// </summary>
        public void SetPorts(int? httpPort, int? httpsPort)
        {
            this.httpPort = httpPort;
            this.httpsPort = httpsPort;
        }
    }
}
