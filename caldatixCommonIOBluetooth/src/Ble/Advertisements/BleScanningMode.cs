namespace caldatix.Common.IO.Bluetooth.Ble.Advertisements
{
    /// <summary>
    /// Represents the different scanning mode available to listen for advertisements.
    /// </summary>
    public enum BleScanningMode
    {
        /// <summary>
        /// In this mode, the watcher actively sends out scan requests to remote Bluetooth devices. Requires broad radios capabilities and access to Wifi, LAN, Internet, and Pairing UI.
        /// </summary>
        Active,

        /// <summary>
        /// In this mode, the watcher just receives the advertisement.
        /// </summary>
        Passive
    }
}
