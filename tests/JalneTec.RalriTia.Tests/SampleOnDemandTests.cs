/*
 * Tests the SampleOnDemand operator. The first value starts an interval, the latest value is
 * emitted once when that interval ends, and a value after a quiet spell starts a new interval.
 * Completion waits for a pending interval and does not overlap a running delivery.
 */
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using JalneTec.RalriTia.Extensions;

namespace JalneTec.RalriTia.Tests;

public class SampleOnDemandTests
{
    [Fact]
    public void The_latest_value_is_emitted_once_an_interval_after_the_first()
    {
        // A historical scheduler moves time only on AdvanceBy, so emission times are exact.
        var scheduler = new HistoricalScheduler();
        var source = new Subject<int>();
        var seen = new List<(double At, int Value)>();
        var completedAt = -1d;
        using var _ = source.SampleOnDemand(TimeSpan.FromSeconds(1), scheduler)
            .Subscribe(x => seen.Add((scheduler.Now.ToUnixTimeMilliseconds() / 1000d, x)), () => completedAt = scheduler.Now.ToUnixTimeMilliseconds() / 1000d);
        var start = scheduler.Now.ToUnixTimeMilliseconds() / 1000d;

        // Value 1 at 0 s opens an interval; 2 at 0.3 s and 3 at 0.8 s replace it, so 3 is emitted
        // at 1 s. Value 4 at 5.8 s opens a new interval that ends at 6.8 s.
        source.OnNext(1);
        scheduler.AdvanceBy(TimeSpan.FromSeconds(0.3));
        source.OnNext(2);
        scheduler.AdvanceBy(TimeSpan.FromSeconds(0.5));
        source.OnNext(3);
        scheduler.AdvanceBy(TimeSpan.FromSeconds(5));
        source.OnNext(4);
        // Completion arrives while 4 is pending, so it is held until that value is out.
        source.OnCompleted();
        Assert.Equal(-1d, completedAt);
        scheduler.AdvanceBy(TimeSpan.FromSeconds(1));

        Assert.Equal([(start + 1, 3), (start + 6.8, 4)], seen);
        Assert.Equal(start + 6.8, completedAt);
    }

    [Fact]
    public void Completion_during_a_delivery_waits_for_it_and_comes_once()
    {
        var source = new Subject<int>();
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var done = new ManualResetEventSlim();
        var completions = 0;
        var completedDuringDelivery = false;
        var delivering = false;
        // Uses a real scheduler with a 10 ms interval; the observer blocks on release to hold a
        // delivery open.
        using var _ = source.SampleOnDemand(TimeSpan.FromMilliseconds(10), DefaultScheduler.Instance)
            .Subscribe(
                x => { delivering = true; entered.Set(); release.Wait(); delivering = false; },
                () => { completedDuringDelivery |= delivering; Interlocked.Increment(ref completions); done.Set(); });

        source.OnNext(1);
        Assert.True(entered.Wait(TimeSpan.FromSeconds(5)));
        // Completes the source while the delivery is still blocked.
        source.OnCompleted();
        release.Set();
        Assert.True(done.Wait(TimeSpan.FromSeconds(5)));
        // The short pause gives any second completion time to arrive before the count is checked.
        Thread.Sleep(100);

        Assert.False(completedDuringDelivery);
        Assert.Equal(1, completions);
    }
}
