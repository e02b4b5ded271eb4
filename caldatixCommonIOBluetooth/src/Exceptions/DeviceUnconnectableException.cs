namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// The device answered but refuses connections.
    /// </summary>
    public class DeviceUnconnectableException : BluetoothException
    {
        public DeviceUnconnectableException(string message) : base(message) { }
    }
}
