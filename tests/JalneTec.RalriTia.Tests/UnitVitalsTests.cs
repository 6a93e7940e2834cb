/*
 * Tests UnitVitals, which turns a vital selector and a stored JSON limit into a status and message
 * for a unit's reported figures. It also tests UnitVitalHold, which keeps a failing vital good
 * until it has failed for its hold time. The shared Unit reports 1536 of 4096 MB memory, 4096 of
 * 10240 MB storage and 80 °C CPU.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.WebModel;

namespace JalneTec.RalriTia.Tests;

public class UnitVitalsTests
{
    private static readonly DeviceDetailsModel Unit = new()
    {
        UnitStatus = new UnitMonitorStatusModel { SysMemoryUsageMB = 1536, SysMemoryTotalMB = 4096, StorageUsageMB = 4096, StorageTotalMB = 10240, CpuTemperatureC = 80 },
    };

    [Fact]
    public void A_vital_past_its_stored_limit_fails_naming_the_side()
    {
        var memory = UnitVitals.Find("MEMORY");
        var storage = UnitVitals.Find(UnitVitals.StorageFree);

        // Memory takes only a maximum, so the 99 is dropped, and a 100 000 s hold is capped at 86
        // 400 s.
        Assert.Equal("{\"max\":30.0,\"forSeconds\":86400}", UnitVitals.BuildExpected(memory, 99, 30, 100_000));
        // 1536 / 4096 = 37.5 %, which is above 30.
        Assert.Equal((MonitoredAttributeStatuses.CheckFail, "Memory used 37.5% is above 30%"),
            UnitVitals.Evaluate("memory", UnitVitals.BuildExpected(memory, null, 30, null), Unit));
        // Free storage is 10240 − 4096 = 6144 MB, shown as 6 GB, which is below the 10 GB minimum.
        Assert.Equal((MonitoredAttributeStatuses.CheckFail, "Free storage 6 GB is below 10 GB"),
            UnitVitals.Evaluate("storagefree", UnitVitals.BuildExpected(storage, 10, null, -5), Unit));
        // 80 equals the maximum, so the limit is not passed.
        Assert.Equal((MonitoredAttributeStatuses.Good, null), UnitVitals.Evaluate("cputemp", "{\"max\":80,\"forSeconds\":0}", Unit));
        // A negative hold is read back as 0.
        Assert.Equal(new UnitVitalLimit(10, 0), UnitVitals.ParseExpected(storage, "{\"min\":10,\"forSeconds\":-4}"));
        // A NaN limit builds no JSON.
        Assert.Null(UnitVitals.BuildExpected(memory, null, double.NaN, 10));
        // Capture stores the current figure as JSON.
        Assert.Equal("{\"value\":37.5}", UnitVitals.Capture("memory", Unit));
    }

    /// <summary>
    /// Each case stops before any comparison: an unknown selector, a vital Unit does not report, a
    /// side the vital does not use, unreadable JSON or a non-number.
    /// </summary>
    [Theory]
    [InlineData("nope", "{\"max\":1}", "invalid selector")]
    [InlineData("boardtemp", "{\"max\":1}", "the unit does not report this")]
    [InlineData("memory", "{\"min\":1}", "no limit configured")]
    [InlineData("memory", "{max:", "no limit configured")]
    [InlineData("memory", "{\"max\":\"high\"}", "no limit configured")]
    public void A_vital_that_cannot_be_judged_is_missing_with_the_reason(string selector, string expected, string reason)
    {
        Assert.Equal((MonitoredAttributeStatuses.CheckMissing, reason), UnitVitals.Evaluate(selector, expected, Unit));
    }

    [Fact]
    public void The_hold_keeps_a_failing_vital_good_until_it_has_been_past_long_enough()
    {
        var hold = new UnitVitalHold();
        var start = DateTimeOffset.UnixEpoch;
        var fail = (MonitoredAttributeStatuses.CheckFail, "CPU usage 95% is above 90%");

        // With a 300 s hold, the failure reads as good with the elapsed time until 5 minutes have
        // passed.
        Assert.Equal((MonitoredAttributeStatuses.Good, "CPU usage 95% is above 90% for 0 s (alarm after 5 min)"), hold.Apply(1, fail, 300, start));
        // 125 s is shown as 2 min, with the seconds dropped.
        Assert.Equal((MonitoredAttributeStatuses.Good, "CPU usage 95% is above 90% for 2 min (alarm after 5 min)"), hold.Apply(1, fail, 300, start.AddSeconds(125)));
        // 3720 s is past the hold, so the failure shows with a duration of 1 h 2 min.
        Assert.Equal((MonitoredAttributeStatuses.CheckFail, "CPU usage 95% is above 90% for 1 h 2 min"), hold.Apply(1, fail, 300, start.AddSeconds(3720)));
        // A zero hold passes the failure through at once, and vital 2 keeps its own timer.
        Assert.Equal(fail, hold.Apply(2, fail, 0, start));

        // Any other status resets the timer, so the next failure starts a fresh hold.
        hold.Apply(1, (MonitoredAttributeStatuses.CheckMissing, "gap"), 300, start.AddSeconds(3721));
        Assert.Equal(MonitoredAttributeStatuses.Good, hold.Apply(1, fail, 300, start.AddSeconds(3722)).Item1);
        // Keep drops vitals that are not in the set, so vital 1 starts over even at 9000 s.
        hold.Keep(new HashSet<int>());
        Assert.Equal(MonitoredAttributeStatuses.Good, hold.Apply(1, fail, 300, start.AddSeconds(9000)).Item1);
    }
}
