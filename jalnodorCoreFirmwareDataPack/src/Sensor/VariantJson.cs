/*
 * JSON records for a variants file: a list of titled variants, each with its default entries.
 */
using System.Collections.Generic;

namespace jalnodor.Core.FirmwareDataPack.Sensor;

public record VariantsFileJson(
    List<VariantDefinitionJson> variants
);

public record VariantDefinitionJson(
    string title,
    List<VariantDefaultJson> defaults
);
