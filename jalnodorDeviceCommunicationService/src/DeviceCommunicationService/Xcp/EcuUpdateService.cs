/*
 * Streams an ECU update over gRPC. It looks up the A2L options by file token along with the
 * uploaded seed-key DLL, and gets the CAN provider. It then runs EcuFlash.Flash synchronously
 * while forwarding each progress percentage to the client. A setup failure or flash error is sent
 * as a single ErrorData message, and success sends nothing beyond progress.
 */
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Can;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Grpc.Core;
using bravelia.Comm.CAN;
using bravelia.Helpers;
using static jalnodor.DeviceCommunicationService.Xcp.Interface.UpdateProgress.Types;
using static jalnodor.DeviceCommunicationService.Xcp.XcpUtilities;

namespace jalnodor.DeviceCommunicationService.Xcp;

public class EcuUpdateService : Interface.EcuUpdateService.EcuUpdateServiceBase
{
    private readonly CanListener CanListener;
    private readonly IXcpInfoProvider XcpInfoProvider;
    private IServerStreamWriter<UpdateProgress>? ResponseStream;

    public EcuUpdateService(CanListener canListener, IXcpInfoProvider xcpInfoProvider)
    {
        CanListener = canListener;
        XcpInfoProvider = xcpInfoProvider;
    }

    public override async Task Update(UpdateRequest request, IServerStreamWriter<UpdateProgress> responseStream, ServerCallContext context)
    {
        var updateProgress = new UpdateProgress();
        var seedKeyDll = XcpInfoProvider.GetSeedKeyDll();
        // A missing DLL is also reported as FileRead, the same as an unknown token.
        if (!XcpInfoProvider.TryGetA2lOptions(request.FileToken, out A2LOptions? a2lOptions)
            || seedKeyDll == null)
        {
            updateProgress.Error = new ErrorData { ErrorType = Interface.ErrorType.FileRead };
           
            await responseStream.WriteAsync(updateProgress);
            return;
        }

        var canProvider = GetCanProvider();
        if (canProvider == null)
        {
            updateProgress.Error = new ErrorData { ErrorType = Interface.ErrorType.CanInitialize };
            await responseStream.WriteAsync(updateProgress);
            return;
        }

        ResponseStream = responseStream;

        var flashResult = EcuFlash.Flash(a2lOptions, seedKeyDll, canProvider, request.SRecordFile.ToByteArray(), (sender, progressArgs) =>
        {
            // Copies client cancellation into the progress arguments on every report.
            progressArgs.Cancel = context.CancellationToken.IsCancellationRequested;
            try
            {
                var progressData = new UpdateProgress { Success = new SuccessData { Percentage = (uint)progressArgs.Percent } };
                if (ResponseStream != null)
                {
                    // Waited on, so progress writes do not overlap and a failure reaches the catch
                    // below rather than an async void handler.
                    ResponseStream.WriteAsync(progressData).Wait();
                }
            }
            catch
            {
                // Write failures after the client cancelled are swallowed, and any other failure
                // is rethrown from the handler.
                if (!context.CancellationToken.IsCancellationRequested)
                {
                    throw;
                }
            }
        });

        // The success branch already yields a Unit task, so only the error branch writes, mapping
        // the XcpError through FromXcpError.
        await flashResult.Either(Task.FromResult, async error =>
        {
            updateProgress.Error = new ErrorData { ErrorType = FromXcpError(error) };
            await responseStream.WriteAsync(updateProgress);

            return new();
        });
    }

    private ICANProvider? GetCanProvider()
    {
        try
        {
            // Reading Provider can throw, and that case is reported as CanInitialize by the
            // caller.
            return CanListener.Provider;
        }
        catch
        {
            return null;
        }
    }
}
