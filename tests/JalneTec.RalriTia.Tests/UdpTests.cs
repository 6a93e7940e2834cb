/*
 * Starts UdpListener on a free port with four triggers keyed by hex byte patterns and sends one
 * packet over loopback with UdpSender. It checks that the triggers whose pattern is a prefix of
 * the packet fire, each with its own flag. It also checks that Start returns false, without
 * throwing, when the port is already taken.
 */
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace JalneTec.RalriTia.Tests;

public class UdpTests
{
    /// <summary>
    /// Binds port 0 to learn a free port and releases it on return.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new UdpClient(0);
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task A_packet_fires_every_trigger_whose_pattern_prefixes_it()
    {
        var fired = new List<(int Id, bool Value)>();
        var done = new TaskCompletionSource();
        var injected = new Subject<(bool, bool)>();
        // Each trigger records its id and value under a lock, and the second record completes
        // done.
        ITriggerInstance Trigger(int id) => new TriggerInstance
        {
            Id = id,
            Action = (i, value) => { lock (fired) { fired.Add((i, value)); if (fired.Count == 2) done.TrySetResult(); } return Task.CompletedTask; },
            InjectReceivedData = injected,
        };

        using var listener = new UdpListener(NullLogger<UdpListener>.Instance, FreePort());
        listener.AddTrigger("01", Trigger(1), true);
        listener.AddTrigger("01 02 FF", Trigger(2), false);
        listener.AddTrigger("02", Trigger(3), true);
        // A blank pattern is not expected to fire.
        listener.AddTrigger("  ", Trigger(4), true);
        Assert.True(listener.Start());

        using var sender = new UdpSender(NullLogger<UdpSender>.Instance);
        // The bytes 0x01 0x02 0xFF 0x09 start with both 01 and 01 02 FF, but not with 02.
        sender.SendPacket(IPAddress.Loopback, listener.Port, [0x01, 0x02, 0xFF, 0x09]);

        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal([(1, true), (2, false)], fired.OrderBy(x => x.Id));
    }

    [Fact]
    public void A_port_already_bound_is_reported_not_thrown()
    {
        using var taken = new UdpClient(0);
        using var listener = new UdpListener(NullLogger<UdpListener>.Instance, ((IPEndPoint)taken.Client.LocalEndPoint!).Port);

        Assert.False(listener.Start());
        Assert.False(listener.IsRunning);
    }
}
