using System.Reactive.Linq;
using Grpc.Core;
using jalnodor.Core.Data;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using Serilog;

namespace jalnodor.Core.Sensor;

// The Bluetooth link's status: Disconnected or Connected.
using ConnectionStatus = caldatix.Common.IO.Bluetooth.Ble.ConnectionStatus;

/// <summary>
/// The advertisements of one DCS, as one stream shared by all subscribers. The DCS is asked for a
/// heartbeat, then subscribed to; when either fails or the stream ends, it is tried again after
/// RetryDelay, so subscribers see neither an error nor an end. BluetoothConnectionStatus is
/// Connected while the DCS answers.
/// </summary>
public class SensorAdvertisementClientFacade
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The DCS batches the advertisements of this long into one update.
    /// </summary>
    private const int UpdateFrequencyInMilliseconds = 100;

    private readonly BluetoothAdvertisementService.BluetoothAdvertisementServiceClient AdvertisementClient;
    private readonly IMetadataStorage MetadataStorage;
    private readonly string Address;
    private CancellationTokenSource? CurrentCall;

    public SensorAdvertisementClientFacade(
        BluetoothAdvertisementService.BluetoothAdvertisementServiceClient advertisementClient,
        InfoService.InfoServiceClient infoServiceClient,
        IMetadataStorage metadataStorage,
        string address)
    {
        AdvertisementClient = advertisementClient;
        InfoServiceClient = infoServiceClient;
        MetadataStorage = metadataStorage;
        Address = address;
        Advertisements = Observable.Create<AdvertisementsUpdate>(Receive).Publish().RefCount();
    }

    public InfoService.InfoServiceClient InfoServiceClient { get; }

    public IObservable<AdvertisementsUpdate> Advertisements { get; }

    public ConnectionStatus BluetoothConnectionStatus { get; private set; } = ConnectionStatus.Disconnected;

    public event EventHandler? BluetoothConnectionStatusChanged;

    /// <summary>
    /// Logs each update received.
    /// </summary>
    public bool ExtendedLoggingEnabled { get; set; }

    /// <summary>
    /// Ends the current subscription; the next starts at once, with the Bluetooth settings as they are then.
    /// </summary>
    public void ReconnectBluetoothCommunication() => CurrentCall?.Cancel();

    private async Task Receive(IObserver<AdvertisementsUpdate> observer, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            using var call = CancellationTokenSource.CreateLinkedTokenSource(token);
            CurrentCall = call;
            try
            {
                await InfoServiceClient.HeartbeatAsync(new HeartbeatRequest(), deadline: DateTime.UtcNow + RetryDelay, cancellationToken: call.Token);
                SetStatus(ConnectionStatus.Connected);
                var request = new SubscriptionRequest
                {
                    UpdateFrequencyInMilliseconds = UpdateFrequencyInMilliseconds,
                    BluetoothOptions = SensorConfig.BluetoothClientWrapper.Options(MetadataStorage)
                };
                using var subscription = AdvertisementClient.Subscribe(request, cancellationToken: call.Token);
                while (await subscription.ResponseStream.MoveNext(call.Token))
                {
                    var update = subscription.ResponseStream.Current;
                    if (ExtendedLoggingEnabled)
                    {
                        Log.Verbose("{Address}: update with {Count} advertisements", Address, update.Advertisements.Count);
                    }
                    observer.OnNext(update);
                }
            }
            catch (Exception e) when (!call.IsCancellationRequested)
            {
                Log.Debug("{Address}: {Message}", Address, e.Message);
            }
            catch (Exception) { }

            SetStatus(ConnectionStatus.Disconnected);
            if (!call.IsCancellationRequested)
            {
                await Task.WhenAny(Task.Delay(RetryDelay, token));
            }
        }
    }

    private void SetStatus(ConnectionStatus status)
    {
        if (BluetoothConnectionStatus == status)
        {
            return;
        }
        BluetoothConnectionStatus = status;
        Log.Information("Receiver {Address}: {Status}", Address, status);
        BluetoothConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
