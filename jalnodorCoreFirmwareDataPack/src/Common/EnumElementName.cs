namespace jalnodor.Core.FirmwareDataPack.Common;

/// <summary>
/// Compared as written, case included.
/// </summary>
public record EnumElementName(string Value)
{
    public override string ToString() => Value;
}
