/*
 * Tests for the sensor endpoints: claims and memos, clearing tyre sensors, reading and writing
 * configurations, firmware updates, state reports and the server-sent event stream. They share the
 * collection fixture and its DCS double. Tests that need the sensor call `fixture.SensorSeen`
 * first, and claim tests remove the claim first so they start unclaimed. Two tests build
 * `SensorEventsObservable` and `EventsController` directly from hand-fed sources, to check how a
 * bad reading ends the sensor events and how event batches are written.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using caldatix.OneSystem.Common.Tpms.Claiming;
using caldatix.OneSystem.Common.Tpms.Models;
using jalnodor.Controllers;
using jalnodor.Core.Data;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;
using jalnodor.Events;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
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
    /// <summary>
    /// The correct claim code. The MAC without dashes ("A1B2C3D4E5F6") is parsed as hex into six
    /// bytes and passed to `SvcGenerator.GenerateCode`.
    /// </summary>
    private static readonly string Code = SvcGenerator.GenerateCode(Convert.FromHexString(Mac.Replace("-", "")));

    /// <summary>
    /// Returns the memo of the claim entry whose `mac` is the dash-less address. It returns "none"
    /// when there is no such entry or it has no memo.
    /// </summary>
    private async Task<string> ClaimMemo()
    {
        var entries = (await Client.GetFromJsonAsync<JsonNode>("/Claim/info"))!["entries"]!.AsArray();
        return (string?)entries.FirstOrDefault(e => (string?)e!["mac"] == Mac.Replace("-", ""))?["memo"] ?? "none";
    }

    [Fact]
    public async Task Claim_WithTheCode_ExportRemoveImportAndMemos()
    {
        // Removes any claim left by other tests, so the add below starts from an unclaimed sensor.
        await Client.PostAsJsonAsync("/Claim/remove", new { macs = new[] { Mac } });

        var added = await Client.PostAsJsonAsync("/Claim/add", new { mac = Mac, code = Code, memo = "bay 3" });
        var memo = await ClaimMemo();
        // The exported `fileContent` is kept as a string and fed back to import after the claim is
        // removed.
        var file = (string)(await (await Client.PostAsJsonAsync("/Claim/export", new { macs = new[] { Mac } })).Content.ReadFromJsonAsync<JsonNode>())!["fileContent"]!;
        await Client.PostAsJsonAsync("/Claim/remove", new { macs = new[] { Mac } });
        var removed = await ClaimMemo();
        // `memoPrefix` is put before each imported memo, so "bay 3" comes back as "moved: bay 3".
        var imported = await Client.PostAsJsonAsync("/Claim/import", new { fileContent = file, skipMemos = false, memoPrefix = "moved: " });
        var importedMemo = await ClaimMemo();
        // The replaced memo "bay 4" is read by the last `ClaimMemo` call inside the assertion.
        await Client.PostAsJsonAsync("/Claim/modifyMemos", new { macs = new[] { Mac }, newMemo = "bay 4" });

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (added.StatusCode, imported.StatusCode));
        Assert.Equal(("bay 3", "none", "moved: bay 3", "bay 4"), (memo, removed, importedMemo, await ClaimMemo()));
    }

    /// <summary>
    /// The three cases are a wrong code, an empty code that asks for auto-claiming, and a MAC of
    /// only whitespace. Each gets 400 with its own description.
    /// </summary>
    [Theory]
    [InlineData(Mac, "abc", "The specified code is incorrect.")]
    [InlineData(Mac, "", "The specified sensor is not close enough for auto-claiming.")]
    [InlineData(" ", "abc", "Sensor MAC address cannot be empty.")]
    public async Task Claim_WrongCodeAutoClaimWithoutLicenceOrNoMac_Is400(string mac, string code, string description)
    {
        // The sensor is seen at -20 dBm, yet an empty code is still refused with the "not close
        // enough" description.
        await fixture.SensorSeen(rssi: -20);

        var refused = await Client.PostAsJsonAsync("/Claim/add", new { mac, code, memo = "" });

        // The expected body is serialized from an anonymous object, giving `{"description":"..."}`
        // with the same escaping as the server.
        Assert.Equal((HttpStatusCode.BadRequest, JsonSerializer.Serialize(new { description })), (refused.StatusCode, await refused.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task ClearTyreSensors_OnlyOfflineKeepsTheOnlineSensor_AllClearsIt()
    {
        await fixture.SensorSeen();
        var monitor = fixture.Get<SensorStateMonitor>();
        // The monitor is keyed by `PhysicalAddress`, so the fixture's sensor string is converted
        // before lookup.
        var mac = MacConverter.ToPhysicalAddress(BackendFixture.Sensor);

        // With `onlyOffline` true, the sensor just seen stays; only the second call with false
        // removes its reading.
        await Client.PostAsJsonAsync("/ClearTyreSensors", new { onlyOffline = true });
        var afterOffline = monitor.GetLastReading(mac);
        await Client.PostAsJsonAsync("/ClearTyreSensors", new { onlyOffline = false });

        Assert.NotNull(afterOffline);
        Assert.Null(monitor.GetLastReading(mac));
    }

    /// <summary>
    /// Hex of the bytes the DCS double holds for the sensor under `FakeDcs.Uuid(4)`. After writing
    /// VEHICLE_ID 7 it reads "00000007".
    /// </summary>
    private string VehicleId() => Convert.ToHexString(fixture.Dcs.Sensors[BackendFixture.Sensor][Core.Tests.Ecu.FakeDcs.Uuid(4).ToString()]);

    [Fact]
    public async Task Configs_GetShowsVariantAndCode_WriteNeedsAClaim_ThenWritesAndResets()
    {
        await Client.PostAsJsonAsync("/Claim/remove", new { macs = new[] { Mac } });
        await fixture.SensorSeen();
        // A write request setting VEHICLE_ID to 7. It is reused, changed to 9, for the
        // security-code case.
        var vehicle = new { characteristics = new[] { new { name = "VEHICLE_ID", title = "", description = "", category = "", canRead = true, canWrite = true, type = 0, numberValue = 7 } } };

        // Without a licence the configuration shows only the Variant enum and a SECURITY_CODE of
        // "Unknown".
        var config = await Client.GetFromJsonAsync<JsonNode>($"/Configs?address={BackendFixture.Sensor}");
        // An unclaimed sensor's write fails with 500 and "Sensor is not claimed.", not with 400.
        var unclaimed = await Client.PostAsJsonAsync($"/Configs?address={BackendFixture.Sensor}", vehicle);
        await Client.PostAsJsonAsync("/Claim/add", new { mac = Mac, code = Code, memo = "" });
        var written = await Client.PostAsJsonAsync($"/Configs?address={BackendFixture.Sensor}", vehicle);
        var vehicleId = VehicleId();
        // `with` copies the anonymous VEHICLE_ID entry with 9. Adding a SECURITY_CODE of "Unknown"
        // makes the write fail with 500.
        var unknownCode = await Client.PostAsJsonAsync($"/Configs?address={BackendFixture.Sensor}", new { characteristics = new object[] {
            vehicle.characteristics[0] with { numberValue = 9 },
            new { name = "SECURITY_CODE", title = "", description = "", category = "", canRead = true, canWrite = true, type = 5, securityCodeValue = "Unknown" } } });
        // After factory reset the double's vehicle-id bytes read "00000000".
        var reset = await Client.PostAsync($"/Configs/factoryReset?address={BackendFixture.Sensor}", null);

        Assert.Equal(["Variant:Standard", "SECURITY_CODE:Unknown"],
            config!["characteristics"]!.AsArray().Select(c => $"{c!["name"]}:{c["enumValue"] ?? c["securityCodeValue"]}"));
        Assert.Equal((HttpStatusCode.InternalServerError, """{"description":"Sensor is not claimed."}"""), (unclaimed.StatusCode, await unclaimed.Content.ReadAsStringAsync()));
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (written.StatusCode, reset.StatusCode));
        Assert.Equal(HttpStatusCode.InternalServerError, unknownCode.StatusCode);
        Assert.Equal(("00000007", "00000000"), (vehicleId, VehicleId()));
    }

    [Fact]
    public async Task SensorUpdates_ListThePacks_AndAnUpdateTellsEachStage()
    {
        await fixture.SensorSeen();
        // A queued OTA answer at 50% with "half", expected between the reading and writing stages.
        fixture.Dcs.OtaAnswers.Add(new() { Success = new() { Percentage = 50, Message = "half" } });
        var steps = new List<string>();
        // Collects the serialized value of every update event; `using` ends the subscription when
        // the test ends.
        using var _ = fixture.Get<SensorUpdateObservable>().Subscribe(events => steps.AddRange(events.Select(e => JsonSerializer.Serialize(e.value))));

        var tpms = await Client.GetStringAsync("/SensorUpdate");
        var ir = await Client.GetStringAsync("/IrSensorUpdate");
        // Updating to 4.0 emits stages with status 0 to 4 in order, and ends with "Firmware 4.0
        // installed.".
        var updated = await Client.PostAsync($"/SensorUpdate?address={BackendFixture.Sensor}&firmwareVersion=4.0", null);

        Assert.Equal(("""["1.0","4.0"]""", """["1.0"]""", HttpStatusCode.OK), (tpms, ir, updated.StatusCode));
        Assert.Equal([
            """{"percentage":0,"status":0,"message":null}""", """{"percentage":0,"status":1,"message":"Reading characteristics"}""",
            """{"percentage":50,"status":1,"message":"half"}""", """{"percentage":0,"status":2,"message":"Writing characteristics"}""",
            """{"percentage":0,"status":3,"message":"Firmware 4.0 installed."}""", """{"percentage":0,"status":4,"message":null}"""], steps);
        // Clears the queued answers so a later test does not receive this one.
        fixture.Dcs.OtaAnswers.Clear();
    }

    [Fact]
    public async Task ReportSensorState_SendsTheReport_OrTellsWhyTheSensorCouldNotBeRead()
    {
        await fixture.SensorSeen();

        var report = await Client.GetFromJsonAsync<JsonNode>($"/ReportSensorState?address={BackendFixture.Sensor}");
        // Makes the double's next read fail with AccessDenied, then resets it so later reads work.
        fixture.Dcs.GetError = BluetoothErrorType.AccessDenied;
        var unread = await Client.GetAsync($"/ReportSensorState?address={BackendFixture.Sensor}");
        fixture.Dcs.GetError = null;

        // A successful report has no description or file content and two characteristics.
        Assert.Equal((null, null, 2), ((string?)report!["description"], (string?)report["fileContent"], report["characteristics"]!.AsArray().Count));
        Assert.Equal((HttpStatusCode.InternalServerError, "Bluetooth device operation is denied."),
            (unread.StatusCode, (string?)(await unread.Content.ReadFromJsonAsync<JsonNode>())!["description"]));
    }

    [Fact]
    public async Task Events_BeginWithTheBluetoothAndCanStatus()
    {
        // `ResponseHeadersRead` returns once headers arrive, because the event stream body does
        // not end.
        using var response = await Client.GetAsync("/Events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());

        // The timeout makes the test fail, rather than hang, if no event arrives.
        var first = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // Skips the blank line that ends each server-sent event.
        await reader.ReadLineAsync();
        var second = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("text/event-stream", response.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("""data:[{"eventName":"bluetoothCommunicationStatusChanged","value":{"syncState":""", first);
        Assert.StartsWith("""data:[{"eventName":"canCommunicationStatusChanged","value":{"syncState":""", second);
    }

    /// <summary>
    /// Feeds hand-made readings to `SensorEventsObservable` in place of a real monitor.
    /// </summary>
    private sealed class Monitor(IObservable<IEnumerable<SensorReading>> readings) : ISensorMonitor
    {
        public IObservable<IEnumerable<SensorReading>> Readings => readings;
    }

    [Fact]
    public void SensorEvents_TellASensorSeenNowConnected_AndAReadingThatCannotBeShownEndsThem()
    {
        var readings = new Subject<IEnumerable<SensorReading>>();
        var received = new List<EventDto>();
        Exception? error = null;
        // Errors from the stream are captured in `error` instead of thrown, so the test can check
        // which exception ended it.
        using var _ = SensorEventsObservable.Make(new Monitor(readings), fixture.Get<ClaimingService>(), fixture.Get<IMetadataStorage>(),
            new SetDiffer<SensorDto, string>(), fixture.Get<LicenseCheck>()).Subscribe(received.AddRange, e => error = e);
        var address = PhysicalAddress.Parse("010203040506");

        // A reading seen now yields a single sensor event marked connected.
        readings.OnNext([new SensorReading(address) { LastSeenTimestamp = DateTimeOffset.Now }]);
        // Wheel position 9, cast to `WheelPosition`, cannot be shown. It ends the stream with
        // `ArgumentOutOfRangeException`, and no second event is received.
        readings.OnNext([new SensorReading(address) { LastSeenTimestamp = DateTimeOffset.Now, WheelPosition = (WheelPosition)9 }]);

        Assert.True(((SensorDto)Assert.Single(received).value).connected);
        Assert.IsType<ArgumentOutOfRangeException>(error);
    }

    /// <summary>
    /// Delays each write by 50 ms, so batches written over each other would show up mixed in the
    /// body.
    /// </summary>
    private sealed class SlowStream : MemoryStream
    {
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await Task.Delay(50, cancellationToken);
            await base.WriteAsync(buffer, cancellationToken);
        }
    }

    [Fact]
    public async Task Events_AreWrittenOneBatchAfterAnother_AndEndWhenTheClientLeaves()
    {
        EventsController Events(IObservable<IEnumerable<EventDto>> events, HttpContext context) =>
            new(events) { ControllerContext = new ControllerContext { HttpContext = context } };
        var body = new SlowStream();
        var written = new DefaultHttpContext();
        written.Response.Body = body;
        using var leaving = new CancellationTokenSource();

        // Two batches from a finite source. `Get` completes once both are written; the 5-second
        // limit fails the test if it does not.
        await Events(new[] { new[] { new EventDto("a", 1) }, new[] { new EventDto("b", 2) } }.ToObservable(), written).Get().WaitAsync(TimeSpan.FromSeconds(5));
        // A source that never emits, with a cancellable `RequestAborted` token standing in for a
        // client that leaves.
        var left = Events(Observable.Never<IEnumerable<EventDto>>(), new DefaultHttpContext { RequestAborted = leaving.Token }).Get();
        leaving.Cancel();

        // Each batch is written as `data:` plus its JSON array, then a blank line, and the batches
        // appear in source order.
        Assert.Equal("data:[{\"eventName\":\"a\",\"value\":1}]\n\ndata:[{\"eventName\":\"b\",\"value\":2}]\n\n", Encoding.UTF8.GetString(body.ToArray()));
        // Cancelling the token must let `Get` finish even though no event ever came.
        await left.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
