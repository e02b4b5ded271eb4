/*
 * Keeps a link to the DCS's CAN services and republishes what they report. Each connection attempt
 * has its own cancellation token. ReconnectCanCommunication cancels the previous token and runs
 * Connect in the background. Connect sends the stored adapter settings, starts following the
 * adapter state and the decoded signals, and runs an ECU discovery. These background tasks share
 * CanConnectionStatus, and SetStatus ignores a cancelled connection, so tasks left from an earlier
 * connection cannot overwrite the current status.
 */
using System.Reactive.Subjects;
using Google.Protobuf;
using Grpc.Core;
using jalnodor.Core.Data;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Microsoft.Extensions.Options;
using Serilog;
using Manufacturer = jalnodor.DeviceCommunicationService.Can.Interface.CanConfiguration.Types.CanAdapterManufacturer;
using UsbState = jalnodor.DeviceCommunicationService.Can.Interface.CanUsbAdapterState.Types.UsbState;

namespace jalnodor.Core.Ecu;

/// <summary>
/// Disconnected when the DCS cannot be reached or the adapter stream ends. AdapterNotInstalled when
/// the configuration is refused. AdapterRemoved when the USB state is known but not attached.
/// </summary>
public enum CanConnectionStatus
{
    Disconnected,
    Connected,
    AdapterNotInstalled,
    AdapterRemoved
}

/// <summary>
/// The DCS's CAN side: the adapter it is configured with, the adapter's plugging, the decoded CAN
/// signals and the ECUs found on the bus. It connects when made and on every reconnect.
/// </summary>
public class EcuClientFacade
{
    private readonly CanConfigurationService.CanConfigurationServiceClient ConfigurationClient;
    private readonly CanUsbAdapterStateService.CanUsbAdapterStateServiceClient AdapterStateClient;
    private readonly CanSignalService.CanSignalServiceClient SignalClient;
    private readonly EcuCharacteristicService.EcuCharacteristicServiceClient CharacteristicClient;
    private readonly IMetadataStorage MetadataStorage;
    private readonly EcuFileOptions Files;

    /// <summary>
    /// Has no replay: a subscriber sees only the batches that arrive after it subscribes.
    /// </summary>
    private readonly Subject<IEnumerable<Signal>> SignalSubject = new();
    /// <summary>
    /// Starts empty, so GetFirmwareVersion returns null before the first discovery.
    /// </summary>
    private readonly BehaviorSubject<IReadOnlyDictionary<Location, FirmwareVersion>> DiscoveredSubject =
        new(new Dictionary<Location, FirmwareVersion>());
    /// <summary>
    /// Token source of the current connection, swapped atomically on reconnect.
    /// </summary>
    private CancellationTokenSource Connection = new();

    public EcuClientFacade(CanConfigurationService.CanConfigurationServiceClient configurationClient,
        CanUsbAdapterStateService.CanUsbAdapterStateServiceClient adapterStateClient,
        CanSignalService.CanSignalServiceClient signalClient,
        EcuCharacteristicService.EcuCharacteristicServiceClient characteristicClient,
        IMetadataStorage metadataStorage,
        IOptions<EcuFileOptions> files)
    {
        ConfigurationClient = configurationClient;
        AdapterStateClient = adapterStateClient;
        SignalClient = signalClient;
        CharacteristicClient = characteristicClient;
        MetadataStorage = metadataStorage;
        Files = files.Value;
        // Starts the first connection in the background, so the status is still Disconnected when
        // the constructor returns.
        ReconnectCanCommunication();
    }

    /// <summary>
    /// Disconnected at first, because it is the enum's first member.
    /// </summary>
    public CanConnectionStatus CanConnectionStatus { get; private set; }

    public event EventHandler? CanConnectionStatusChanged;

    /// <summary>
    /// Each batch holds the signals one CAN frame set.
    /// </summary>
    public IObservable<IEnumerable<Signal>> Signals => SignalSubject;

    /// <summary>
    /// The ECUs the last discovery found, with the firmware each reported; the latest on subscribe.
    /// </summary>
    public IObservable<IReadOnlyDictionary<Location, FirmwareVersion>> DiscoveredEcus => DiscoveredSubject;

    /// <summary>
    /// Null for any location that the last discovery did not find.
    /// </summary>
    internal FirmwareVersion? GetFirmwareVersion(Location location) => DiscoveredSubject.Value.GetValueOrDefault(location);

    /// <summary>
    /// Ends the current connection and, in the background, hands the DCS the stored CAN adapter
    /// settings, follows the adapter's state and the signals anew and discovers the ECUs.
    /// </summary>
    public void ReconnectCanCommunication()
    {
        // The new source is put in place before the old one is cancelled. Tasks of the old
        // connection then stop, and their SetStatus calls change nothing.
        var connection = new CancellationTokenSource();
        Interlocked.Exchange(ref Connection, connection).Cancel();
        _ = Task.Run(() => Connect(connection.Token));
    }

