namespace caldatix.Common.IO.Bluetooth.Exceptions
{
    /// <summary>
    /// A type of <see cref="BluetoothException"/> representing an error when trying to access a service or
    /// characteristic that does not exist on a Bluetooth device.
    /// </summary>
    /// <seealso cref="Ble.IRemoteDevice.Services" />
    /// <seealso cref="Ble.Gatt.IService.Characteristics" />
    public class GattUuidNotFoundException : BluetoothException
    {
        /// <summary>
        /// Create a new <see cref="GattUuidNotFoundException"/> instance with a generic message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public GattUuidNotFoundException(string message) : base(message) { }
    }
}
