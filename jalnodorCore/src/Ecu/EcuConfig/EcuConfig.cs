using System.Collections;
using System.Collections.Immutable;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;

namespace jalnodor.Core.Ecu.EcuConfig;

/// <summary>
/// An ECU's configuration: at most one value per characteristic, the last given wins.
/// </summary>
public class EcuConfig(IEnumerable<CharacteristicValue> values) : IEnumerable<CharacteristicValue>
{
    public ImmutableDictionary<CharacteristicName, CharacteristicValue> Values { get; } =
        ImmutableDictionary<CharacteristicName, CharacteristicValue>.Empty.SetItems(values.Select(x => KeyValuePair.Create(x.Name, x)));

    public IEnumerator<CharacteristicValue> GetEnumerator() => Values.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