    /// <summary>
    /// Asks the ECUs on the bus for their ids through the broadcast id; the ones found replace the
    /// ones known.
    /// </summary>
    public DiscoverResponse Discover(uint broadcastId, uint timeout)
    {
        // A blocking call on the caller's thread. A failure surfaces as an RpcException, which
        // Connect catches and other callers receive.
        var response = CharacteristicClient.Discover(new DiscoverRequest { BroadcastId = broadcastId, Timeout = timeout });
        // Results whose index gives no location are dropped, and when two share a location the
        // first wins. For example, three results where two share a location and one has no known
        // location give a one-entry dictionary.
        DiscoveredSubject.OnNext(response.EcuResults
            .Select(x => (location: Location.FromIndex(x.Location), version: FirmwareVersion.Make($"{x.Major}.{x.Minor}.{x.Build}")!))
            .Where(x => x.location is not null)
            .DistinctBy(x => x.location)
            .ToDictionary(x => x.location!, x => x.version));
        return response;
    }

    private async Task Connect(CancellationToken cancellationToken)
    {
        try
        {
            // The settings are read once, so the adapter values and the XCP values come from the
            // same copy.
            var settings = MetadataStorage.Settings;
            var adapter = settings.CanAdapterSettings;
            var response = await ConfigurationClient.SetConfigurationAsync(new SetConfigurationRequest
            {
                CanConfiguration = new CanConfiguration
                {
                    AdapterManufacturer = Enum.Parse<Manufacturer>(adapter.Manufacturer.ToString()),
                    Channel = adapter.Channel,
                    BaudRate = adapter.BaudRate,
                    AdapterType = adapter.HardwareType
                }
            }, cancellationToken: cancellationToken);
            // Any result other than Success counts as an adapter that is not installed, and
            // nothing further is started.
            if (response.Result != SetConfigurationResponse.Types.Result.Success)
            {
                SetStatus(CanConnectionStatus.AdapterNotInstalled, cancellationToken);
                return;
            }

            // Status is set to Connected before the streams start. Neither stream is awaited; each
            // runs until its stream ends or the connection is cancelled.
            SetStatus(CanConnectionStatus.Connected, cancellationToken);
            _ = FollowAdapterState(cancellationToken);
            _ = FollowSignals(cancellationToken);
            // An RpcException from this discovery goes to the catch below and sets the status to
            // Disconnected.
            Discover(settings.XcpSettings.BroadcastId, settings.XcpSettings.BroadcastTimeout);
        }
        catch (RpcException e) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter passes only errors of a live connection. Errors of a cancelled one end
            // the discarded task without changing the status.
            Log.Warning("The DCS's CAN side cannot be reached: {Message}", e.Status.Detail);
            SetStatus(CanConnectionStatus.Disconnected, cancellationToken);
        }
    }

    private async Task FollowAdapterState(CancellationToken cancellationToken)
    {
        try
        {
            using var call = AdapterStateClient.Subscribe(new SubscriptionMessage(), cancellationToken: cancellationToken);
            while (await call.ResponseStream.MoveNext(cancellationToken))
            {
                var state = call.ResponseStream.Current.State;
                // Unknown states are ignored. Attached means Connected, and any other known state
                // means AdapterRemoved.
                if (state != UsbState.Unknown)
                    SetStatus(state == UsbState.Attached ? CanConnectionStatus.Connected : CanConnectionStatus.AdapterRemoved, cancellationToken);
            }
        }
        catch (Exception e) when (e is RpcException or OperationCanceledException)
        {
        }
        // Reached when the stream ends, fails or is cancelled. With a cancelled token, SetStatus
        // ignores it.
        SetStatus(CanConnectionStatus.Disconnected, cancellationToken);
    }

    private async Task FollowSignals(CancellationToken cancellationToken)
    {
        // Without a DBC file, no signals are followed and Signals never emits.
        if (Files.DbcFile is null)
            return;
        string? token = null;
        try
        {
            // The whole file is read and uploaded. The token it returns names the file for the
            // subscription and for the delete.
            var upload = await SignalClient.UploadDbcFileAsync(
                new UploadDbcFileRequest { Contents = ByteString.CopyFrom(await File.ReadAllBytesAsync(Files.DbcFile, cancellationToken)) },
                cancellationToken: cancellationToken);
            // A refused upload leaves the token null, so the finally block deletes nothing.
            if (upload.ResultCase != UploadDbcFileResult.ResultOneofCase.Success)
            {
                Log.Warning("The DCS refused the DBC file {File}", Files.DbcFile);
                return;
            }

            token = upload.Success.FileToken;
            using var call = SignalClient.Subscribe(new SubscriptionRequest { DbcFileToken = token }, cancellationToken: cancellationToken);
            while (await call.ResponseStream.MoveNext(cancellationToken))
            {
                var update = call.ResponseStream.Current;
                // Updates that are not a success are skipped, and the stream goes on.
                if (update.ResultCase == SignalUpdate.ResultOneofCase.Success)
                    SignalSubject.OnNext(update.Success.Signals);
            }
        }
        catch (Exception e) when (e is RpcException or OperationCanceledException)
        {
        }
        finally
        {
            // A DCS that is gone has nothing left to delete.
            if (token is not null)
                await SignalClient.DeleteDbcFileAsync(new DeleteDbcFileRequest { FileToken = token }).ResponseAsync.ContinueWith(_ => { });
        }
    }

    /// <summary>
    /// A connection that was ended changes nothing any more.
    /// </summary>
    private void SetStatus(CanConnectionStatus status, CancellationToken connection)
    {
        // Also skips an unchanged status, so the event fires only on a real change.
        if (connection.IsCancellationRequested || status == CanConnectionStatus)
            return;
        CanConnectionStatus = status;
        // Raised on whichever background thread set the status.
        CanConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
    }
}
