/*
 * Chooses between two Bluetooth back ends, the Windows stack and a USB serial dongle, and gives
 * callers an advertisement stream plus a connection manager for the chosen one. GetServices builds
 * each pair lazily and caches it under ServicesLock. Switching away from the dongle disposes its
 * API and trace subscription, so the next dongle request builds new ones. Advertisements from
 * either back end pass through one conversion that drops stale ones and maps them to the protobuf
 * Advertisement. An optional trace records the dongle's debug lines with timestamps into an
 * in-memory stream and can be enabled before or after the dongle exists.
 */
using System.Management;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Advertisements;
using caldatix.Common.IO.Bluetooth.Dongle.Core;
using caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter;
using caldatix.Common.IO.Bluetooth.Windows.Advertisements;
using caldatix.Common.IO.Bluetooth.Windows.Ble;
using ILogger = caldatix.Common.Utilities.Logging.ILogger;
using Serilog;

namespace jalnodor.DeviceCommunicationService.Bluetooth;

public class BluetoothCommunicationFacade
{

    /// <summary>
    /// The pair handed out by GetServices; repeated calls return the same instance until the back
    /// end changes.
    /// </summary>
    public record Services(
        IObservable<Advertisement> AdvertisementObservable,
        BluetoothConnectionManager BluetoothConnectionManager
    );


    private BluetoothOptions Settings;
    /// <summary>
    /// Guards creation and disposal of the cached service pairs and DongleApi; whenever both locks
    /// are held, it is taken before DongleTraceLock.
    /// </summary>
    private readonly object ServicesLock;
    /// <summary>
    /// Non-null only while the dongle services are cached; it is cleared together with them.
    /// </summary>
    private DongleApi? DongleApi;
    private Services? DongleServices;
    /// <summary>
    /// Once built, this pair is kept and never reset.
    /// </summary>
    private Services? WindowsServices;

    private IDisposable? DongleTraceSubscription;
    /// <summary>
    /// Remains set while tracing is enabled, so a dongle API created later subscribes it as well.
    /// </summary>
    private IObserver<string>? DongleTraceObserver;
    /// <summary>
    /// Every trace line is written under this lock, so holding it keeps DongleTrace unchanged.
    /// </summary>
    public readonly object DongleTraceLock;

    /// <summary>
    /// DisableDongleTrace does not dispose this stream, so the trace stays readable until tracing
    /// is enabled again.
    /// </summary>
    public MemoryStream? DongleTrace { get; private set; }

    public BluetoothCommunicationFacade(BluetoothOptions BluetoothOptions)
    {

        Settings = BluetoothOptions;

        ServicesLock = new object();

        DongleTraceLock = new object();

    }

    public Services GetServices(BluetoothRequestOptions bluetoothRequestOptions)
    {
        lock (ServicesLock)
        {
            // The dongle is used if either the request or the global settings ask for it; Windows
            // is used only when both are false.
            if (bluetoothRequestOptions.UseDongle || Settings.UseDongle)
            {
                return GetDongleServices();
            }

            //
            // Dispose dongle connection
            //
            DongleTraceSubscription?.Dispose();
            DongleTraceSubscription = null;
            // Clearing DongleServices as well matters because the cached pair refers to the
            // disposed API; the next dongle request then creates a fresh DongleApi.
            // DongleTraceObserver is kept.
            DongleApi?.Dispose();
            DongleApi = null;
            DongleServices = null;
            return GetWindowsServices();
        }
    }

    private Services GetWindowsServices()
    {

        if (WindowsServices != null)
        {
            return WindowsServices;
        }

        BleAdvertisementFilter AdvertisementFilter = new();

        // The scan filter gets a single manufacturer-data entry for the configured company ID,
        // with an empty payload.
        AdvertisementFilter.ManufacturerData.Add(new BleManufacturerData(Settings.CompanyIdInDecimal, Array.Empty<byte>()));

        // Active scanning, with the signal-strength thresholds and the timeout and sampling
        // interval converted from seconds.
        var Options = new BleScanOptions
        {
            ScanningMode = BleScanningMode.Active,
            SignalStrengthFilter = new BleSignalStrengthFilter(Settings.InRangeThresholdInDBm, Settings.OutOfRangeThresholdInDBm, TimeSpan.FromSeconds(Settings.OutOfRangeTimeoutInSeconds), TimeSpan.FromSeconds(Settings.SamplingIntervalInSeconds)),
            AdvertisementFilter = AdvertisementFilter
        };

        AdvertisementObservable AdvertisementObservable = new();
        AdvertisementObservable.SetOptions(Options);

        WindowsServices = new Services(
            ConvertAdvertisementObservable(AdvertisementObservable),
            new BluetoothConnectionManager(async (id, logger) => await caldatix.Common.IO.Bluetooth.Windows.Ble.RemoteDevice.Create(id, logger)));

        return WindowsServices;
    }

