/*
 * Checks that the GATT file and ECU profile serializers read the shipped resource files and refuse
 * broken ones. Each broken input is a shipped file with one patch merged in. Messages are matched
 * by exact text, by containment, or by prefix where the serializer appends per-characteristic
 * detail.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using static jalnodor.Core.FirmwareDataPack.Tests.Json;

namespace jalnodor.Core.FirmwareDataPack.Tests;

public class SerializerTests
{
    [Fact]
    public void ShippedGattFileIsRead()
    {
        var gattFile = GattFileSerializer.Deserialize(Resource("tpms.json")).Force();

        Assert.Equal((SensorType.TPMS, new Version(1, 0)), (gattFile.SensorType, gattFile.Version));
        Assert.Equal("SERIES_ID", gattFile.SeriesId.Name.Value);
        // Sort orders 0 to 6 each appear exactly once, so every characteristic gets a distinct
        // position.
        Assert.Equal(Enumerable.Range(0, 7), gattFile.CharacteristicsByName.Values.Select(c => c.SortOrder).Order());
    }

    [Theory]
    [InlineData("{product_name:'IR Sensor'}", SensorType.IR)]
    [InlineData("{product_name:'TPMS-IR'}", SensorType.TPMS)]
    public void ProductNameGivesSensorType(string patch, SensorType expected) =>
        Assert.Equal(expected, GattFileSerializer.Deserialize(Merge(Resource("tpms.json"), patch).ToString()).Force().SensorType);

    [Theory]
    [InlineData("{product_name:null}", "Product name is missing")]
    [InlineData("{product_name:'Receiver'}", "Product name is invalid")]
    [InlineData("{major_version:'1.2'}", "Major version must be an integer")]
    [InlineData("{minor_version:null}", "Minor version must be an integer")]
    [InlineData("{characteristics:null}", "Provided GATT file contains invalid JSON. Characteristics are missing")]
    public void GattFileRules(string patch, string expected) =>
        Assert.Contains(expected, Errors(GattFileSerializer.Deserialize(Merge(Resource("tpms.json"), patch).ToString())));

    [Theory]
    [InlineData("WHEEL_POSITION", "{symbol:'OTHER'}", "Required characteristic 'WHEEL_POSITION' is missing")]
    [InlineData("TEAM_ID", "{type:{NUMBER:null,TEXT:{}}}", "Required characteristic 'TEAM_ID' is of the wrong type. It must be of type 'NUMBER'")]
    [InlineData("TEAM_ID", "{uuid:'4a1e0001-0b5d-4c6e-9f10-5e2d7c3a8b01'}", "Characteristic UUIDs must be unique")]
    [InlineData("TEAM_ID", "{symbol:'SERIES_ID'}", "Characteristic symbols must be unique")]
    [InlineData("TEAM_ID", "{title:''}", "Characteristic TEAM_ID has the following errors:")]
    public void GattCharacteristicRules(string symbol, string patch, string expected)
    {
        var file = Merge(Resource("tpms.json"), "{}");
        // The characteristic is found in the parsed file and patched in place, so the whole file
        // is serialized again with that one change.
        var characteristic = (Newtonsoft.Json.Linq.JObject)file["characteristics"]!.First(c => (string)c["symbol"]! == symbol);
        characteristic.Merge(Newtonsoft.Json.Linq.JObject.Parse(patch), new() { MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Merge });

        Assert.StartsWith(expected, Errors(GattFileSerializer.Deserialize(file.ToString())).Single());
    }

    [Fact]
    public void ShippedEcuProfileIsRead()
    {
        var profile = EcuProfileSerializer.Deserialize(Resource("ecu.json")).Force();

        Assert.Equal(new Version(1, 0), profile.Version);
        Assert.Equal(["config.license.manu_id", "config.license.series_id", "config.license.team_id"], profile.Characteristics.Select(c => c.Name.Value));
        Assert.IsType<Ecu.CharacteristicDefinition.Number>(profile.CharacteristicsByName[new CharacteristicName("config.license.team_id")]);
    }

    [Theory]
    [InlineData("{characteristics:null}", "Provided ECU profile contains invalid JSON. Characteristics are missing")]
    [InlineData("{minor_version:'x'}", "Minor version must be an integer")]
    [InlineData("{characteristics:[{symbol:'A',type:{TEXT:{}}}]}", "Characteristic A has the following errors:")]
    public void EcuProfileRules(string patch, string expected) =>
        Assert.StartsWith(expected, Errors(EcuProfileSerializer.Deserialize(Merge(Resource("ecu.json"), patch).ToString())).Single());

    [Fact]
    public void EcuProfileRefusesMalformedJson() =>
        Assert.Equal("Provided ECU profile contains invalid JSON", Errors(EcuProfileSerializer.Deserialize("{characteristics:[")).Single());

    [Fact]
    public void EcuProfileSymbolsMustBeUnique()
    {
        // The same characteristic text is listed twice, so only the symbol clash is wrong.
        var text = Merge(Characteristic, "{symbol:'A',type:{TEXT:{}}}").ToString();

        Assert.Equal("Characteristic symbols must be unique",
            Errors(EcuProfileSerializer.Deserialize($"{{major_version:'1',minor_version:'0',characteristics:[{text},{text}]}}")).Single());
    }
}
