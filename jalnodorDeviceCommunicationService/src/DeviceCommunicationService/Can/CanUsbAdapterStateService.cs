using jalnodor.DeviceCommunicationService.Can.Interface;

namespace jalnodor.DeviceCommunicationService.Can;

/// <summary>
/// Represents a service for handling CAN USB adapter state.
/// </summary>
public class CanUsbAdapterStateService : Interface.CanUsbAdapterStateService.CanUsbAdapterStateServiceBase
{
    /// <summary>
    /// Represents the CAN listener service.
    /// </summary>
    private readonly CanListener CanListener;

    /// <summary>
    /// Constructs a new instance of the <see cref="CanUsbAdapterStateService"/> class.
    /// </summary>
    /// <param name="canListener">The CAN listener.</param>
    public CanUsbAdapterStateService(CanListener canListener)
    {
        this.CanListener = canListener;
    }

    /// <summary>
    /// Subscribes to USB adapter state events and sends them to the response stream.
    /// </summary>
    /// <param name="request">The subscription message.</param>
    /// <param name="responseStream">The response stream to write CAN USB adapter state updates.</param>
    /// <param name="context">The server call context.</param>
    public override Task Subscribe(SubscriptionMessage request,
        IServerStreamWriter<CanUsbAdapterState> responseStream,
        ServerCallContext context)
    {
        // The returned task completes when the client leaves, so the stream stays open until then.
        // Subject does not replay, so only states raised after subscribing are sent, one write at
        // a time; a failed write ends the call.
        var tcs = new TaskCompletionSource();
        var subscription = CanListener.CanUsbAdapterStates
            .Select(state => Observable.FromAsync(() => responseStream.WriteAsync(new CanUsbAdapterState { State = state })))
            .Concat()
            .Subscribe(_ => { }, e => tcs.TrySetException(e));
        context.CancellationToken.Register(() =>
        {
            subscription.Dispose();
            tcs.TrySetResult();
        });
        return tcs.Task;
    }
}
