namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// A type of <see cref="BluetoothException"/> representing an error when a certain operation is not supported.
    /// </summary>
    public class GattOperationNotSupportedException : BluetoothException
    {
        /// <summary>
        /// Create a new <see cref="GattOperationNotSupportedException"/> instance with a generic message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public GattOperationNotSupportedException(string message) : base(message) { }
    }
}
