/*
 * Throttles an observable on demand. The first value after a quiet spell arms a one-shot timer,
 * later values only replace the pending one, and when the timer fires the newest value is emitted
 * and the timer disarms. No timer runs while no values arrive. Flags shared under one lock let the
 * source callbacks and the timer agree, so completion waits until a pending value has been
 * delivered.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace JalneTec.RalriTia.Extensions;

public static class SampleOnDemandExtensions
{
    public static IObservable<T> SampleOnDemand<T>(
        this IObservable<T> source,
        TimeSpan interval,
        IScheduler? scheduler = null)
    {
        // With no scheduler given, timers run on DefaultScheduler, so emissions may arrive on a
        // thread other than the source's.
        scheduler ??= DefaultScheduler.Instance;

        return Observable.Create<T>(observer =>
        {
            var gate         = new object();
            // Holds only the newest timer. Disposing it cancels the pending timer, and anything
            // assigned after that is disposed at once.
            var pendingTimer = new SerialDisposable();
            var hasValue     = false;
            var armed        = false;
            var completed    = false;
            var emitting     = false;
            T? latest        = default;

            var subscription = source.Subscribe(
                value =>
                {
                    lock (gate)
                    {
                        latest   = value;
                        hasValue = true;

                        // Example with a 1s interval: values at 0s, 0.3s and 0.8s arm a single
                        // timer at 0s, and at 1s only the 0.8s value is emitted.
                        if (armed)
                            return; // already waiting

                        // Setting armed inside the lock, before scheduling, means any value
                        // arriving concurrently sees armed and does not start a second timer.
                        armed = true;
                    }

                    // Schedule a single emission after the interval
                    pendingTimer.Disposable = scheduler.Schedule(interval,
                        () =>
                        {
                            T emitted;
                            lock (gate)
                            {
                                armed = false;
                                // The error path may already have cleared hasValue, and then
                                // nothing is emitted.
                                if (!hasValue)
                                    return;

                                emitted  = latest!;
                                hasValue = false;
                                latest   = default;
                                // Setting emitting before leaving the lock makes an OnCompleted
                                // that arrives during OnNext leave completion to this callback, so
                                // completion never overtakes the value.
                                emitting = true;
                            }

                            // OnNext runs outside the lock so a slow observer does not block the
                            // source callbacks.
                            observer.OnNext(emitted);

                            bool finish;
                            lock (gate)
                            {
                                emitting = false;
                                // Completes only if the source has finished and no newer value
                                // came during OnNext. A newer value has already armed another
                                // timer, and that timer will complete instead.
                                finish   = completed && !hasValue;
                            }

                            if (finish)
                                observer.OnCompleted();
                        });
                },
                ex =>
                {
                    lock (gate)
                        hasValue = false;

                    // Cancels any pending timer so no value follows the error.
                    pendingTimer.Dispose();
                    observer.OnError(ex);
                },
                () =>
                {
                    lock (gate)
                    {
                        completed = true;
                        // If a timer is pending or its value is being delivered, completion waits
                        // for it so that the last value is still emitted first.
                        if (!armed && !emitting)
                        {
                            observer.OnCompleted();
                            return;
                        }
                    }

                    // if armed or emitting, completion gets delayed until the timer's delivery ends
                });

            // Combine: upstream subscription + pending timer disposal
            return new CompositeDisposable(subscription, pendingTimer);
        });
    }
}
