/*
 * Maps every progress report of an ECU's XCP update to a batch holding one ecuUpdateProgress
 * event, with the wheel location turned into its text. Nothing is buffered or merged.
 */
using System.Reactive.Linq;
using jalnodor.Core;
using jalnodor.Core.Ecu.EcuFirmwareUpdate;

namespace jalnodor.Events;

/// <summary>
/// Each step of an ECU's flashing becomes one "ecuUpdateProgress" event.
/// </summary>
public static class EcuUpdateObservable
{
    public record EcuUpdateProgressDto(string location, uint percentage, IProgress.ProgressStatus status, string? message);

    /// <summary>
    /// Select is lazy, so each subscriber gets its own subscription to Progress.
    /// </summary>
    public static IObservable<IEnumerable<EventDto>> MakeEcuUpdateObservable(IEcuOverXcpUpdate ecuOverXcpUpdate) =>
        ecuOverXcpUpdate.Progress.Select(p => new[]
        {
            new EventDto("ecuUpdateProgress", new EcuUpdateProgressDto(p.Location.AsString, p.Percentage, p.Status, p.Message))
        });
}
