using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Models;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services.LinkedUnits;

/// <summary>What the main unit tells a satellite first.</summary>
public sealed class LinkedUnitHello
{
    public string? AppVersion { get; set; }
    public string? DataModelHash { get; set; }
    public bool HasOutput { get; set; }
    public bool HasLightingLicense { get; set; }
    public Guid? MainUnitUuid { get; set; }
    public string? MainUnitName { get; set; }
}

/// <summary>A digital output pin of the satellite and whether it is on.</summary>
public sealed class LinkedUnitDigitalOutput
{
    public int Port { get; set; }
    public bool On { get; set; }
}

/// <summary>The fixtures' current DMX values, by fixture instance.</summary>
public sealed class LinkedUnitFixtureControlStatus
{
    public Dictionary<int, byte[]> Values { get; set; } = [];

    public static LinkedUnitFixtureControlStatus From(IEnumerable<(FixtureInstance Instance, FixtureControlData Data)> fixtures) =>
        new() { Values = fixtures.ToDictionary(x => x.Instance.FixtureInstanceId, x => x.Data.Values.ToArray()) };
}

/// <summary>The control values' statuses; Full when they are the whole set rather than a change.</summary>
public sealed class LinkedUnitControlValueStatuses
{
    public bool Full { get; set; }
    public List<ControlValueStatus> Statuses { get; set; } = [];

    public static LinkedUnitControlValueStatuses From(IEnumerable<ControlValueStatus> statuses, bool full) =>
        new() { Full = full, Statuses = statuses.ToList() };
}

/// <summary>The JSON the Linked Unit channel carries.</summary>
public static class LinkedUnitWire
{
    public static string Serialize(object value) => JsonConvert.SerializeObject(value);

    /// <summary>Null for null or malformed JSON.</summary>
    public static T? Deserialize<T>(string? json) where T : class
    {
        if (json is null)
            return null;

        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
