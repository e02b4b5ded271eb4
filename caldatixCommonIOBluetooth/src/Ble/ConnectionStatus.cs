namespace caldatix.Common.IO.Bluetooth.Ble
{
    /// <summary>
    /// Represents an <see cref="IRemoteDevice"/> connection state.
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// The device is disconnected.
        /// </summary>
        Disconnected,

        /// <summary>
        /// The device is connected.
        /// </summary>
        Connected,
    }
}
