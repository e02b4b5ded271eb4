using jalnodor.Core.FirmwareDataPack.Common;
using Ecu = jalnodor.Core.FirmwareDataPack.Ecu;
using Sensor = jalnodor.Core.FirmwareDataPack.Sensor;
using static jalnodor.Core.FirmwareDataPack.Tests.Json;

namespace jalnodor.Core.FirmwareDataPack.Tests;

public class CharacteristicValidatorTests
{
    /// <summary>
    /// Both helpers validate with sort order 0 and return only the messages. The base object is
    /// valid, so every error comes from the patch.
    /// </summary>
    private static string[] SensorErrors(string patch) =>
        Errors(new Sensor.CharacteristicValidator(To<Sensor.CharacteristicDefinitionJson>(SensorCharacteristic, patch), 0).Validate());

    private static string[] EcuErrors(string patch) =>
        Errors(new Ecu.CharacteristicValidator(To<Ecu.CharacteristicDefinitionJson>(Characteristic, patch), 0).Validate());

    /// <summary>
    /// Parsing ignores case and treats a hyphen and an underscore alike, so "core-plus" and
    /// "Core_Plus" both give CorePlus. "god" gives Hidden.
    /// </summary>
    [Theory]
    [InlineData("CORE", CharacteristicVisibility.Core)]
    [InlineData("core-plus", CharacteristicVisibility.CorePlus)]
    [InlineData("Core_Plus", CharacteristicVisibility.CorePlus)]
    [InlineData("vertex", CharacteristicVisibility.Vertex)]
    [InlineData("SuperUser", CharacteristicVisibility.Superuser)]
    [InlineData("god", CharacteristicVisibility.Hidden)]
    public void VisibilityStringsIgnoreCase(string access, CharacteristicVisibility expected) =>
        Assert.Equal(expected, CharacteristicValidatorBase<Sensor.CharacteristicDefinitionJson>.ValidateCharacteristicVisibilityString(access).Force());

    /// <summary>
    /// An empty string is reported as a missing property, not as an invalid name.
    /// </summary>
    [Theory]
    [InlineData("", "Property 'access' is required")]
    [InlineData("admin", "'admin' is not a valid characteristic visibility.")]
    public void BadVisibilityStringsAreErrors(string access, string expected) =>
        Assert.StartsWith(expected, Errors(CharacteristicValidatorBase<Sensor.CharacteristicDefinitionJson>.ValidateCharacteristicVisibilityString(access)).Single());

    [Fact]
    public void CommonPropertyErrorsAreCollected()
    {
        // One patch breaks three common properties at once and all three messages must appear, so
        // validation keeps going after the first error. A symbol of only a space counts as empty.
        var errors = SensorErrors("{symbol:' ',readable:null,access:null,type:{TEXT:{}}}");

        Assert.Contains("Characteristic symbol cannot be empty", errors);
        Assert.Contains("Property 'readable' is required", errors);
        Assert.Contains("Property 'access' is required", errors);
    }

    [Fact]
    public void SensorNumberIsBuilt()
    {
        var json = To<Sensor.CharacteristicDefinitionJson>(SensorCharacteristic, "{size:2,type:{NUMBER:{unit:'bar',min:-1,max:5,signed:true,bigendian:false,format:'hex'}}}");

        // The sort order passed to the constructor, 3 here, is carried into SortOrder on the built
        // definition.
        var number = Assert.IsType<Sensor.CharacteristicDefinition.Number>(new Sensor.CharacteristicValidator(json, 3).Validate().Force());

        Assert.Equal((-1d, 5d, "bar", NumberFormat.Hex, 3), (number.Min, number.Max, (string)number.Unit, number.NumberFormat, number.SortOrder));
        Assert.Equal(2, (byte)number.Size);
    }

