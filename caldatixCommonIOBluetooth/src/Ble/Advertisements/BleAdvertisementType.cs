namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Describes the types of Bluetooth Low Energy device advertisements.
    /// </summary>
    public enum BleAdvertisementType
    {
        /// <summary>
        /// Peripheral device supports a subset of central devices and this indicates a connection can be established only if the central device address in the initiators device address. 
        /// </summary>
        DirectedConnectable,

        /// <summary>
        /// Peripheral device supports all central devices.    
        /// </summary>
        UndirectedConnectable,

        /// <summary>
        /// Peripheral device does not support connection.
        /// </summary>
        UndirectedNonConnectable,

        /// <summary>
        /// Peripheral device does not support connection but you can retrieve additional data from it.
        /// </summary>
        UndirectedScannable,

        /// <summary>
        /// Sent only in response to a central device scan request from an undirected connectable event.
        /// </summary>
        ScanResponse
    }
}
