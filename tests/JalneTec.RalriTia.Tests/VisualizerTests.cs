/*
 * Runs the program with two users, one fixture and two zones from settings and calls the
 * visualizer API with bearer tokens; anna has VisualizerEditor and ben does not. Views with
 * placements and objects are stored in the data folder and read back by a second app on the same
 * folder. Photos are uploaded as multipart, refused by type, served with their media type and
 * deleted. Bootstrap gathers the views, fixtures with channel values, and dimmers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Tests;

public sealed class VisualizerTests : IDisposable
{
    /// <summary>
    /// Configuration keys for the users, one fixture at address 11 with two channels, and zones 1
    /// and 2.
    /// </summary>
    private static readonly Dictionary<string, string?> Settings = new()
    {
        ["Users:0:Name"] = "anna", ["Users:0:Token"] = "anna-token", ["Users:0:Permissions:0"] = "VisualizerEditor",
        ["Users:1:Name"] = "ben", ["Users:1:Token"] = "ben-token",
        ["Fixtures:0:Id"] = "7", ["Fixtures:0:Name"] = "Wash", ["Fixtures:0:Address"] = "11",
        ["Fixtures:0:Channels:0"] = "Dimmer", ["Fixtures:0:Channels:1"] = "Red",
        ["Zones:0:ZoneId"] = "1", ["Zones:0:Name"] = "Stage", ["Zones:1:ZoneId"] = "2", ["Zones:1:Name"] = "House",
    };

    /// <summary>
    /// Each test gets a fresh app and temporary data folder, disposed through IDisposable.
    /// </summary>
    private readonly TestApp app = new(Settings);

    public void Dispose() => app.Dispose();

    /// <summary>
    /// Returns a client whose requests carry the token as a bearer header, or no header for null.
    /// </summary>
    private HttpClient Client(string? token)
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization = token is null ? null : new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Fails on any status but 200 and returns the response's item property.
    /// </summary>
    private static async Task<JToken> ItemAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync())["item"]!;
    }

    [Fact]
    public async Task A_view_with_its_placements_and_objects_is_stored_and_read_back_after_a_restart()
    {
        var anna = Client("anna-token");
        // A PUT without an id creates a view, and the new id comes back in the item.
        var added = await ItemAsync(await anna.PutAsJsonAsync("/api/visualizer/view", new { name = "Front" }));
        var id = (int)added["visualizerViewId"]!;
        await ItemAsync(await anna.PutAsJsonAsync($"/api/visualizer/view/{id}/placements", new[] { new { fixtureInstanceId = 7, x = 0.25, y = 0.5 } }));
        await ItemAsync(await anna.PutAsJsonAsync($"/api/visualizer/view/{id}/objects", new[] { new { kind = "truss", x = 0.0, y = 0.1, width = 1.0, height = 0.05 } }));
        // A PUT with the id renames the view and keeps its placements.
        var renamed = await ItemAsync(await anna.PutAsJsonAsync("/api/visualizer/view", new { visualizerViewId = id, name = "Front stage" }));
        Assert.Equal(7, (int)renamed["placements"]![0]!["fixtureInstanceId"]!);

        // A second app on the same folder, which it does not delete, shows the view was written to
        // disk.
        using var restarted = new TestApp(new(Settings) { ["Storage:Folder"] = app.DataFolder });
        // The token is also accepted as an access_token query value.
        var reread = JObject.Parse(await restarted.CreateClient().GetStringAsync("/api/visualizer/views?access_token=ben-token"));

        Assert.Equal(1, (int)reread["count"]!);
        var view = reread["items"]![0]!;
        Assert.Equal(("Front stage", 0.25, "truss"), ((string)view["name"]!, (double)view["placements"]![0]!["x"]!, (string)view["objects"]![0]!["kind"]!));

        Assert.Equal(HttpStatusCode.OK, (await anna.DeleteAsync($"/api/visualizer/view/{id}")).StatusCode);
        // Once deleted, the view answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await anna.GetAsync($"/api/visualizer/view/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_photo_is_uploaded_served_with_its_type_and_deleted()
    {
        var anna = Client("anna-token");
        var id = (int)(await ItemAsync(await anna.PutAsJsonAsync("/api/visualizer/view", new { name = "Front" })))["visualizerViewId"]!;
        // Builds a multipart body with a seven-byte file in the form field named file.
        MultipartFormDataContent Upload(string fileName) => new() { { new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 1, 2, 3]), "file", fileName } };

        var refused = await anna.PostAsync($"/api/visualizer/view/{id}/photo", Upload("stage.gif"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("Unsupported photo type 'gif'", await refused.Content.ReadAsStringAsync());
        // A JSON body without a file is refused too.
        Assert.Equal(HttpStatusCode.BadRequest, (await anna.PostAsJsonAsync($"/api/visualizer/view/{id}/photo", new { })).StatusCode);

        // A Windows-style path with an upper-case extension is accepted, and the saved name is
        // read from the item.
        var saved = (string)(await ItemAsync(await anna.PostAsync($"/api/visualizer/view/{id}/photo", Upload(@"C:\pics\Stage.PNG"))))["photoFileName"]!;
        var photo = await Client("ben-token").GetAsync($"/api/visualizer/view/{id}/photo");
        Assert.Equal("image/png", photo.Content.Headers.ContentType!.MediaType);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47, 1, 2, 3], await photo.Content.ReadAsByteArrayAsync());
        // The photo is stored in the data folder under that name.
        Assert.True(File.Exists(Path.Combine(app.DataFolder, saved)));

        Assert.Equal(HttpStatusCode.OK, (await anna.DeleteAsync($"/api/visualizer/view/{id}/photo")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anna.GetAsync($"/api/visualizer/view/{id}/photo")).StatusCode);
        // Deleting the photo removes the file as well.
        Assert.False(File.Exists(Path.Combine(app.DataFolder, saved)));
    }

    [Fact]
    public async Task Bootstrap_gives_the_views_fixtures_with_their_functions_and_the_dimmers()
    {
        await ItemAsync(await Client("anna-token").PutAsJsonAsync("/api/visualizer/view", new { name = "Front" }));

        // Bootstrap needs only a valid token, so ben can read it.
        var model = await ItemAsync(await Client("ben-token").GetAsync("/api/visualizer/bootstrap"));

        Assert.Equal("Front", (string)model["views"]![0]!["name"]!);
        var fixture = model["fixtures"]!.Single();
        Assert.Equal((7, "Wash", 11), ((int)fixture["fixtureInstanceId"]!, (string)fixture["name"]!, (int)fixture["address"]!));
        Assert.Equal(["Dimmer", "Red"], fixture["functions"]!.Select(x => (string)x["name"]!));
        // Each channel starts at 0 and the master dimmer at 1.0.
        Assert.All(fixture["functions"]!, x => Assert.Equal(0, (int)x["value"]!));
        Assert.Equal(1.0, (double)model["masterDimmer"]!);
        // Zone dimmers are keyed by zone id.
        Assert.Equal(["1", "2"], ((JObject)model["zoneDimmers"]!).Properties().Select(x => x.Name));
    }

    [Fact]
    public async Task Without_a_token_nothing_is_served_and_without_the_editor_permission_nothing_is_changed()
    {
        // No token and an unknown token both give 401, and a known token without the editor
        // permission gets 403 on changes.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client(null).GetAsync("/api/visualizer/views")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client("wrong").GetAsync("/api/visualizer/views")).StatusCode);

        var ben = Client("ben-token");
        Assert.Equal(HttpStatusCode.OK, (await ben.GetAsync("/api/visualizer/views")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ben.PutAsJsonAsync("/api/visualizer/view", new { name = "X" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ben.DeleteAsync("/api/visualizer/view/1")).StatusCode);
    }
}
