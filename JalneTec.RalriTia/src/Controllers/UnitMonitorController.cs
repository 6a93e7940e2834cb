/*
 * Serves an anonymous status endpoint that merges this unit's network discovery record, a freshly
 * built runtime status and the current output mute setting into one response model. Status answers
 * 503 while discovery has no current record, so no status is built until discovery has produced
 * one. Build is a pure static mapping that formats identifiers as text and rounds temperature and
 * CPU figures to one decimal place through Round1.
 */
using JalneTec.RalriTia.Services.Discovery;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.UserActivities;
using JalneTec.RalriTia.WebModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace JalneTec.RalriTia.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class UnitMonitorController : ControllerBase
    {
        private readonly NetworkDiscoveryService discovery;
        private readonly DeviceStatusBuilder statusBuilder;
        private readonly BusinessObject.Interfaces.IConfigManager configManager;

        public UnitMonitorController(NetworkDiscoveryService discovery,
            DeviceStatusBuilder statusBuilder,
            BusinessObject.Interfaces.IConfigManager configManager)
        {
            this.discovery = discovery;
            this.statusBuilder = statusBuilder;
            this.configManager = configManager;
        }

        /// <summary>
        /// Status of this unit as it describes itself on the network.
        /// </summary>
        [HttpGet("/api/unitmonitor/status")]
        [AllowAnonymous]
        [NoUserActivity]
        public async Task<ActionResult<UnitMonitorStatusModel>> Status()
        {
            // Current is read once into a local, so the null check and Build both use the same
            // record even if discovery replaces it in between.
            var info = discovery.Current;
            if (info == null)
                return StatusCode(503);

            var status = await statusBuilder.BuildAsync();
            // The null-conditional makes OutputMute null when there is no current output config,
            // rather than throwing.
            return Build(info, status, configManager.CurrentOutputConfig?.OutputMute);
        }

        /// <summary>
        /// Guids use the "D" format, hyphenated 8-4-4-4-12 hex groups; a missing MainUnitUuid stays
        /// null instead of becoming an empty string.
        /// </summary>
        internal static UnitMonitorStatusModel Build(DiscoveryInfo info, StatusModel status, bool? outputMute)
        {
            return new UnitMonitorStatusModel
            {
                Uuid = info.Uuid.ToString("D"),
                Name = info.FriendlyName,
                HostName = status.HostName,
                Serial = info.Serial,
                Model = info.Model,
                Version = info.FirmwareVersion,
                LinkedUnitRole = info.LinkedUnitRole,
                MainUnitUuid = info.MainUnitUuid?.ToString("D"),
                MainUnitName = info.MainUnitName,
                HaRole = info.HaRole,
                AppUpTimeH = status.AppUpTimeH,
                SysUpTimeH = status.SysUpTimeH,
                CpuTemperatureC = Round1(status.CpuTemperatureC),
                BoardTemperatureC = Round1(status.BoardTemperatureC),
                SysCpuUsage = Round1(status.SysCpuUsage),
                AppCpuUsage = Round1(status.AppCpuUsage),
                SysMemoryUsageMB = status.SysMemoryUsageMB,
                SysMemoryTotalMB = status.SysMemoryTotalMB,
                AppMemoryUsageMB = status.AppMemoryUsageMB,
                StorageUsageMB = status.StorageUsageMB,
                StorageTotalMB = status.StorageTotalMB,
                ShowName = status.ShowName,
                PlayerActive = status.PlayerActive,
                PlayerName = status.PlayerName,
                Recorder = status.Recorder,
                OutputMute = outputMute
            };
        }

        /// <summary>
        /// Null stays null; otherwise rounds to one decimal, e.g. 54.36 becomes 54.4, and an exact
        /// midpoint goes to the even digit by Math.Round's default, so 54.25 becomes 54.2.
        /// </summary>
        private static double? Round1(double? value) => value != null ? Math.Round(value.Value, 1) : null;
    }
}
