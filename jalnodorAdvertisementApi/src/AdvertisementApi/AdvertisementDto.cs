using jalnodor.AdvertisementApi;

namespace jalnodor.AdvertisementApi
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;

    /// <summary>
    /// Represents an advertisement containing information about a sensor and the receiver that
    /// received it.
    /// </summary>
    public record AdvertisementDto (
        ulong sensorAddress,
        string sensorName,
        string sensorType,
        DateTimeOffset timestamp,
        List<ReceiverDto> receivers,
        int sequence,
        string securityCode,
        DateTimeOffset? tagsLastModifiedTimestamp,
        int? errorFlags = null,
        double? rbl = null,
        double? temperature = null,
        double? pressure = null,
        int? vehicleId = null,
        int? wheelPosition = null,
        int? tyreType = null,
        int? tyreSet = null,
        IReadOnlyDictionary<byte, double>? pixelTemperatures = null,
        double? irCoreTemperature1 = null,
        double? irCoreTemperature2 = null,
        string? version = null,
        int? faultCode = null,
        int? pixelCount = null,
        string? firmwareVersion = null,
        string? moving = null);

}
