/*
 * Typed wrapper for a characteristic name that converts implicitly to string and sorts
 * case-insensitively under the invariant culture.
 */
using System;

namespace jalnodor.Core.FirmwareDataPack.Common;

public record CharacteristicName(string Value) : IComparable<CharacteristicName>
{
    public override string ToString() => Value;
    public static implicit operator string(CharacteristicName x) => x.Value;

    /// <summary>
    /// A null other sorts first. 'Temp' and 'temp' compare as 0 here, while record equality
    /// compares them case-sensitively and treats them as different.
    /// </summary>
    public int CompareTo(CharacteristicName? other)
    {
        if (ReferenceEquals(this, other)) return 0;
        if (other is null) return 1;
        return string.Compare(Value, other.Value, StringComparison.InvariantCultureIgnoreCase);
    }
}
