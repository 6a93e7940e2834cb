namespace JalneTec.RalriTia.BusinessObject;

/// <summary>
/// A view of the stage: a photo with fixtures placed on it and objects drawn over it.
/// </summary>
public class VisualizerView
{
    public int VisualizerViewId { get; set; }
    public string? Name { get; set; }
    public string? PhotoFileName { get; set; }
    public List<VisualizerPlacement> Placements { get; set; } = [];
    public List<VisualizerObject> Objects { get; set; } = [];
}

/// <summary>A fixture instance and where it stands on the view.</summary>
public class VisualizerPlacement
{
    public int FixtureInstanceId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>A shape drawn on the view, such as a truss or a label.</summary>
public class VisualizerObject
{
    public string? Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public class Zone
{
    public int ZoneId { get; set; }
    public string? Name { get; set; }
}
