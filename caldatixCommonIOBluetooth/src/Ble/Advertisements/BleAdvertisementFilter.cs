using System.Collections.Generic;

namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents the data used as criterias when listening to advertisement.
    /// </summary>
    public sealed class BleAdvertisementFilter
    {
        /// <summary>
        /// Gets the local name of the device.
        /// </summary>
        public string LocalName => string.Empty;

        /// <summary>
        /// Gets a link to the manufacturer to listen to.
        /// </summary>
        public IList<BleManufacturerData> ManufacturerData { get; } = new List<BleManufacturerData>();

        /// <summary>
        /// Gets a list of byte pattern to search
        /// </summary>
        public IList<BleAdvertisementBytePattern> BytePatterns { get; } = new List<BleAdvertisementBytePattern>();
    }
}
