/*
 * Checks how sensor and ECU characteristic defaults and variants files are validated, asserting
 * the exact human-readable error each bad input yields. SensorDefault and EcuDefault first
 * validate a characteristic built from a base JSON plus a patch, then pass it a default value
 * validator for variant V and characteristic S. Definitions validates a list of characteristics
 * into a name-keyed map, which the variants file serializers then check each variant's defaults
 * against. Most cases expect a single error, so each input breaks just one rule.
 */
using System.Collections.Immutable;
using jalnodor.Core.FirmwareDataPack.Common;
using Ecu = jalnodor.Core.FirmwareDataPack.Ecu;
using Sensor = jalnodor.Core.FirmwareDataPack.Sensor;
using static jalnodor.Core.FirmwareDataPack.Tests.Json;

namespace jalnodor.Core.FirmwareDataPack.Tests;

public class DefaultsAndVariantsTests
{
    /// <summary>
    /// Every default error is expected to begin with this text, which names the variant V and
    /// characteristic S given to the default value validators below.
    /// </summary>
    private const string Prefix = "The default value of characteristic S in variant V is invalid. ";

    /// <summary>
    /// Validates the patched sensor characteristic with sort order 0, then checks the patched
    /// default against it through Accept; the characteristic patch must itself be valid, since the
    /// default is checked against the validated characteristic.
    /// </summary>
    private static Utilities.Validation.ValidationResult<Sensor.CharacteristicValue, ValidationError> SensorDefault(string characteristicPatch, string defaultJson) =>
        new Sensor.CharacteristicValidator(To<Sensor.CharacteristicDefinitionJson>(SensorCharacteristic, characteristicPatch), 0).Validate().Force()
            .Accept(new Sensor.DefaultValueValidator(To<Sensor.VariantDefaultJson>("{symbol:'S'}", defaultJson), new VariantName("V"), new CharacteristicName("S")));

    private static Utilities.Validation.ValidationResult<Ecu.CharacteristicValue, ValidationError> EcuDefault(string characteristicPatch, string defaultJson) =>
        new Ecu.CharacteristicValidator(To<Ecu.CharacteristicDefinitionJson>(Characteristic, characteristicPatch), 0).Validate().Force()
            .Accept(new Ecu.DefaultValueValidator(To<Ecu.VariantDefaultJson>("{symbol:'S'}", defaultJson), new VariantName("V"), new CharacteristicName("S")));

    /// <summary>
    /// Size bounds the value: a two-byte ARRAY refuses one byte, and TEXT of size 2 refuses 'abc'
    /// when no max_length is given. A one-byte NUMBER refuses 256 even though max is 1000. ENUM
    /// matching is case-sensitive, so 'a' is refused beside element 'A'.
    /// </summary>
    [Theory]
    [InlineData("{size:2,type:{ARRAY:{}}}", "{ARRAY:['0x01']}", "Length of the 'default' ARRAY property must match that of the characteristic size")]
    [InlineData("{size:1,type:{ARRAY:{}}}", "{ARRAY:['01']}", "'01' is not a valid hex string. Hex strings must start with '0x'")]
    [InlineData("{size:1,type:{ARRAY:{}}}", "{ARRAY:['0x012']}", "0x012 is not a valid hex string. Hex strings must have an even number of characters")]
    [InlineData("{size:1,type:{ARRAY:{}}}", "{ARRAY:['0xZZ']}", "0xZZ is not a valid hex string. 'ZZ' is not a valid hex byte")]
    [InlineData("{size:1,type:{ARRAY:{}}}", "{}", "The characteristic is of type ARRAY so the default must be specified as an array of hex bytes in the ARRAY json property")]
    [InlineData("{size:9,type:{TEXT:{min_length:3}}}", "{TEXT:'a}'}", "The default value a} is too short (min length: 3) for the characteristic")]
    [InlineData("{size:2,type:{TEXT:{}}}", "{TEXT:'abc'}", "The default value abc is too long (max length: 2) for the characteristic")]
    [InlineData("{size:9,type:{TEXT:{max_length:2}}}", "{TEXT:'abc'}", "The default value abc is too long (max length: 2) for the characteristic")]
    [InlineData("{size:1,type:{NUMBER:{min:0,max:1000,signed:false,bigendian:true}}}", "{NUMBER:256}", "Default value must be within range")]
    [InlineData("{size:2,type:{NUMBER:{min:0,max:10,signed:true,bigendian:true}}}", "{NUMBER:11}", "Default value must be within range")]
    [InlineData("{type:{ENUM:{elements:[{name:'A',value:1},{name:'B',value:2}]}}}", "{ENUM:'a'}", "The default value a is not a valid value for the characteristic")]
    [InlineData("{size:4,type:{POINT_MAP:{}}}", "{POINT_MAP:'0x0102'}", "'default' size must match that of the characteristic size")]
    public void SensorDefaultRules(string characteristicPatch, string defaultJson, string expected) =>
        Assert.Equal(Prefix + expected, Errors(SensorDefault(characteristicPatch, defaultJson)).Single());

