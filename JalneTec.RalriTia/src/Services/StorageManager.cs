using System.Security.Cryptography;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Keeps the stored data in one JSON file, <c>storage.json</c>, in the data folder (setting
/// <c>Storage:Folder</c>), with the photos beside it. The file is read at start and written after
/// each change. Zones come from settings <c>Zones</c>.
/// </summary>
public class StorageManager : IStorageManager
{
    private sealed class StoredData
    {
        public List<VisualizerView> VisualizerViews { get; set; } = [];
        public double MasterDimmer { get; set; } = 1;
        public Dictionary<int, double> ZoneDimmers { get; set; } = [];
        public string? VncPassword { get; set; }
    }

    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly IConfiguration configuration;
    private readonly string folder;
    private readonly string file;
    private readonly StoredData data;

    public StorageManager(IConfiguration configuration, IHostEnvironment environment)
    {
        this.configuration = configuration;
        folder = DataFolder(configuration, environment);
        file = Path.Combine(folder, "storage.json");
        Directory.CreateDirectory(folder);
        data = File.Exists(file) ? JsonConvert.DeserializeObject<StoredData>(File.ReadAllText(file)) ?? new StoredData() : new StoredData();
        if (string.IsNullOrEmpty(data.VncPassword))
        {
            // A password of its own for the unit's VNC server, made once.
            data.VncPassword = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12);
            Write();
        }
    }

    /// <summary>Setting <c>Storage:Folder</c>, <c>data</c> under the content root by default.</summary>
    public static string DataFolder(IConfiguration configuration, IHostEnvironment environment) =>
        Path.Combine(environment.ContentRootPath, configuration["Storage:Folder"] ?? "data");

    public double MasterDimmer => data.MasterDimmer;

    public string VncPassword => data.VncPassword!;

    public CurrentServerState CurrentServerState { get; } = new();

    public double GetZoneDimmer(int zoneId) => data.ZoneDimmers.GetValueOrDefault(zoneId, 1);

    public Task<List<Zone>> ListZones() => Task.FromResult(configuration.GetSection("Zones").Get<List<Zone>>() ?? []);

    public string GetVisualizerPhotoFullFileName(string photoFileName) => Path.Combine(folder, Path.GetFileName(photoFileName));

    public Task<List<VisualizerView>> ListVisualizerViews() => Locked(() => data.VisualizerViews.ToList());

    public Task<VisualizerView> GetVisualizerView(int visualizerViewId) => Locked(() => Find(visualizerViewId));

    public Task SaveVisualizerView(VisualizerView view) => Change(() =>
    {
        if (view.VisualizerViewId == 0)
        {
            view.VisualizerViewId = data.VisualizerViews.Select(x => x.VisualizerViewId).DefaultIfEmpty().Max() + 1;
            data.VisualizerViews.Add(view);
        }
        else
        {
            Find(view.VisualizerViewId).Name = view.Name;
        }
    });

    public Task DeleteVisualizerView(int visualizerViewId) => Change(() =>
    {
        var view = Find(visualizerViewId);
        DeletePhotoFile(view);
        data.VisualizerViews.Remove(view);
    });

    public Task SaveVisualizerPlacements(int visualizerViewId, List<VisualizerPlacement> placements) =>
        Change(() => Find(visualizerViewId).Placements = placements);

    public Task SaveVisualizerObjects(int visualizerViewId, List<VisualizerObject> objects) =>
        Change(() => Find(visualizerViewId).Objects = objects);

    public async Task<string> SaveVisualizerViewPhoto(int visualizerViewId, string extension, Stream content)
    {
        await gate.WaitAsync();
        try
        {
            var view = Find(visualizerViewId);
            var name = $"visualizer-{visualizerViewId}-{Guid.NewGuid():N}.{extension}";
            await using (var target = File.Create(GetVisualizerPhotoFullFileName(name)))
                await content.CopyToAsync(target);

            DeletePhotoFile(view);
            view.PhotoFileName = name;
            Write();
            return name;
        }
        finally
        {
            gate.Release();
        }
    }

    public Task DeleteVisualizerViewPhoto(int visualizerViewId) => Change(() =>
    {
        var view = Find(visualizerViewId);
        DeletePhotoFile(view);
        view.PhotoFileName = null;
    });

    private VisualizerView Find(int visualizerViewId) =>
        data.VisualizerViews.FirstOrDefault(x => x.VisualizerViewId == visualizerViewId)
        ?? throw new KeyNotFoundException($"No visualizer view {visualizerViewId}");

    private void DeletePhotoFile(VisualizerView view)
    {
        if (!string.IsNullOrEmpty(view.PhotoFileName))
            File.Delete(GetVisualizerPhotoFullFileName(view.PhotoFileName));
    }

    private async Task<T> Locked<T>(Func<T> read)
    {
        await gate.WaitAsync();
        try
        {
            return read();
        }
        finally
        {
            gate.Release();
        }
    }

    private Task Change(Action change) => Locked(() =>
    {
        change();
        Write();
        return true;
    });

    /// <summary>Writes beside the file and moves it over, so a reader never sees half a file.</summary>
    private void Write()
    {
        File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(data, Formatting.Indented));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
