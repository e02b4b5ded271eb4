/*
 * Drives the ECU endpoints over HTTP against the shared backend and steers the DCS double through
 * its settable results and recorded writes. It covers discovery, reading and writing
 * configuration, factory reset, ECU sensor events and firmware flashing. Tests that touch an ECU's
 * configuration run discovery first so FL is known. They clear the recorded writes after discovery
 * so only their own writes are counted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Google.Protobuf.WellKnownTypes;
using jalnodor.Core.Ecu.EcuFirmwareUpdate;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using jalnodor.Events;
using static jalnodor.Core.IProgress;
using DiscoverResult = jalnodor.DeviceCommunicationService.Xcp.Interface.DiscoverResponse.Types.DiscoverResult;

namespace jalnodor.Tests;

/// <summary>
/// The ECU jobs over the DCS double, which reports one ECU at FL with firmware 1.0.7, the version
/// of its ECU data pack.
/// </summary>
[Collection(nameof(BackendFixture))]
public class EcuTests(BackendFixture fixture)
{
    private readonly HttpClient Client = fixture.Client;

    [Theory]
    [InlineData(DiscoverResult.Success, """{"result":"Discovered 1 ECU(s)","detailedResult":"Success, Discovered: [FL (XCP IDs:0/0 Major=1 Minor=0 Build=7)]"}""")]
    [InlineData(DiscoverResult.NoResponse, """{"result":"Broadcast failed!","detailedResult":null}""")]
    [InlineData(DiscoverResult.ProviderMissing, """{"result":"CAN not found!","detailedResult":null}""")]
    public async Task DiscoverCan_TellsTheEcusFound_OrWhyNone(DiscoverResult result, string expected)
    {
        // The fixture is shared, so the discovery result is put back in finally even when an
        // assertion fails.
        fixture.Dcs.DiscoverResult = result;
        try
        {
            var discovered = await Client.PutAsync("/Communications/can/discover", null);
            Assert.Equal(expected, await discovered.Content.ReadAsStringAsync());
        }
        finally
        {
            fixture.Dcs.DiscoverResult = DiscoverResult.Success;
        }
    }

    [Fact]
    public async Task EcuConfigs_Get_GivesVariantAndFullVersion_AndNoCharacteristicWithoutLicence()
    {
        await Client.PutAsync("/Communications/can/discover", null);

        var configs = await Client.GetFromJsonAsync<JsonNode>("/EcuConfigs?location=FL&configValueSource=ECU");

        // Only the variant and the full version come back; each config shows its enumValue if it
        // has one, otherwise its ascii text.
        Assert.Equal(["Variant:Standard", "Full version:1.0.7"],
            configs!["configs"]!.AsArray().Select(c => $"{c!["name"]}:{c["enumValue"] ?? c["ascii"]}"));
    }

    [Fact]
    public async Task EcuConfigs_Get_UnknownLocationOrOfflineEcu_Is500()
    {
        var unknown = await Client.GetAsync("/EcuConfigs?location=XX&configValueSource=ECU");
        // XX is no location and gives the generic error; RR is a location the double does not
        // report, so that ECU is offline.
        var offline = await Client.GetAsync("/EcuConfigs?location=RR&configValueSource=ECU");

        Assert.Equal((HttpStatusCode.InternalServerError, """{"description":"Unknown error."}"""), (unknown.StatusCode, await unknown.Content.ReadAsStringAsync()));
        Assert.Equal((HttpStatusCode.InternalServerError, """{"description":"ECU is offline."}"""), (offline.StatusCode, await offline.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task EcuConfigs_Post_WritesAValue_ButNotAnotherManufacturer()
    {
        await Client.PutAsync("/Communications/can/discover", null);
        fixture.Dcs.Writes.Clear();
        // A request body with one configuration entry, where only the name and number vary.
        static object Config(string name, double number) => new { configs = new[] { new { name, number, description = "", category = "", readOnly = false, title = "" } } };

        var written = await Client.PostAsJsonAsync("/EcuConfigs?location=FL", Config("config.license.team_id", 5));
        var refused = await Client.PostAsJsonAsync("/EcuConfigs?location=FL", Config("config.license.manu_id", 2));

        Assert.Equal(HttpStatusCode.OK, written.StatusCode);
        // The allowed write reaches the double once, carrying team ID 5.
        Assert.Equal(5, Assert.Single(Assert.Single(fixture.Dcs.Writes).Request.Characteristics).Number);
        Assert.Equal((HttpStatusCode.InternalServerError, """{"description":"Changing manufacturer ID and series ID is not allowed."}"""),
            (refused.StatusCode, await refused.Content.ReadAsStringAsync()));
        // Still one write: the refused manufacturer change never reaches the DCS.
        Assert.Single(fixture.Dcs.Writes);
    }

    [Fact]
    public async Task EcuConfigs_FactoryReset_WritesTheVariantsDefaults()
    {
        await Client.PutAsync("/Communications/can/discover", null);
        fixture.Dcs.Writes.Clear();

        var reset = await Client.PostAsync("/EcuConfigs/factoryReset?location=FL", null);

        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        // The four defaults go out in one write; Order sorts the texts so the order inside the
        // request does not matter.
        Assert.Equal(["config.license.manu_id=1", "config.license.series_id=1", "config.license.team_id=1", "config.mode=0"],
            Assert.Single(fixture.Dcs.Writes).Request.Characteristics.Select(c => $"{c.Name}={c.Number}").Order());
    }

    [Fact]
    public async Task Events_TellTheTyreSensorAnEcuReports()
    {
        // ResponseHeadersRead returns once the headers arrive, so the event stream can be read
        // line by line while it stays open.
        using var response = await Client.GetAsync("/Events", HttpCompletionOption.ResponseHeadersRead);
        using var events = new StreamReader(await response.Content.ReadAsStreamAsync());
        // The signal update is written only after the stream has produced its first line.
        await events.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Signal Sent(string name, double value) =>
            new() { DeviceName = "ECU_FL", MessageName = "ECU_FL_WS_DATA", SignalName = name, CurrentValue = value, LastUpdate = Timestamp.FromDateTime(DateTime.UtcNow) };
        // Pressure 2400 and temperature 31 pass through unchanged; GAS_LOSS 1 sets gasLoss and
        // leaves every other warning flag false.
        fixture.Dcs.Signals.Writer.TryWrite(new SignalUpdate { Success = new() { Signals = { Sent("PRESSURE", 2400), Sent("Temperature", 31), Sent("GAS_LOSS", 1) } } });

        string? line;
        do
        {
            line = await events.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
        } while (!line!.Contains("ecuSensor"));
        Assert.Equal("""data:[{"eventName":"ecuSensorAdded","value":{"location":"FL","pressure":2400.0,"temperature":31.0,"warningFlags":""" +
            """{"warning":false,"highTemp":false,"underPressureHard":false,"underPressureSoft":false,"gasLoss":true,"runFlat":false}}}]""", line);
    }

    [Fact]
    public async Task EcuUpdate_ListsThePacks_AndFlashes_TellingEachStep()
    {
        // The two flash answers, 40 and 100 percent, become the two Ongoing steps between Started
        // at 0 and Finished at 100.
        fixture.Dcs.FlashAnswers.AddRange([new() { Success = new() { Percentage = 40 } }, new() { Success = new() { Percentage = 100 } }]);
        var steps = new List<EcuUpdateObservable.EcuUpdateProgressDto>();
        using var _ = EcuUpdateObservable.MakeEcuUpdateObservable(fixture.Get<IEcuOverXcpUpdate>())
            .Subscribe(events => steps.AddRange(events.Select(e => (EcuUpdateObservable.EcuUpdateProgressDto)e.value)));

        var versions = await Client.GetStringAsync("/EcuUpdate");
        var flashed = await Client.PostAsync("/EcuUpdate?location=FR&firmwareVersion=1.0", null);
        // XX is no location, so the flash request is answered with 500.
        var unknown = await Client.PostAsync("/EcuUpdate?location=XX&firmwareVersion=1.0", null);

        Assert.Equal("""["1.0"]""", versions);
        Assert.Equal(HttpStatusCode.OK, flashed.StatusCode);
        Assert.Equal([(0u, ProgressStatus.Started), (40u, ProgressStatus.Ongoing), (100u, ProgressStatus.Ongoing), (100u, ProgressStatus.Finished)],
            steps.Select(s => (s.percentage, s.status)));
        Assert.All(steps, s => Assert.Equal("FR", s.location));
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        // The answers are cleared so later flashes start with none.
        fixture.Dcs.FlashAnswers.Clear();
    }
}
