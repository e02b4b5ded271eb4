namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// The services or characteristics of the device could not be discovered.
    /// </summary>
    public class GattServiceDiscoveryFailedException : BluetoothException
    {
        public GattServiceDiscoveryFailedException(string message) : base(message) { }
    }
}
