/*
 * Converts an OperationStatus's playing set, preset codes and flags into a plain shape and back.
 * From copies each playing entry into an Item and snapshots both preset code lists. ApplyTo
 * reconciles a target OperationStatus with those items, matching entries on type and internal id.
 * It ends the target's extra entries, starts the missing ones, and then overwrites the preset
 * codes and flags.
 */
using JalneTec.MagnusEngine.Contract;

namespace JalneTec.RalriTia.Services.LinkedUnits;

/// <summary>
/// The playback set sent over the Linked Unit channel, built from and applied
/// to an OperationStatus.
/// </summary>
public sealed class LinkedUnitPlaybackStatus
{
    public OperationStatuses Status { get; set; }

    public bool PlayingFixture { get; set; }

    public bool LightActive { get; set; }

    public bool SoundActive { get; set; }

    public List<Item> Playing { get; set; } = new List<Item>();

    public List<string> ActiveTempPresetCodes { get; set; } = new List<string>();

    public List<string> ActiveAmbientPresetCodes { get; set; } = new List<string>();

    public static LinkedUnitPlaybackStatus From(OperationStatus status)
        => new LinkedUnitPlaybackStatus
        {
            Status = status.Status,
            PlayingFixture = status.PlayingFixture,
            LightActive = status.LightActive,
            SoundActive = status.SoundActive,
            Playing = status.Playing.Values.Select(p => new Item
            {
                Type = p.Type,
                InternalId = p.InternalId,
                Code = p.Code,
                Name = p.Name,
                HasLightOutput = p.HasLightOutput,
                HasSoundOutput = p.HasSoundOutput,
                Child = p.Child,
                InstanceId = p.InstanceId
            }).ToList(),
            ActiveTempPresetCodes = status.ActiveTempPresetCodes.ToList(),
            ActiveAmbientPresetCodes = status.ActiveAmbientPresetCodes.ToList()
        };

    /// <summary>
    /// Ends what the target plays that this set lacks, starts what it lacks
    /// from this set, and copies the preset codes and flags.
    /// </summary>
    public void ApplyTo(OperationStatus target)
    {
        // No two items in Playing may share a type and internal id, or ToDictionary throws.
        var wanted = this.Playing.ToDictionary(x => (x.Type, x.InternalId));
        // The keys to end are collected first and ended after. For example, if the target plays
        // (A,1) and (B,2) and this set holds (B,2) and (C,3), only (A,1) is ended here.
        foreach ((PlayingDataTypes type, int internalId) in target.Playing.Keys.Where(k => !wanted.ContainsKey(k)).ToList())
            target.EndPlaying(type, internalId);

        foreach (Item item in this.Playing)
        {
            // Entries the target already has are left untouched even if their Code or Name differ.
            // Continuing the example, only (C,3) is started.
            if (!target.Playing.ContainsKey((item.Type, item.InternalId)))
                target.StartPlaying(item.Type, item.InternalId, item.Code, item.Name, null,
                    item.HasLightOutput, item.HasSoundOutput, item.Child, item.InstanceId);
        }

        // The preset codes and flags are copied only after the playing set has been reconciled.
        target.UpdateActiveTempPresetCodes(this.ActiveTempPresetCodes);
        target.UpdateActiveAmbientPresetCodes(this.ActiveAmbientPresetCodes);
        target.Status = this.Status;
        target.PlayingFixture = this.PlayingFixture;
        target.LightActive = this.LightActive;
        target.SoundActive = this.SoundActive;
    }

    public sealed class Item
    {
        public PlayingDataTypes Type { get; set; }

        public int InternalId { get; set; }

        public string? Code { get; set; }

        public string? Name { get; set; }

        public bool HasLightOutput { get; set; }

        public bool HasSoundOutput { get; set; }

        public bool Child { get; set; }

        /// <summary>
        /// Defaults to empty rather than null when never assigned.
        /// </summary>
        public string InstanceId { get; set; } = string.Empty;
    }
}
