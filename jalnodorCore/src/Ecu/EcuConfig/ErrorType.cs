namespace jalnodor.Core.Ecu.EcuConfig;

/// <summary>
/// Why an ECU's configuration could not be read or written; the DCS's XCP errors come down to these.
/// </summary>
public enum ErrorType
{
    UnknownError,
    ECUOffline
}
