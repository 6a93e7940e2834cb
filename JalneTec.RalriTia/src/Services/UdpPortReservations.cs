using System;
using System.Collections.Generic;
using System.Linq;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// One claimed UDP port on the device. Used by <see cref="UdpPortReservations"/> to
    /// index everything that claims a port: the OSC listener, the data port of each RTP-MIDI
    /// surface (always port + 1), the control port of each RTP-MIDI surface, and the port of
    /// each Network MIDI 2 surface. Two reservations clash when their <see cref="Port"/> values
    /// match.
    /// </summary>
    public sealed record UdpPortReservation(
        int Port,
        UdpPortOwnerKind OwnerKind,
        int? ControlSurfaceId,
        string Description);

    /// <summary>
    /// Identifies which subsystem owns a port in <see cref="UdpPortReservation"/>.
    /// </summary>
    public enum UdpPortOwnerKind
    {
        OscListener,
        RtpMidiControl,
        RtpMidiData,
        NetworkMidi2,
    }

    /// <summary>
    /// All UDP ports the device might bind - the OSC listener, the RTP-MIDI control + data ports
    /// per surface, and the Network MIDI 2 port per surface - flow through here so a clash can be
    /// flagged at save time with a precise message naming the conflicting surface.
    ///
    /// The static helpers here accept the data they need as parameters rather than depending on
    /// a repository directly.
    /// </summary>
    public static class UdpPortReservations
    {
        /// <summary>The default RTP-MIDI control port.</summary>
        public const int DefaultRtpMidiPort = 5004;

        /// <summary>
        /// The default Network MIDI 2 port.
        /// </summary>
        public const int DefaultNetworkMidi2Port = 5004;

        /// <summary>
        /// Builds the full list of UDP port reservations. The OSC port is passed in by the caller.
        /// Disabled surfaces are skipped because they won't bind their ports anyway.
        /// <para>
        /// <paramref name="excludeControlSurfaceId"/>, when provided, drops that surface's own
        /// reservations from the result. Used by per-surface validation: when the operator opens
        /// the surface they're editing, we don't want its CURRENT saved reservations to count as
        /// conflicts against the edited values.
        /// </para>
        /// </summary>
        public static IReadOnlyList<UdpPortReservation> Resolve(
            int? oscListenerPort,
            IEnumerable<ControlSurface> surfaces,
            int? excludeControlSurfaceId = null)
        {
            var list = new List<UdpPortReservation>();
            if (oscListenerPort is int osc)
                list.Add(new UdpPortReservation(osc, UdpPortOwnerKind.OscListener, null, "OSC listener"));

            foreach (var cs in surfaces)
            {
                // Disabled surfaces bind nothing, so they can never clash, even on a port equal to
                // an enabled one.
                if (!cs.Enabled) continue;
                if (excludeControlSurfaceId is int except && cs.ControlSurfaceId == except) continue;

                foreach (var r in ReservationsForSurface(cs))
                    list.Add(r);
            }

            return list;
        }

        /// <summary>
        /// Reservations the given surface would consume if enabled with its current config. For an
        /// outbound RTP-MIDI surface this is two ports (control + data); for an inbound Network MIDI 2
        /// surface it's the one configured port; for any other surface it's zero.
        /// </summary>
        public static IEnumerable<UdpPortReservation> ReservationsForSurface(ControlSurface surface)
        {
            if (!surface.Enabled) yield break;
            switch (surface.Transport)
            {
                case ControlSurfaceTransport.RtpMidi2:
                    // Only outbound RTP-MIDI binds local ports here, so an inbound RTP-MIDI
                    // surface claims none.
                    if (surface.RtpMidiMode != ControlSurfaceRtpMidiMode.Outbound) yield break;
                    int rtpPort = surface.RtpMidiPort ?? DefaultRtpMidiPort;
                    yield return new UdpPortReservation(rtpPort,
                        UdpPortOwnerKind.RtpMidiControl,
                        surface.ControlSurfaceId,
                        $"RTP-MIDI control port for surface '{surface.Name}'");
                    // The data port is always control + 1, e.g. control 5004 claims 5005 too, so
                    // two surfaces whose control ports differ by one still clash.
                    yield return new UdpPortReservation(rtpPort + 1,
                        UdpPortOwnerKind.RtpMidiData,
                        surface.ControlSurfaceId,
                        $"RTP-MIDI data port for surface '{surface.Name}'");
                    break;
                case ControlSurfaceTransport.NetworkMidi2:
                    if (surface.NetworkMidi2Mode != ControlSurfaceNetworkMidi2Mode.Inbound) yield break;
                    // This default equals the RTP-MIDI default, so a Network MIDI 2 surface and an
                    // RTP-MIDI surface both left on defaults clash on 5004.
                    int nm2Port = surface.NetworkMidi2Port ?? DefaultNetworkMidi2Port;
                    yield return new UdpPortReservation(nm2Port,
                        UdpPortOwnerKind.NetworkMidi2,
                        surface.ControlSurfaceId,
                        $"Network MIDI 2 port for surface '{surface.Name}'");
                    break;
            }
        }

        /// <summary>
        /// Validates a single surface about to be saved against every other claimed UDP port on
        /// the host plus the OSC listener port the caller passes in. Throws
        /// <see cref="UdpPortConflictException"/> on the first conflict found, with a message
        /// naming the conflicting subsystem.
        ///
        /// <paramref name="existingSurfaces"/> is the full list of surfaces; the surface being edited
        /// is filtered out inside <see cref="Resolve"/> by its <paramref name="proposed"/>.ControlSurfaceId.
        /// </summary>
        public static void ValidateControlSurface(
            ControlSurface proposed,
            int oscListenerPort,
            IEnumerable<ControlSurface> existingSurfaces)
        {
            var existing = Resolve(oscListenerPort, existingSurfaces, excludeControlSurfaceId: proposed.ControlSurfaceId);
            // Materialised so the iterator runs once, not once per loop below.
            var proposedReservations = ReservationsForSurface(proposed).ToList();

            // Control is checked before data, so the control-port clash is reported when both
            // ports clash. Only the first existing match is named, with the OSC listener ahead of
            // the surfaces in input order.
            foreach (var p in proposedReservations)
            {
                var clash = existing.FirstOrDefault(r => r.Port == p.Port);
                if (clash is not null)
                    throw new UdpPortConflictException(p.Port, BuildConflictMessage(p, clash));
            }

            // Also catch the case where the surface's own reservations collide with each other.
            var seen = new Dictionary<int, UdpPortReservation>();
            foreach (var p in proposedReservations)
            {
                if (seen.TryGetValue(p.Port, out var prior))
                    throw new UdpPortConflictException(p.Port,
                        $"Port {p.Port} is claimed twice by the same surface ({prior.Description} + {p.Description}).");
                seen[p.Port] = p;
            }
        }

        /// <summary>
        /// Validates a proposed OSC listener port against every UDP port already claimed by the
        /// surfaces in <paramref name="existingSurfaces"/>.
        /// </summary>
        public static void ValidateOscListenerPort(int proposedPort, IEnumerable<ControlSurface> existingSurfaces)
        {
            // The current OSC port is left out because the proposed one replaces it. Every enabled
            // surface counts.
            var existing = Resolve(null, existingSurfaces, excludeControlSurfaceId: null);
            var clash = existing.FirstOrDefault(r => r.Port == proposedPort);
            if (clash is not null)
                throw new UdpPortConflictException(proposedPort,
                    $"OSC listener port {proposedPort} conflicts with {clash.Description}. " +
                    $"Pick a different OSC port, or change the conflicting surface first.");
        }

        /// <summary>
        /// First free RTP-MIDI control port pair (control port and control port + 1) starting from
        /// <see cref="DefaultRtpMidiPort"/>.
        /// </summary>
        public static int SuggestNextRtpMidiPort(int? oscListenerPort,
                                                 IEnumerable<ControlSurface> existingSurfaces,
                                                 int? excludeControlSurfaceId = null)
        {
            var taken = new HashSet<int>(
                Resolve(oscListenerPort, existingSurfaces, excludeControlSurfaceId).Select(r => r.Port));
            // Step in pairs so the auto-claimed data ports also stay free.
            for (int p = DefaultRtpMidiPort; p <= ushort.MaxValue - 1; p += 2)
            {
                if (!taken.Contains(p) && !taken.Contains(p + 1))
                    return p;
            }
            throw new InvalidOperationException("No free RTP-MIDI port pair available between 5004 and 65533.");
        }

        /// <summary>
        /// First free Network MIDI 2 UDP port starting from <see cref="DefaultNetworkMidi2Port"/>.
        /// </summary>
        public static int SuggestNextNetworkMidi2Port(int? oscListenerPort,
                                                      IEnumerable<ControlSurface> existingSurfaces,
                                                      int? excludeControlSurfaceId = null)
        {
            var taken = new HashSet<int>(
                Resolve(oscListenerPort, existingSurfaces, excludeControlSurfaceId).Select(r => r.Port));
            // Single ports up to 65535 inclusive. Example: with 5004 and 5005 taken, 5006 is
            // returned.
            for (int p = DefaultNetworkMidi2Port; p <= ushort.MaxValue; p++)
            {
                if (!taken.Contains(p)) return p;
            }
            throw new InvalidOperationException("No free UDP port available for Network MIDI 2.");
        }

        /// <summary>
        /// Builds the operator-facing conflict message, distinguishing conflicts that involve an
        /// auto-claimed RTP-MIDI data port because the fix differs.
        /// </summary>
        static string BuildConflictMessage(UdpPortReservation proposed, UdpPortReservation existing)
        {
            // A data-port clash gets its own message because the operator can only move it by
            // changing the control port.
            if (proposed.OwnerKind == UdpPortOwnerKind.RtpMidiData)
            {
                return $"Port {proposed.Port} (RTP-MIDI data port - automatically port + 1) conflicts " +
                       $"with {existing.Description}. Pick a different RTP-MIDI control port.";
            }
            if (existing.OwnerKind == UdpPortOwnerKind.RtpMidiData)
            {
                return $"Port {proposed.Port} conflicts with {existing.Description} " +
                       $"(automatically reserved as port + 1 of another RTP-MIDI surface). " +
                       $"Pick a different port.";
            }
            return $"Port {proposed.Port} is already in use by {existing.Description}.";
        }
    }

    /// <summary>
    /// Carries a user-facing UDP port conflict message.
    /// </summary>
    public sealed class UdpPortConflictException : BusinessObject.UserFacingException
    {
        /// <summary>
        /// The port of the proposed reservation that clashed.
        /// </summary>
        public int Port { get; }
        public UdpPortConflictException(int port, string message) : base(message) { Port = port; }
    }
}
