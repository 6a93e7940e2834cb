/*
 * Sends UDP datagrams through one UdpClient created without a local port, logging any failed send
 * instead of throwing it; disposing the sender closes that client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services
{
	public class UdpSender : IDisposable
	{
		private readonly UdpClient udpClient;
		private readonly ILogger log;

		public UdpSender(ILogger<UdpSender> logger)
		{
			this.udpClient = new UdpClient();
			this.log = logger ?? throw new ArgumentNullException(nameof(logger));
		}
		
		public void SendPacket(IPAddress destination, int port, byte[] data)
		{
			try
			{
				// The endpoint is built for each call, so the same client can send to any
				// destination and port.
				this.udpClient.Send(data, data.Length, new IPEndPoint(destination, port));
			}
			catch (Exception ex)
			{
				this.log.LogError(ex, "Failed to send UDP packet to {Destination}:{Port}", destination, port);
			}
		}

		public void Dispose()
		{
			this.udpClient.Dispose();
		}
	}
}
