using caldatix.Common.IO.Bluetooth.Ble;
using System;

namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// A type of <see cref="BluetoothException"/> representing an error when a Bluetooth pairing request has errored.
    /// </summary>
    public class PairingException : BluetoothException
    {
        /// <summary>
        /// Create a new <see cref="PairingException"/> instance with a generic message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="result">The pairing result from the pairing request.</param>
        /// <param name="exception">The <see cref="Exception"/> that caused this exception to be thrown.</param>
        public PairingException(string message, PairingResult result, Exception? exception = null) : base(message, exception)
        {
            // Kept so callers can tell a retryable result such as NotReadyToPair from a hard
            // failure without parsing the message.
            Result = result;
        }

        /// <summary>
        /// The Bluetooth pairing result.
        /// </summary>
        public PairingResult Result { get; }
    }
}
