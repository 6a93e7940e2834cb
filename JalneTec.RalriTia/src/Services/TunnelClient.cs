using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Channels;
using JalneTec.RalriTia.WebModel;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services
{
    public class TunnelNotification
    {
        public Guid RequestId { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        public bool IsWebSocket { get; set; }
    }

    /// <summary>
    /// Both flags default to false, so a result left unset reads as tunneling off with no relay
    /// queued.
    /// </summary>
    public class DeviceRegistrationResult
    {
        /// <summary>
        /// True when the server has tunneling enabled on its end.
        /// </summary>
        public bool TunnelEnabled { get; set; }
        public string SubdomainSlug { get; set; }
        /// <summary>
        /// True when the server has queued a chat WebSocket relay request for this
        /// device but not yet received the browser side.
        /// </summary>
        public bool QueuedWebSocketRelay { get; set; }
    }

    /// <summary>
    /// ProxyEnabled starts true, so a sender that never sets it reports the proxy as working.
    /// </summary>
    public class DeviceRegistrationInfo
    {
        public string DeviceName { get; set; }
        public string AppVersion { get; set; }

        /// <summary>
        /// True (default) when the host's reverse-proxy machinery is working for this unit.
        /// </summary>
        public bool ProxyEnabled { get; set; } = true;

        /// <summary>
        /// Per-installation identifier of this device.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// <see cref="Environment.MachineName"/> on the device at registration time.
        /// </summary>
        public string MachineName { get; set; }
    }
}
