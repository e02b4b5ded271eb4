using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using caldatix.OneSystem.Common.Tpms.Claiming;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;
using jalnodor.Events;
using BluetoothErrorType = jalnodor.DeviceCommunicationService.Bluetooth.Interface.ErrorType;

namespace jalnodor.Tests;

/// <summary>
/// The sensor jobs over the DCS double's sensor A1-B2-C3-D4-E5-F6, a TPMS 4.0 sensor of the
/// Standard variant. Without a licence no characteristic shows and nothing is auto-claimed.
/// </summary>
[Collection(nameof(BackendFixture))]
public class SensorTests(BackendFixture fixture)
{
    private const string Mac = "A1-B2-C3-D4-E5-F6";
    private readonly HttpClient Client = fixture.Client;
    private static readonly string Code = SvcGenerator.GenerateCode(Convert.FromHexString(Mac.Replace("-", "")));

    private async Task<string> ClaimMemo()
    {
        var entries = (await Client.GetFromJsonAsync<JsonNode>("/Claim/info"))!["entries"]!.AsArray();
        return (string?)entries.FirstOrDefault(e => (string?)e!["mac"] == Mac.Replace("-", ""))?["memo"] ?? "none";
    }

    [Fact]
    public async Task Claim_WithTheCode_ExportRemoveImportAndMemos()
    {
        await Client.PostAsJsonAsync("/Claim/remove", new { macs = new[] { Mac } });

        var added = await Client.PostAsJsonAsync("/Claim/add", new { mac = Mac, code = Code, memo = "bay 3" });
        var memo = await ClaimMemo();
        var file = (string)(await (await Client.PostAsJsonAsync("/Claim/export", new { macs = new[] { Mac } })).Content.ReadFromJsonAsync<JsonNode>())!["fileContent"]!;
        await Client.PostAsJsonAsync("/Claim/remove", new { macs = new[] { Mac } });
        var removed = await ClaimMemo();
        var imported = await Client.PostAsJsonAsync("/Claim/import", new { fileContent = file, skipMemos = false, memoPrefix = "moved: " });
        var importedMemo = await ClaimMemo();
        await Client.PostAsJsonAsync("/Claim/modifyMemos", new { macs = new[] { Mac }, newMemo = "bay 4" });

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (added.StatusCode, imported.StatusCode));
        Assert.Equal(("bay 3", "none", "moved: bay 3", "bay 4"), (memo, removed, importedMemo, await ClaimMemo()));
    }

    [Theory]
    [InlineData(Mac, "abc", "The specified code is incorrect.")]
    [InlineData(Mac, "", "The specified sensor is not close enough for auto-claiming.")]
    [InlineData(" ", "abc", "Sensor MAC address cannot be empty.")]
    public async Task Claim_WrongCodeAutoClaimWithoutLicenceOrNoMac_Is400(string mac, string code, string description)
    {
        await fixture.SensorSeen(rssi: -20);

        var refused = await Client.PostAsJsonAsync("/Claim/add", new { mac, code, memo = "" });

        Assert.Equal((HttpStatusCode.BadRequest, JsonSerializer.Serialize(new { description })), (refused.StatusCode, await refused.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task ClearTyreSensors_OnlyOfflineKeepsTheOnlineSensor_AllClearsIt()
    {
        await fixture.SensorSeen();
        var monitor = fixture.Get<SensorStateMonitor>();
        var mac = MacConverter.ToPhysicalAddress(BackendFixture.Sensor);

        await Client.PostAsJsonAsync("/ClearTyreSensors", new { onlyOffline = true });
        var afterOffline = monitor.GetLastReading(mac);
        await Client.PostAsJsonAsync("/ClearTyreSensors", new { onlyOffline = false });

        Assert.NotNull(afterOffline);
        Assert.Null(monitor.GetLastReading(mac));
    }

    private string VehicleId() => Convert.ToHexString(fixture.Dcs.Sensors[BackendFixture.Sensor][Core.Tests.Ecu.FakeDcs.Uuid(4).ToString()]);

    [Fact]
    public async Task Configs_GetShowsVariantAndCode_WriteNeedsAClaim_ThenWritesAndResets()
    {
        await Client.PostAsJsonAsync("/Claim/remove", new { macs = new[] { Mac } });
        await fixture.SensorSeen();
        var vehicle = new { characteristics = new[] { new { name = "VEHICLE_ID", title = "", description = "", category = "", canRead = true, canWrite = true, type = 0, numberValue = 7 } } };

        var config = await Client.GetFromJsonAsync<JsonNode>($"/Configs?address={BackendFixture.Sensor}");
        var unclaimed = await Client.PostAsJsonAsync($"/Configs?address={BackendFixture.Sensor}", vehicle);
        await Client.PostAsJsonAsync("/Claim/add", new { mac = Mac, code = Code, memo = "" });
        var written = await Client.PostAsJsonAsync($"/Configs?address={BackendFixture.Sensor}", vehicle);
        var vehicleId = VehicleId();
        var reset = await Client.PostAsync($"/Configs/factoryReset?address={BackendFixture.Sensor}", null);

        Assert.Equal(["Variant:Standard", "SECURITY_CODE:Unknown"],
            config!["characteristics"]!.AsArray().Select(c => $"{c!["name"]}:{c["enumValue"] ?? c["securityCodeValue"]}"));
        Assert.Equal((HttpStatusCode.InternalServerError, """{"description":"Sensor is not claimed."}"""), (unclaimed.StatusCode, await unclaimed.Content.ReadAsStringAsync()));
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (written.StatusCode, reset.StatusCode));
        Assert.Equal(("00000007", "00000000"), (vehicleId, VehicleId()));
    }

    [Fact]
    public async Task SensorUpdates_ListThePacks_AndAnUpdateTellsEachStage()
    {
        await fixture.SensorSeen();
        fixture.Dcs.OtaAnswers.Add(new() { Success = new() { Percentage = 50, Message = "half" } });
        var steps = new List<string>();
        using var _ = fixture.Get<SensorUpdateObservable>().Subscribe(events => steps.AddRange(events.Select(e => JsonSerializer.Serialize(e.value))));

        var tpms = await Client.GetStringAsync("/SensorUpdate");
        var ir = await Client.GetStringAsync("/IrSensorUpdate");
        var updated = await Client.PostAsync($"/SensorUpdate?address={BackendFixture.Sensor}&firmwareVersion=4.0", null);

        Assert.Equal(("""["1.0","4.0"]""", """["1.0"]""", HttpStatusCode.OK), (tpms, ir, updated.StatusCode));
        Assert.Equal([
            """{"percentage":0,"status":0,"message":null}""", """{"percentage":0,"status":1,"message":"Reading characteristics"}""",
            """{"percentage":50,"status":1,"message":"half"}""", """{"percentage":0,"status":2,"message":"Writing characteristics"}""",
            """{"percentage":0,"status":3,"message":"Firmware 4.0 installed."}""", """{"percentage":0,"status":4,"message":null}"""], steps);
        fixture.Dcs.OtaAnswers.Clear();
    }

    [Fact]
    public async Task ReportSensorState_SendsTheReport_OrTellsWhyTheSensorCouldNotBeRead()
    {
        await fixture.SensorSeen();

        var report = await Client.GetFromJsonAsync<JsonNode>($"/ReportSensorState?address={BackendFixture.Sensor}");
        fixture.Dcs.GetError = BluetoothErrorType.AccessDenied;
        var unread = await Client.GetAsync($"/ReportSensorState?address={BackendFixture.Sensor}");
        fixture.Dcs.GetError = null;

        Assert.Equal((null, null, 2), ((string?)report!["description"], (string?)report["fileContent"], report["characteristics"]!.AsArray().Count));
        Assert.Equal((HttpStatusCode.InternalServerError, "Bluetooth device operation is denied."),
            (unread.StatusCode, (string?)(await unread.Content.ReadFromJsonAsync<JsonNode>())!["description"]));
    }

    [Fact]
    public async Task Events_BeginWithTheBluetoothAndCanStatus()
    {
        using var response = await Client.GetAsync("/Events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());

        var first = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await reader.ReadLineAsync();
        var second = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("text/event-stream", response.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("""data:[{"eventName":"bluetoothCommunicationStatusChanged","value":{"syncState":""", first);
        Assert.StartsWith("""data:[{"eventName":"canCommunicationStatusChanged","value":{"syncState":""", second);
    }
}
