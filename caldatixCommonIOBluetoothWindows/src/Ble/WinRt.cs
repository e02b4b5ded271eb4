/*
 * Maps failures of Windows' Bluetooth calls onto the library's exceptions in two ways. Call maps
 * the HResult of an exception thrown while awaiting a call; Check maps the status and the optional
 * ATT error byte that GATT results report. Both use ProtocolError, so an ATT error gets the same
 * exception whether it arrives as an HResult or as a byte.
 */
using caldatix.Common.IO.Bluetooth.Exceptions;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace caldatix.Common.IO.Bluetooth.Windows.Ble;

/// <summary>Turns the results and errors of Windows' Bluetooth calls into the exceptions of caldatix.Common.IO.Bluetooth.</summary>
internal static class WinRt
{
    /// <summary>
    /// These HResults are compared in full.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);
    private const int DeviceNotAvailable = unchecked((int)0x800710DF);
    /// <summary>E_BLUETOOTH_ATT_*: the low byte is the ATT error code the device answered.</summary>
    private const int AttErrorFacility = unchecked((int)0x80650000);
    /// <summary>
    /// ATT codes are compared with the low byte of an HResult or with the result's error byte.
    /// </summary>
    private const byte InsufficientAuthentication = 0x05;
    private const byte RequestNotSupported = 0x06;

    public static async Task<T> Call<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception ex) when (ex is not BluetoothException)
        {
            // The filter lets library exceptions pass through unchanged. The mask keeps the upper
            // 16 bits: 0x80650005 masks to 0x80650000, which matches, and the cast to byte keeps
            // 0x05, which gives the authentication exception. Unmatched errors are wrapped with
            // the original as the inner exception.
            throw ex.HResult switch
            {
                AccessDenied => new AccessDeniedException(ex.Message),
                DeviceNotAvailable => new DeviceUnreachableException(ex.Message),
                _ when (ex.HResult & unchecked((int)0xFFFF0000)) == AttErrorFacility => ProtocolError(ex.Message, (byte)ex.HResult),
                _ => new BluetoothException(ex.Message, ex)
            };
        }
    }

    /// <summary>Throws for any status but Success; failed makes the exception of a failure without a protocol error.</summary>
    public static void Check(GattCommunicationStatus status, byte? protocolError, string what, Func<string, BluetoothException> failed)
    {
        if (status == GattCommunicationStatus.Success)
        {
            return;
        }
        var message = $"{what}: {status}";
        // A ProtocolError without an error byte falls through to the caller's failed, like any
        // status not listed here.
        throw status switch
        {
            GattCommunicationStatus.Unreachable => new DeviceUnreachableException(message),
            GattCommunicationStatus.AccessDenied => new AccessDeniedException(message),
            GattCommunicationStatus.ProtocolError when protocolError is { } code => ProtocolError(message, code),
            _ => failed(message)
        };
    }

    /// <summary>
    /// Codes other than the two named ones keep the code and a hex label; code 14 gives "ATT error
    /// 0x0E".
    /// </summary>
    private static BluetoothException ProtocolError(string message, byte code) => code switch
    {
        InsufficientAuthentication => new GattInsufficientAuthenticationException(message),
        RequestNotSupported => new GattOperationNotSupportedException(message),
        _ => new GattProtocolErrorException(message, code, $"ATT error 0x{code:X2}")
    };
}
