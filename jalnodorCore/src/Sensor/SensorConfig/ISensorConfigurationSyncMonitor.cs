using System.Net.NetworkInformation;
using jalnodor.Core.Ecu.EcuConfig;

namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// Compares the configurations the current project wants for its sensors with what the sensors hold.
/// </summary>
public interface ISensorConfigurationSyncMonitor
{
    IObservable<IEnumerable<(PhysicalAddress address, SyncStatus status)>> SyncStatusChanges { get; }

    void ResetLocalConfigurations();

    void RegisterLocalConfigurationChanges(IEnumerable<(PhysicalAddress address, SensorConfig? config)> configurations);
}
