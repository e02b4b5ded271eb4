/*
 * Records for a variants JSON file: titled variants, each listing per-symbol defaults with typed
 * value fields and an access string.
 */
using System.Collections.Generic;

namespace jalnodor.Core.FirmwareDataPack.Ecu;

public record VariantsFileJson(List<VariantDefinitionJson> variants);

public record VariantDefinitionJson(
    string                    title,
    List<VariantDefaultJson> defaults);

public record VariantDefaultJson(
    string  symbol,
    double? NUMBER,
    double[] VALUE_BLOCK,
    string TEXT,
    string ENUM,
    string[]  ENUM_BLOCK,
    string    access);
