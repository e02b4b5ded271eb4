/*
 * Exposes one characteristic reported by the dongle through the generic ICharacteristic interface.
 * Reads and writes are forwarded to DongleApi by UUID on a thread-pool task. Each runs only after
 * checking that the owning RemoteDeviceAdapter is the device the dongle currently reports as
 * connected. A failed dongle result becomes a GattOperationFailedException carrying the error
 * text.
 */
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.IO.Bluetooth.Dongle.Core;
using caldatix.Common.IO.Bluetooth.Exceptions;

namespace caldatix.Common.IO.Bluetooth.Dongle.RemoteDeviceAdapter;

internal class CharacteristicAdapter : ICharacteristic
{
    /// <summary>
    /// Writes to the characteristic with this UUID get special handling in WriteValue.
    /// </summary>
    static readonly Guid ControlAttributeCharacteristicUuid = new("F7BF3564-FB6D-4E53-88A4-5E37E0326063");

    readonly DongleApi Api;
    readonly RemoteDeviceAdapter Device;

    readonly Guid Uuid;
    readonly CharacteristicProperties Properties;
    readonly bool IsControlAttributeCharacteristic;

    Guid ICharacteristic.Uuid => Uuid;
    CharacteristicProperties ICharacteristic.Properties => Properties;
    string ICharacteristic.UserDescription => "";

    public CharacteristicAdapter(DongleApi api, RemoteDeviceAdapter device, Guid uuid, CharacteristicInfo info)
    {
        Api = api;
        Device = device;

        Uuid = uuid;
        IsControlAttributeCharacteristic = Uuid == ControlAttributeCharacteristicUuid;

        // Only the read and write flags are mapped from CharacteristicInfo; every other property
        // bit stays clear, so CanRead true and CanWrite false gives Read alone.
        var properties = CharacteristicProperties.None;
        if (info.CanRead) properties |= CharacteristicProperties.Read;
        if (info.CanWrite) properties |= CharacteristicProperties.Write;
        Properties = properties;
    }

    Task<byte[]> ICharacteristic.ReadValue() => Task.Run(() =>
    {
        // The check runs inside the task, so a disconnected device shows up as a faulted task
        // rather than a synchronous throw.
        if (Device.ConnectionState != ConnectionStatus.Connected)
        {
            throw new PairingException("Device is not connected", PairingResult.DeviceNotReady);
        }

        var result = Api.ReadCharacteristic(Uuid);
        if (!result.IsSuccess)
        {
            throw new GattOperationFailedException(result.ForceError().ToString());
        }

        return result.Force();
    });

    Task ICharacteristic.WriteValue(byte[] bytes) => Task.Run(() =>
    {
        if (Device.ConnectionState != ConnectionStatus.Connected)
        {
            throw new PairingException("Device is not connected", PairingResult.DeviceNotReady);
        }

        // The pattern [4] matches only a one-byte array holding 4; that payload sent to the
        // control characteristic is written without response, while anything else, such as [4, 0],
        // is written with response.
        var withResponse = !(IsControlAttributeCharacteristic && bytes is [4]);
        var result = Api.WriteCharacteristic(Uuid, bytes, withResponse);
        if (!result.IsSuccess)
        {
            throw new GattOperationFailedException(result.ForceError().ToString());
        }
    });

    public override string ToString() => Uuid.ToString();
}
