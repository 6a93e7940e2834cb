/*
 * Exposes REST endpoints for visualizer views: listing and reading views, saving a view with its
 * placements and objects, uploading, serving and deleting one background photo per view, and a
 * bootstrap call that bundles views, fixture control data and dimmer levels in a single response.
 * Read endpoints accept any authenticated user. Every write endpoint carries a permission
 * attribute and also calls ValidateEditPermission first, which throws before anything is converted
 * or stored. Web models and business objects are converted in both directions with Transform, and
 * all persistence goes through the storage manager.
 */
using JalneTec.RalriTia.Authorization;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.UserActivities;
using JalneTec.RalriTia.WebModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace JalneTec.RalriTia.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class VisualizerController : ControllerBase
    {
        private readonly ILogger log;
        private readonly IStorageManager storageManager;
        private readonly IFixtureManager fixtureManager;

        public VisualizerController(ILogger<VisualizerController> logger, IStorageManager storageManager, IFixtureManager fixtureManager)
        {
            log = logger;
            this.storageManager = storageManager;
            this.fixtureManager = fixtureManager;
        }

        /// <summary>
        /// Returns an already completed task, so awaiting it never waits; the user comes from the
        /// current HttpContext.
        /// </summary>
        private Task<BusinessObject.User> ValidateUser()
        {
            return Task.FromResult(HttpContext.GetAuthenticatedUser());
        }

        private async Task ValidateEditPermission()
        {
            var user = await ValidateUser();
            // A user without the VisualizerEditor permission gets UnauthorizedAccessException
            // here, which stops the calling write endpoint before it reaches storage.
            if (!user.HasPermission(BusinessObject.UserPermissions.VisualizerEditor))
                throw new UnauthorizedAccessException();
        }

        [HttpGet("/api/[controller]/views")]
        [AnyAuthenticatedUser]
        public async Task<ListResponse> ListViews()
        {
            var views = await storageManager.ListVisualizerViews();
            // The total passed alongside the items is views.Count, so it always equals the number
            // of items returned; nothing here pages the list.
            return new ListResponse(views.Select(v => Transform.VisualizerViewToWeb(v)).ToList(), views.Count);
        }

        [HttpGet("/api/[controller]/view/{visualizerViewId}")]
        [AnyAuthenticatedUser]
        public async Task<ItemResponse> GetView(int visualizerViewId)
        {
            var view = await storageManager.GetVisualizerView(visualizerViewId);
            // The stored view goes straight into Transform; this method adds no not-found handling
            // of its own.
            return new ItemResponse(Transform.VisualizerViewToWeb(view));
        }

        [HttpPut("/api/[controller]/view")]
        [RequiresPermission(BusinessObject.UserPermissions.VisualizerEditor)]
        public async Task<ItemResponse> SaveView([FromBody] VisualizerViewModel model)
        {
            await ValidateEditPermission();
            var view = Transform.VisualizerView(model);
            await storageManager.SaveVisualizerView(view);
            // Re-read so the caller gets the stored view back
            var saved = await storageManager.GetVisualizerView(view.VisualizerViewId);
            return new ItemResponse(Transform.VisualizerViewToWeb(saved));
        }

        [HttpDelete("/api/[controller]/view/{visualizerViewId}")]
        [RequiresPermission(BusinessObject.UserPermissions.VisualizerEditor)]
        public async Task<EmptyResponse> DeleteView(int visualizerViewId)
        {
            await ValidateEditPermission();
            await storageManager.DeleteVisualizerView(visualizerViewId);
            return new EmptyResponse();
        }

        [HttpPut("/api/[controller]/view/{visualizerViewId}/placements")]
        [RequiresPermission(BusinessObject.UserPermissions.VisualizerEditor)]
        public async Task<ItemResponse> SavePlacements(int visualizerViewId, [FromBody] List<VisualizerPlacementModel> models)
        {
            await ValidateEditPermission();
            // Unlike SaveView, the response is built from these same converted placements rather
            // than from a fresh read of storage.
            var placements = models.Select(m => Transform.VisualizerPlacement(m)).ToList();
            await storageManager.SaveVisualizerPlacements(visualizerViewId, placements);
            return new ItemResponse(placements.Select(p => Transform.VisualizerPlacementToWeb(p)).ToList());
        }

        [HttpPut("/api/[controller]/view/{visualizerViewId}/objects")]
        [RequiresPermission(BusinessObject.UserPermissions.VisualizerEditor)]
        public async Task<ItemResponse> SaveObjects(int visualizerViewId, [FromBody] List<VisualizerObjectModel> models)
        {
            await ValidateEditPermission();
            // The response echoes the converted objects, not a re-read from storage.
            var objects = models.Select(m => Transform.VisualizerObject(m)).ToList();
            await storageManager.SaveVisualizerObjects(visualizerViewId, objects);
            return new ItemResponse(objects.Select(o => Transform.VisualizerObjectToWeb(o)).ToList());
        }

        /// <summary>
        /// Keys compare case-insensitively, so "JPG" and "jpg" both match. The table both restricts
        /// which upload extensions are accepted and chooses the content type when a photo is
        /// served.
        /// </summary>
        private static readonly Dictionary<string, string> PhotoContentTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            ["jpg"] = "image/jpeg",
            ["jpeg"] = "image/jpeg",
            ["png"] = "image/png",
            ["webp"] = "image/webp",
        };

        [HttpPost("/api/[controller]/view/{visualizerViewId}/photo")]
        [DisableFormValueModelBinding]
        [RequiresPermission(BusinessObject.UserPermissions.VisualizerEditor)]
        public async Task<ItemResponse> UploadPhoto(int visualizerViewId)
        {
            await ValidateEditPermission();
            // Only requests whose content type contains "multipart/" get past this check; any
            // other body is rejected before reading starts.
            if (string.IsNullOrEmpty(Request.ContentType) || !Request.ContentType.Contains("multipart/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Expected a multipart/form-data upload");

            var mediaType = MediaTypeHeaderValue.Parse(Request.ContentType);
            // Quotes around the boundary parameter are stripped, e.g. boundary="xyz" yields xyz
            // for the reader.
            var boundary = HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value;
            if (string.IsNullOrEmpty(boundary))
                throw new InvalidOperationException("Missing multipart boundary");

            var reader = new MultipartReader(boundary, Request.Body);
            MultipartSection? section;
            // Sections are read in order; any section without a parseable content disposition is
            // skipped, as is any section with no file name, such as an ordinary form field.
            while ((section = await reader.ReadNextSectionAsync()) != null)
            {
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition))
                    continue;
                if (!StringSegment.IsNullOrEmpty(disposition.FileName) || !StringSegment.IsNullOrEmpty(disposition.FileNameStar))
                {
                    // The filename* form is used when present, otherwise the plain filename.
                    var fileName = HeaderUtilities.RemoveQuotes(disposition.FileNameStar.HasValue ? disposition.FileNameStar : disposition.FileName).Value!;
                    // The extension is lowercased without its dot, e.g. "stage.Front.PNG" gives
                    // "png"; a name with no extension gives an empty string, which the table
                    // rejects.
                    var extension = Path.GetExtension(Path.GetFileName(fileName)).TrimStart('.').ToLowerInvariant();
                    if (!PhotoContentTypes.ContainsKey(extension))
                        throw new InvalidOperationException($"Unsupported photo type '{extension}' (expected jpg, png or webp)");

                    // Only the first file section is stored, streamed from the section body;
                    // returning here leaves any later sections unread.
                    var saved = await storageManager.SaveVisualizerViewPhoto(visualizerViewId, extension, section.Body);
                    log.LogInformation("Saved visualizer photo {FileName} for view {VisualizerViewId}", saved, visualizerViewId);
                    return new ItemResponse(new { photoFileName = saved });
                }
            }
            // Reached when the body ends without any file section.
            throw new InvalidOperationException("No file in upload request");
        }

        [HttpDelete("/api/[controller]/view/{visualizerViewId}/photo")]
        [RequiresPermission(BusinessObject.UserPermissions.VisualizerEditor)]
        public async Task<EmptyResponse> DeletePhoto(int visualizerViewId)
        {
            await ValidateEditPermission();
            await storageManager.DeleteVisualizerViewPhoto(visualizerViewId);
            return new EmptyResponse();
        }

        [HttpGet("/api/[controller]/view/{visualizerViewId}/photo")]
        [AnyAuthenticatedUser]
        [NoUserActivity]
        public async Task<IActionResult> GetPhoto(int visualizerViewId)
        {
            var view = await storageManager.GetVisualizerView(visualizerViewId);
            // A view without a photo name and a name whose file is missing on disk both answer
            // 404.
            if (string.IsNullOrEmpty(view.PhotoFileName))
                return NotFound();

            var path = storageManager.GetVisualizerPhotoFullFileName(view.PhotoFileName);
            if (!System.IO.File.Exists(path))
                return NotFound();

            // The extension is not lowercased here, which works because the table ignores case; an
            // unknown extension falls back to application/octet-stream.
            var extension = Path.GetExtension(view.PhotoFileName).TrimStart('.');
            var contentType = PhotoContentTypes.GetValueOrDefault(extension, "application/octet-stream");
            var stream = System.IO.File.OpenRead(path);
            // The open stream is handed to the file result, which writes it to the response and
            // disposes it afterwards.
            return File(stream, contentType);
        }

        [HttpGet]
        [AnyAuthenticatedUser]
        public async Task<ItemResponse> Bootstrap()
        {
            var model = new VisualizerBootstrapModel();

            var views = await storageManager.ListVisualizerViews();
            model.Views = views.Select(v => Transform.VisualizerViewToWeb(v)).ToList();

            // Fixtures with their current DMX control data
            foreach (var (instance, data) in fixtureManager.GetAllFixtureControlDataWithInstances())
            {
                // PopulateFunctions is called on each fixture's personality on every bootstrap
                // request, once per fixture, before FixtureControlToWeb reads that data.
                data.Personality.PopulateFunctions();
                model.Fixtures.Add(Transform.FixtureControlToWeb(instance, data));
            }

            model.MasterDimmer = storageManager.MasterDimmer;

            var zones = await storageManager.ListZones();
            // One GetZoneDimmer call is made per zone, keyed by ZoneId; ToDictionary throws if two
            // zones share an id.
            model.ZoneDimmers = zones.ToDictionary(z => z.ZoneId, z => storageManager.GetZoneDimmer(z.ZoneId));

            return new ItemResponse(model);
        }
    }
}
