/*
 * Converts visualizer views, placements and objects between business objects and web models, field
 * by field. Lists are mapped element by element through the single-item methods. It also builds a
 * fixture control model from a fixture instance and its current DMX data.
 */
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// Business objects to web models and back.
/// </summary>
public static class Transform
{
    public static VisualizerViewModel VisualizerViewToWeb(VisualizerView view) => new()
    {
        VisualizerViewId = view.VisualizerViewId,
        Name = view.Name,
        PhotoFileName = view.PhotoFileName,
        Placements = view.Placements.Select(VisualizerPlacementToWeb).ToList(),
        Objects = view.Objects.Select(VisualizerObjectToWeb).ToList(),
    };

    /// <summary>
    /// Only the id, name, placements and objects come from the model. A null Placements or Objects
    /// becomes an empty list instead of throwing.
    /// </summary>
    public static VisualizerView VisualizerView(VisualizerViewModel model) => new()
    {
        VisualizerViewId = model.VisualizerViewId,
        Name = model.Name,
        Placements = (model.Placements ?? []).Select(VisualizerPlacement).ToList(),
        Objects = (model.Objects ?? []).Select(VisualizerObject).ToList(),
    };

    public static VisualizerPlacementModel VisualizerPlacementToWeb(VisualizerPlacement placement) =>
        new() { FixtureInstanceId = placement.FixtureInstanceId, X = placement.X, Y = placement.Y };

    public static VisualizerPlacement VisualizerPlacement(VisualizerPlacementModel model) =>
        new() { FixtureInstanceId = model.FixtureInstanceId, X = model.X, Y = model.Y };

    public static VisualizerObjectModel VisualizerObjectToWeb(VisualizerObject item) =>
        new() { Kind = item.Kind, X = item.X, Y = item.Y, Width = item.Width, Height = item.Height };

    public static VisualizerObject VisualizerObject(VisualizerObjectModel model) =>
        new() { Kind = model.Kind, X = model.X, Y = model.Y, Width = model.Width, Height = model.Height };

    /// <summary>
    /// Each function's value is read from data.Values at its Channel index, and a channel past the
    /// end of the array gives 0. For example, with 4 values channel 2 reads Values[2] and channel 6
    /// reads 0.
    /// </summary>
    public static FixtureControlModel FixtureControlToWeb(FixtureInstance instance, FixtureControlData data) => new()
    {
        FixtureInstanceId = instance.FixtureInstanceId,
        Name = instance.Name,
        Universe = instance.Universe,
        Address = instance.Address,
        Functions = data.Personality.Functions
            .Select(x => new FixtureFunctionModel { Name = x.Name, Channel = x.Channel, Value = x.Channel < data.Values.Length ? data.Values[x.Channel] : (byte)0 })
            .ToList(),
    };
}
