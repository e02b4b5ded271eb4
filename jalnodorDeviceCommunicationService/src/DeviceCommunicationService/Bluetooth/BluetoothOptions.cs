/*
 * Bluetooth settings with defaults: timeouts and sampling interval in seconds, signal thresholds
 * in dBm, a company ID and a dongle flag.
 */
namespace jalnodor.DeviceCommunicationService.Bluetooth;

public record BluetoothOptions(
    int AdvertisementTimeoutInSeconds = 5,
    short InRangeThresholdInDBm = -127,
    short OutOfRangeThresholdInDBm = -127,
    int SamplingIntervalInSeconds = 0,
    int OutOfRangeTimeoutInSeconds = 60,
    ushort CompanyIdInDecimal = 0x08BD, // Bluetooth manufacturer ID
    bool UseDongle = false
);
