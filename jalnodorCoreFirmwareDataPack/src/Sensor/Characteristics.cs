/*
 * Bundles the characteristic definitions, keyed by name, with manufacturer, series and team
 * numbers; the immutable dictionary cannot hold duplicate names or change after construction.
 */
using System.Collections.Immutable;
using jalnodor.Core.FirmwareDataPack.Common;
using static jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicDefinition;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record Characteristics(ImmutableDictionary<CharacteristicName, CharacteristicDefinition> CharacteristicsByName, Number ManufacturerId, Number SeriesId, Number TeamId);
