using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using jalnodor.Core.Utilities;
using Microsoft.Extensions.Options;

namespace jalnodor.Core.UpdateChecker;

/// <summary>
/// Client of the vendor's update server: sends what is installed, gets back a newer version and, for
/// a licensed machine, its licence.
/// </summary>
public static class UpdateChecker
{
    private record UpdateInfoRequest(
        string application,
        string? version,
        string publicFingerprint,
        string? licenseMemo,
        IEnumerable<object> ecuDataPacks,
        IEnumerable<object> sensorDataPacks);

    /// <summary>
    /// The error is an HTTP status with a message: the server's own, or 503 when it cannot be reached
    /// and 502 when its answer cannot be read.
    /// </summary>
    public static async Task<Result<UpdateInfoResponse, (int code, string message)>> GetUpdateInfo(
        HttpClient httpClient,
        IOptions<VersionCheckOptions> options,
        IEnumerable<object> ecuDataPackInfos,
        IEnumerable<object> sensorDataPackInfos,
        string publicFingerprint,
        string? licenseMemo)
    {
        var program = Assembly.GetEntryAssembly()?.GetName();
        var request = new UpdateInfoRequest(program?.Name ?? string.Empty, program?.Version?.ToString(), publicFingerprint,
            licenseMemo, ecuDataPackInfos, sensorDataPackInfos);
        try
        {
            var response = await httpClient.PostAsJsonAsync(options.Value.Url.TrimEnd('/') + "/CheckVersion", request);
            if (!response.IsSuccessStatusCode)
            {
                return Error((int)response.StatusCode, await response.Content.ReadAsStringAsync());
            }
            var result = await response.Content.ReadFromJsonAsync<UpdateInfoResponse>();
            return result is null ? Error(502, "Empty answer from the update server.") : result;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return Error(503, e.Message);
        }
        catch (JsonException e)
        {
            return Error(502, e.Message);
        }

        static Result<UpdateInfoResponse, (int, string)> Error(int code, string message) =>
            Result<UpdateInfoResponse, (int, string)>.Error((code, message));
    }
}
