/*
 * Web models for the visualizer. A view holds fixture placements and drawn objects at X and Y
 * positions, and a fixture control model lists functions with their current DMX values. The
 * bootstrap model bundles views, fixtures and dimmer levels for the first load.
 */
namespace JalneTec.RalriTia.WebModel;

public class VisualizerViewModel
{
    public int VisualizerViewId { get; set; }
    public string? Name { get; set; }
    public string? PhotoFileName { get; set; }
    /// <summary>
    /// Lists start empty, so a newly built model has no null lists.
    /// </summary>
    public List<VisualizerPlacementModel> Placements { get; set; } = [];
    public List<VisualizerObjectModel> Objects { get; set; } = [];
}

public class VisualizerPlacementModel
{
    public int FixtureInstanceId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

public class VisualizerObjectModel
{
    public string? Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

/// <summary>A fixture with its functions and their current DMX values.</summary>
public class FixtureControlModel
{
    public int FixtureInstanceId { get; set; }
    public string? Name { get; set; }
    public int Universe { get; set; }
    public int Address { get; set; }
    public List<FixtureFunctionModel> Functions { get; set; } = [];
}

public class FixtureFunctionModel
{
    public string? Name { get; set; }
    public int Channel { get; set; }
    /// <summary>
    /// One DMX byte, 0 to 255; Transform sets 0 when the channel lies outside the fixture's data.
    /// </summary>
    public byte Value { get; set; }
}

/// <summary>Everything the visualizer draws from when it opens.</summary>
public class VisualizerBootstrapModel
{
    public List<VisualizerViewModel> Views { get; set; } = [];
    public List<FixtureControlModel> Fixtures { get; set; } = [];
    public double MasterDimmer { get; set; }
    public Dictionary<int, double> ZoneDimmers { get; set; } = [];
}
