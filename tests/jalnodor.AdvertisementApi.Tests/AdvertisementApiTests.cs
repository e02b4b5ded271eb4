using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using jalnodor.Core.Tests.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.License;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace jalnodor.AdvertisementApi.Tests;

/// <summary>
/// The API as Program starts it, in process, on a new tag database. Its settings file is one per
/// machine: it is kept at the start and put back at the end.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    private static readonly string SettingsPath = ApplicationPaths.ApiCustomSettingsPath;
    private readonly string? SavedSettings = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;
    internal readonly WebApplicationFactory<Program> App = new();

    public ApiFixture()
    {
        foreach (var database in Directory.GetFiles(ApplicationPaths.ProgramData, "AdvertisementApi*.lite"))
        {
            File.Delete(database);
        }
    }

    public void Dispose()
    {
        App.Dispose();
        if (SavedSettings is null)
        {
            File.Delete(SettingsPath);
        }
        else
        {
            File.WriteAllText(SettingsPath, SavedSettings);
        }
    }
}

public class AdvertisementApiTests(ApiFixture fixture) : IClassFixture<ApiFixture>
{
    private static readonly IPAddress Elsewhere = IPAddress.Parse("192.0.2.10");
    private readonly HttpClient Client = fixture.App.CreateClient();

    [Fact]
    public async Task Tags_SetTextAndBinary_GetAndList()
    {
        await Client.DeleteAsync("/Tags/11");
        var text = await Client.PostAsync("/Tags/11/name", new StringContent("front left"));
        var binary = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };
        await Client.PostAsync("/Tags/11/raw", binary);

