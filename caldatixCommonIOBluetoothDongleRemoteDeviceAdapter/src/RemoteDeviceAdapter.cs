/*
 * Presents one address on the dongle as an IRemoteDevice. Connection state is never stored; it is
 * recomputed by comparing the dongle's connected device with this address, and each
 * ConnectedDeviceChanged event re-runs that comparison. Pair connects through the dongle.
 * DiscoverServices then turns the dongle's flat characteristic map into services, and the
 * CharacteristicAdapters it creates check this adapter's state before each read or write.
 */
using System.Reactive.Linq;
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Dongle.Core;
using caldatix.Common.IO.Bluetooth.Exceptions;

namespace caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter;

internal class RemoteDeviceAdapter : IRemoteDevice, IAsyncDisposableRemoteDevice
{
    readonly DongleApi Api;
    readonly string Address;
    /// <summary>
    /// Empty until DiscoverServices succeeds, which assigns a new list rather than changing this
    /// one.
    /// </summary>
    List<IService> Services = new();

    IReadOnlyList<IService> IRemoteDevice.Services => Services;

    internal RemoteDeviceAdapter(DongleApi api, string address)
    {
        Api = api;
        Address = address;

        // DistinctUntilChanged drops repeats, so a switch between two other connected addresses
        // does not report Disconnected twice.
        ConnectionStatusUpdates = api.ConnectedDeviceChanged
                                     .Select(_ => ConnectionState)
                                     .DistinctUntilChanged();
    }

    public ConnectionStatus ConnectionState =>
        Equals(Api.ConnectedDevice, Address) 
            ? ConnectionStatus.Connected 
            : ConnectionStatus.Disconnected;

    readonly IObservable<ConnectionStatus> ConnectionStatusUpdates;
    IObservable<ConnectionStatus> IRemoteDevice.ConnectionStatusUpdates => ConnectionStatusUpdates;

    Task IRemoteDevice.Pair(string pin) => Task.Run(() =>
    {
        var result = Api.Connect(Address, pin);
        if (!result.IsSuccess)
        {
            throw new PairingException($"Connect failed: {result.ForceError()}", PairingResult.DeviceNotReady);
        }
    });

    Task IRemoteDevice.DiscoverServices() => Task.Run(() =>
    {
        // The connection check and the characteristic query run under the dongle's command lock,
        // so other code taking the same lock cannot run between them.
        lock (Api.CommandProcessorLock)
        {
            if (ConnectionState != ConnectionStatus.Connected)
            {
                throw new PairingException("Device is not connected", PairingResult.DeviceNotReady);
            }

            var characteristicsResult = Api.GetCharacteristics();
            if (!characteristicsResult.IsSuccess)
            {
                throw new GattServiceDiscoveryFailedException($"Discovering characteristics failed: {characteristicsResult.ForceError()}");
            }

            var characteristics = characteristicsResult.Force();

            // Characteristics are grouped by ServiceUuid into one ServiceAdapter per distinct
            // service; three characteristics spread over two services give two services.
            Services = characteristics.GroupBy(kvp => kvp.Value.ServiceUuid)
                                      .Select(g =>
                                              {
                                                  return new ServiceAdapter(g.Key, g.Select(kvp => new CharacteristicAdapter(Api, this, kvp.Key, kvp.Value)).ToList());
                                              })
                                      .Cast<IService>()
                                      .ToList();
        }
    });

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
        // Disconnects only when this address is the connected one, and DisconnectAll then drops
        // the dongle's connections.
        if (ConnectionState == ConnectionStatus.Disconnected)
        {
            return;
        }

        await Task.Run(Api.DisconnectAll);
    }
}
