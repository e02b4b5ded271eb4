using System.Reflection;
using jalnodor.Core.UpdateChecker;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using UpdateServerStandIn;

namespace jalnodor.Core.Tests;

public class UpdateCheckerTests
{
    private static readonly Version ThisVersion = Assembly.GetEntryAssembly()!.GetName().Version!;

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public async Task OffersOnlyANewerVersion_AndNeverALicence(int majorsAhead, bool offered)
    {
        var latest = new Version(ThisVersion.Major + majorsAhead, 0, 0);
        await using var server = await Start(latest.ToString());

        var result = await Check(server.Urls.First(), "public-fingerprint");

        var response = result.Force();
        Assert.Null(response.licenseInfo);
        Assert.Equal(offered ? latest.ToString() : null, VersionInfoDto.FromResponse(response)?.version);
    }

    [Fact]
    public async Task RefusedRequest_GivesTheServersStatus()
    {
        await using var server = await Start("1.0");

        var (code, message) = (await Check(server.Urls.First(), "")).ForceError();

        Assert.Equal(400, code);
        Assert.Contains("no machine", message);
    }

    [Fact]
    public async Task UnreachableServer_Gives503()
    {
        Assert.Equal(503, (await Check("http://localhost:1", "public-fingerprint")).ForceError().code);
    }

    private static async Task<WebApplication> Start(string latestVersion)
    {
        var server = UpdateServer.Create(["--urls", "http://127.0.0.1:0", "--LatestVersion", latestVersion]);
        await server.StartAsync();
        return server;
    }

    private static Task<Utilities.Result<UpdateInfoResponse, (int code, string message)>> Check(string url, string fingerprint) =>
        UpdateChecker.UpdateChecker.GetUpdateInfo(new HttpClient(), Options.Create(new VersionCheckOptions { Url = url }), [], [],
            fingerprint, null);
}
