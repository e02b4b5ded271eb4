namespace jalnodor.Core.UpdateChecker;

/// <summary>
/// The update server's answer; either part may be missing.
/// </summary>
public record UpdateInfoResponse(UpdateInfoResponse.VersionInfo? versionInfo, UpdateInfoResponse.LicenseInfo? licenseInfo)
{
    public record VersionInfo(string version, string? downloadUrl);

    public record LicenseInfo(string licensePayload);
}

public record VersionInfoDto(string version, string? downloadUrl)
{
    /// <summary>
    /// Null when the server has no newer version.
    /// </summary>
    public static VersionInfoDto? FromResponse(UpdateInfoResponse response) =>
        response.versionInfo is { } info ? new VersionInfoDto(info.version, info.downloadUrl) : null;
}
