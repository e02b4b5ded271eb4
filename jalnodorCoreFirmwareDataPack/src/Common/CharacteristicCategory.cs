/*
 * Typed wrapper for a category string that converts implicitly back to string.
 */
namespace jalnodor.Core.FirmwareDataPack.Common;

public record CharacteristicCategory(string Value)
{
    public override string ToString() => Value;
    public static implicit operator string(CharacteristicCategory x) => x.Value;
}
