using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Events;

namespace JalneTec.RalriTia.Extensions;

/// <summary>
/// Redacts <c>access_token=…</c> query parameters from every log event
/// before it reaches a sink. Add it to any <see cref="Serilog.LoggerConfiguration"/>
/// via <c>.Enrich.With&lt;SecretQueryRedactionEnricher&gt;()</c>.
/// </summary>
public sealed partial class SecretQueryRedactionEnricher : ILogEventEnricher
{
    public const string Redacted = "REDACTED";

    /// <summary>
    /// Enricher property-bag variant of the query-param-value match.
    /// </summary>
    /// <remarks>
    /// Match boundary: <c>&amp;</c>, <c>#</c>, <c>;</c>, whitespace, double/single quote, or end of string.
    /// JWT signature segments may contain base64url padding <c>=</c> (e.g. <c>BIT9wiwBIYM=</c>),
    /// so the lookbehind is anchored on the <c>access_token</c> key name — never lazy and never
    /// bounded by <c>=</c>. The <c>access_token</c> key name is preserved so the operator still
    /// sees that a credential was assigned.
    /// </remarks>
    [GeneratedRegex(@"(?<=(?:^|[?&;])access_token=)[^&#;\s""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TokenValueRegex();

    /// <summary>
    /// This is a cheap case-insensitive prefilter. It must name the same key as the regex, or
    /// tokens would skip redaction.
    /// </summary>
    private const string Marker = "access_token=";

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // The list is created only on the first change, so events without tokens allocate nothing.
        List<LogEventProperty>? mutated = null;

        foreach (var (name, value) in logEvent.Properties)
        {
            var replacement = Redact(value);
            if (replacement is null)
                continue;

            (mutated ??= []).Add(new LogEventProperty(name, replacement));
        }

        // Changes are applied after the loop because updating logEvent.Properties while
        // enumerating it would break the enumeration.
        if (mutated is null)
            return;

        foreach (var property in mutated)
            logEvent.AddOrUpdateProperty(property);
    }

    /// <summary>
    /// Redacts all query-param values of <see cref="Marker"/> in a text.
    /// No <see cref="TokenValueRegex"/> scan if the literal marker is absent.
    /// </summary>
    public static string RedactText(string text)
    {
        // Example: "?a=1&Access_Token=abc.def==&b=2" becomes "?a=1&Access_Token=REDACTED&b=2".
        if (!text.Contains(Marker, StringComparison.OrdinalIgnoreCase))
            return text;

        return TokenValueRegex().Replace(text, Redacted);
    }

    /// <summary>
    /// Recursively redacts a <see cref="LogEventPropertyValue"/>, returning a
    /// <c>null</c> sentinel when the value is unchanged (lets <see cref="Enrich"/>
    /// avoid an unnecessary <c>AddOrUpdateProperty</c> call).
    /// </summary>
    private static LogEventPropertyValue? Redact(LogEventPropertyValue value)
    {
        switch (value)
        {
            case ScalarValue { Value: string text }:
            {
                var redacted = RedactText(text);
                // Regex.Replace returns the same instance when nothing matched, so reference
                // equality signals "unchanged". Text where the marker is not preceded by ?, & or ;
                // or the start of the string also ends here.
                return ReferenceEquals(redacted, text) ? null : new ScalarValue(redacted);
            }
            case SequenceValue sequence:
            {
                var mutated = RedactAll(sequence.Elements);
                return mutated is null ? null : new SequenceValue(mutated);
            }
            // The type tag is kept so the rendered structure keeps its type name.
            case StructureValue { Properties: var properties, TypeTag: var tag }:
            {
                LogEventProperty[]? mutated = null;
                for (var i = 0; i < properties.Count; i++)
                {
                    var nested = Redact(properties[i].Value);
                    if (nested is null)
                        continue;

                    (mutated ??= [.. properties])[i] = new LogEventProperty(properties[i].Name, nested);
                }
                return mutated is null ? null : new StructureValue(mutated, tag);
            }
            // Keys are not redacted. The copy is built in every case and discarded when nothing
            // changed.
            case DictionaryValue { Elements: var elements }:
            {
                var changed = false;
                var mutated = new List<KeyValuePair<ScalarValue, LogEventPropertyValue>>(elements.Count);
                foreach (var (key, element) in elements)
                {
                    var nested = Redact(element);
                    changed |= nested is not null;
                    mutated.Add(new KeyValuePair<ScalarValue, LogEventPropertyValue>(key, nested ?? element));
                }
                return changed ? new DictionaryValue(mutated) : null;
            }
            // Non-string scalars and other values are reported as unchanged.
            default:
                return null;
        }
    }

    private static LogEventPropertyValue[]? RedactAll(IReadOnlyList<LogEventPropertyValue> values)
    {
        LogEventPropertyValue[]? mutated = null;
        for (var i = 0; i < values.Count; i++)
        {
            var nested = Redact(values[i]);
            if (nested is null)
                continue;

            (mutated ??= [.. values])[i] = nested;
        }
        return mutated;
    }
}
