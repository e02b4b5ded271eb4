namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents a byte pattern search criteria
    /// </summary>
    public sealed class BleAdvertisementBytePattern
    {
        /// <summary>
        /// Creates a new instance with the specified parameters.
        /// </summary>
        /// <param name="data">the data to search</param>
        /// <param name="dataType">the type of data</param>
        /// <param name="offset">the offset to start searching</param>
        public BleAdvertisementBytePattern(byte[] data, byte dataType, short offset)
        {
            // The array is stored as given, not copied, so the caller must not change it after
            // handing it over.
            Data = data;
            DataType = dataType;
            // Offset is a position inside the section of type DataType where Data should appear,
            // not an index into the whole advertisement.
            Offset = offset;
        }

        /// <summary>
        /// Gets the data to search.
        /// </summary>
        public byte[] Data { get; }

        /// <summary>
        /// Gets the type of data.
        /// </summary>
        public byte DataType { get; }

        /// <summary>
        /// Gets the offset to start searching.
        /// </summary>
        public short Offset { get; }
    }
}
