/*
 * Holds a service UUID with its characteristic list, built in advance by the device's discovery,
 * so DiscoverCharacteristics completes at once and Close does nothing.
 */
using caldatix.Common.IO.Bluetooth.Ble.Gatt;

namespace caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter;

internal class ServiceAdapter : IService
{
    Guid Uuid;
    IReadOnlyList<ICharacteristic> Characteristics;

    public ServiceAdapter(Guid uuid, IReadOnlyList<ICharacteristic> characteristics)
    {
        Uuid = uuid;
        Characteristics = characteristics;
    }

    Guid IService.Uuid => Uuid;
    IReadOnlyList<ICharacteristic> IService.Characteristics => Characteristics;

    Task IService.DiscoverCharacteristics() => Task.CompletedTask;
    void IService.Close() { }
}
