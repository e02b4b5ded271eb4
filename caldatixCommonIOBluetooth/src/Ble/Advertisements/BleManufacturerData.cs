namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents the contents of BleManufacturerData
    /// </summary>
    public class BleManufacturerData
    {
        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="companyId">the company identifier of who created the data.</param>
        /// <param name="data">the data.</param>
        public BleManufacturerData(ushort companyId, byte[] data)
        {
            // CompanyId is kept as a 16-bit number, apart from the payload bytes.
            CompanyId = companyId;
            // The array is not copied, so changes by its owner are visible through Data.
            Data = data;
        }

        /// <summary>
        /// Gets the company identifier of who created the data.
        /// </summary>
        public ushort CompanyId { get; }

        /// <summary>
        /// Gets the data.
        /// </summary>
        public byte[] Data { get; }
    }
}
