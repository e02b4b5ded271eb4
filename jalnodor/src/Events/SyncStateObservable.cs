/*
 * Turns the status-change streams of the sensor and ECU sync monitors into event streams. Each
 * batch of changes a monitor emits becomes a sequence of EventDto values, each tagged with a fixed
 * event name and carrying a payload of plain strings and numbers.
 */
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Sensor.SensorConfig;
using System.Reactive.Linq;

namespace jalnodor.Events
{
    public static class SyncStateObservable
    {
        public static IObservable<IEnumerable<EventDto>> MakeSensorSyncStateObservable(ISensorConfigurationSyncMonitor syncMonitor)
        {
            return syncMonitor.SyncStatusChanges
            .Select(xs =>
            {
                // The inner Select is deferred, so each batch is projected only when a subscriber
                // enumerates it, and again on every enumeration.
                return xs.Select(x =>
                {
                    var (address, updateStatus) = x;
                    // BitConverter.ToString writes the address bytes as hyphen-separated hex
                    // pairs, so bytes 10, 0, 0, 1 become "0A-00-00-01".
                    return new EventDto("sensorSyncStateChanged",
                        new SensorSyncStateEventDto(
                            BitConverter.ToString(address.GetAddressBytes()),
                            updateStatus.ToString()));
                });
            });
        }

        public record SensorSyncStateEventDto(
            string address,
            string syncState);

        public static IObservable<IEnumerable<EventDto>> MakeEcuSyncStateObservable(IEcuConfigurationSyncMonitor ecuSyncMonitor)
        {
            return ecuSyncMonitor.SyncStatusChanges
            .Select(xs =>
            {
                return xs.Select(x =>
                {
                    // ECU changes are tuples of location, index and status, and the index is
                    // passed through as a number.
                    var (location, idx, syncStatus) = x;
                    return new EventDto("ecuSyncStateChanged",
                        new EcuSyncStateEventDto(
                            location.AsString,
                            idx,
                            syncStatus.ToString()));
                });
            });
        }

        public record EcuSyncStateEventDto(
            string location,
            int idx,
            string syncState);
    }
}
