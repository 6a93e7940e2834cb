/*
 * Tests UdpPortReservations with control surfaces built as outbound RTP-MIDI or inbound Network
 * MIDI 2.0 on a given port. An RTP-MIDI surface also takes the next port for data, so a clash on
 * either port raises UdpPortConflictException naming the port and its role. The surface being
 * edited, matched by id, and disabled surfaces are not counted, while the port passed as the
 * second argument is. Suggestions return the next free port or pair.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Services;

namespace JalneTec.RalriTia.Tests;

public class UdpPortReservationsTests
{
    private static ControlSurface RtpOut(int id, int? port, bool enabled = true) => new()
    {
        ControlSurfaceId = id, Name = $"S{id}", Enabled = enabled,
        Transport = ControlSurfaceTransport.RtpMidi2, RtpMidiMode = ControlSurfaceRtpMidiMode.Outbound, RtpMidiPort = port,
    };

    private static ControlSurface Nm2In(int id, int? port) => new()
    {
        ControlSurfaceId = id, Name = $"S{id}", Enabled = true,
        Transport = ControlSurfaceTransport.NetworkMidi2, NetworkMidi2Mode = ControlSurfaceNetworkMidi2Mode.Inbound, NetworkMidi2Port = port,
    };

    [Fact]
    public void A_clash_on_the_rtp_midi_data_port_names_the_automatic_port()
    {
        var existing = new[] { RtpOut(1, 5004) };

        // Surface 1 holds 5004 and, as its data port, 5005, so a new surface on 5005 clashes with
        // that data port.
        var onData = Assert.Throws<UdpPortConflictException>(() => UdpPortReservations.ValidateControlSurface(Nm2In(2, 5005), 9000, existing));
        Assert.Equal(5005, onData.Port);
        Assert.Contains("automatically reserved as port + 1", onData.Message);

        // RTP-MIDI on 5003 needs 5004 for data, which surface 1 already holds.
        var ownData = Assert.Throws<UdpPortConflictException>(() => UdpPortReservations.ValidateControlSurface(RtpOut(2, 5003), 9000, existing));
        Assert.Equal(5004, ownData.Port);
        Assert.Contains("RTP-MIDI data port - automatically port + 1", ownData.Message);

        var osc = Assert.Throws<UdpPortConflictException>(() => UdpPortReservations.ValidateOscListenerPort(5005, existing));
        Assert.Contains("OSC listener port 5005", osc.Message);
    }

    [Fact]
    public void The_edited_surface_and_disabled_surfaces_do_not_clash()
    {
        var existing = new[] { RtpOut(1, 5004), RtpOut(3, 6000, enabled: false) };

        // It has the same id as stored surface 1, so it does not clash with itself.
        UdpPortReservations.ValidateControlSurface(RtpOut(1, 5004), 9000, existing);
        // 6000 belongs only to the disabled surface 3.
        UdpPortReservations.ValidateControlSurface(Nm2In(2, 6000), 9000, existing);
        // 9000, passed as the second argument, is reserved even though no surface uses it.
        Assert.Throws<UdpPortConflictException>(() => UdpPortReservations.ValidateControlSurface(Nm2In(2, 9000), 9000, existing));
    }

    [Fact]
    public void Suggestions_skip_taken_ports()
    {
        var existing = new[] { RtpOut(1, 5004), Nm2In(2, 5007) };

        // Starting at 5006, RTP-MIDI needs two free ports; 5007 is held by surface 2, so 5008 is
        // suggested.
        Assert.Equal(5008, UdpPortReservations.SuggestNextRtpMidiPort(5006, existing));
        // 5004 and 5005 are held by surface 1, so 5006 comes back.
        Assert.Equal(5006, UdpPortReservations.SuggestNextNetworkMidi2Port(null, existing));
    }
}
