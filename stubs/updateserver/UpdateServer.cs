// Stand-in for the vendor's update server, which is outside this product. It answers from its input
// only: /CheckVersion offers LatestVersion when the request's version is older, /Report accepts a
// report. It never returns a licence. Start: dotnet run -- --urls http://localhost:5080 --LatestVersion 2.0
using System.Text.Json.Nodes;

namespace UpdateServerStandIn;

public static class UpdateServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var latest = Version.Parse(app.Configuration["LatestVersion"] ?? "0.0");
        var downloadUrl = app.Configuration["DownloadUrl"];

        app.MapPost("/CheckVersion", (JsonObject request) =>
        {
            if (string.IsNullOrEmpty((string?)request["publicFingerprint"]) || !Version.TryParse((string?)request["version"], out var version))
            {
                return Results.BadRequest("The request names no machine or no version.");
            }
            var versionInfo = version < latest ? new { version = latest.ToString(), downloadUrl } : null;
            return Results.Json(new { versionInfo, licenseInfo = (object?)null });
        });
        app.MapPost("/Report", (JsonObject report) => Results.Ok());
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
