/*
 * Base for GATT profiles that read and write typed values through characteristics, looked up by
 * UUID in a service's discovered list. Each overload that takes a string UUID parses it and calls
 * its Guid overload. Strings are decoded with the encoding given at construction, which is UTF-8
 * by default. 16-bit values are sent and received with the most significant byte first.
 */
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace caldatix.Common.IO.Bluetooth.Ble.Gatt.Profiles
{
    public abstract class ProfileBase
    {
        protected ProfileBase() : this(Encoding.UTF8)
        {
        }

        protected ProfileBase(Encoding encoding)
        {
            StringEncoding = encoding;
        }

        protected Encoding StringEncoding { get; }

        protected Task<string> ReadString(IService service, string characteristicUuid)
        {
            return ReadString(service, Guid.Parse(characteristicUuid));
        }

        protected async Task<string> ReadString(IService service, Guid characteristicUuid)
        {
            // First throws InvalidOperationException when no characteristic matches, for example
            // if characteristics have not been discovered yet.
            var characteristic = service.Characteristics.First(x => x.Uuid == characteristicUuid);

            var valueBytes = await characteristic.ReadValue();

            return StringEncoding.GetString(valueBytes);
        }

        protected Task<ushort> ReadUnsignedInt16(IService service, string characteristicUuid)
        {
            return ReadUnsignedInt16(service, Guid.Parse(characteristicUuid));
        }

        protected async Task<ushort> ReadUnsignedInt16(IService service, Guid characteristicUuid)
        {
            var characteristic = service.Characteristics.First(x => x.Uuid == characteristicUuid);
            var valueBytes = await characteristic.ReadValue();

            // On a little-endian host, reversing makes the first received byte the high byte, so
            // bytes 0x01 0x02 give 0x0102, which is 258. With more than two bytes, only the last
            // two are used; with fewer than two, the call throws.
            return BitConverter.ToUInt16(valueBytes.Reverse().ToArray(), 0);
        }

        protected Task WriteUnsignedInt16(IService service, string characteristicUuid, ushort value)
        {
            return WriteUnsignedInt16(service, Guid.Parse(characteristicUuid), value);
        }

        protected async Task WriteUnsignedInt16(IService service, Guid characteristicUuid, ushort value)
        {
            var characteristic = service.Characteristics.First(x => x.Uuid == characteristicUuid);
            // This mirrors ReadUnsignedInt16: on a little-endian host, 258 is written as 0x01
            // 0x02.
            var bytes = BitConverter.GetBytes(value).Reverse().ToArray();
            await characteristic.WriteValue(bytes);
        }

        protected Task<byte> ReadByte(IService service, string characteristicUuid)
        {
            return ReadByte(service, Guid.Parse(characteristicUuid));
        }

        protected async Task<byte> ReadByte(IService service, Guid characteristicUuid)
        {
            var characteristic = service.Characteristics.First(x => x.Uuid == characteristicUuid);
            var valueBytes = await characteristic.ReadValue();

            // Only the first byte of the value is returned; an empty value throws
            // IndexOutOfRangeException.
            return valueBytes[0];
        }

        protected Task WriteByte(IService service, string characteristicUuid, byte value)
        {
            return WriteByte(service, Guid.Parse(characteristicUuid), value);
        }

        protected async Task WriteByte(IService service, Guid characteristicUuid, byte value)
        {
            var characteristic = service.Characteristics.First(x => x.Uuid == characteristicUuid);
            await characteristic.WriteValue(new[] { value });
        }
    }
}
