/*
 * Bit flags for the operations a GATT characteristic supports; each member is a distinct power of
 * two.
 */
using System;

namespace caldatix.Common.IO.Bluetooth.Ble.Gatt
{
    /// <summary>
    /// Members combine with bitwise OR, for example Read | Notify is 18.
    /// </summary>
    [Flags]
    public enum CharacteristicProperties
    {
        None = 0,
        Broadcast = 1,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
        AuthenticatedSignedWrites = 64,
        ExtendedProperties = 128,
        ReliableWrites = 256,
        WritableAuxiliaries = 512
    }
}
