using caldatix.OneSystem.Common.Tpms.Payload;
using Google.Protobuf.Collections;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;

namespace jalnodor.Core.Sensor.SensorMonitor;

/// <summary>
/// Helpers that read the sensors' advertisements as the DCS forwards them.
/// </summary>
public static class SensorMonitor
{
    /// <summary>
    /// The Bluetooth company ID under which the sensors send their payload (the DCS's default filter).
    /// </summary>
    private const int CompanyId = 0x08BD;

    /// <summary>
    /// The sensor payload: the data of the first non-empty manufacturer entry of the sensors' company.
    /// </summary>
    public static bool TryExtractPayload(RepeatedField<Advertisement.Types.ManufacturerData> manufacturerData, out byte[] payload)
    {
        payload = manufacturerData.FirstOrDefault(m => m.CompanyId == CompanyId && !m.Data.IsEmpty)?.Data.ToByteArray();
        return payload is not null;
    }

    /// <summary>
    /// A TPMS payload's first byte is its protocol version: major in the high nibble, minor in the low one.
    /// </summary>
    public static caldatix.OneSystem.Common.Tpms.FirmwareVersion ParseTpmsFirmware(TpmsPayload payload) =>
        new((byte)(payload.PayloadTypeId >> 4), (byte)(payload.PayloadTypeId & 0x0F));

    /// <summary>
    /// Keeps the sensor's own pixel numbers (1 to 31), as no other order is specified; the readings
    /// become temperatures.
    /// </summary>
    public static IReadOnlyDictionary<int, Temperature> ConvertPhysicalPixelToUserPixelTemperatures(IReadOnlyDictionary<byte, double> pixelTemperatures) =>
        pixelTemperatures.ToDictionary(p => (int)p.Key, p => new Temperature(p.Value));
}
