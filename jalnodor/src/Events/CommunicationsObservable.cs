/*
 * Turns the connection-status change events of the sensor advertisement client and the ECU client
 * into one stream of event batches. Each event is mapped to a one-element array holding an
 * EventDto named for its link and carrying the status's string form, and the two streams are
 * merged so their changes interleave in arrival order.
 */
using System.Reactive.Linq;
using jalnodor.Core.Ecu;
using jalnodor.Core.Sensor;

namespace jalnodor.Events {
    public static class CommunicationsObservable {
        public static IObservable<IEnumerable<EventDto>> MakeCommunicationsStateObservable(EcuClientFacade ecuClientFacade, SensorAdvertisementClientFacade sensorAdvertisementClientFacade) {
            var sensorStateObservable = Observable.FromEventPattern(h => {
                                                                        sensorAdvertisementClientFacade.BluetoothConnectionStatusChanged += h;

                                                                        // Calling the handler right after attaching it makes
                                                                        // each new subscriber get the current Bluetooth
                                                                        // status at once. The Select below ignores the event
                                                                        // arguments and reads the status from the facade.
                                                                        h(null, EventArgs.Empty);
                                                                    },
                                                                    h => {
                                                                        // This runs when the subscription is disposed. Each
                                                                        // subscriber attaches and removes its own handler.
                                                                        sensorAdvertisementClientFacade.BluetoothConnectionStatusChanged -= h;
                                                                    })
                                                  .Select(_ => new[] {
                                                      new EventDto("bluetoothCommunicationStatusChanged", new CommunicationsStateChangeEventDto(sensorAdvertisementClientFacade.BluetoothConnectionStatus.ToString())),
                                                  });

            var ecuStateObservable = Observable.FromEventPattern(h => {
                                                                 ecuClientFacade.CanConnectionStatusChanged += h;

                                                                 // This is the same immediate emission for the CAN
                                                                 // status, so a subscriber to the merged stream
                                                                 // starts with both current states.
                                                                 h(null, EventArgs.Empty);
                                                             },
                                                             h => {
                                                                 ecuClientFacade.CanConnectionStatusChanged -= h;
                                                             })
                                               .Select(_ => new[] {
                                                             new EventDto("canCommunicationStatusChanged",
                                                                          new CommunicationsStateChangeEventDto(ecuClientFacade
                                                                                                                   .CanConnectionStatus
                                                                                                                   .ToString())),
                                                         });

            // Neither event source completes on its own, so the merged stream runs until it is
            // disposed.
            return Observable.Merge(sensorStateObservable, ecuStateObservable);
        }

        /// <summary>
        /// syncState holds the ToString text of the facade's status property.
        /// </summary>
        public record CommunicationsStateChangeEventDto(string syncState);
    }
}
