namespace JalneTec.RalriTia.BusinessObject;

/// <summary>A fixture as patched: its name, universe and DMX start address.</summary>
public class FixtureInstance
{
    public int FixtureInstanceId { get; set; }
    public string? Name { get; set; }
    public int Universe { get; set; }
    public int Address { get; set; }
}

/// <summary>A fixture's personality and its current DMX values, one a channel.</summary>
public class FixtureControlData
{
    public FixturePersonality Personality { get; set; } = new();
    public byte[] Values { get; set; } = [];
}

/// <summary>The fixture's channels, and the functions built from them.</summary>
public class FixturePersonality
{
    public List<string> Channels { get; set; } = [];

    public List<FixtureFunction> Functions { get; } = [];

    /// <summary>One function a channel, built once.</summary>
    public void PopulateFunctions()
    {
        lock (Functions)
        {
            if (Functions.Count == 0)
                Functions.AddRange(Channels.Select((name, channel) => new FixtureFunction { Name = name, Channel = channel }));
        }
    }
}

public class FixtureFunction
{
    public string? Name { get; set; }

    /// <summary>The channel's offset from the fixture's start address.</summary>
    public int Channel { get; set; }
}
