/*
 * Sets up Serilog to destructure objects through Destructurama attributes and then through a JSON
 * policy. That policy serializes any value with Newtonsoft and rebuilds the JSON tree as Serilog
 * structure, sequence and scalar values with no type tags. Enums are written as names shaped by
 * Common.UpperCaseNamingStrategy.
 */
using Destructurama;
using Destructurama.Attributed;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace JalneTec.RalriTia.Extensions;

public static class LoggingDestructuring
{
    public static LoggerConfiguration UseJalneTecDestructuring(this LoggerConfiguration logConfig)
    {
        // Serilog tries destructuring policies in the order they are registered.
        // NoTypeDestructuringPolicy always returns true, so any value the attribute policy passes
        // on ends up in the JSON policy.
        return logConfig.Destructure.UsingAttributes()
            .Destructure.With<NoTypeDestructuringPolicy>();
    }
}

public class NoTypeDestructuringPolicy : IDestructuringPolicy
{
    private static readonly JsonSerializerSettings SerializerSettings = new()
    {
        TypeNameHandling = TypeNameHandling.None,
        Converters      = [new Newtonsoft.Json.Converters.StringEnumConverter(new Common.UpperCaseNamingStrategy(), true)]
    };

    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory,
        out LogEventPropertyValue result)
    {
        // Handle null values
        if (value == null)
        {
            result = new ScalarValue(null);
            return true;
        }

        // Serializing and then parsing turns the value into a plain JSON tree. For example, an
        // object with A=1 and B=[2,3] becomes a structure whose A is scalar 1 and whose B is a
        // sequence of 2 and 3.
        var json  = JsonConvert.SerializeObject(value, SerializerSettings);
        var token = Newtonsoft.Json.Linq.JToken.Parse(json);
        result = ConvertJTokenToLogEventPropertyValue(token, propertyValueFactory);
        return true;
    }

    private static LogEventPropertyValue ConvertJTokenToLogEventPropertyValue(Newtonsoft.Json.Linq.JToken token, ILogEventPropertyValueFactory propertyValueFactory)
    {
        // If the token is an object, destructure it into a StructureValue
        if (token is Newtonsoft.Json.Linq.JObject obj)
        {
            // Recursion is depth-first. Property names come from the JSON text, so they follow
            // whatever the serializer wrote.
            var properties = obj.Properties().Select(p => new LogEventProperty(p.Name, ConvertJTokenToLogEventPropertyValue(p.Value, propertyValueFactory))).ToList();
            return new StructureValue(properties);
        }
        // If the token is an array, destructure it into a SequenceValue
        if (token is Newtonsoft.Json.Linq.JArray array)
        {
            var sequenceValue = array.Select(v => ConvertJTokenToLogEventPropertyValue(v, propertyValueFactory)).ToList();
            return new SequenceValue(sequenceValue);
        }
        // If the token is a value, return a ScalarValue
        if (token is Newtonsoft.Json.Linq.JValue value)
        {
            // JValue covers strings, numbers, booleans and JSON null. A JSON null gives a
            // ScalarValue holding null.
            return new ScalarValue(value.Value);
        }
        // Fallback for unexpected tokens
        return new ScalarValue(null);
    }
}
