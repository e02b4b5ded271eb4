namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// The operating system denied access to the device or to one of its attributes.
    /// </summary>
    public class AccessDeniedException : BluetoothException
    {
        public AccessDeniedException(string message) : base(message) { }
    }
}
