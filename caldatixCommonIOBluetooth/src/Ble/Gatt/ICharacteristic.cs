/*
 * Describes one GATT characteristic: its UUID, property flags, user description, and asynchronous
 * raw byte read and write.
 */
using System;
using System.Threading.Tasks;

namespace caldatix.Common.IO.Bluetooth.Ble.Gatt
{
    public interface ICharacteristic
    {
        Guid Uuid { get; }
        CharacteristicProperties Properties { get; }
        string UserDescription { get; }
        Task<byte[]> ReadValue();
        Task WriteValue(byte[] bytes);
    }
}
