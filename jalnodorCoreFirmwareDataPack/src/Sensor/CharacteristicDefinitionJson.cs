/*
 * Extends the common characteristic definition with a required type holder, plus an optional uuid
 * and size, either of which may be null.
 */
using jalnodor.Core.FirmwareDataPack.Common;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

public class CharacteristicDefinitionJson : CommonCharacteristicDefinitionJson
{
    public CharacteristicTypeJson type { get; set; }
    public string? uuid { get; set; }
    public int? size { get; set; }
}
