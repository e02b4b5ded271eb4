/*
 * Where an ECU stands against its vehicle's wanted configuration.
 */
namespace jalnodor.Core.Ecu.EcuConfig;

public enum SyncStatus
{
    InSync,
    OutOfSync,
    Offline
}
