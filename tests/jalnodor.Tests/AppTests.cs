/*
 * Checks the program-level endpoints through the shared backend host. It covers the version
 * string, the missing licence and a refused licence file, and the sealing of a licence request
 * with the machine's key. It also covers the update check against the update server and firmware
 * copying into the handheld tool folder. The host is shared, so the licence tests check afterwards
 * that the mode has stayed None.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using jalnodor.Events;
using jalnodor.License;

namespace jalnodor.Tests;

/// <summary>
/// The jobs around the program itself: its version, the licence (there is none, and none can be
/// made), the update check and the handheld tool.
/// </summary>
[Collection(nameof(BackendFixture))]
public class AppTests(BackendFixture fixture)
{
    private readonly HttpClient Client = fixture.Client;

    [Fact]
    public async Task Version_IsTheProgramsVersion()
    {
        Assert.Equal("""{"version":"1.13.1"}""", await Client.GetStringAsync("/Version"));
    }

    [Fact]
    public async Task License_WithoutOne_IsNoneWithoutCodes_AndAFileIsRefused()
    {
        var licence = await Client.GetFromJsonAsync<JsonNode>("/License");
        var codes = await Client.PostAsJsonAsync("/License/availableCodes", new { alias = "A-1" });
        // 96 zero bytes, base64 encoded, are posted as a licence file; they must be refused with
        // 409 and leave the mode at None.
        var refused = await Client.PostAsJsonAsync("/License", new { content = Convert.ToBase64String(new byte[96]) });

        Assert.Equal("""{"licMode":"None","expirationDate":null,"serverExpirationDate":null,"autoClaimThreshold":2147483647,"description":"","securityCodes":[]}""",
            licence!.ToJsonString());
        Assert.Equal("""{"securityCodes":[]}""", await codes.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Equal("None", (string?)(await Client.GetFromJsonAsync<JsonNode>("/License"))!["licMode"]);
    }

    [Fact]
    public async Task LicenseRequest_IsSealedWithThisMachinesKey()
    {
        var request = await Client.GetFromJsonAsync<JsonNode>("/LicenseRequest");

        var sealedRequest = Convert.FromBase64String((string)request!["requestContent"]!);
        // The first 32 bytes of the sealed request are the public fingerprint, and the fingerprint
        // text must not appear when the bytes are read as UTF-8.
        Assert.Equal(fixture.Get<FingerprintTools>().PublicFingerprint, sealedRequest[..32]);
        Assert.DoesNotContain(fixture.Get<FingerprintTools>().FingerprintAsString, System.Text.Encoding.UTF8.GetString(sealedRequest));
    }

    [Fact]
    public async Task CheckVersion_GivesTheUpdateServersNewerVersion_AndNoLicence()
    {
        // The update server was started with LatestVersion 99.1, which comes back here with no
        // download URL.
        Assert.Equal("""{"version":"99.1","downloadUrl":null}""", await Client.GetStringAsync("/CheckVersion"));
        Assert.Equal("None", (string?)(await Client.GetFromJsonAsync<JsonNode>("/License"))!["licMode"]);
    }

    [Fact]
    public async Task Handheld_OffersTheNewestFirmware_AndCopiesItOntoTheTool()
    {
        // HANDHELD.TXT in the tool folder gives the installed version 2.0. The 100 000-byte size
        // of FIRMWARE.BIN shows that 2.1 was copied rather than the one-byte 1.9.
        File.WriteAllText(Path.Combine(fixture.Folder, "tool", "HANDHELD.TXT"), "2.0\n");
        File.WriteAllBytes(Path.Combine(fixture.Folder, "firmware", "2.1.bin"), new byte[100_000]);
        File.WriteAllBytes(Path.Combine(fixture.Folder, "firmware", "1.9.bin"), [1]);
        var statuses = new List<Core.IProgress.ProgressStatus>();
        // The subscription is made before the requests so no progress event is missed; Distinct
        // folds repeated Ongoing events into one.
        using var _ = fixture.Get<HandheldUpdateProgressObservable>()
            .Subscribe(events => statuses.AddRange(events.Select(e => ((HandheldUpdateProgressObservable.HandheldEventDto)e.value).Status)));

        var info = await Client.GetStringAsync("/Handheld/updateInfo");
        var update = await Client.PostAsync("/Handheld/update", null);

        Assert.Equal("""{"version":"2.1","fileName":"2.1.bin","installedVersion":"2.0"}""", info);
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal(100_000, new FileInfo(Path.Combine(fixture.Folder, "tool", "FIRMWARE.BIN")).Length);
        Assert.Equal([Core.IProgress.ProgressStatus.Ongoing, Core.IProgress.ProgressStatus.Done], statuses.Distinct());
    }
}