    [Fact]
    public void SensorHexDefaultsAreJoined()
    {
        // Hex strings are joined into one byte sequence: '0x0102' and '0x03' give 1, 2, 3, filling
        // size 3. The POINT_MAP '0x0000012C' gives 0, 0, 1, 44 (0x2C is 44), is taken as Physical
        // input, and fills size 4.
        Assert.Equal(new Sensor.CharacteristicValue.Array(new CharacteristicName("S"), [1, 2, 3]),
            SensorDefault("{size:3,type:{ARRAY:{}}}", "{ARRAY:['0x0102','0x03']}").Force());
        Assert.Equal(new Sensor.CharacteristicValue.PointMap(new CharacteristicName("S"), Sensor.CharacteristicValue.PointMap.PointMapInputType.Physical, [0, 0, 1, 44]),
            SensorDefault("{size:4,type:{POINT_MAP:{}}}", "{POINT_MAP:'0x0000012C'}").Force());
    }

    /// <summary>
    /// ECU characteristics need no size here. For ENUM_BLOCK each listed name is checked, so C is
    /// refused even though A is valid.
    /// </summary>
    [Theory]
    [InlineData("{type:{TEXT:{}}}", "{}", "The characteristic is of type TEXT so the default must be specified as a string in the TEXT json property")]
    [InlineData("{type:{NUMBER:{min:0,max:1}}}", "{}", "The characteristic is of type NUMBER so the default must be specified as a number in the NUMBER json property")]
    [InlineData("{type:{ENUM_BLOCK:{elements:[{name:'A',value:1},{name:'B',value:2}]}}}", "{ENUM_BLOCK:['A','C']}", "The default value C is not a valid value for the characteristic")]
    public void EcuDefaultRules(string characteristicPatch, string defaultJson, string expected) =>
        Assert.Equal(Prefix + expected, Errors(EcuDefault(characteristicPatch, defaultJson)).Single());

    /// <summary>
    /// K is the only variant classifier and N an ordinary NUMBER; N takes a uuid of its own instead
    /// of the base's. Both are needed, since variants must give a default for each characteristic
    /// and be told apart by the classifier.
    /// </summary>
    private static readonly string TwoCharacteristics =
        "[" + Merge(SensorCharacteristic, "{symbol:'K',is_variant_classifier:true,type:{ENUM:{elements:[{name:'A',value:1},{name:'B',value:2}]}}}") + "," +
        Merge(SensorCharacteristic, "{symbol:'N',uuid:'4a1e0002-0b5d-4c6e-9f10-5e2d7c3a8b01',type:{NUMBER:{min:0,max:9,signed:false,bigendian:true}}}") + "]";

    /// <summary>
    /// Validates each characteristic with its list index as sort order and keys the results by
    /// name, so a repeated symbol would make ToImmutableDictionary throw.
    /// </summary>
    private static ImmutableDictionary<CharacteristicName, Sensor.CharacteristicDefinition> Definitions(string characteristics) =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<List<Sensor.CharacteristicDefinitionJson>>(characteristics)!
            .Select((json, i) => new Sensor.CharacteristicValidator(json, i).Validate().Force())
            .ToImmutableDictionary(c => c.Name);

