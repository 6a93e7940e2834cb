using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.MagnusEngine.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services
{
	public class UdpListener : IDisposable
	{
		private UdpClient udpClient;
		private readonly CancellationTokenSource cts;
		private Task listeningTask;
		private readonly ILogger log;
		private readonly int port;

		public bool IsRunning { get; private set; }

		public int Port
		{
			get { return port; }
		}

		/// <summary>
		/// A packet fires every pattern that is a prefix of it, so overlapping patterns such as 01
		/// and 01 02 both fire on 01 02 03.
		/// </summary>
		private readonly ConcurrentDictionary<byte[], List<(ITriggerInstance Instance, bool Value)>> triggers = new ConcurrentDictionary<byte[], List<(ITriggerInstance Instance, bool Value)>>();

		public UdpListener(ILogger<UdpListener> logger, int port)
		{
			this.log = logger ?? throw new ArgumentNullException(nameof(logger));

			this.cts = new CancellationTokenSource();
			this.port = port;
		}
		
		/// <summary>
		/// Attempts to bind the UDP socket and start listening. Returns false if the bind fails (e.g. the
		/// port is already in use by another process), so a port collision doesn't take down the whole
		/// device. IsRunning tracks the result.
		/// </summary>
		public bool Start()
		{
			try
			{
				udpClient = new UdpClient(this.port);
			}
			catch (SocketException ex)
			{
				this.log.LogWarning(ex, "Failed to bind UDP listener on port {UdpPort}: {Message}", this.port, ex.Message);
				this.IsRunning = false;
				return false;
			}

			this.log.LogInformation("UDP Listener starting on port {UdpPort}", this.port);
			// Unwrap makes listeningTask the listen loop itself rather than the task that only
			// started it, so Dispose waits for the loop to end.
			this.listeningTask = Task.Factory.StartNew(async () => await this.ListenAsync(this.cts.Token), System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
			this.IsRunning = true;
			return true;
		}

		private async Task ListenAsync(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// Cancelling the token ends this wait with OperationCanceledException, which
					// leaves the loop below.
					var result = await this.udpClient.ReceiveAsync(cancellationToken);
					this.log.LogTrace("Received {Length} bytes from {RemoteEndPoint}", result.Buffer.Length, result.RemoteEndPoint);
					
					foreach (var pair in this.triggers)
                    {
                        if (pair.Key.Length <= result.Buffer.Length && pair.Key.SequenceEqual(result.Buffer.Take(pair.Key.Length)))
                        {
                            this.log.LogDebug("Pattern match on {Data}", string.Join(",", pair.Key.Select(x => x.ToString("x2"))));

                            foreach (var trigger in pair.Value)
                            {
                                // Actions run one at a time. If one throws, the rest for this
                                // packet are skipped, the error is logged below, and listening
                                // goes on.
                                await trigger.Instance.Action.Invoke(trigger.Instance.Id, trigger.Value);
                                trigger.Instance.InjectReceivedData.OnNext((trigger.Value, trigger.Value));
                            }
                            
                        }
                    }
				}
				catch (OperationCanceledException)
				{
					this.log.LogInformation("UDP Listener canceled");
					break;
				}
				catch (Exception ex)
				{
					this.log.LogError(ex, "Error receiving UDP packet");
				}
			}
		}

		public void Dispose()
		{
			// Cancel before waiting, or the Wait below would block on a receive that never
			// returns.
			this.cts.Cancel();
            try
            {
                this.listeningTask?.Wait();
            }
            catch (AggregateException ae) when (ae.InnerException is OperationCanceledException)
            {
                // Expected when the listener's task is cancelled during shutdown.
            }
            finally
            {
                this.listeningTask?.Dispose();
                this.udpClient?.Dispose();
                this.cts.Dispose();

                this.log.LogInformation("UDP Listener disposed");
            }
		}

		/// <summary>
		/// Drops all registered triggers. Used by the UDP provider when triggers are being reloaded
		/// from the database.
		/// </summary>
		internal void ClearTriggers()
		{
			this.triggers.Clear();
		}

		/// <summary>
		/// Registers a trigger - when an incoming UDP packet starts with the bytes parsed from
		/// <paramref name="pattern"/>, <paramref name="instance"/>.Action is invoked with the given value.
		/// </summary>
		internal void AddTrigger(string pattern, ITriggerInstance instance, bool value)
		{
			var bytes = TriggerInstance.GetPayloadBytes(pattern);
			// An empty pattern would prefix every packet and fire on all traffic, so it is never
			// registered.
			if (bytes.Length == 0)
				return;

			// The list is filled before it is published and replaced rather than changed, so the
			// listen loop never enumerates a list while it is being added to.
			this.triggers.AddOrUpdate(bytes,
				_ => new List<(ITriggerInstance Instance, bool Value)> { (instance, value) },
				(_, list) => new List<(ITriggerInstance Instance, bool Value)>(list) { (instance, value) });
		}
	}
}
