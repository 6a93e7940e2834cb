using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// The rule that keeps an unverified address from outliving the runtime.
    /// </summary>
    public static class VerifiedMainUnitAddress
    {
        /// <summary>
        /// The setting key CfgDevice keeps it in.
        /// </summary>
        public const string PropertyName = "MainUnitAddress";

        /// <summary>
        /// True when the address on file has not been confirmed as working.
        /// </summary>
        /// <param name="inMemory">What the module would dial on its next run.</param>
        /// <param name="verified">What the last run actually connected through.</param>
        public static bool IsUnverified(string inMemory, string verified)
            => !string.IsNullOrEmpty(inMemory) && !string.Equals(inMemory, verified, System.StringComparison.Ordinal);

        /// <summary>
        /// The settings file to write, unchanged when there is nothing unverified in it.
        /// </summary>
        /// <param name="json">The file read from disk, floats and all.</param>
        /// <param name="inMemory">What the module holds.</param>
        /// <param name="verified">What the last run actually connected through.</param>
        public static string ForFile(string json, string inMemory, string verified)
        {
            // Returning the input text untouched keeps floats and formatting exactly as read. An
            // empty in-memory address is never unverified.
            if (!IsUnverified(inMemory, verified)) return json;

            JObject config = JObject.Parse(json);
            // The unverified address is replaced by the last verified one, or by JSON null when
            // nothing connected. All other keys are kept.
            config[PropertyName] = string.IsNullOrEmpty(verified) ? JValue.CreateNull() : new JValue(verified);
            return config.ToString(Formatting.Indented);
        }
    }
}
