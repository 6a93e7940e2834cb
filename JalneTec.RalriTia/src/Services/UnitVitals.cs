using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// One unit vital an operator may watch: a catalog entry, a <see cref="WebModel.UnitMonitorStatusModel"/> field.
    /// </summary>
    /// <param name="Selector">Stored SystemState selector.</param>
    /// <param name="Label">Alarm log text.</param>
    /// <param name="Unit">Unit suffix for log and dashboard text.</param>
    /// <param name="LowIsBad">The magnitude is a reserve that empties, not a load that climbs.</param>
    /// <param name="Read">Current magnitude, null when the unit reports nothing.</param>
    public sealed record UnitVital(string Selector, string Label, string Unit, bool LowIsBad, Func<WebModel.UnitMonitorStatusModel, double?> Read);

    /// <summary>
    /// The limit a Vital SystemState row holds, maximum form or minimum form.
    /// </summary>
    /// <param name="Limit">Threshold in the units magnitude.</param>
    /// <param name="ForSeconds">How long past the limit before alarming.</param>
    public sealed record UnitVitalLimit(double Limit, int ForSeconds);

    /// <summary>
    /// Catalogue of unit vitals and the stored forms of their limits and baselines. SystemState
    /// rows hold the selector strings, so if a constant is renamed, existing rows fall through Find
    /// to "invalid selector".
    /// </summary>
    public static class UnitVitals
    {
        public const string CpuTemperature = "cputemp";

        public const string ModuleTemperature = "boardtemp";

        public const string CpuUsage = "cpu";

        public const string MemoryUsed = "memory";

        public const string StorageFree = "storagefree";

        /// <summary>
        /// Longest hold past a limit, one day.
        /// </summary>
        public const int MaxForSeconds = 86400;

        /// <summary>
        /// The catalog. Selector and unit are the compatibility interface.
        /// </summary>
        public static readonly IReadOnlyList<UnitVital> All = new[]
        {
            new UnitVital(CpuTemperature, "CPU temperature", " °C", false, s => s.CpuTemperatureC),
            new UnitVital(ModuleTemperature, "Module temperature", " °C", false, s => s.BoardTemperatureC),
            new UnitVital(CpuUsage, "CPU usage", "%", false, s => s.SysCpuUsage),
            new UnitVital(MemoryUsed, "Memory used", "%", false, s => Percent(s.SysMemoryUsageMB, s.SysMemoryTotalMB)),
            new UnitVital(StorageFree, "Free storage", " GB", true, s => FreeGB(s.StorageUsageMB, s.StorageTotalMB)),
        };

        /// <summary>
        /// The catalog entry for a selector.
        /// </summary>
        public static UnitVital Find(string selector)
            => All.FirstOrDefault(x => string.Equals(x.Selector, selector, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null when either count is missing or the total is zero or negative, so this never
        /// divides by zero. Example: 1536 of 4096 MB gives 37.5.
        /// </summary>
        private static double? Percent(int? used, int? total)
            => used is null || total is not (> 0) ? null : Math.Round(used.Value * 100.0 / total.Value, 1);

        /// <summary>
        /// If used is above total, the result is clamped to 0 rather than going negative. Example:
        /// 10240 MB total with 4096 used gives 6144 / 1024 = 6.0.
        /// </summary>
        private static double? FreeGB(int? usedMB, int? totalMB)
            => usedMB is null || totalMB is not (> 0) ? null : Math.Round(Math.Max(0, totalMB.Value - usedMB.Value) / 1024.0, 1);

        /// <summary>
        /// Stored Expected column, null when there is no value or the value is not a number.
        /// </summary>
        /// <param name="vital">Catalog entry the limit applies to.</param>
        /// <param name="minValue">Minimum form number, used when <see cref="UnitVital.LowIsBad"/>.</param>
        /// <param name="maxValue">Maximum form number.</param>
        /// <param name="forSeconds">Hold before alarming.</param>
        public static string BuildExpected(UnitVital vital, double? minValue, double? maxValue, int? forSeconds)
        {
            // Only the side that matters for this vital is stored, and the other argument is
            // ignored.
            double? value = vital.LowIsBad ? minValue : maxValue;
            // A NaN limit would never compare as past, so it is stored as no limit at all.
            if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return null;
            // A missing or negative hold becomes 0, which alarms at once. A hold longer than a day
            // is capped at MaxForSeconds.
            int seconds = Math.Clamp(forSeconds ?? 0, 0, MaxForSeconds);
            // ParseExpected looks up this key name (min or max), so both ends must pick it by
            // LowIsBad.
            return vital.LowIsBad
                ? Newtonsoft.Json.JsonConvert.SerializeObject(new { min = value.Value, forSeconds = seconds })
                : Newtonsoft.Json.JsonConvert.SerializeObject(new { max = value.Value, forSeconds = seconds });
        }

        /// <summary>
        /// The limit a stored Expected value holds for this vital, null when there is none.
        /// </summary>
        public static UnitVitalLimit ParseExpected(UnitVital vital, string expectedJson)
        {
            if (string.IsNullOrEmpty(expectedJson)) return null;
            try
            {
                var obj = Newtonsoft.Json.Linq.JObject.Parse(expectedJson);
                // A row stored in the other form, such as max on a LowIsBad vital, reads as null
                // here, which means no limit.
                double? value = obj[vital.LowIsBad ? "min" : "max"]?.Value<double?>();
                if (value is null) return null;
                // The hold is clamped again on read, so a row edited by hand still stays within
                // zero to one day.
                double seconds = obj["forSeconds"]?.Value<double?>() ?? 0;
                return new UnitVitalLimit(value.Value, (int)Math.Clamp(Math.Round(seconds), 0, MaxForSeconds));
            }
            catch (Exception e) when (e is Newtonsoft.Json.JsonException or FormatException or InvalidCastException)
            {
                // Malformed JSON or a non-numeric value counts as no limit instead of throwing out
                // of the check.
                return null;
            }
        }

        /// <summary>
        /// Stored Test column for a baseline, null when the vital reports nothing now.
        /// </summary>
        /// <param name="selector">Catalog selector.</param>
        /// <param name="model">Unit details.</param>
        public static string Capture(string selector, WebModel.DeviceDetailsModel model)
        {
            UnitVital vital = Find(selector);
            // An unknown selector or a unit with no status gives null, so no baseline is stored.
            double? value = vital is null || model.UnitStatus is null ? null : vital.Read(model.UnitStatus);
            return value is null
                ? null
                : Newtonsoft.Json.JsonConvert.SerializeObject(new { value = value.Value });
        }

        /// <summary>
        /// Evaluates the unit vital, <see cref="BusinessObject.MonitoredAttributeStatuses.CheckMissing"/> read when it reports nothing.
        /// </summary>
        public static (BusinessObject.MonitoredAttributeStatuses Status, string Diff) Evaluate(string selector, string expectedJson, WebModel.DeviceDetailsModel model)
        {
            // The order of these checks decides the Diff text: an unknown selector wins over a
            // missing reading, and a missing reading wins over a missing limit.
            UnitVital vital = Find(selector);
            if (vital is null) return (BusinessObject.MonitoredAttributeStatuses.CheckMissing, "invalid selector");

            double? value = model.UnitStatus is null ? null : vital.Read(model.UnitStatus);
            if (value is null) return (BusinessObject.MonitoredAttributeStatuses.CheckMissing, "the unit does not report this");

            UnitVitalLimit limit = ParseExpected(vital, expectedJson);
            if (limit is null) return (BusinessObject.MonitoredAttributeStatuses.CheckMissing, "no limit configured");

            // The comparison is strict, so a value equal to the limit is Good. Example: with max
            // 80, a reading of 80.0 is Good and 80.1 fails.
            bool past = vital.LowIsBad ? value.Value < limit.Limit : value.Value > limit.Limit;
            return past
                ? (BusinessObject.MonitoredAttributeStatuses.CheckFail, Describe(vital, value.Value, limit.Limit))
                : (BusinessObject.MonitoredAttributeStatuses.Good, null);
        }

        /// <summary>
        /// Defect value saying which side of the limit the unit is on.
        /// </summary>
        public static string Describe(UnitVital vital, double value, double limit)
            => $"{vital.Label} {Number(value)}{vital.Unit} is {(vital.LowIsBad ? "below" : "above")} {Number(limit)}{vital.Unit}";

        /// <summary>
        /// Invariant culture keeps a dot decimal in the Diff text whatever the locale. With "0.#",
        /// 6.0 prints as 6 and 37.46 as 37.5.
        /// </summary>
        private static string Number(double value)
            => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Elapsed time in an alarm word.
        /// </summary>
        public static string Duration(TimeSpan time)
        {
            // A negative span shows as 0 s. From one minute up, seconds are dropped: 125 s reads
            // "2 min", 3720 s reads "1 h 2 min", and 7200 s reads "2 h".
            int total = (int)Math.Max(0, Math.Round(time.TotalSeconds));
            if (total < 60) return $"{total} s";
            int minutes = total / 60;
            if (minutes < 60) return $"{minutes} min";
            return minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
        }
    }
}
