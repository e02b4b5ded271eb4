namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// The device did not answer: it is out of range or switched off.
    /// </summary>
    public class DeviceUnreachableException : BluetoothException
    {
        public DeviceUnreachableException(string message) : base(message) { }
    }
}
