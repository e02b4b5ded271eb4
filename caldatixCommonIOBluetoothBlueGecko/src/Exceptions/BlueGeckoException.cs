/*
 * Defines a Bluetooth exception type for this device family that passes the message and optional
 * inner exception to the base.
 */
using System;
using caldatix.Common.IO.Bluetooth.Exceptions;


namespace caldatix.Common.IO.Bluetooth.BlueGecko.Exceptions
{
    public class BlueGeckoException : BluetoothException
    {
        public BlueGeckoException(string message, Exception exception = null)
            : base(message, exception)
        {
        }
    }
}
