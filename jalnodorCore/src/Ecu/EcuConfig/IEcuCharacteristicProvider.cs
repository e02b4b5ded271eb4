using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Xcp.Interface;

namespace jalnodor.Core.Ecu.EcuConfig;

public interface IEcuCharacteristicProvider
{
    /// <summary>
    /// The firmware the ECU reported at the last discovery; null when it was not found.
    /// </summary>
    FirmwareVersion? GetCurrentVersion(Location location);

    DiscoverResponse Discover(uint broadcastId, uint timeout);

    Task<Result<IEnumerable<Characteristic>, ErrorType>> GetCharacteristics(Location location, ConfigValueSource source);
}
