using jalnodor.Core.Ecu.EcuMonitor;

namespace jalnodor.Core.Ecu.EcuConfig;

/// <summary>
/// Compares the configurations the current project wants for its vehicles' ECUs with what the ECUs hold.
/// </summary>
public interface IEcuConfigurationSyncMonitor
{
    IObservable<IEnumerable<(Location location, int vehicleIndex, SyncStatus status)>> SyncStatusChanges { get; }

    void ResetLocalConfigurations();

    void RegisterLocalConfigurationChanges(IEnumerable<(Location location, int vehicleIndex, EcuConfig config)> configurations);
}
