/*
 * Turns the advertisements Windows reports into a stream of BleAdvertisement. Observable.Create
 * calls Watch once per subscription, so each subscriber gets its own watcher, built from the
 * options current at that moment. The watcher's Received handler maps each advertisement and
 * passes it to that observer, and its Stopped handler ends the stream with an error. Disposing the
 * subscription runs Cleanup, which detaches both handlers and stops the watcher.
 */
using System.Reactive.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using caldatix.Common.IO.Bluetooth.Ble.Advertisements;
using caldatix.Common.IO.Bluetooth.Exceptions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace caldatix.Common.IO.Bluetooth.Windows.Advertisements;

/// <summary>
/// The advertisements Windows receives, as BleAdvertisement. Each subscription runs its own
/// BluetoothLEAdvertisementWatcher, set up from the options given last by SetOptions.
/// </summary>
public class AdvertisementObservable : IObservable<BleAdvertisement>
{
    /// <summary>
    /// Read only when a subscription starts, so SetOptions does not change watchers that are
    /// already running.
    /// </summary>
    private BleScanOptions Options = BleScanOptions.DefaultOptions;

    public void SetOptions(BleScanOptions options)
    {
        Options = options;
    }

    public IDisposable Subscribe(IObserver<BleAdvertisement> observer)
    {
        return Observable.Create<BleAdvertisement>(Watch).Subscribe(observer);
    }

    private Action Watch(IObserver<BleAdvertisement> observer)
    {
        var watcher = MakeWatcher(Options);

        void Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // With a signal strength filter, a device leaving the range is reported as an advertisement
            // at -127 dBm; nothing was received then.
            if (args.RawSignalStrengthInDBm == -127 || ToType(args.AdvertisementType) is not { } type)
            {
                return;
            }

            // The manufacturer data is copied into arrays and a list here, while the event is
            // handled, and a missing local name becomes an empty string.
            var manufacturerData = args.Advertisement.ManufacturerData
                .Select(x => new BleManufacturerData(x.CompanyId, x.Data.ToArray()))
                .ToList();
            observer.OnNext(new BleAdvertisement(args.Timestamp, args.BluetoothAddress, args.Advertisement.LocalName ?? "",
                args.RawSignalStrengthInDBm, type, manufacturerData));
        }

        void Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            // The handlers are detached and the watcher stopped before the error is reported, so
            // no advertisement reaches the observer after OnError.
            Cleanup();
            observer.OnError(new BluetoothException($"The advertisement watcher stopped: {args.Error}"));
        }

        void Cleanup()
        {
            watcher.Received -= Received;
            watcher.Stopped -= Stopped;
            watcher.Stop();
        }

        // The handlers are attached before Start, so advertisements that arrive as soon as the
        // watcher runs are not missed.
        watcher.Received += Received;
        watcher.Stopped += Stopped;
        watcher.Start();
        // Observable.Create runs this action when the subscription is disposed.
        return Cleanup;
    }

    private static BluetoothLEAdvertisementWatcher MakeWatcher(BleScanOptions options)
    {
        // Any scanning mode other than Active selects passive scanning.
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = options.ScanningMode == BleScanningMode.Active ? BluetoothLEScanningMode.Active : BluetoothLEScanningMode.Passive,
        };

        // A filter is set only when the options carry one; only with such a filter does the -127
        // dBm out-of-range report that Received skips occur.
        if (options.SignalStrengthFilter is { } signal)
        {
            watcher.SignalStrengthFilter = new BluetoothSignalStrengthFilter
            {
                InRangeThresholdInDBm = signal.InRangeThresholdInDBm,
                OutOfRangeThresholdInDBm = signal.OutOfRangeThresholdInDBm,
                OutOfRangeTimeout = signal.OutOfRangeTimeout,
                SamplingInterval = signal.SamplingInterval
            };
        }

        if (options.AdvertisementFilter is { } filter)
        {
            // A null or empty name adds no name condition to the filter.
            if (!string.IsNullOrEmpty(filter.LocalName))
            {
                watcher.AdvertisementFilter.Advertisement.LocalName = filter.LocalName;
            }
            // Every manufacturer data entry and every byte pattern in the options is added to the
            // watcher's filter.
            foreach (var data in filter.ManufacturerData)
            {
                watcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData(data.CompanyId, data.Data.AsBuffer()));
            }
            foreach (var pattern in filter.BytePatterns)
            {
                watcher.AdvertisementFilter.BytePatterns.Add(new BluetoothLEAdvertisementBytePattern(pattern.DataType, pattern.Offset, pattern.Data.AsBuffer()));
            }
        }

        return watcher;
    }

    /// <summary>Null for the extended advertisements, which have no BleAdvertisementType.</summary>
    private static BleAdvertisementType? ToType(BluetoothLEAdvertisementType type) => type switch
    {
        BluetoothLEAdvertisementType.ConnectableDirected => BleAdvertisementType.DirectedConnectable,
        BluetoothLEAdvertisementType.ConnectableUndirected => BleAdvertisementType.UndirectedConnectable,
        BluetoothLEAdvertisementType.NonConnectableUndirected => BleAdvertisementType.UndirectedNonConnectable,
        BluetoothLEAdvertisementType.ScannableUndirected => BleAdvertisementType.UndirectedScannable,
        BluetoothLEAdvertisementType.ScanResponse => BleAdvertisementType.ScanResponse,
        _ => null
    };
}
