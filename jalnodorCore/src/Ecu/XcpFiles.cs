using Google.Protobuf;
using Grpc.Core;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using static jalnodor.Core.FirmwareDataPack.Ecu.IEcuFirmwareDataPackRepository;
using FileType = jalnodor.DeviceCommunicationService.Xcp.Interface.UploadFileRequest.Types.FileType;

namespace jalnodor.Core.Ecu;

/// <summary>
/// The DCS's XCP calls name an A2L file by the token its upload gave; each call here uploads the
/// location's A2L file from the data pack, and deletes it again afterwards.
/// </summary>
internal static class XcpFiles
{
    /// <summary>
    /// Null when the DCS refuses the A2L file. With seedAndKey the configured seed&amp;key libraries
    /// go first; the DCS refuses the one not of its bitness, which is meant.
    /// </summary>
    public static async Task<string?> UploadA2L(EcuFileUploadService.EcuFileUploadServiceClient client, EcuFileOptions files,
        EcuDataPack pack, Location location, bool seedAndKey, CancellationToken cancellationToken = default)
    {
        if (seedAndKey)
        {
            foreach (var (path, type) in new[] { (files.SeedAndKey32, FileType.Dll32), (files.SeedAndKey64, FileType.Dll64) })
            {
                if (path is not null)
                    await Upload(client, await File.ReadAllBytesAsync(path, cancellationToken), type, cancellationToken);
            }
        }

        var a2l = location.Index switch
        {
            0 => pack.A2LRetrieverFL,
            1 => pack.A2LRetrieverFR,
            2 => pack.A2LRetrieverRL,
            _ => pack.A2LRetrieverRR
        };
        var result = await Upload(client, a2l(), FileType.A2L, cancellationToken);
        return result.ResultCase == UploadFileResult.ResultOneofCase.Success ? result.Success.FileToken : null;
    }

    /// <summary>
    /// A DCS that is gone has nothing left to delete.
    /// </summary>
    public static async Task Delete(EcuFileUploadService.EcuFileUploadServiceClient client, string token)
    {
        try
        {
            await client.DeleteFileAsync(new DeleteFileRequest { FileToken = token });
        }
        catch (RpcException)
        {
        }
    }

    private static async Task<UploadFileResult> Upload(EcuFileUploadService.EcuFileUploadServiceClient client, byte[] contents,
        FileType type, CancellationToken cancellationToken) =>
        await client.UploadFileAsync(new UploadFileRequest { Contents = ByteString.CopyFrom(contents), FileType = type },
            cancellationToken: cancellationToken);
}
