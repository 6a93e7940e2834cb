namespace JalneTec.RalriTia.Models;

/// <summary>
/// The current value of a control value: a level, toggle, selector or counter.
/// </summary>
public class ControlValueStatus
{
    public bool HasValue { get; set; }
    public string? Kind { get; set; }
    public double Value { get; set; }
    public string? ChoiceName { get; set; }
    public int? Number { get; set; }
}
