/*
 * Wraps a characteristic's description text, usable directly as a string.
 */
namespace jalnodor.Core.FirmwareDataPack.Common;

public record CharacteristicDescription(string Value)
{
    public override string ToString() => Value;
    public static implicit operator string(CharacteristicDescription x) => x.Value;
}