    /// <summary>
    /// Each patch breaks one rule on the valid sensor base, whose size is 1. Other errors may
    /// appear as well, so only containment is checked. Sizes allowed: TEXT 1 to 255, NUMBER 1 to 8,
    /// ENUM exactly 1, POINT_MAP exactly 4. ENUM names clash after trimming and ignoring case, as
    /// 'Low' and ' low ' show.
    /// </summary>
    [Theory]
    [InlineData("{type:{}}", "Characteristic type must be specified")]
    [InlineData("{type:{TEXT:{},ARRAY:{}}}", "Duplicate type definitions are not allowed")]
    [InlineData("{uuid:'x',type:{TEXT:{}}}", "'x' is not a valid UUID")]
    [InlineData("{size:0,type:{TEXT:{}}}", "'0' is not a valid characteristic size for this type of characteristic. Size must be between 1 and 255")]
    [InlineData("{size:9,type:{NUMBER:{min:0,max:1,signed:true,bigendian:true}}}", "'9' is not a valid characteristic size for this type of characteristic. Size must be between 1 and 8")]
    [InlineData("{type:{NUMBER:{min:0,max:1,bigendian:true}}}", "Property 'signed' is required for NUMBER type definitions")]
    [InlineData("{type:{NUMBER:{max:1,signed:true,bigendian:true}}}", "Property 'min' is required")]
    [InlineData("{type:{NUMBER:{min:2,max:1,signed:true,bigendian:true}}}", "Property 'min' (2) cannot be greater than property 'max' (1)")]
    [InlineData("{type:{ENUM:{elements:[{name:'Low',value:1},{name:' low ',value:2}]}}}", "ENUM elements must have unique names")]
    [InlineData("{type:{ENUM:{elements:[{name:'A',value:1},{name:'B',value:1}]}}}", "ENUM elements must have unique values")]
    [InlineData("{type:{ENUM:{elements:[{name:'A',value:1}]}}}", "ENUM elements array cannot have only one element")]
    [InlineData("{type:{ENUM:{elements:[]}}}", "ENUM elements array cannot be empty")]
    [InlineData("{type:{ENUM:{elements:[{name:'A'},{name:'B',value:1}]}}}", "ENUM element 'A' is invalid: 'value' property is missing")]
    [InlineData("{type:{ENUM:{elements:[{name:'A',value:256},{name:'B',value:1}]}}}", "ENUM element 'A' is invalid: 'value' property must be between 0 and 255")]
    [InlineData("{size:2,type:{ENUM:{elements:[{name:'A',value:0},{name:'B',value:1}]}}}", "Property 'size' of this type of characteristics must be set to 1")]
    [InlineData("{size:3,type:{POINT_MAP:{}}}", "Property 'size' of this type of characteristics must be set to 4")]
    public void SensorTypeRules(string patch, string expected) => Assert.Contains(expected, SensorErrors(patch));

    /// <summary>
    /// The ECU base has no uuid or size, so these cases check type rules only.
    /// </summary>
    [Theory]
    [InlineData("{type:{NUMBER:{},ENUM:{elements:[]}}}", "Duplicate type definitions are not allowed")]
    [InlineData("{type:{VALUE_BLOCK:{min:0}}}", "Property 'max' is required")]
    [InlineData("{type:{ENUM:{elements:[{name:'A',value:1},{name:'B',value:1}]}}}", "ENUM elements must have unique values")]
    [InlineData("{type:{ENUM_BLOCK:{elements:[{name:'A',value:1}]}}}", "ENUM elements array cannot have only one element")]
    [InlineData("{type:{ENUM:{}}}", "Property 'elements' is required for ENUM type definitions")]
    public void EcuTypeRules(string patch, string expected) => Assert.Contains(expected, EcuErrors(patch));

    [Fact]
    public void EcuEnumBlockKeepsElementOrder()
    {
        var json = To<Ecu.CharacteristicDefinitionJson>(Characteristic, "{type:{ENUM_BLOCK:{elements:[{name:'Off',value:0},{name:'On',value:1},{name:'Auto',value:2}]}}}");

        var block = Assert.IsType<Ecu.CharacteristicDefinition.EnumArray>(new Ecu.CharacteristicValidator(json, 0).Validate().Force());

        Assert.Equal(["Off", "On", "Auto"], block.Values.Keys.Select(k => k.Value));
        Assert.Equal(2, block.Values[new EnumElementName("Auto")]);
        // A second validation of the same JSON must compare equal, so the built EnumArray has
        // value equality, including its element map.
        Assert.Equal(block, new Ecu.CharacteristicValidator(json, 0).Validate().Force());
    }
}
