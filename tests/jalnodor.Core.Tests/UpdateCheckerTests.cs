/*
 * Starts a local update server that reports a given latest version, and checks that UpdateChecker
 * offers that version. It also checks that an unreachable server yields error code 503.
 */
using System.Reflection;
using jalnodor.Core.UpdateChecker;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using UpdateServerStandIn;

namespace jalnodor.Core.Tests;

public class UpdateCheckerTests
{
    private static readonly Version ThisVersion = Assembly.GetEntryAssembly()!.GetName().Version!;

    [Fact]
    public async Task TheServersNewerVersionIsOffered()
    {
        // One major version above this assembly's, so it is always newer.
        var latest = new Version(ThisVersion.Major + 1, 0, 0);
        await using var server = await Start(latest.ToString());

        var result = await Check(server.Urls.First(), "public-fingerprint");

        Assert.Equal(latest.ToString(), VersionInfoDto.FromResponse(result.Force())?.version);
    }

    [Fact]
    public async Task UnreachableServer_Gives503()
    {
        Assert.Equal(503, (await Check("http://localhost:1", "public-fingerprint")).ForceError().code);
    }

    private static async Task<WebApplication> Start(string latestVersion)
    {
        // Port 0 lets the system pick a free port, and server.Urls then gives the bound address.
        var server = UpdateServer.Create(["--urls", "http://127.0.0.1:0", "--LatestVersion", latestVersion]);
        await server.StartAsync();
        return server;
    }

    /// <summary>
    /// Only the URL and fingerprint vary between calls; the two lists are empty and the last
    /// argument is null.
    /// </summary>
    private static Task<Utilities.Result<UpdateInfoResponse, (int code, string message)>> Check(string url, string fingerprint) =>
        UpdateChecker.UpdateChecker.GetUpdateInfo(new HttpClient(), Options.Create(new VersionCheckOptions { Url = url }), [], [],
            fingerprint, null);
}
