using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorMonitor;

namespace jalnodor.Core.Sensor.StateFile;

/// <summary>
/// A report of a sensor's state for the vendor: the machine's public key and licence, the sensor's
/// last reading, every characteristic's bytes and, where the data pack reads them, their values. It
/// is posted as JSON, or saved encrypted when that fails; ToJson gives the JSON that is posted.
/// </summary>
public record SensorStateFile(
    string address,
    string publicFingerprint,
    string licenseMode,
    string licenseMemo,
    DateTimeOffset created,
    JsonElement? lastReading,
    List<RawValue> rawValues,
    string? dataPackVersion,
    string? variant,
    Dictionary<string, object>? configuration)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new AddressConverter() } };

    public static SensorStateFile Make(PhysicalAddress address, LicenseCheck licenseCheck, IFingerprintTools fingerprintTools,
        SensorReading? lastReading, List<RawValue> rawValues, SensorConfigProvider.GetConfigResult? configResult) =>
        new(BitConverter.ToString(address.GetAddressBytes()),
            fingerprintTools.PublicFingerprintAsString,
            licenseCheck.LicenseMode.ToString(),
            licenseCheck.LicenseMemo,
            DateTimeOffset.UtcNow,
            lastReading is null ? null : JsonSerializer.SerializeToElement(lastReading, Options),
            rawValues,
            configResult?.DataPack.Version.ToString(),
            configResult?.VariantName?.Value,
            configResult?.SensorConfig.Characteristics.ToDictionary(v => v.Name.Value, v => v switch
            {
                CharacteristicValue.Number x => (object)x.Value,
                CharacteristicValue.Text x => x.Value,
                CharacteristicValue.Enum x => x.Value,
                CharacteristicValue.Array x => Convert.ToHexString(x.Value),
                CharacteristicValue.PointMap x => Convert.ToHexString(x.Value),
                _ => v.ToString()
            }));

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    private class AddressConverter : JsonConverter<PhysicalAddress>
    {
        public override PhysicalAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            PhysicalAddress.Parse(reader.GetString()!);

        public override void Write(Utf8JsonWriter writer, PhysicalAddress value, JsonSerializerOptions options) =>
            writer.WriteStringValue(BitConverter.ToString(value.GetAddressBytes()));
    }
}
