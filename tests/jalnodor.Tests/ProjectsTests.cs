/*
 * Tests that drive the backend over HTTP through the shared fixture's client, building projects
 * from one fixed JSON body. They check create, update, save, rollback, duplicate and delete, and
 * the endpoints that act on the current project: variant change, ECU sync and bulk sensor jobs.
 * Some checks look at the stored `ProjectRepository` record rather than only the responses. Each
 * test creates its own project and deletes it at the end. The tests share
 * `ProjectControllerState.CurrentProjectId` through the collection fixture, so those needing "no
 * project loaded" first set it to `ObjectId.Empty`.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using jalnodor.Controllers;
using jalnodor.Core.Data;
using LiteDB;

namespace jalnodor.Tests;

/// <summary>
/// Projects over the data packs the DCS double brought: ECU 1.0, TPMS 4.0, IR 1.0, each with its
/// Standard variant. There is no licence, so no characteristic shows in a project's DTO.
/// </summary>
[Collection(nameof(BackendFixture))]
public class ProjectsTests(BackendFixture fixture)
{
    private readonly HttpClient Client = fixture.Client;

    /// <summary>
    /// A configuration layer with no characteristics. Without a licence none would be shown, so
    /// every layer in the request body is empty.
    /// </summary>
    private static object Layer() => new { characteristics = Array.Empty<object>() };

    /// <summary>
    /// Request body whose firmware versions and variants match the packs the fixture holds. It has
    /// one tyre set holding the DCS double's sensor, and one vehicle with two ECUs, FL then FR. The
    /// sync test expects its statuses in that ECU order.
    /// </summary>
    public static object Project(string name) => new
    {
        name, positioningMode = 0, ecuFirmwareVersion = "1.0", ecuVariant = "Standard", tpmsFirmwareVersion = "4.0", tpmsVariant = "Standard",
        irFirmwareVersion = "1.0", irVariant = "Standard",
        commonSensorConfiguration = Layer(), tpmsSpecificSensorConfiguration = Layer(), irSpecificSensorConfiguration = Layer(),
        tyreSets = new[] { new { name = "Set A", commonSensorConfiguration = Layer(), sensors = new[] { new { address = "A1-B2-C3-D4-E5-F6", sensorType = 0 } } } },
        vehicles = new[] { new { name = "Car", ecus = new[] { new { location = "FL", ecuConfiguration = new { configs = Array.Empty<object>() }, disabled = false },
            new { location = "FR", ecuConfiguration = new { configs = Array.Empty<object>() }, disabled = false } } } }
    };

    /// <summary>
    /// Posts a new project, fails the test unless the answer is 200, and returns the `id` string
    /// read from the JSON reply.
    /// </summary>
    public async Task<string> Create(string name)
    {
        var created = await Client.PostAsJsonAsync("/Projects", Project(name));
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        return (string)(await created.Content.ReadFromJsonAsync<JsonNode>())!["id"]!;
    }

    [Fact]
    public async Task Projects_CreateGetPutAndSave_StoresTheTyreSetsNumberAndType()
    {
        var id = await Create("Fleet");

        var renamed = await Client.PutAsJsonAsync($"/Projects/{id}", Project("Fleet 2"));
        // The body is turned into a `JsonNode` so one property can be removed, which an anonymous
        // object does not allow.
        var withoutSensors = System.Text.Json.JsonSerializer.SerializeToNode(Project("Fleet 3"))!;
        // With `sensors` gone from the first tyre set the PUT is expected to be refused with 400,
        // and the project keeps the "Fleet 2" name.
        withoutSensors["tyreSets"]![0]!.AsObject().Remove("sensors");
        var refused = await Client.PutAsJsonAsync($"/Projects/{id}", withoutSensors);
        var saved = await Client.PutAsync($"/Projects/{id}/save", null);
        var project = await Client.GetFromJsonAsync<JsonNode>($"/Projects/{id}");
        var list = await Client.GetFromJsonAsync<JsonArray>("/Projects");

        // Comparing tuples checks all three status codes in one assertion, in the order rename,
        // save, refused.
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.BadRequest), (renamed.StatusCode, saved.StatusCode, refused.StatusCode));
        Assert.Equal(("Fleet 2", "4.0", "A1-B2-C3-D4-E5-F6"), ((string?)project!["name"], (string?)project["tpmsFirmwareVersion"],
            (string?)project["tyreSets"]![0]!["sensors"]![0]!["address"]));
        Assert.Contains(list!, p => (string?)p!["id"] == id);
        // The repository is read directly to see the stored form. The request sent an empty common
        // layer, yet the stored layer holds `TYRE_SET` and `TYRE_TYPE` values.
        var stored = fixture.Get<ProjectRepository>().LoadProject(new ObjectId(id))!;
        // `Order()` sorts the keys, so the check does not depend on dictionary order.
        Assert.Equal(["TYRE_SET", "TYRE_TYPE"], stored.TyreSets[0].CommonSensorConfigurationLayer.Values.Keys.Order());
        await Client.DeleteAsync($"/Projects/{id}");
    }

    [Fact]
    public async Task Projects_RollbackDuplicateAndDelete()
    {
        var id = await Create("Depot");
        // Saving here makes "Depot" the state that rollback returns to.
        await Client.PutAsync($"/Projects/{id}/save", null);
        // This rename stays unsaved, so the rollback below discards it.
        await Client.PutAsJsonAsync($"/Projects/{id}", Project("Unsaved"));

        await Client.PutAsync($"/Projects/{id}/rollback", null);
        var rolledBack = await Client.GetFromJsonAsync<JsonNode>($"/Projects/{id}");
        // The duplicate gets its own id and the name "Depot (copy)", and it stays in the
        // repository after the original is deleted.
        var copy = await (await Client.PostAsync($"/Projects/{id}/duplicate", null)).Content.ReadFromJsonAsync<JsonNode>();
        await Client.DeleteAsync($"/Projects/{id}");
        var deleted = await Client.GetAsync($"/Projects/{id}");

        Assert.Equal("Depot", (string?)rolledBack!["name"]);
        Assert.Equal("Depot (copy)", (string?)copy!["name"]);
        Assert.NotNull(fixture.Get<ProjectRepository>().LoadProject(new ObjectId((string)copy["id"]!)));
        Assert.Equal(HttpStatusCode.NotFound, deleted.StatusCode);
        // The copy is deleted separately; deleting the original does not remove it.
        await Client.DeleteAsync($"/Projects/{copy["id"]}");
    }

    [Fact]
    public async Task CreateNewProject_WithoutLicence_FindsNoPackItMayUse()
    {
        // With no licence the backend finds no ECU pack it may use, so creation fails with 400 and
        // a plain-text message.
        var created = await Client.PostAsync("/Projects/createNewProject?positioningMode=0", null);

        Assert.Equal((HttpStatusCode.BadRequest, "Missing Data pack (ECU)"), (created.StatusCode, await created.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task Variant_ChangesTheCurrentProjectsPacks_AndWithoutOneIs400()
    {
        // Clears the current project shared with other tests, so the first variant call meets no
        // loaded project.
        fixture.Get<ProjectsController.ProjectControllerState>().CurrentProjectId = ObjectId.Empty;
        // TPMS version 1.0 differs from the project's 4.0, so a successful change shows in the
        // returned DTO.
        var change = new { resetDefaults = true, ecuFirmwareVersion = "1.0", ecuVariant = "Standard", irFirmwareVersion = "1.0", irVariant = "Standard",
            tpmsFirmwareVersion = "1.0", tpmsVariant = "Standard" };

        var withoutProject = await Client.PutAsJsonAsync("/Projects/variant", change);
        var id = await Create("Variants");
        // The variant endpoint acts only on the current project, so the new project is made
        // current before the second call.
        await Client.PutAsync($"/Projects/setCurrentProject/{id}", null);
        var changed = await Client.PutAsJsonAsync("/Projects/variant", change);

        Assert.Equal((HttpStatusCode.BadRequest, "No project is loaded"), (withoutProject.StatusCode, await withoutProject.Content.ReadAsStringAsync()));
        Assert.Equal("1.0", (string?)(await changed.Content.ReadFromJsonAsync<JsonNode>())!["tpmsFirmwareVersion"]);
        await Client.DeleteAsync($"/Projects/{id}");
    }

    [Fact]
    public async Task SyncVehicle_WritesTheEcusOfTheProjectsFirmware_AndTellsTheOffline()
    {
        // CAN discovery runs first. With the DCS double, the FL ECU then answers with Success and
        // FR is reported as "ECU offline".
        await Client.PutAsync("/Communications/can/discover", null);
        var id = await Create("Sync");
        await Client.PutAsync($"/Projects/setCurrentProject/{id}", null);

        // Index 0 selects the project's only vehicle, "Car".
        var synced = await Client.PostAsync("/EcuConfigs/syncVehicle?vehicleIndex=0", null);

        Assert.Equal("""{"statuses":[{"location":"FL","status":"Success"},{"location":"FR","status":"ECU offline"}]}""",
            await synced.Content.ReadAsStringAsync());
        await Client.DeleteAsync($"/Projects/{id}");
    }

    [Fact]
    public async Task Bulk_QueuesTheCurrentProjectsSensors_RunsAndClears()
    {
        var id = await Create("Bulk");
        // Deletes tasks left by other tests, so the queue counts below start from an empty list.
        foreach (var task in (await Client.GetFromJsonAsync<JsonNode>("/Bulk"))!["tasks"]!.AsArray())
            await Client.PostAsync($"/Bulk/deleteTask?id={task!["id"]}", null);
        // Makes the fixture's sensor seen before tasks are queued for it.
        await fixture.SensorSeen();
        fixture.Get<ProjectsController.ProjectControllerState>().CurrentProjectId = ObjectId.Empty;
        // With no current project, the bulk endpoint answers 410 Gone rather than 400.
        var withoutProject = await Client.PostAsync("/Bulk/updateTyreSet?tyreSetIndex=-1", null);
        await Client.PutAsync($"/Projects/setCurrentProject/{id}", null);

        // The first call queues one pending task for the project's single sensor.
        var queued = await (await Client.PostAsync("/Bulk/updateTyreSet?tyreSetIndex=-1", null)).Content.ReadFromJsonAsync<JsonNode>();
        // A second call lists the sensor under `skippedSensors` and leaves the task count at 1.
        var again = await (await Client.PostAsync("/Bulk/updateTyreSet?tyreSetIndex=-1", null)).Content.ReadFromJsonAsync<JsonNode>();
        await Client.PostAsync("/Bulk/start", null);
        // State read right after `start`; the test expects its one task to be done and not failed.
        var run = await Client.GetFromJsonAsync<JsonNode>("/Bulk");
        // Removing done tasks leaves an empty list and no current task id.
        var cleared = await (await Client.PostAsync("/Bulk/deleteDone", null)).Content.ReadAsStringAsync();

        Assert.Equal(HttpStatusCode.Gone, withoutProject.StatusCode);
        Assert.Equal(("A1-B2-C3-D4-E5-F6", true), ((string?)queued!["info"]!["tasks"]![0]!["sensorAddress"], (bool)queued["info"]!["tasks"]![0]!["pending"]!));
        Assert.Equal(("A1-B2-C3-D4-E5-F6", 1), ((string?)again!["skippedSensors"]![0], again["info"]!["tasks"]!.AsArray().Count));
        Assert.Equal((true, false), ((bool)run!["tasks"]![0]!["done"]!, (bool)run["tasks"]![0]!["failed"]!));
        Assert.Equal("""{"currentTaskId":null,"tasks":[]}""", cleared);
        await Client.DeleteAsync($"/Projects/{id}");
    }
}
