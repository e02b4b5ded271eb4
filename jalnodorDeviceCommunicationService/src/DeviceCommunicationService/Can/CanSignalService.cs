using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Can.Interface;

namespace jalnodor.DeviceCommunicationService.Can;

/// <summary>
/// Represents a service for handling CAN signals.
/// </summary>
public class CanSignalService : Interface.CanSignalService.CanSignalServiceBase
{
    /// <summary>
    /// Represents a listener for DBC files.
    /// </summary>
    private readonly DbcListener DbcListener;

    /// <summary>
    /// Initializes a new instance of the CanSignalService class.
    /// </summary>
    /// <param name="dbcListener">The DBC listener instance.</param>
    public CanSignalService(DbcListener dbcListener)
    {
        this.DbcListener = dbcListener;
    }

    /// <summary>
    /// Uploads a DBC file.
    /// </summary>
    /// <param name="request">The DBC file upload request.</param>
    /// <param name="context">The server call context.</param>
    /// <returns>The result of the upload operation.</returns>
    public override Task<UploadDbcFileResult> UploadDbcFile(UploadDbcFileRequest request, ServerCallContext context)
    {
        // Both outcomes of Register map to the oneof of the reply, so a bad file is reported in
        // the message rather than as an RPC error.
        var uploadResult = DbcListener.Register(request.Contents.ToByteArray())
                                      .Either(
                                              token => new UploadDbcFileResult
                                                       {
                                                           Success = new UploadDbcFileResult.Types.SuccessData
                                                                     {
                                                                         FileToken = token
                                                                     }
                                                       },
                                              error => new UploadDbcFileResult
                                                       {
                                                           Error = new UploadDbcFileResult.Types.ErrorData
                                                                   {
                                                                       ErrorType = error
                                                                   }
                                                       });
        return Task.FromResult(uploadResult);
    }

    /// <summary>
    /// Deletes a DBC file.
    /// </summary>
    /// <param name="request">The DBC file delete request.</param>
    /// <param name="context">The server call context.</param>
    /// <returns>The result of the delete operation.</returns>
    public override Task<DeleteDbcFileResult> DeleteDbcFile(DeleteDbcFileRequest request, ServerCallContext context)
    {
        // An unknown token is a no-op and still gets an empty reply. Streams already subscribed
        // keep the observable they hold.
        DbcListener.Unregister(request.FileToken);
        return Task.FromResult(new DeleteDbcFileResult());
    }

    /// <summary>
    /// Subscribes to signal updates for a given request and streams the updates to the response stream.
    /// </summary>
    /// <param name="request">The signal subscription request.</param>
    /// <param name="responseStream">The response stream to which the signal updates will be written.</param>
    /// <param name="context">The server call context.</param>
    public override async Task Subscribe(SubscriptionRequest request,
        IServerStreamWriter<SignalUpdate> responseStream,
        ServerCallContext context)
    {
        var dbcObservables = DbcListener.DBCObservables;
        // Works on an immutable snapshot, so concurrent Register or Unregister calls cannot change
        // the lookup mid-call.
        if (dbcObservables.TryGetValue(request.DbcFileToken, out var resultObservable))
        {
            var tcs = new TaskCompletionSource();
            // Blocking on each write keeps writes sequential, because a gRPC server stream allows
            // only one pending write at a time.
            resultObservable.SubscribeSafe(
                                           su => responseStream.WriteAsync(su).Wait(),
                                           exception => tcs.SetException(exception),
                                           () => tcs.SetResult(),
                                           context.CancellationToken);
            // Keeps the call open until the signal stream completes or fails.
            await tcs.Task;
        }
        else
        {
            // An unknown token gets a single error update, after which the stream ends.
            var errorUpdate = new SignalUpdate
                              {
                                  Error = new SignalUpdate.Types.ErrorData
                                          {
                                              ErrorType = SignalUpdate.Types.ErrorData.Types.ErrorType.InvalidToken
                                          }
                              };
            await responseStream.WriteAsync(errorUpdate);
        }
    }
}
