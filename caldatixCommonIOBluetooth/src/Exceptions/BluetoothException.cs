using System;

namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// The base of every Bluetooth error raised by these libraries.
    /// </summary>
    public class BluetoothException : Exception
    {
        public BluetoothException(string message) : base(message) { }

        public BluetoothException(string message, Exception? innerException) : base(message, innerException) { }
    }
}
