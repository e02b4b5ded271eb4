namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// A type of <see cref="BluetoothException"/> representing a Gatt protocol error.
    /// </summary>
    public class GattProtocolErrorException : BluetoothException
    {
        /// <summary>
        /// Create a new <see cref="GattProtocolErrorException"/> instance with a generic <see cref="ErrorCode"/>.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="errorCode">The Gatt error code, if known.</param>
        /// <param name="error">The Gatt error.</param>
        public GattProtocolErrorException(string message, byte? errorCode, string error) : base(message)
        {
            // The code stored here may be null when the stack gives no numeric code; the message
            // and error text are kept apart from it.
            ErrorCode = errorCode;
            Error = error;
        }

        /// <summary>
        /// The Gatt error code, if known, otherwise it will be null.
        /// </summary>
        public byte? ErrorCode { get; }
        /// <summary>
        /// Settable unlike ErrorCode, so a handler can replace the error text after construction.
        /// </summary>
        public string Error { get; set; }
    }
}
