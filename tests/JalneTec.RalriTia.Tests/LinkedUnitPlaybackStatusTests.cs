/*
 * Builds a playback set from a main unit's OperationStatus with LinkedUnitPlaybackStatus.From and
 * applies it to a satellite's status. Afterwards the satellite plays exactly the main unit's keys.
 * An entry it already had under the same key is kept, and new entries arrive with their code,
 * child flag and instance id. The preset code lists, status and light, fixture and sound flags are
 * copied over.
 */
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.Services.LinkedUnits;

namespace JalneTec.RalriTia.Tests;

public class LinkedUnitPlaybackStatusTests
{
    [Fact]
    public void A_playback_set_applied_to_another_status_makes_it_play_the_same()
    {
        var main = new OperationStatus { Status = OperationStatuses.Playing, LightActive = true, PlayingFixture = true };
        main.StartPlaying(PlayingDataTypes.Cue, 1, "C1", "Opening", 5000, true, false, false, "a");
        main.StartPlaying(PlayingDataTypes.Fixture, 2, "F2", "Wash", null, true, false, true, "b");
        main.UpdateActiveTempPresetCodes(["T1"]);
        main.UpdateActiveAmbientPresetCodes(["A1", "A2"]);
        var satellite = new OperationStatus { SoundActive = true };
        // This key matches the main unit's cue but has a different name, showing that the existing
        // entry is kept.
        satellite.StartPlaying(PlayingDataTypes.Cue, 1, "old", "Kept", null, false, false, false, "x");
        // The main unit is not playing this show, so it is removed.
        satellite.StartPlaying(PlayingDataTypes.Show, 9, "S9", "Gone", null, false, true, false, "y");

        LinkedUnitPlaybackStatus.From(main).ApplyTo(satellite);

        Assert.Equal([(PlayingDataTypes.Fixture, 2), (PlayingDataTypes.Cue, 1)], satellite.Playing.Keys.Order());
        Assert.Equal("Kept", satellite.Playing[(PlayingDataTypes.Cue, 1)].Name);
        Assert.Equal(("F2", true, "b"), (satellite.Playing[(PlayingDataTypes.Fixture, 2)].Code, satellite.Playing[(PlayingDataTypes.Fixture, 2)].Child, satellite.Playing[(PlayingDataTypes.Fixture, 2)].InstanceId));
        Assert.Equal(["T1"], satellite.ActiveTempPresetCodes);
        Assert.Equal(["A1", "A2"], satellite.ActiveAmbientPresetCodes);
        // The satellite's SoundActive goes from true to false, so the flags are overwritten rather
        // than merged.
        Assert.Equal((OperationStatuses.Playing, true, true, false), (satellite.Status, satellite.PlayingFixture, satellite.LightActive, satellite.SoundActive));
    }
}
