/*
 * Typed wrapper for a variant name that converts implicitly back to string.
 */
namespace jalnodor.Core.FirmwareDataPack.Common;

public record VariantName(string Value)
{
    public override string ToString() => Value;
    public static implicit operator string(VariantName x) => x.Value;
}