    /// <summary>
    /// In the last case the variants differ only in N, which is no classifier. Both share the
    /// classifier value K = A, so they are refused even though their defaults differ.
    /// </summary>
    [Theory]
    [InlineData("{}", "Provided variants file does not contain any variants")]
    [InlineData("{variants:[{title:'',defaults:[]}]}", "Variant title cannot be empty")]
    [InlineData("{variants:[{title:'V'}]}", "Variant V does not contain defaults")]
    [InlineData("{variants:[{title:'V',defaults:[{symbol:'K',ENUM:'A'},{symbol:'K',ENUM:'B'}]}]}", "Variant V contains duplicate defaults")]
    [InlineData("{variants:[{title:'V',defaults:[]},{title:'V',defaults:[]}]}", "Variant names must be unique")]
    [InlineData("{variants:[{title:'V',defaults:[{symbol:'K',ENUM:'A'}]}]}", "Variant V does not contain a default value for characteristic N")]
    [InlineData("{variants:[{title:'V',defaults:[{symbol:'K',ENUM:'A'},{symbol:'N',NUMBER:1}]},{title:'W',defaults:[{symbol:'K',ENUM:'A'},{symbol:'N',NUMBER:2}]}]}", "Variant classifiers do not uniquely identify all variants")]
    public void SensorVariantRules(string variants, string expected) =>
        Assert.Equal(expected, Errors(new Sensor.VariantsFileSerializer(Definitions(TwoCharacteristics)).Deserialize(variants)).Single());

    [Fact]
    public void VariantsWithoutClassifierAreRefused()
    {
        // The replaced text must match how JObject.ToString writes the property, indented with a
        // space after the colon. If it did not match, K would stay a classifier and the expected
        // error would not appear.
        var definitions = Definitions(TwoCharacteristics.Replace("\"is_variant_classifier\": true", "\"is_variant_classifier\": false"));

        Assert.Equal("No variant classifiers have been defined",
            Errors(new Sensor.VariantsFileSerializer(definitions).Deserialize("{variants:[{title:'V',defaults:[{symbol:'K',ENUM:'A'},{symbol:'N',NUMBER:1}]}]}")).Single());
    }

    [Fact]
    public void SensorVariantsKeepDefaultsAndAccessOverrides()
    {
        // The padded title ' V ' is expected back as V, so titles are trimmed. The access value on
        // K's default becomes a visibility override for that variant only.
        var file = new Sensor.VariantsFileSerializer(Definitions(TwoCharacteristics)).Deserialize(
            "{variants:[{title:' V ',defaults:[{symbol:'K',ENUM:'A',access:'vertex'},{symbol:'N',NUMBER:1}]},{title:'W',defaults:[{symbol:'K',ENUM:'B'},{symbol:'N',NUMBER:1}]}]}").Force();

        Assert.Equal(["V", "W"], file.Variants.Select(v => v.Name.Value));
        Assert.Equal(new Sensor.CharacteristicValue.Number(new CharacteristicName("N"), 1), file.Variants[0].Defaults[new CharacteristicName("N")]);
        Assert.Equal(CharacteristicVisibility.Vertex, file.Variants[0].VisibilityOverrides[new CharacteristicName("K")]);
        Assert.Empty(file.Variants[1].VisibilityOverrides);
    }

    /// <summary>
    /// An empty definitions map holds no classifier at all, so this case fails on that check rather
    /// than on the missing symbol.
    /// </summary>
    [Theory]
    [InlineData("{variants:[", "Provided variants file contains invalid JSON")]
    [InlineData("{variants:[{title:'V',defaults:[{NUMBER:1}]}]}", "No variant classifiers have been defined")] // a default without a symbol
    public void EcuVariantsRefuseMalformedJson(string variants, string expected) =>
        Assert.Equal(expected,
            Errors(new Ecu.VariantsFileSerializer(ImmutableDictionary<CharacteristicName, Ecu.CharacteristicDefinition>.Empty).Deserialize(variants)).Single());
}
