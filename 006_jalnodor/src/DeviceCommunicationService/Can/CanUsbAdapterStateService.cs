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
        // The returned task is never completed here, so the stream stays open. Subject does not
        // replay, so only states raised after subscribing are sent.
        var tcs = new TaskCompletionSource();
        CanListener.CanUsbAdapterStates.Subscribe(state => responseStream.WriteAsync(new CanUsbAdapterState { State = state }));
        return tcs.Task;
    }
}
