namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// A Gatt operation needs a paired (authenticated) link.
    /// </summary>
    public class GattInsufficientAuthenticationException : BluetoothException
    {
        public GattInsufficientAuthenticationException(string message) : base(message) { }
    }
}
