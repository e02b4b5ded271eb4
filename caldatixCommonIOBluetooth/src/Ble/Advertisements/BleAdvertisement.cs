using System;
using System.Collections.Generic;
using System.Linq;

namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents a discovered advertisement
    /// </summary>
    public class BleAdvertisement
    {
        /// <summary>
        /// Creates a new instance with the provided data.
        /// </summary>
        /// <param name="timestamp">the timestamp indicating when this was discovered</param> 
        /// <param name="id">the MAC Address</param>
        /// <param name="name">the local name</param>
        /// <param name="signalStrength">the signal strength</param>
        /// <param name="adType">the advertisement type</param>
        /// <param name="manufacturerData">optional manufacturer data</param>
        public BleAdvertisement(
            DateTimeOffset timestamp,
            ulong id,
            string name,
            short signalStrength,
            BleAdvertisementType adType,
            List<BleManufacturerData>? manufacturerData = null)
        {
            Timestamp = timestamp;
            Id = id;
            Name = name;
            SignalStrength = signalStrength;
            Type = adType;
            // A null list becomes an empty read-only list, so ManufacturerData is never null. A
            // passed list is wrapped, not copied, so later changes to it show through.
            ManufacturerData = manufacturerData?.AsReadOnly() ?? new List<BleManufacturerData>().AsReadOnly();
        }

        /// <summary>
        /// Gets the timestamp indicating when this was discovered.
        /// </summary>
        public DateTimeOffset Timestamp { get; }

        /// <summary>
        /// Gets the MAC Address.
        /// </summary>
        public ulong Id { get; }

        /// <summary>
        /// Gets the local name.
        /// </summary>
        public string? Name { get; }

        /// <summary>
        /// Gets the signal strength.
        /// </summary>
        public short SignalStrength { get; }

        /// <summary>
        /// Gets the advertisement type.
        /// </summary>
        public BleAdvertisementType Type { get; }

        /// <summary>
        /// Gets the manufacturer data.
        /// </summary>
        public IReadOnlyList<BleManufacturerData> ManufacturerData { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Only the low six bytes of Id form the address, printed most significant first on a
            // little-endian host: 0x0000AABBCCDDEEFF gives AA:BB:CC:DD:EE:FF.
            var address = string.Join(":", BitConverter.GetBytes(Id).Take(6).Reverse().Select(x => $"{x:X2}"));

            // Only the first manufacturer entry is printed, for example 0x004C [02 15]; the null
            // check is redundant since the constructor always sets a list.
            var manufacturerData = ManufacturerData != null && ManufacturerData.Count > 0
                ? $"0x{ManufacturerData[0].CompanyId:X4} [{string.Join(" ", ManufacturerData[0].Data.Select(x => $"{x:X2}"))}]"
                : "NO DATA";

            return $"{address} {Name} {SignalStrength} {Type} {manufacturerData}";
        }
    }
}
