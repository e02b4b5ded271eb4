/*
 * Turns sensor readings and claim changes into batches of "sensorAdded", "sensorChanged" and
 * "sensorRemoved" events for each subscriber. An inner observable re-emits the latest readings
 * whenever the monitor delivers new ones, a claim is added or removed, or a sensor's offline
 * deadline passes. The outer observable maps each re-emission to sensor DTOs, with connection and
 * claim status computed at that moment. It then diffs them against the previous snapshot, so only
 * changes become events. All state (cached readings, timers, previous DTOs) lives inside each
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using jalnodor.Core;
using jalnodor.Core.Data;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;

namespace jalnodor.Events;

public static class SensorEventsObservable
{
    /// <summary>
    /// Payload of a "sensorRemoved" event, carrying only the removed sensor's address.
    /// </summary>
    public record SensorRemovedDto(string address);

    /// <summary>
    /// Creates a <see cref="IObservable{T}"/> that emits events about sensors.
    /// </summary>
    /// <param name="scheduler">The scheduler to use. If <c>null</c>,
    ///	<see cref="DefaultScheduler"/> will be used.</param>
    /// <returns>The created <see cref="IObservable{T}"/>.</returns>
    public static IObservable<IEnumerable<EventDto>> Make(
        ISensorMonitor sensorMonitor,
        ClaimingService claimingService,
        IMetadataStorage metadataStorage,
        SetDiffer<SensorDto, string> differ,
        LicenseCheck licenseCheck,
        IScheduler? scheduler = null)
    {
        // The scheduler both runs the offline timers and supplies "now" for the status check, so a
        // test scheduler controls both.
        scheduler ??= DefaultScheduler.Instance;

        // FromEventPattern attaches the handler only on subscription and detaches it on dispose.
        var claimsAdded = Observable
            .FromEventPattern<ClaimingService.ClaimsAddedEventArgs>(
                h => claimingService.ClaimsAdded += h,
                h => claimingService.ClaimsAdded -= h);
        var claimsRemoved = Observable
            .FromEventPattern<ClaimingService.ClaimsRemovedEventArgs>(
                h => claimingService.ClaimsRemoved += h,
                h => claimingService.ClaimsRemoved -= h);

        var readingsObservable =
            Observable.Create<IEnumerable<SensorReading>>(observer =>
            {
                // Last delivered readings; it starts empty, so a claim event before any readings
                // pushes an empty batch.
                var previousReadings = Enumerable.Empty<SensorReading>();

                // At most one pending offline re-push per sensor address.
                var labelOfflineSchedule =
                    new Dictionary<System.Net.NetworkInformation.PhysicalAddress, IDisposable>();

                // Called with no argument, it re-emits the cached readings so that claim and
                // online status are recomputed downstream.
                void PushReadings(IEnumerable<SensorReading>? newReadings = null)
                {
                    // Monitor, claim events and scheduler callbacks may arrive on different
                    // threads; the lock serialises OnNext and the cache update. Monitor locks are
                    // reentrant, so the nested lock in the readings handler is fine.
                    lock (observer)
                    {
                        previousReadings = newReadings ?? previousReadings;
                        observer.OnNext(previousReadings);
                    }
                }

                // Disposing cancels every pending offline timer under the same lock, then
                // unsubscribes the event and readings sources.
                return new CompositeDisposable
                {
                    Disposable.Create(() =>
                    {
                        lock (observer)
                        {
                            foreach (var schedule in labelOfflineSchedule.Values)
                            {
                                schedule.Dispose();
                            }

                            labelOfflineSchedule.Clear();
                        }
                    }),
                    claimsAdded.Subscribe(_ => PushReadings()),
                    claimsRemoved.Subscribe(_ => PushReadings()),
                    sensorMonitor.Readings.Subscribe(readings =>
                    {
                        lock (observer)
                        {
                            PushReadings(readings);

                            // Read for every batch, so a changed setting applies to the next
                            // timers.
                            var offlineTimeout =
                                TimeSpan.FromSeconds(metadataStorage.Settings.SensorMonitorSettings
                                    .OfflineSensorTimeoutInSeconds);

                            foreach (var reading in readings)
                            {
                                // Replacing the old timer means only the latest sighting of a
                                // sensor decides when it turns offline.
                                if (labelOfflineSchedule.TryGetValue(
                                        reading.Address, out var schedule))
                                {
                                    schedule.Dispose();
                                }

                                // With a last-seen time, the re-push fires exactly when the status
                                // check flips to offline. For example, last seen 10:00:00 with a
                                // 30 s timeout fires at 10:00:30. Without one, it fires the
                                // timeout from now.
                                labelOfflineSchedule[reading.Address] =
                                    (reading.LastSeenTimestamp is not {} readingTimestamp
                                        ? scheduler.Schedule(offlineTimeout, () => PushReadings())
                                        : scheduler.Schedule(
                                            readingTimestamp + offlineTimeout,
                                            () => PushReadings()));
                            }
                        }
                    })
                };
            });

        return Observable.Create<IEnumerable<EventDto>>(observer =>
        {
            var previousDtos = new Dictionary<string, SensorDto>();

            return readingsObservable.Select(readings =>
            {
                var offlineTimeout =
                    TimeSpan.FromSeconds(metadataStorage.Settings.SensorMonitorSettings
                        .OfflineSensorTimeoutInSeconds);

                var now = scheduler.Now;

                var dtos = readings
                    .Select(reading =>
                    {
                        // The comparison is strict. With a 30 s timeout and last seen at 10:00:00,
                        // now 10:00:25 is Online, while now 10:00:30 is Offline. A missing
                        // timestamp is always Offline.
                        var connectionStatus =
                            reading is { LastSeenTimestamp: { } timestamp } &&
                            timestamp + offlineTimeout > now
                                ? ConnectionStatus.Online
                                : ConnectionStatus.Offline;

                        // A claimed sensor wins. Otherwise a null signal strength or Rssi makes
                        // the lifted comparison false, giving NotClaimed.
                        var claimingStatus = claimingService.IsClaimed(reading.Address)
                            ? SensorClaimedStatus.Claimed
                            : (reading.SignalStrength?.Rssi >= licenseCheck.AutoClaimThreshold)
                                ? SensorClaimedStatus.NearNotClaimed
                                : SensorClaimedStatus.NotClaimed;

                        // ToDictionary below throws ArgumentException if two readings yield the
                        // same address.
                        return SensorDto.FromSensorReading(
                            licenseCheck, connectionStatus, claimingStatus, reading);
                    })
                    .ToDictionary(r => r.address);

                // ToList forces the diff now, before previousDtos is overwritten.
                var differences = differ.GetDifferences(previousDtos, dtos).ToList();

                previousDtos = dtos;

                return differences.Select(d =>
                    d switch
                    {
                        ItemAdded<SensorDto>(var added) =>
                            new EventDto("sensorAdded", added),
                        ItemChanged<SensorDto>(_, var second, var difference) =>
                            new EventDto(
                                "sensorChanged",
                                ApplyChangesAndReturn(second, difference)),
                        ItemRemoved<SensorDto>(var removed) =>
                            new EventDto("sensorRemoved", new SensorRemovedDto(removed.address)),
                        _ => throw new ArgumentOutOfRangeException(nameof(d))
                    });
            }).Subscribe(observer.OnNext, observer.OnError, observer.OnCompleted);
        });
    }

    /// <summary>
    /// Starts from a SensorDto built from only the address, then applies the differences, so the
    /// change event is built from the changed fields rather than the whole new DTO.
    /// </summary>
    private static SensorDto ApplyChangesAndReturn(
        SensorDto dto, IEnumerable<ObjectDifference> differences)
    {
        dto = new SensorDto(dto.address);
        dto.Apply(differences);
        return dto;
    }
}
