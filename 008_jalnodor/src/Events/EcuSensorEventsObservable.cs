using System.Reactive.Linq;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.License;
using jalnodor.Core.Utilities;

namespace jalnodor.Events;

/// <summary>
/// The tyre sensors as the ECUs report them. The ECU monitor tells the ECUs' own states only, no
/// sensor readings, so there is nothing to tell yet.
/// </summary>
public static class EcuSensorEventsObservable
{
    public static IObservable<IEnumerable<EventDto>> Make(IEcuMonitor ecuMonitor, SetDiffer<EcuSensorDto, string> differ,
        LicenseCheck licenseCheck) => Observable.Never<IEnumerable<EventDto>>();
}

/// <summary>
/// A tyre sensor as an ECU reports it, keyed by its location.
/// </summary>
public record EcuSensorDto(string location);