        Assert.Equal("""{"sensorAddress":11,"tagKey":"name","tagType":"UTF8","tagLength":10}""", await text.Content.ReadAsStringAsync());
        var name = await Client.GetAsync("/Tags/11/name");
        Assert.Equal(("text/plain", "front left"), (name.Content.Headers.ContentType!.MediaType, await name.Content.ReadAsStringAsync()));
        Assert.Equal([1, 2, 3], await Client.GetByteArrayAsync("/Tags/11/raw"));
        Assert.Equal("""[{"sensorAddress":11,"tagKey":"name","tagType":"UTF8","tagLength":10},{"sensorAddress":11,"tagKey":"raw","tagType":"Binary","tagLength":3}]""",
            await Client.GetStringAsync("/Tags/11"));
    }

    [Fact]
    public async Task Tags_DeleteOne_ASensors_All()
    {
        foreach (var tag in new[] { "/Tags/21/a", "/Tags/21/b", "/Tags/22/a" })
        {
            await Client.PostAsync(tag, new StringContent("v"));
        }

        Assert.Equal(HttpStatusCode.OK, (await Client.DeleteAsync("/Tags/21/a")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.DeleteAsync("/Tags/21/a")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("/Tags/21/a")).StatusCode);
        await Client.DeleteAsync("/Tags/21");
        Assert.Equal("[]", await Client.GetStringAsync("/Tags/21"));
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync("/Tags/22/a")).StatusCode);
        await Client.DeleteAsync("/Tags");
        Assert.Equal("[]", await Client.GetStringAsync("/Tags/22"));
    }

    [Fact]
    public async Task Sensors_ListsTheSensorsGivenTags()
    {
        await Client.PostAsync("/Tags/31/name", new StringContent("rear right"));

        Assert.Contains("""{"sensorAddress":31}""", await Client.GetStringAsync("/Sensors"));
    }

    [Fact]
    public async Task Configuration_FromThisMachine_IsWrittenReadAndApplied()
    {
        var settings = """{"ApiConfiguration":{"receivers":[{"title":"Pit","address":"127.0.0.1:1"}]}}""";

        Assert.Equal(200, (await Configuration(IPAddress.Loopback, settings)).status);

        Assert.Equal((200, settings), await Configuration(IPAddress.Loopback));
        var receivers = fixture.App.Services.GetRequiredService<ReceiverClients>().Receivers.Value;
        Assert.Equal(["Pit"], receivers.Select(r => r.Receiver.title));
    }

    [Fact]
    public async Task Configuration_FromElsewhere_IsRefused()
    {
        await Configuration(IPAddress.Loopback, """{"kept":true}""");

        Assert.Equal(401, (await Configuration(Elsewhere, "{}")).status);
        Assert.Equal("""{"kept":true}""", File.ReadAllText(ApplicationPaths.ApiCustomSettingsPath));
    }

    [Fact]
    public async Task Configuration_TextBody_IsUnsupportedAndLeavesTheSettings()
    {
        await Configuration(IPAddress.Loopback, """{"kept":true}""");

        Assert.Equal(415, (await Configuration(IPAddress.Loopback, "hello", "text/plain")).status);
        Assert.Equal("""{"kept":true}""", File.ReadAllText(ApplicationPaths.ApiCustomSettingsPath));
    }

    [Fact]
    public async Task LicenseRequest_IsThisMachinesEncryptedRequestFile()
    {
        var response = await Client.GetAsync("/LicenseRequest");

        Assert.Equal("LicenseRequest.bf1licreq", response.Content.Headers.ContentDisposition!.FileName);
        var request = Convert.FromBase64String(await response.Content.ReadAsStringAsync());
        Assert.Equal(new FingerprintTools().PublicFingerprint, request[..32]);
        Assert.DoesNotContain(new FingerprintTools().FingerprintAsString, Encoding.UTF8.GetString(request));
    }

    [Fact]
    public async Task Connections_ReceiverNotThere_ThenConnectedWhenTheDcsAnswers()
    {
        var port = FreePort();
        await Configuration(IPAddress.Loopback, Receivers(("Bench", port)));
        using var events = new StreamReader(await Client.GetStreamAsync("/Connections"));

        Assert.Contains("""{"name":"Bench","status":"Disconnected"}""", await events.ReadLineAsync());

        await using var dcs = await FakeDcs.Start(port);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        string? line;
        do
        {
            line = await events.ReadLineAsync(timeout.Token);
        } while (line is not null && !line.Contains("""{"name":"Bench","status":"Connected"}"""));
        Assert.NotNull(line);
    }

    [Fact]
    public async Task Advertisements_WithoutValidLicence_AreRefused()
    {
        using var response = await Client.GetAsync("/Advertisements?ClientSecret=secret");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("No valid licence on this machine.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Info_WithoutLicence_GivesVersionAndAddressesOnly()
    {
        var info = await Client.GetStringAsync("/Info");

        Assert.StartsWith("""{"updateInfo":null,"apiVersion":"1.13.1","licenseExpirationDate":null,"ipAddresses":["127.0.0.1",""", info);
        Assert.EndsWith("""],"securityCodes":null}""", info);
    }

    [Fact]
    public async Task LoggingPackage_HoldsTheAppInfoAndThePackageOfEachReceiverThatAnswers()
    {
        var port = FreePort();
        await using var dcs = await FakeDcs.Start(port);
        await Configuration(IPAddress.Loopback, Receivers(("Bench", port), ("Gone", FreePort())));

        using var zip = new ZipArchive(await Client.GetStreamAsync("/Info/loggingPackage"));

        var names = zip.Entries.Select(e => e.Name).ToList();
        Assert.Contains(names, n => n.EndsWith("Info.txt"));
        Assert.DoesNotContain("Gone.zip", names);
        using var package = new StreamReader(zip.GetEntry("Bench.zip")!.Open());
        Assert.Equal("package", await package.ReadToEndAsync());
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Receivers(params (string title, int port)[] receivers) =>
        """{"ApiConfiguration":{"receivers":[""" +
        string.Join(",", receivers.Select(r => $$"""{"title":"{{r.title}}","address":"127.0.0.1:{{r.port}}"}""")) + "]}}";

    /// <summary>
    /// GET /Configuration, or POST when settings are given, from the given address.
    /// </summary>
    private async Task<(int status, string body)> Configuration(IPAddress from, string? settings = null, string contentType = "application/json")
    {
        var context = await fixture.App.Server.SendAsync(c =>
        {
            c.Connection.RemoteIpAddress = from;
            c.Request.Path = "/Configuration";
            c.Request.Method = settings is null ? "GET" : "POST";
            if (settings is not null)
            {
                c.Request.ContentType = contentType;
                c.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(settings));
            }
        });
        return (context.Response.StatusCode, await new StreamReader(context.Response.Body).ReadToEndAsync());
    }
}
