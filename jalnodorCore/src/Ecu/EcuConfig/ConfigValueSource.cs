namespace jalnodor.Core.Ecu.EcuConfig;

/// <summary>
/// CachedValue gives what the ECU last gave for its firmware, and reads it only when there is none.
/// </summary>
public enum ConfigValueSource
{
    CachedValue,
    ECU
}
