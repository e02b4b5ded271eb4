/*
 * Flashes a version's data pack onto the ECU at one location and reports every outcome on
 * Progress, not through results or exceptions. It uploads the seed&key libraries with the A2L
 * file, streams the S-record bytes to the DCS and forwards each percentage the DCS sends back. A
 * flag per location index is raised for the whole flash and lowered at the end, and the uploaded
 * file is deleted whatever happened.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Google.Protobuf;
using Grpc.Core;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Microsoft.Extensions.Options;
using static jalnodor.Core.IProgress;

namespace jalnodor.Core.Ecu.EcuFirmwareUpdate;

/// <summary>
/// Flashes an ECU over XCP through the DCS with the S-record file and the location's A2L file of a
/// data pack.
/// </summary>
public class EcuOverXcpUpdate : IEcuOverXcpUpdate
{
    /// <summary>
    /// Per location index: a flash is running, so the ECU is not to be asked anything else.
    /// </summary>
    public static readonly bool[] InFWUpdate = new bool[4];

    private readonly EcuUpdateService.EcuUpdateServiceClient Client;
    private readonly EcuFileUploadService.EcuFileUploadServiceClient FileClient;
    private readonly IEcuFirmwareDataPackRepository DataPackRepository;
    private readonly EcuFileOptions Files;
    private readonly Subject<EcuUpdateProgress> ProgressSubject = new();

    public EcuOverXcpUpdate(EcuUpdateService.EcuUpdateServiceClient client,
        EcuFileUploadService.EcuFileUploadServiceClient fileClient,
        IEcuFirmwareDataPackRepository dataPackRepository,
        IOptions<EcuFileOptions> files)
    {
        Client = client;
        FileClient = fileClient;
        DataPackRepository = dataPackRepository;
        Files = files.Value;
    }

    public IObservable<EcuUpdateProgress> Progress => ProgressSubject.AsObservable();

    public async Task Update(Location location, FirmwareVersion? firmwareVersion, CancellationToken cancellationToken)
    {
        void Report(uint percentage, ProgressStatus status, string? message = null) =>
            ProgressSubject.OnNext(new EcuUpdateProgress(location, percentage, status, message));

        // A null version and a version without a pack fail the same way, before any flag is set or
        // any file is uploaded.
        var pack = firmwareVersion is null ? null : DataPackRepository.TryGetEcuDataPackByVersion(firmwareVersion.CurVersionWithoutBuildnumber);
        if (pack is null)
        {
            Report(0, ProgressStatus.Error, $"No data pack for firmware version {firmwareVersion?.CurValue}.");
            return;
        }

        // Set only after the pack is found and cleared in finally, so an early return or a throw
        // leaves no location marked.
        InFWUpdate[location.Index] = true;
        string? token = null;
        try
        {
            Report(0, ProgressStatus.Started);
            token = await XcpFiles.UploadA2L(FileClient, Files, pack, location, true, cancellationToken);
            if (token is null)
            {
                Report(0, ProgressStatus.Error, "The DCS refused the A2L file.");
                return;
            }

            // Kept so an error mid-stream is reported at the last percentage reached, such as 40
            // after the DCS sent 40.
            var percentage = 0u;
            using var call = Client.Update(new UpdateRequest { FileToken = token, SRecordFile = ByteString.CopyFrom(pack.SRecRetriever()) },
                cancellationToken: cancellationToken);
            // The loop ends when the DCS closes the stream, and Finished at 100 follows whatever
            // percentage came last.
            while (await call.ResponseStream.MoveNext(cancellationToken))
            {
                var progress = call.ResponseStream.Current;
                if (progress.ResultCase != UpdateProgress.ResultOneofCase.Success)
                {
                    Report(percentage, ProgressStatus.Error, $"Flashing failed: {progress.Error?.ErrorType}");
                    return;
                }
                percentage = progress.Success.Percentage;
                Report(percentage, ProgressStatus.Ongoing);
            }
            Report(100, ProgressStatus.Finished);
        }
        catch (RpcException e)
        {
            // Reported at 0, not at the last percentage reached.
            Report(0, ProgressStatus.Error, $"Flashing failed: {e.Status.Detail}");
        }
        finally
        {
            InFWUpdate[location.Index] = false;
            // Null when the upload was refused or never completed, so there is nothing to delete.
            if (token is not null)
                await XcpFiles.Delete(FileClient, token);
        }
    }
}
