namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// A Gatt read or write did not succeed.
    /// </summary>
    public class GattOperationFailedException : BluetoothException
    {
        public GattOperationFailedException(string message) : base(message) { }
    }
}
