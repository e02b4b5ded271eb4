using System.Reactive.Linq;
using System.Reflection;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.License;
using jalnodor.Core.Utilities;

namespace jalnodor.Events;

/// <summary>
/// The tyre sensors as the ECUs report them, told like the ECUs: a sensor new to the monitor is added
/// whole, a change carries its location and the members that changed, a sensor gone is removed by its
/// location. In Random licence mode, pressure and temperature are not sent.
/// </summary>
public static class EcuSensorEventsObservable
{
    public static IObservable<IEnumerable<EventDto>> Make(IEcuMonitor ecuMonitor, SetDiffer<EcuSensorDto, string> differ,
        LicenseCheck licenseCheck)
    {
        return Observable.Defer(() =>
        {
            var previousDtos = new Dictionary<string, EcuSensorDto>();
            return ecuMonitor.EcuStates.Select(states =>
            {
                var random = licenseCheck.LicenseMode == LicenseMode.Random;
                var dtos = states.Where(s => s.Sensor is not null).Select(s => ToDto(s.Location, s.Sensor!, random)).ToDictionary(x => x.location);
                var differences = differ.GetDifferences(previousDtos, dtos).ToList();
                previousDtos = dtos;
                return differences.Select(d => d switch
                {
                    ItemAdded<EcuSensorDto>(var added) => new EventDto("ecuSensorAdded", added),
                    ItemChanged<EcuSensorDto>(_, var second, var difference) => new EventDto("ecuSensorChanged", Changes(second, difference)),
                    ItemRemoved<EcuSensorDto>(var removed) => new EventDto("ecuSensorRemoved", new EcuEventsObservable.EcuRemovedDto(removed.location)),
                    _ => throw new ArgumentOutOfRangeException(nameof(d))
                }).ToList();
            });
        });
    }

    private static EcuSensorDto ToDto(Location location, EcuMonitor.EcuSensor sensor, bool random)
    {
        var flags = sensor.WarningFlags;
        return new EcuSensorDto(location.AsString, random ? null : sensor.Pressure, random ? null : sensor.Temperature,
            new WarningFlagsDto(flags.Warning, flags.HighTemp, flags.UnderPressureHard, flags.UnderPressureSoft, flags.GasLoss, flags.RunFlat));
    }

    private static EcuSensorDto Changes(EcuSensorDto dto, IEnumerable<ObjectDifference> differences)
    {
        var changed = new EcuSensorDto(dto.location);
        foreach (var (member, value) in differences)
        {
            ((PropertyInfo)member).SetValue(changed, value);
        }
        return changed;
    }
}

/// <summary>
/// A tyre sensor as an ECU reports it, keyed by its location; null means the value is not sent.
/// </summary>
public record EcuSensorDto(string location, double? pressure = null, double? temperature = null, WarningFlagsDto? warningFlags = null);
