namespace jalnodor.Core.FirmwareDataPack.Common;

/// <summary>
/// Who may see a characteristic, from the widest tier to the narrowest; "god" in a data file is
/// Hidden.
/// </summary>
public enum CharacteristicVisibility
{
    Core,
    CorePlus,
    Vertex,
    Superuser,
    Hidden
}
