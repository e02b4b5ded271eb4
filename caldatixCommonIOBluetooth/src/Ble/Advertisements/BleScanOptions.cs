namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents the options used when creating a watcher to listen BLE events.
    /// </summary>
    public class BleScanOptions
    {
        /// <summary>
        /// Gets or sets the <see cref="BleScanningMode"/> to use when listening for advertisement.
        /// </summary>
        public BleScanningMode ScanningMode { get; set; }

        /// <summary>
        /// Gets or sets the criteria to filter out weak, near or further away, advertisements with the corresponding options.
        /// </summary>
        public BleSignalStrengthFilter SignalStrengthFilter { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="BleAdvertisementFilter"/> to filter support ad types when listening for advertisement.
        /// </summary>
        public BleAdvertisementFilter AdvertisementFilter { get; set; }

        /// <summary>
        /// Returns the default scanning options.
        /// </summary>
        public static BleScanOptions DefaultOptions =>
            new BleScanOptions
            {
                ScanningMode = BleScanningMode.Passive,
                SignalStrengthFilter = BleSignalStrengthFilter.DefaultFilter,
                AdvertisementFilter = new BleAdvertisementFilter()
            };
    }
}
