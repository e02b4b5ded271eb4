/*
 * Wraps a characteristic's title text, usable directly as a string.
 */
namespace jalnodor.Core.FirmwareDataPack.Common;

public record CharacteristicTitle(string Value)
{
    public override string ToString() => Value;
    public static implicit operator string(CharacteristicTitle x) => x.Value;
}
