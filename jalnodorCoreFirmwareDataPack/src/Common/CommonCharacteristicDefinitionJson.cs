/*
 * Mutable shape of the JSON fields shared by all characteristics. Every property is nullable, so
 * absent fields stay null for the validator to report.
 */
#nullable enable

namespace jalnodor.Core.FirmwareDataPack.Common;

public class CommonCharacteristicDefinitionJson
{
    public string? symbol { get; set; }
    public string? category { get; set; }
    public string? title { get; set; }
    public string? description { get; set; }
    public bool? readable { get; set; }
    public bool? writeable { get; set; }
    public string? access { get; set; }
    public bool? is_variant_classifier { get; set; }
}
