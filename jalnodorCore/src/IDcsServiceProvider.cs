using Grpc.Core;
using jalnodor.DeviceCommunicationService.Info.Interface;

namespace jalnodor.Core;

/// <summary>
/// The DCS's own information, for the support package.
/// </summary>
public interface IDcsServiceProvider
{
    /// <summary>
    /// Null when the DCS does not answer.
    /// </summary>
    Task<AppInfo?> GetAppInfo();
}

/// <summary>
/// The DCS's version, its info package (logs and settings, zipped) and the dongle trace (zipped), as
/// far as it has them.
/// </summary>
public record AppInfo(string Version, byte[]? FullInfoPackageContents, byte[]? DongleTrace);

public class DcsServiceProvider(InfoService.InfoServiceClient infoServiceClient) : IDcsServiceProvider
{
    public async Task<AppInfo?> GetAppInfo()
    {
        try
        {
            var info = await infoServiceClient.GetInfoAsync(new GetInfoRequest { IncludeFullInfoPackage = true });
            return new AppInfo(info.Version, info.FullInfoPackageContents.ToByteArray(), info.DongleTrace.ToByteArray());
        }
        catch (RpcException)
        {
            return null;
        }
    }
}
