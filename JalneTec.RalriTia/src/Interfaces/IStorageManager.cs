using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// The unit's stored data: visualizer views and their photos, dimmers, zones and the VNC password.
/// </summary>
public interface IStorageManager
{
    Task<List<VisualizerView>> ListVisualizerViews();

    /// <exception cref="KeyNotFoundException">No view has the id.</exception>
    Task<VisualizerView> GetVisualizerView(int visualizerViewId);

    /// <summary>Id 0 adds the view under the next id; another id updates that view's own fields.</summary>
    Task SaveVisualizerView(VisualizerView view);

    Task DeleteVisualizerView(int visualizerViewId);

    Task SaveVisualizerPlacements(int visualizerViewId, List<VisualizerPlacement> placements);

    Task SaveVisualizerObjects(int visualizerViewId, List<VisualizerObject> objects);

    /// <summary>Stores the photo under a name of storage's choosing, replacing an older one.</summary>
    Task<string> SaveVisualizerViewPhoto(int visualizerViewId, string extension, Stream content);

    Task DeleteVisualizerViewPhoto(int visualizerViewId);

    string GetVisualizerPhotoFullFileName(string photoFileName);

    double MasterDimmer { get; }

    Task<List<Zone>> ListZones();

    double GetZoneDimmer(int zoneId);

    string VncPassword { get; }

    CurrentServerState CurrentServerState { get; }
}