    private Services GetDongleServices()
    {
        if (this.DongleServices is Services services)
        {
            return services;
        }

        // The lookup is passed as a delegate rather than run here: it takes the first matching COM
        // port and throws InvalidOperationException when none is found, whenever DongleApi invokes
        // it.
        Func<string> FindPortName = () => FindDongleComPorts().FirstOrDefault() ?? throw new InvalidOperationException("No dongle found.");
        DongleApi Api = new DongleApi(FindPortName);

        // If tracing was enabled before this dongle existed, the waiting observer is attached to
        // the new API's debug subject.
        lock (DongleTraceLock)
        {
            if (DongleTraceObserver != null)
            {
                DongleTraceSubscription = Api.DebugSubject.Subscribe(DongleTraceObserver);
            }
        }

        Services DongleServices = new Services(
            ConvertAdvertisementObservable(Api.Advertisements),
            new BluetoothConnectionManager((id, logger) => Task.FromResult<IAsyncDisposableRemoteDevice>(caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter.RemoteDevice.Create(Api, id))));
        DongleApi?.Dispose();
        this.DongleServices = DongleServices;
        this.DongleApi = Api;

        return DongleServices;
    }

    public static IEnumerable<string> FindDongleComPorts()
    {
        // WMI query for Plug and Play entities whose device ID contains a fixed USB vendor and
        // product ID.
        using var Searcher = new ManagementObjectSearcher("SELECT Name, HardwareID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE '%VID_2DCF&PID_6002%'");
        // Pulls the port out of the display name, e.g. "USB Serial Device (COM7)" yields "COM7".
        var PortExtractor = new Regex(@"COM\d+");

        foreach (var Device in Searcher.Get().OfType<ManagementObject>())
        {
            var Name = Device["Name"]?.ToString() ?? "";
            var Match = PortExtractor.Match(Name);
            if (!Match.Success)
            {
                continue;
            }

            // Results are yielded lazily, and the searcher is disposed when enumeration ends, so
            // FirstOrDefault stops after the first port.
            yield return Match.Value;
        }
    }

