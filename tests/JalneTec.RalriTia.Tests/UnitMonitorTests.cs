/*
 * Runs the program through TestApp and reads /api/unitmonitor/status as JSON. Identity fields come
 * from the Discovery and HostConfig settings, with a generated UUID and the host name when those
 * are absent. Memory, storage, CPU and uptime figures come from the machine. A third test changes
 * the live port operation status and builds the status through DeviceStatusBuilder to see which
 * playing item fills the player fields.
 */
using System.Net;
using JalneTec.MagnusEngine;
using JalneTec.MagnusEngine.Contract;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.WebModel;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Tests;

public class UnitMonitorTests
{
    /// <summary>
    /// Fails the test on any status other than 200, then deserializes the body with Newtonsoft.
    /// </summary>
    private static async Task<UnitMonitorStatusModel> StatusAsync(TestApp app)
    {
        var response = await app.CreateClient().GetAsync("/api/unitmonitor/status");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonConvert.DeserializeObject<UnitMonitorStatusModel>(await response.Content.ReadAsStringAsync())!;
    }

    [Fact]
    public async Task The_status_gives_the_identity_from_settings_and_this_machines_figures()
    {
        using var app = new TestApp(new()
        {
            ["Discovery:Uuid"] = "6f1c2d3e-4b5a-4c6d-8e7f-9a0b1c2d3e4f",
            ["Discovery:Serial"] = "DC100-0042",
            ["Discovery:Model"] = "headless",
            ["Discovery:LinkedUnitRole"] = "SATELLITE",
            ["Discovery:MainUnitUuid"] = "0a1b2c3d-0000-4000-8000-000000000001",
            ["HostConfig:DeviceNickname"] = "Stage rack",
            ["HostConfig:ShowName"] = "Winter gala",
        });

        var status = await StatusAsync(app);

        Assert.Equal(("6f1c2d3e-4b5a-4c6d-8e7f-9a0b1c2d3e4f", "Stage rack", "DC100-0042", "headless", "Winter gala"),
            (status.Uuid, status.Name, status.Serial, status.Model, status.ShowName));
        Assert.Equal(("SATELLITE", "0a1b2c3d-0000-4000-8000-000000000001"), (status.LinkedUnitRole, status.MainUnitUuid));
        // HostName is the DNS host name even when a nickname is set.
        Assert.Equal(Dns.GetHostName(), status.HostName);
        // The version must have exactly three numeric parts.
        Assert.Matches(@"^\d+\.\d+\.\d+$", status.Version);
        Assert.True(status.SysMemoryTotalMB > 0 && status.SysMemoryUsageMB > 0 && status.AppMemoryUsageMB > 0);
        // Used is what the drive does not hold free; the blocks kept for root are free, though not available.
        var drive = new DriveInfo(app.DataFolder);
        Assert.Equal((int)(drive.TotalSize / (1024 * 1024)), status.StorageTotalMB);
        var usedMB = (drive.TotalSize - drive.TotalFreeSpace) / (1024 * 1024);
        Assert.InRange(status.StorageUsageMB!.Value, usedMB - 256, usedMB + 256);
        Assert.True(status.SysUpTimeH >= 0 && status.SysCpuUsage is >= 0 and <= 100);
        // An idle app reports the recorder as IDLE with no player active, and OutputMute stays
        // null when it is not configured.
        Assert.Equal(("IDLE", false), (status.Recorder, status.PlayerActive));
        Assert.Null(status.OutputMute);
    }

    [Fact]
    public async Task Without_uuid_or_nickname_the_unit_gets_a_run_uuid_and_its_host_name()
    {
        using var app = new TestApp(new() { ["OutputConfig:OutputMute"] = "true" });

        var status = await StatusAsync(app);

        // Without Discovery:Uuid, a non-empty UUID is generated.
        Assert.True(Guid.TryParse(status.Uuid, out var uuid) && uuid != Guid.Empty);
        Assert.Equal(Dns.GetHostName(), status.Name);
        // OutputConfig:OutputMute on its own sets the mute flag.
        Assert.True(status.OutputMute);
    }

    [Fact]
    public async Task The_player_fields_come_from_the_latest_item_with_its_position_only_when_it_has_a_length()
    {
        using var app = new TestApp();
        // The live status object is changed directly, so the next build sees the change.
        var status = app.Get<PortOperationManager>().OperationStatus.Value;
        var builder = app.Get<DeviceStatusBuilder>();

        status.StartPlaying(PlayingDataTypes.Cue, 1, "C1", "Opening", 90_000, true, false, false, "");
        // The delay makes the cue's elapsed time at least 20 ms, which the position range relies
        // on.
        await Task.Delay(20);
        status.StartPlaying(PlayingDataTypes.Fixture, 2, "F2", "Wash", null, true, false, false, "");
        var timed = await builder.BuildAsync();
        // The fixture started later, yet the player fields stay with the cue, and its 90 000 ms
        // length shows as 90.0 seconds.
        Assert.Equal(("C1", "Opening", true, 90.0), (timed.PlayerCode, timed.PlayerName, timed.PlayerActive, timed.PlayerDurationS));
        Assert.InRange(timed.PlayerPositionS!.Value, 0.02, 30);

        // A show with no length is now the newest item and gives no duration or position.
        status.StartPlaying(PlayingDataTypes.Show, 3, "S3", "Loop", null, false, true, false, "");
        var open = await builder.BuildAsync();
        Assert.Equal(("S3", null, null), (open.PlayerCode, open.PlayerDurationS, open.PlayerPositionS));
    }
}
