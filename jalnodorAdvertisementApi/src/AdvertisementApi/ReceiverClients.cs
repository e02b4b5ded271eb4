/*
 * Keeps one gRPC client facade per configured receiver and publishes the set as an observable
 * list. The constructor builds the list from the current configuration and rebuilds it on every
 * configuration change, replacing the whole list each time. Subscribers to Receivers always see
 * the latest list paired with the receiver settings it came from.
 */
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using jalnodor.Core.Data;
using jalnodor.Core.Sensor;
using static jalnodor.Core.Utilities.Logging;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using Grpc.Net.Client;
using Microsoft.Extensions.Options;
using Serilog;

namespace jalnodor.AdvertisementApi;

public class ReceiverClients : IDisposable
{
    private readonly IDisposable OptionsSubscription;
    private readonly IMetadataStorage MetadataStorage;

    /// <summary>
    /// Starts with an empty list, so subscribers that arrive before any configuration see no
    /// receivers rather than nothing at all.
    /// </summary>
    public readonly BehaviorSubject<ImmutableList<(SensorAdvertisementClientFacade Client, ApiConfiguration.Receiver Receiver)>>
        Receivers = new(ImmutableList.Create<(SensorAdvertisementClientFacade Client, ApiConfiguration.Receiver Receiver)>());
       

    public ReceiverClients(IOptionsMonitor<ApiConfiguration> configMonitor, IMetadataStorage metadataStorage)
    {
        MetadataStorage = metadataStorage;
        // OnChange may return null; the empty disposable lets Dispose always call through.
        OptionsSubscription = configMonitor.OnChange(UpdateReceivers) ?? Disposable.Empty;
        // OnChange only fires on later changes, so the initial configuration is applied here.
        UpdateReceivers(configMonitor.CurrentValue);
    }

    private void UpdateReceivers(ApiConfiguration apiConfiguration)
    {
        if (apiConfiguration.EnableExtendedLogging)
        {
            LoggingLevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Verbose;
        }
        Log.Information("Configuring receivers: {Receivers}", apiConfiguration.receivers.Select(r => r.title + ": " + r.address));
        Receivers.OnNext(apiConfiguration.receivers.Select(receiver =>
        {
            var address = "http://" + receiver.address;
            // One channel is shared by both service clients of this receiver.
            var channel = GrpcChannel.ForAddress(address);
                
            var client = new SensorAdvertisementClientFacade(
                new BluetoothAdvertisementService.BluetoothAdvertisementServiceClient(channel),
                new InfoService.InfoServiceClient(channel),
                MetadataStorage, address);

            if (apiConfiguration.EnableExtendedLogging)
            {
                client.ExtendedLoggingEnabled = true;
            }
            return (client, receiver);
        }).ToImmutableList());
    }

    public void Dispose()
    {
        OptionsSubscription.Dispose();
    }
}
