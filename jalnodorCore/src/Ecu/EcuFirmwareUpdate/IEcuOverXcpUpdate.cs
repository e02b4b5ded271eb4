using jalnodor.Core.Ecu.EcuMonitor;

namespace jalnodor.Core.Ecu.EcuFirmwareUpdate;

public interface IEcuOverXcpUpdate
{
    /// <summary>
    /// Flashes the firmware of the version's data pack; how it goes is told through Progress only.
    /// </summary>
    Task Update(Location location, FirmwareVersion? firmwareVersion, CancellationToken cancellationToken);

    IObservable<EcuUpdateProgress> Progress { get; }
}

/// <summary>
/// Started, then Ongoing with the DCS's percentage, then Finished, or Error with a message.
/// </summary>
public record EcuUpdateProgress(Location Location, uint Percentage, IProgress.ProgressStatus Status, string? Message = null);
