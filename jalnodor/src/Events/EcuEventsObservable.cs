using System.Reactive.Linq;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.Utilities;

namespace jalnodor.Events;

/// <summary>
/// The ECUs as the sensors are told: an ECU new to the monitor is added whole, a change carries its
/// location and the members that changed, an ECU gone is removed by its location.
/// </summary>
public static class EcuEventsObservable
{
    public record EcuRemovedDto(string location);

    public static IObservable<IEnumerable<EventDto>> Make(IEcuMonitor ecuMonitor, SetDiffer<EcuDto, string> differ)
    {
        return Observable.Defer(() =>
        {
            var previousDtos = new Dictionary<string, EcuDto>();
            return ecuMonitor.EcuStates.Select(states =>
            {
                var dtos = states.Select(EcuDto.FromEcuState).ToDictionary(x => x.location);
                var differences = differ.GetDifferences(previousDtos, dtos).ToList();
                previousDtos = dtos;
                return differences.Select(d => d switch
                {
                    ItemAdded<EcuDto>(var added) => new EventDto("ecuAdded", added),
                    ItemChanged<EcuDto>(_, var second, var difference) => new EventDto("ecuChanged", Changes(second, difference)),
                    ItemRemoved<EcuDto>(var removed) => new EventDto("ecuRemoved", new EcuRemovedDto(removed.location)),
                    _ => throw new ArgumentOutOfRangeException(nameof(d))
                }).ToList();
            });
        });
    }

    private static EcuDto Changes(EcuDto dto, IEnumerable<ObjectDifference> differences)
    {
        var changed = new EcuDto { location = dto.location };
        changed.Apply(differences);
        return changed;
    }
}
