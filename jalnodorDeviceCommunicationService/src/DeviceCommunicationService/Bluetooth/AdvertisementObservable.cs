/*
 * Turns Windows Bluetooth LE advertisement events into an observable sequence of protobuf
 * Advertisement messages. Each subscription to the sequence from Make builds its own passive
 * watcher, filtered by signal strength and manufacturer company id, attaches a received handler
 * and a stopped handler, then starts it. The received handler drops some readings, converts the
 * rest and pushes them to the observer. The stopped handler and the unsubscribe action share one
 * cleanup that stops the watcher and detaches both handlers. The only state shared across
 * subscriptions is a static flag used to log stale advertisements once.
 */
namespace jalnodor.DeviceCommunicationService.Bluetooth;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Interface;
using Serilog;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;
using Windows.Devices.Bluetooth.Advertisement;
using static jalnodor.DeviceCommunicationService.Bluetooth.Interface.Advertisement.Types;

/// <summary>
/// Represents a sequence of bluetooth advertisements.
/// </summary>
public static class AdvertisementObservable
{
    /// <summary>
    /// Static, so the first stale advertisement in any subscription sets it and nothing resets it;
    /// later stale events in every subscription are dropped without logging.
    /// </summary>
    private static bool DetectedTimeouts = false;
    
    /// <summary>
    /// Makes a sequence of bluetooth advertisements.
    /// </summary>
    /// <param name="options">Options to control the observable behavior.</param> 
    /// <returns>Advertisement sequence.</returns>
    public static IObservable<Advertisement> Make(BluetoothOptions options)
    {
        // Nothing runs until subscription; each subscriber gets its own watcher and timeout, and
        // the Cleanup returned below becomes the disposal action.
        return Observable.Create<Advertisement>(


            observer =>
            {
                var watcher = new BluetoothLEAdvertisementWatcher()
                {
                    ScanningMode = BluetoothLEScanningMode.Passive,
                    SignalStrengthFilter = new()
                    {
                        InRangeThresholdInDBm = options.InRangeThresholdInDBm,
                        OutOfRangeThresholdInDBm = options.OutOfRangeThresholdInDBm,
                        OutOfRangeTimeout = TimeSpan.FromSeconds(options.OutOfRangeTimeoutInSeconds),
                        SamplingInterval = TimeSpan.FromSeconds(options.SamplingIntervalInSeconds),
                    },
                    AdvertisementFilter = new()
                    {
                        Advertisement =
                        {
                            ManufacturerData =
                            {
                                new BluetoothLEManufacturerData
                                {
                                    // Data is an empty buffer, so only the company id from options
                                    // is given as the manufacturer pattern.
                                    CompanyId = options.CompanyIdInDecimal,
                                    Data = Array.Empty<byte>().AsBuffer()
                                },
                            },
                        },
                    },
                };
                
                // Maps the option to an age limit: 10 gives 10 seconds, 0 gives a 5 second
                // default, and any negative value such as -1 gives TimeSpan.MaxValue, which no age
                // can exceed, so the staleness check never drops anything.
                var staleAdvertisementTimeout =
                    options.AdvertisementTimeoutInSeconds > 0
                        ? TimeSpan.FromSeconds(options.AdvertisementTimeoutInSeconds)
                        : options.AdvertisementTimeoutInSeconds == 0
                            ? TimeSpan.FromSeconds(5) : TimeSpan.MaxValue;

                void handler(object? sender, BluetoothLEAdvertisementReceivedEventArgs args)
                {
                    // Readings of exactly -127 dBm are dropped with no output and no logging.
                    if (args.RawSignalStrengthInDBm == -127)
                    {
                        return; // hack
                    }

                    // Age is the local clock minus the event timestamp; with a 5 second limit, an
                    // event stamped 6 seconds ago is dropped.
                    if (DateTimeOffset.Now - args.Timestamp > staleAdvertisementTimeout)
                    {
                        if (!DetectedTimeouts)
                        {
                            DetectedTimeouts = true;
                            Log.Error("DETECTED TIMEOUT!");
                        }

                        return; // hack
                    }

                    // Payloads are copied into protobuf byte strings, so the message holds its own
                    // bytes rather than the Windows buffer.
                    List<ManufacturerData>? manufacturerData = args.Advertisement.ManufacturerData?.Select(x =>
                        new ManufacturerData
                        {
                            Data = ByteString.CopyFrom(x.Data.ToArray()),
                            CompanyId = x.CompanyId,
                        }).ToList();

                    AdvertisementType type;
                    switch (args.AdvertisementType)
                    {
                        case BluetoothLEAdvertisementType.ConnectableDirected:
                            type = AdvertisementType.ConnectableDirected;
                            break;
                        case BluetoothLEAdvertisementType.ConnectableUndirected:
                            type = AdvertisementType.ConnectableUndirected;
                            break;
                        case BluetoothLEAdvertisementType.NonConnectableUndirected:
                            type = AdvertisementType.NonConnectableUndirected;
                            break;
                        case BluetoothLEAdvertisementType.ScannableUndirected:
                            type = AdvertisementType.ScannableUndirected;
                            break;
                        case BluetoothLEAdvertisementType.ScanResponse:
                            type = AdvertisementType.ScanResponse;
                            break;
                        // Any other type ends the sequence with an error, and this advertisement
                        // is not emitted.
                        default:
                            observer.OnError(new ArgumentOutOfRangeException(nameof(args.AdvertisementType),
                                "The advertisement type is unsupported."));
                            return;
                    }

                    var advertisement = new Advertisement
                    {
                        Timestamp = Timestamp.FromDateTimeOffset(args.Timestamp),
                        BluetoothAddress = args.BluetoothAddress,
                        LocalName = args.Advertisement.LocalName,
                        SignalStrengthInDBm = args.RawSignalStrengthInDBm,
                        Type = type,
                    };

                    advertisement.ManufacturerData.AddRange(manufacturerData);

                    observer.OnNext(advertisement);
                }

                // Runs whenever the watcher stops, for any reason; it detaches everything and ends
                // the sequence with a plain Exception, so subscribers see every stop as an error.
                void stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
                {
                    Cleanup();
                    observer.OnError(new());
                }

                // Shared by the stopped handler and unsubscription, so it can run more than once
                // for the same watcher.
                void Cleanup()
                {
                    watcher.Stop();
                    watcher.Received -= handler;
                    watcher.Stopped -= stopped;
                }

                // Handlers are attached before Start so that no event raised just after starting
                // is missed.
                try
                {
                    watcher.Received += handler;
                    watcher.Stopped += stopped;
                    watcher.Start();
                }
                catch (Exception e)
                {
                    // Any failure to start, a COMException such as a radio that is off included,
                    // ends the sequence with that exception.
                    observer.OnError(e);
                }

                // Observable.Create turns this action into the subscription's disposable, so
                // disposing the subscription stops scanning and detaches both handlers.
                return Cleanup;
            });
    }
}
