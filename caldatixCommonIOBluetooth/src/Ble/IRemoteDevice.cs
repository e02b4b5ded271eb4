/*
 * Describes a remote BLE device: pairing with an optional PIN, service discovery and the services
 * found, and its current and changing connection state.
 */
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace caldatix.Common.IO.Bluetooth.Ble
{
    public interface IRemoteDevice
    {
        Task Pair(string pin = null);
        Task DiscoverServices();
        IReadOnlyList<IService> Services { get; }
        ConnectionStatus ConnectionState { get; }
        IObservable<ConnectionStatus> ConnectionStatusUpdates { get; }
    }
}