    /// <summary>
    /// Converts an advertisement observable from the dongle or Windows to an advertisement observable that is understood
    /// by the service. Advertisements that are older than the configured timeout are ignored.
    /// </summary>
    private IObservable<Advertisement> ConvertAdvertisementObservable(IObservable<BleAdvertisement> advertisementObservable)
    {
        // Captured once per converted observable and shared by all its subscriptions, so the
        // timeout error is logged at most once per observable.
        var DetectedTimeouts = false;

        return Observable.Create<Advertisement>(
            observer =>
            {
                // A positive setting is used as seconds, zero means a 5 second default, and a
                // negative value gives TimeSpan.MaxValue, which turns the stale check off.
                var StaleAdvertisementTimeout = Settings.AdvertisementTimeoutInSeconds > 0 ? TimeSpan.FromSeconds(Settings.AdvertisementTimeoutInSeconds)
                         : Settings.AdvertisementTimeoutInSeconds == 0 ? TimeSpan.FromSeconds(5)
                         : TimeSpan.MaxValue;

                // Created before Subscribe so the handler can dispose its own upstream
                // subscription when it rejects an advertisement.
                var Subscription = new SerialDisposable();
                Subscription.Disposable = advertisementObservable.Subscribe(
                    (Ad) =>
                    {
                        // 
                        // Ignore advertisements that are too old
                        //
                        if (DateTimeOffset.Now - Ad.Timestamp > StaleAdvertisementTimeout)
                        {
                            // Example: with a 5 second timeout, an advertisement stamped 7 seconds
                            // ago is dropped, and only the first such drop is logged.
                            if (!DetectedTimeouts)
                            {
                                DetectedTimeouts = true;
                                Log.Error("DETECTED TIMEOUT!");
                            }
                            return;
                        }

                        // Null manufacturer data stays null and adds no entries; each payload is
                        // copied into a ByteString and the company ID is cast to int.
                        var ManufacturerData = Ad.ManufacturerData?.Select(x =>
                            new Advertisement.Types.ManufacturerData
                            {
                                Data = Google.Protobuf.ByteString.CopyFrom(x.Data.ToArray()),
                                CompanyId = (int)x.CompanyId
                            }).ToList();

                        // Only these five types are mapped; any other type yields null.
                        Advertisement.Types.AdvertisementType? Type = Ad.Type switch
                        {
                            BleAdvertisementType.UndirectedConnectable => Advertisement.Types.AdvertisementType.AdvConnInd,
                            BleAdvertisementType.UndirectedScannable => Advertisement.Types.AdvertisementType.AdvInd,
                            BleAdvertisementType.UndirectedNonConnectable => Advertisement.Types.AdvertisementType.AdvNonconnInd,
                            BleAdvertisementType.DirectedConnectable => Advertisement.Types.AdvertisementType.AdvDirectInd,
                            BleAdvertisementType.ScanResponse => Advertisement.Types.AdvertisementType.ScanRsp,
                            _ => null
                        };

                        // An unsupported type stops the upstream subscription and ends this
                        // subscriber's stream with an error, so one bad advertisement terminates
                        // it.
                        if (Type is null)
                        {
                            Subscription.Dispose();
                            observer.OnError(new ArgumentOutOfRangeException(nameof(Type), "The advertisement type is unsupported."));
                            return;
                        }

                        // A missing local name becomes an empty string.
                        var ProtoAdvertisement = new Advertisement
                        {
                            Timestamp = Google.Protobuf.WellKnownTypes.Timestamp.FromDateTimeOffset(Ad.Timestamp),
                            BluetoothAddress = Ad.Id,
                            LocalName = Ad.Name ?? "",
                            SignalStrengthInDBm = Ad.SignalStrength,
                            Type = Type.Value
                        };

                        if (ManufacturerData is not null)
                        {
                            ProtoAdvertisement.ManufacturerData.AddRange(ManufacturerData);
                        }

                        observer.OnNext(ProtoAdvertisement);
                    },
                    observer.OnError,
                    observer.OnCompleted
                );

                // send a temporary hello Advertisement. necessary to be sure the stream has been initialised in the calling service.
                observer.OnNext(new Advertisement());

                // Disposing the caller's subscription disposes the upstream one as well.
                return Subscription;
            });
    }

    public void EnableDongleTrace()
    {
        // ServicesLock is taken first so DongleApi cannot be swapped during setup; this is the
        // same lock order as in GetDongleServices.
        lock (ServicesLock)
        {
            lock (DongleTraceLock)
            {
                // Already enabled: the call does nothing and the existing trace is kept.
                if (DongleTraceObserver != null)
                {
                    return;
                }
                DongleTrace?.Dispose();
                DongleTrace = new MemoryStream();
                // A null encoding and a buffer size of -1 select the defaults, and leaveOpen is
                // true, so the writer does not close DongleTrace.
                StreamWriter DongleTraceWriter = new StreamWriter(DongleTrace, null, -1, true);
                DongleTraceWriter.WriteLine($"Starting dongle trace at {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                DongleTraceWriter.Flush();
                // Each debug line is written as a timestamp, ": ", and the line, then flushed so
                // the stream holds complete text.
                DongleTraceObserver = Observer.Create<string>((line) =>
                {
                    lock (DongleTraceLock)
                    {
                        DongleTraceWriter.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        DongleTraceWriter.Write(": ");
                        DongleTraceWriter.WriteLine(line);
                        DongleTraceWriter.Flush();
                    }
                });
                // With no dongle running yet, GetDongleServices attaches the observer once the
                // dongle is created.
                if (DongleApi != null)
                {
                    DongleTraceSubscription = DongleApi.DebugSubject.Subscribe(DongleTraceObserver);
                }
            }
        }
    }

    public void DisableDongleTrace()
    {
        lock (DongleTraceLock)
        {
            // Only DongleTraceLock is taken here; the stream is left intact so the captured trace
            // can still be read.
            DongleTraceSubscription?.Dispose();
            DongleTraceSubscription = null;
            DongleTraceObserver = null;
        }
    }

    /// <summary>
    /// Returns the firmware version of the dongle, or null if no dongle is connected.
    /// </summary>
    public string? TryGetDongleVersion()
    {
        lock (ServicesLock)
        {
            if (DongleApi is DongleApi Api)
            {
                // A failed firmware query maps to null, just like having no dongle.
                return Api.GetDongleFirmwareVersion().Either(v => v, _ => null);
            }
            else
            {
                return null;
            }
        }
    }

}
