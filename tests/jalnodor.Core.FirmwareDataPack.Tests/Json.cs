/*
 * Merge applies a patch over a base JSON text, and To turns the merged object into a serializer
 * input type. Resource reads a test file from the DataPacks output folder, and Errors flattens a
 * validation result to its messages.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.Utilities.Validation;
using Newtonsoft.Json.Linq;

namespace jalnodor.Core.FirmwareDataPack.Tests;

/// <summary>
/// Builds the JSON objects the serializers read: a valid base with a patch merged in, where a
/// null in the patch removes the key's value.
/// </summary>
internal static class Json
{
    public const string Characteristic = "{symbol:'S',category:'c',title:'t',description:'d',readable:true,writeable:true,access:'CORE'}";
    public const string SensorCharacteristic = "{symbol:'S',category:'c',title:'t',description:'d',readable:true,writeable:true,access:'CORE',uuid:'4a1e0001-0b5d-4c6e-9f10-5e2d7c3a8b01',size:1}";
    public const string SensorNumber = "{type:{NUMBER:{unit:'s',min:0,max:100,signed:false,bigendian:true}}}";

    public static JObject Merge(string baseJson, string patch)
    {
        var result = JObject.Parse(baseJson);
        // Arrays in the patch replace the base's arrays instead of being concatenated, so a
        // patched characteristics or elements list holds only the patch's items.
        result.Merge(JObject.Parse(patch), new JsonMergeSettings
        {
            MergeNullValueHandling = MergeNullValueHandling.Merge,
            MergeArrayHandling = MergeArrayHandling.Replace
        });
        return result;
    }

    public static T To<T>(string baseJson, string patch) => Merge(baseJson, patch).ToObject<T>()!;

    public static string Resource(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DataPacks", name));

    public static string[] Errors<T>(ValidationResult<T, ValidationError> result) =>
        result.Errors.Select(e => e.HumanFriendlyMessage).ToArray();
}
