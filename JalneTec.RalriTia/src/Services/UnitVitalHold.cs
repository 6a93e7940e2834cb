using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// When each watched vital first stepped past its limit, the clock its ForSeconds holds against.
    /// </summary>
    public sealed class UnitVitalHold
    {
        /// <summary>
        /// Keyed by SystemState attribute id. The value is the now passed to the first failing
        /// Apply in the current unbroken run of failures.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTimeOffset> pastSince = new();

        /// <summary>
        /// Applies the hold to a reading.
        /// </summary>
        /// <param name="attributeId">SystemState row the limit was read from.</param>
        /// <param name="reading">The reading being held.</param>
        /// <param name="forSeconds">ForSeconds the limit was parsed with, zero trips at once.</param>
        /// <param name="now">The check's own clock, so the carrier's history agrees with the checks.</param>
        public (MonitoredAttributeStatuses Status, string Diff) Apply(int attributeId, (MonitoredAttributeStatuses Status, string Diff) reading, int forSeconds, DateTimeOffset now)
        {
            // Any reading that is not a fail, CheckMissing included, restarts the clock, so a gap
            // in reporting resets the hold.
            if (reading.Status != MonitoredAttributeStatuses.CheckFail)
            {
                pastSince.TryRemove(attributeId, out _);
                return reading;
            }

            // GetOrAdd keeps the first failure time across calls, and only a non-fail reading
            // clears it.
            DateTimeOffset since = pastSince.GetOrAdd(attributeId, now);
            TimeSpan elapsed = now - since;
            TimeSpan holds = TimeSpan.FromSeconds(forSeconds);
            // While held, the status is Good but Diff still says how long the vital has been past.
            // Example: with forSeconds 300 and a failure 120 s ago, the Diff reads "... for 2 min
            // (alarm after 5 min)".
            return elapsed >= holds
                ? (MonitoredAttributeStatuses.CheckFail, forSeconds > 0 ? reading.Diff + " for " + UnitVitals.Duration(elapsed) : reading.Diff)
                : (MonitoredAttributeStatuses.Good, $"{reading.Diff} for {UnitVitals.Duration(elapsed)} (alarm after {UnitVitals.Duration(holds)})");
        }

        /// <summary>
        /// Forgets attributes that are not watched any more.
        /// </summary>
        public void Keep(IReadOnlySet<int> attributeIds)
        {
            // A watched id that drops out and later returns starts its hold afresh.
            foreach (int id in pastSince.Keys.Where(id => !attributeIds.Contains(id)).ToList())
                pastSince.TryRemove(id, out _);
        }

        /// <summary>
        /// Forgets every clock, on load and on unload.
        /// </summary>
        public void Clear() => pastSince.Clear();
    }
}
