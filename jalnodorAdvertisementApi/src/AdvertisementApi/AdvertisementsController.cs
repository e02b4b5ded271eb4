/*
 * Turns the Bluetooth advertisements from every configured receiver into a per-client Server-Sent
 * Events stream of JSON sensor readings. The constructor merges all receiver devices into one
 * tagged stream. For each licensed request, Get builds a pipeline with
 * MakeSerializedAdvertisementsObservable: it decodes payloads with the license's payload key,
 * attaches a security code, drops unlicensed, unclaimed or filtered sensors, and maps each payload
 * type to an AdvertisementDto. It then merges each DTO with the previous one from the same
 * address, throttles each sensor to a sample interval or tag change, and writes the JSON to the
 * response. Caches for security codes, last DTOs and receiver sightings are locals of one
 * pipeline, so each client connection has its own.
 */
using jalnodor.AdvertisementApi.Data;
using jalnodor.Core;
using jalnodor.Core.Data;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using caldatix.OneSystem.Common.Tpms.Payload;
using caldatix.OneSystem.Common.Tpms.Payload.Decoders;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace jalnodor.AdvertisementApi;

/// <summary>
/// Routed by controller name, so the single GET action answers at /Advertisements.
/// </summary>
[ApiController]
[Route("[controller]")]
public class AdvertisementsController : ControllerBase
{
    // Dependencies
    private readonly LicenseReader LicenseReader;
    /// <summary>
    /// Supplies the tag-change notifications that force an early sample and the last-modified time
    /// stamped on each outgoing DTO.
    /// </summary>
    private readonly ITagRepository TagRepository;
    /// <summary>
    /// A snapshot is read once per pipeline build, so configuration changes only affect streams
    /// opened afterwards.
    /// </summary>
    private readonly IOptionsSnapshot<ApiConfiguration> ApiConfigurationOptions;

    // All advertisements that are received and decoded by this API.
    private readonly IObservable<(AdvertisementsUpdate update, ApiConfiguration.Receiver receiver)> Advertisements;

    /// <summary>
    /// Folds a new DTO (right) onto the previous one for the same sensor (left); every optional
    /// field takes right's value when it is non-null, otherwise left's, and fields not listed
    /// (timestamp, sequence, security code, name) come from right unchanged.
    /// </summary>
    private static AdvertisementDto CombineAdvertisementDtos(AdvertisementDto left, AdvertisementDto right)
    {
        // Stays null only when neither side has pixel temperatures, so IR readings are kept across
        // TPMS-only updates.
        SortedDictionary<byte, double>? advTemperatures = null;
        var pixelTemperatures = left.pixelTemperatures ?? right.pixelTemperatures;
        if (pixelTemperatures is not null)
        {
            // Copies the left map, or right's when left has none, into a key-sorted map so the
            // emitted pixels are ordered by pixel number; e.g. left {2:21.0, 1:20.0} and right
            // {2:22.5} give {1:20.0, 2:22.5}.
            advTemperatures = new SortedDictionary<byte, double>(new Dictionary<byte, double>(pixelTemperatures));
            // Right's pixels overwrite matching keys; pixels only in left survive.
            foreach (var (pixel, temperature) in right.pixelTemperatures ?? ImmutableDictionary<byte, double>.Empty)
            {
                advTemperatures[pixel] = temperature;
            }
        }

        // Union of both receiver lists without duplicates, or whichever side is non-null; null
        // when both are.
        List<ReceiverDto>? receivers;
        if (left.receivers is not null && right.receivers is not null)
        {
            // Distinct relies on ReceiverDto equality, so a receiver appearing in both lists is
            // kept once.
            receivers = left.receivers.Concat(right.receivers).Distinct().ToList();
        }
        else
        {
            receivers = left.receivers ?? right.receivers;
        }
        // Because of ??, a field that right sets to 0 (as OEM TPMS DTOs do for vehicle fields)
        // replaces an earlier non-null value, while a null never erases one.
        return right with
        {
            receivers = receivers,
            errorFlags = right.errorFlags ?? left.errorFlags,
            rbl = right.rbl ?? left.rbl,
            temperature = right.temperature ?? left.temperature,
            pressure = right.pressure ?? left.pressure,
            vehicleId = right.vehicleId ?? left.vehicleId,
            wheelPosition = right.wheelPosition ?? left.wheelPosition,
            tyreType = right.tyreType ?? left.tyreType,
            tyreSet = right.tyreSet ?? left.tyreSet,
            pixelTemperatures = advTemperatures,
            irCoreTemperature1 = right.irCoreTemperature1 ?? left.irCoreTemperature1,
            irCoreTemperature2 = right.irCoreTemperature2 ?? left.irCoreTemperature2,
            version = right.version ?? left.version,
            faultCode = right.faultCode ?? left.faultCode,
            pixelCount = right.pixelCount ?? left.pixelCount,
            firmwareVersion = right.firmwareVersion ?? left.firmwareVersion,
            moving = right.moving ?? left.moving,
        };
    }

    /// <summary>
    /// Builds the observable that contains all advertisements that are received and decoded by this API.
    /// </summary>
    /// <remarks>
    /// Advertisements are delivered through Server-sent events (SSE).
    /// See: <href>https://en.wikipedia.org/wiki/Server-sent_events</href>
    /// </remarks>
    /// <returns>The observable of all received and decoded advertisements encoded as a JSON string.</returns>
    private IObservable<string> MakeSerializedAdvertisementsObservable(LicenseCheck license, string? clientSecret)
    {
        /// Holds license information from sensors
        /// Includes security codes and payload key
        /// Maps from bluetooth address -> security code and payload key
        ImmutableDictionary<ulong, UserSecurityCode> SecurityCodes = ImmutableDictionary<ulong, UserSecurityCode>.Empty;
        // Last merged DTO per Bluetooth address, the base for the next CombineAdvertisementDtos
        // call for that sensor.
        ImmutableDictionary<ulong, AdvertisementDto> LastAdvertisements = ImmutableDictionary<ulong, AdvertisementDto>.Empty;

        // Per sensor address, the time and signal strength of the most recent sighting by each
        // receiver title; filled for every decoded advertisement and read when serializing to
        // build the receivers list.
        ImmutableDictionary<ulong, ImmutableDictionary<string, (DateTimeOffset, int)>> receiverInfo = ImmutableDictionary<ulong, ImmutableDictionary<string, (DateTimeOffset, int)>>.Empty;

        // Key used by BlePayloadDecoder; a payload it cannot decode with this license's key is
        // silently dropped.
        var payloadKey = license.PayloadKeyOrDefault;

        // Captured once so SampleTime and filtering settings stay fixed for the life of this
        // stream.
        var options = ApiConfigurationOptions.Value;

        // Always allow the FIA special code
        var isFiaSpecialCode = clientSecret is not null && license.FiaSpecialCode == clientSecret;

        // Left null when filtering is off, the client presents the FIA special code, the claims
        // path is unset, or the claims file fails to load; the later filter then lets every
        // address with a security code through.
        HashSet<ulong>? claimedSensors = null;
        HashSet<string>? filteredSecurityCodes = null;

        // With the FIA special code both filter sets stay null, so the client sees every sensor
        // regardless of claims or filtered aliases.
        if (options.EnableFiltering && !isFiaSpecialCode)
        {
            filteredSecurityCodes = new HashSet<string>(options.FilteredSecurityCodes);

            string? claimsFilePath = options.ClaimsFilePath;
            if (claimsFilePath != null)
            {
                try
                {
                    // The file is read synchronously once per stream; any read, decrypt or parse
                    // exception is logged below and leaves claimedSensors null.
                    string serialized = System.IO.File.ReadAllText(claimsFilePath);
                    string decrypted = ClaimingHelperLocal.Decrypt(serialized);
                    ApplicationClaimsRepositoryJson? localClaimsRepo = ApplicationClaimsRepositoryJson.FromJson(decrypted);
                    if (localClaimsRepo is null)
                    {
                        Serilog.Log.Error("Claims Filter: Failed to read claims file at {ClaimsFilePath}", claimsFilePath);
                    }
                    else
                    {
                        // Claims store MAC strings; they are converted to the same ulong form as
                        // advertisement BluetoothAddress so lookups compare like with like.
                        claimedSensors = new HashSet<ulong>(localClaimsRepo.GetAllClaims().Select(x => MacConverter.ToUInt64Address(x.Mac)));
                        Serilog.Log.Information("Claims Filter: Loaded {Count} claims from {ClaimsFilePath}", claimedSensors.Count, claimsFilePath);
                    }
                }
                catch (Exception e)
                {
                    Serilog.Log.Error(e, "Claims Filter: Error occurred while reading claims file at {ClaimsFilePath}", claimsFilePath);
                }
            }
            else
            {
                Serilog.Log.Information("Claims Filter: Claims filter path not set. Allowing all sensors");
            }
        }
        else
        {
            Serilog.Log.Information("Claims Filter: Claims filtering disabled. Allowing all sensors");
        }

        // Presentation layer, observable declaration
        return // Combine all streams coming from receivers into one observable.
            Advertisements.SelectMany(auAndReceiver => auAndReceiver.update.Advertisements.Select(a => (advertisement: a, auAndReceiver.receiver)))
            // Parse payload, drop advertisement if fails. Return both payload and the rest of the advertisement to combine the two later.
            .SelectMany(advertisementAndReceiver =>
            {
                var (advertisement, receiver) = advertisementAndReceiver;
                // Two gates: the manufacturer data must contain an extractable payload, and that
                // payload must decode with the license key; failing either yields an empty
                // sequence so SelectMany drops the advertisement.
                if (!SensorMonitor.TryExtractPayload(advertisement.ManufacturerData, out byte[] payload) || !BlePayloadDecoder.TryDecode(payload, payloadKey, out var sensorPayload))
                {
                    return Enumerable.Empty<(SensorPayload payload, Advertisement advertisement)>();
                }

                // Recorded only after a successful decode, so every address that reaches later
                // stages already has a receiverInfo entry, which the indexer in the final Select
                // depends on.
                var info = (DateTimeOffset.Now, advertisement.SignalStrengthInDBm);
                // Atomic copy-on-write update: a new address gets a one-entry map, an existing one
                // has this receiver's entry replaced, so each receiver title keeps only its latest
                // sighting.
                ImmutableInterlocked.AddOrUpdate(ref receiverInfo, advertisement.BluetoothAddress, ImmutableDictionary<string, (DateTimeOffset, int signalStrengthInDBm)>.Empty.Add(receiver.title, info), (_, dict) => dict.SetItem(receiver.title, info));

                return [(sensorPayload, advertisement)];
            })
            // Lookup security code using the advertisement's bluetooth address as a key.
            .Select(data =>
            {
                // The security code chosen here becomes the DTO's securityCode alias and is the
                // basis for dropping or filtering the advertisement.
                var (payload, advertisement) = data;
                var sensorAddress = advertisement.BluetoothAddress;

                // If from a 1SYSTEM TPMS, update the security code cache.
                if (payload is TpmsPayload tpmsPayload)
                {
                    // Look up the security code from the license.
                    // This relies on the sensor access code being valid in the license.
                    UserSecurityCode? securityCode = license.GetSecurityCodes.FirstOrDefault(sc =>
                        sc.manuId == tpmsPayload.ManufacturerId &&
                        sc.seriesId == tpmsPayload.SeriesId &&
                        sc.teamId == tpmsPayload.TeamId
                    );

                    // If not found, check if the client is the FIA special code, defaulting to the TPMS payload's access code.
                    if (securityCode is null && clientSecret is not null && license.FiaSpecialCode == clientSecret)
                    {
                        // Fallback alias joins the three ids with dashes; e.g. ids 3, 1 and 7 give
                        // "3-1-7".
                        securityCode = new UserSecurityCode(
                            $"{tpmsPayload.ManufacturerId}-{tpmsPayload.SeriesId}-{tpmsPayload.TeamId}",
                            tpmsPayload.ManufacturerId,
                            tpmsPayload.SeriesId,
                            tpmsPayload.TeamId
                        );
                    }

                    // Caches this lookup's result under the sensor address, overwriting any
                    // earlier entry, so later non-TPMS payloads from the same address can reuse
                    // it.
                    ImmutableInterlocked.AddOrUpdate(ref SecurityCodes, sensorAddress, securityCode!, (_, _) => securityCode!);
                    return (securityCode, payload, advertisement);
                }

                // If from an 1SYSTEM OEM TPMS, update the security code cache.
                else if (payload is OemTpmsPayload)
                {
                    // Look up the security code from the license.
                    // This relies on the sensor access code being valid in the license.
                    UserSecurityCode? securityCode = license.GetSecurityCodes.FirstOrDefault(sc =>
                        sc.manuId == 0 &&
                        sc.seriesId == 0 &&
                        sc.teamId == 0
                    );

                    // If not found, check if the client is the FIA special code, defaulting to the default OEM TPMS access code.
                    if (securityCode is null && clientSecret is not null && license.FiaSpecialCode == clientSecret)
                    {
                        // OEM TPMS payloads are matched against the all-zero ids, and the fallback
                        // alias is built the same way as above.
                        securityCode = new UserSecurityCode($"0-0-0", 0, 0, 0);
                    }

                    ImmutableInterlocked.AddOrUpdate(ref SecurityCodes, sensorAddress, securityCode!, (_, _) => securityCode!);
                    return (securityCode, payload, advertisement);
                }

                // Otherwise, use sensor address to look up security code, may be null.
                else
                {
                    // Other payload types (such as IR) only get a code when an earlier TPMS or OEM
                    // TPMS payload from the same address stored one; otherwise it stays null and
                    // the next stage drops them.
                    SecurityCodes.TryGetValue(sensorAddress, out var securityCode);
                    return (securityCode, payload, advertisement);
                }
            })
            // Filter out any advertisements that don't have a security code.
            .Where(data =>
            {
                var securityCode = data.securityCode;
                // Payloads whose code could not be resolved are never sent to the client.
                if (securityCode is null)
                {
                    return false;
                }

                if (options.EnableFiltering)
                {
                    var advertisement = data.advertisement;

                    // A null set means no claims were loaded, so the claim check is skipped rather
                    // than blocking everything.
                    if (claimedSensors is not null)
                    {
                        if (!claimedSensors.Contains(advertisement.BluetoothAddress))
                        {
                            Serilog.Log.Verbose("Claims Filter: Filtering out unclaimed sensor {SensorAddress}", advertisement.BluetoothAddress);
                            return false;
                        }
                        else
                        {
                            Serilog.Log.Verbose("Claims Filter: Allowing claimed sensor {SensorAddress}", advertisement.BluetoothAddress);
                        }
                    }

                    // Aliases listed in FilteredSecurityCodes are hidden even when the sensor is
                    // claimed.
                    if (filteredSecurityCodes is not null && filteredSecurityCodes.Contains(securityCode.alias))
                    {
                        return false;
                    }
                }

                return true;
            })
            // Convert to DTO, drop any unsupported advertisements.
            .SelectMany(data =>
            {
                var (securityCode, payload, advertisement) = data;
                // Usage depends only on the advertised local name prefix; names matching neither
                // prefix report "Unknown".
                string advUsage = "Unknown";
                string? firmwareVersion = null;
                // Firmware text is only derived for this prefix; an OEM payload takes major.minor
                // from its version, a TPMS payload from SensorMonitor.ParseTpmsFirmware.
                if (advertisement.LocalName.StartsWith("BF1W"))
                {
                    advUsage = "TPMS";
                    if (payload is OemTpmsPayload oemTpmsPayload)
                    {
                        firmwareVersion = $"{oemTpmsPayload.Version.Major}.{oemTpmsPayload.Version.Minor}";
                    }
                    else if (payload is TpmsPayload tpmsFirmwarePayload)
                    {
                        var tpmsFirmware = SensorMonitor.ParseTpmsFirmware(tpmsFirmwarePayload);
                        firmwareVersion = $"{tpmsFirmware.Major}.{tpmsFirmware.Minor}";
                    }
                }
                else if (advertisement.LocalName.StartsWith("1SIR"))
                {
                    advUsage = "IR";
                }

                if (payload is TpmsPayload tpmsPayload)
                {
                    // Receivers and tag timestamp are left null here and filled at serialization
                    // time. Moving is bucketed from acceleration: at most 2 gives "No", above 2
                    // and below 12 gives "Slow", otherwise "Fast"; e.g. 7 gives "Slow".
                    return [new AdvertisementDto(
                        sensorAddress: advertisement.BluetoothAddress,
                        sensorName: advertisement.LocalName,
                        sensorType: advUsage,
                        timestamp: advertisement.Timestamp.ToDateTimeOffset(),
                        receivers: null,
                        sequence: tpmsPayload.Sequence,
                        securityCode: securityCode.alias,
                        tagsLastModifiedTimestamp: null,
                        errorFlags: tpmsPayload.ErrorFlags,
                        rbl: tpmsPayload.Rbl,
                        temperature: tpmsPayload.Temperature,
                        pressure: tpmsPayload.Pressure,
                        vehicleId: tpmsPayload.VehicleId,
                        wheelPosition: tpmsPayload.WheelPosition,
                        tyreType: tpmsPayload.TyreType,
                        tyreSet: tpmsPayload.TyreSet,
                        pixelTemperatures: null,
                        irCoreTemperature1: null,
                        irCoreTemperature2: null,
                        version: null,
                        faultCode: null,
                        pixelCount: null,
                        firmwareVersion: firmwareVersion,
                        moving: tpmsPayload.Acceleration <= 2 ? "No" : tpmsPayload.Acceleration < 12 ? "Slow" : "Fast"
                    )];
                }
                else if (payload is OemTpmsPayload oemTpmsPayload)
                {
                    // Vehicle, wheel, tyre type and tyre set are 0 rather than null, so on merge
                    // they replace values left by an earlier TPMS DTO from the same address.
                    return [new AdvertisementDto(
                        sensorAddress: advertisement.BluetoothAddress,
                        sensorName: advertisement.LocalName,
                        sensorType: advUsage,
                        timestamp: advertisement.Timestamp.ToDateTimeOffset(),
                        receivers: null,
                        sequence: oemTpmsPayload.Sequence,
                        securityCode: securityCode.alias,
                        tagsLastModifiedTimestamp: null,
                        errorFlags: oemTpmsPayload.ErrorFlags,
                        rbl: oemTpmsPayload.Rbl,
                        temperature: oemTpmsPayload.Temperature,
                        pressure: oemTpmsPayload.Pressure,
                        vehicleId: 0,
                        wheelPosition: 0,
                        tyreType: 0,
                        tyreSet: 0,
                        pixelTemperatures: null,
                        irCoreTemperature1: null,
                        irCoreTemperature2: null,
                        version: null,
                        faultCode: null,
                        pixelCount: null,
                        firmwareVersion: firmwareVersion,
                        moving: oemTpmsPayload.Acceleration <= 2 ? "No" : oemTpmsPayload.Acceleration < 12 ? "Slow" : "Fast"
                    )];
                }
                else if (payload is IrPayload irPayload)
                {
                    // Pixel numbers are remapped by SensorMonitor from physical to user order,
                    // keys narrowed to byte, and temperatures taken in Celsius.
                    IReadOnlyDictionary<byte, double> convertedPixelTemperatures = SensorMonitor.ConvertPhysicalPixelToUserPixelTemperatures(irPayload.PixelTemperatures).ToDictionary(kvp => (byte)kvp.Key, kvp => kvp.Value.InCelsius);

                    return [new AdvertisementDto(
                        sensorAddress: advertisement.BluetoothAddress,
                        sensorName: advertisement.LocalName,
                        sensorType: advUsage,
                        timestamp: advertisement.Timestamp.ToDateTimeOffset(),
                        receivers: null,
                        sequence: irPayload.Sequence,
                        securityCode: securityCode.alias,
                        tagsLastModifiedTimestamp: null,
                        errorFlags: irPayload.ErrorFlags,
                        rbl: null,
                        temperature: null,
                        pressure: null,
                        vehicleId: null,
                        wheelPosition: null,
                        tyreType: null,
                        tyreSet: null,
                        pixelTemperatures: convertedPixelTemperatures,
                        irCoreTemperature1: null,
                        irCoreTemperature2: null,
                        version: null,
                        faultCode: null,
                        pixelCount: null,
                        firmwareVersion: null,
                        moving: null
                    )];
                }
                else if (payload is IrMetaPayload irMetaPayload)
                {
                    // Meta payloads carry only core temperatures, fault and version data;
                    // firmwareVersion joins major, minor and build, e.g. 1, 4 and 2 give "1.4.2".
                    return [new AdvertisementDto(
                        sensorAddress: advertisement.BluetoothAddress,
                        sensorName: advertisement.LocalName,
                        sensorType: advUsage,
                        timestamp: advertisement.Timestamp.ToDateTimeOffset(),
                        receivers: null,
                        sequence: irMetaPayload.Sequence,
                        securityCode: securityCode.alias,
                        tagsLastModifiedTimestamp: null,
                        errorFlags: null,
                        rbl: null,
                        temperature: null,
                        pressure: null,
                        vehicleId: null,
                        wheelPosition: null,
                        tyreType: null,
                        tyreSet: null,
                        pixelTemperatures: null,
                        irCoreTemperature1: irMetaPayload.IrCoreTemperature1,
                        irCoreTemperature2: irMetaPayload.IrCoreTemperature2,
                        version: irMetaPayload.Version.ToString(),
                        faultCode: irMetaPayload.FaultCode,
                        pixelCount: irMetaPayload.PixelCount,
                        firmwareVersion: $"{irMetaPayload.Version.Major}.{irMetaPayload.Version.Minor}.{irMetaPayload.Version.Build}",
                        moving: null
                    )];
                }
                else
                {
                    // Any other payload type yields nothing, so it is dropped.
                    return Enumerable.Empty<AdvertisementDto>();
                }
            })
            // If from a TPMS, we need to combine the advertisement with the last advertisement from the same sensor (since they are not combined in the public payload).
            .Select(newAdvertisement =>
            {
                var sensorAddress = newAdvertisement.sensorAddress;

                // The first DTO for an address is stored and emitted as is; every later one is
                // merged onto the stored state so fields from earlier payload types persist.
                if (LastAdvertisements.TryGetValue(sensorAddress, out var lastAdvertisement))
                {
                    var merged = CombineAdvertisementDtos(lastAdvertisement, newAdvertisement);

                    // The merged result becomes the new base, so state accumulates across all
                    // payloads seen from this address during the stream.
                    ImmutableInterlocked.AddOrUpdate(ref LastAdvertisements, sensorAddress, merged, (_, _) => merged);

                    return merged;
                }
                else
                {
                    // AddOrUpdate is used for the first insert too, so a concurrent insert for the
                    // same address is overwritten rather than throwing.
                    ImmutableInterlocked.AddOrUpdate(ref LastAdvertisements, sensorAddress, newAdvertisement, (_, _) => newAdvertisement);
                    return newAdvertisement;
                }
            })
            .GroupBy(x => x.sensorAddress)
            .Select(sensorAdvertisements =>
            {
                // One interval per sensor group, created when that address first appears;
                // SampleTime defaults to 5 seconds when unset.
                var timer = Observable.Interval(TimeSpan.FromSeconds(options.SampleTime ?? 5)).Select(_ => 0);

                // Tag changes for this sensor trigger an extra sample, so edited tags are sent
                // without waiting for the interval.
                var changeForSensor = TagRepository.TagChanges.Where(tagChangeId => tagChangeId == sensorAdvertisements.Key).Select(_ => 0);
                // Sample emits the latest merged DTO only when a new one has arrived since the
                // previous tick, so a silent sensor produces no repeats.
                return sensorAdvertisements.Sample(Observable.Merge(timer, changeForSensor));
            })
            .Merge()
            // Serialize to json string for later transmission with server-sent-events.
            .Select(advertisement =>
            {
                // Always present, because an entry is added for the address before any DTO for it
                // can exist.
                var infos = receiverInfo[advertisement.sensorAddress];

                // Newest sighting of this sensor by any receiver; the receiver window is measured
                // back from here, not from the current time.
                var latestUpdate = infos.Values.Select(x => x.Item1).Max();
                // With SampleTime 5, a latest sighting at t=7s gives a cutoff of t=2s.
                var receiversSince = latestUpdate - TimeSpan.FromSeconds(options.SampleTime ?? 5);

                // Continuing the example, receiver A seen at t=7s is listed and receiver B seen at
                // t=1s is left out; each entry pairs receiver title with its last signal strength.
                var receivers = infos.Where(kvp => kvp.Value.Item1 >= receiversSince).Select(kvp => new ReceiverDto(kvp.Key, kvp.Value.Item2)).ToList();

                // Overwrites the merged receivers field with this fresh window and stamps the
                // current tag modification time before sending.
                advertisement = advertisement with
                {
                    receivers = receivers,
                    tagsLastModifiedTimestamp = TagRepository.GetLastModifiedTime(advertisement.sensorAddress)
                };

                // Null fields are omitted, so each payload type only sends the values it has
                // gathered so far.
                return Newtonsoft.Json.JsonConvert.SerializeObject(advertisement, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
            });
    }

    public AdvertisementsController(ReceiverClients receiverClients, LicenseReader licenseReader, ITagRepository tagRepository, IOptionsSnapshot<ApiConfiguration> apiConfigurationOptions)
    {
        // The constructor wires dependencies and builds the shared merged stream; no receiver data
        // flows until a pipeline built from it is subscribed in Get.
        LicenseReader = licenseReader;
        TagRepository = tagRepository;
        ApiConfigurationOptions = apiConfigurationOptions;

        // Build merged advertisements observable for all receivers
        Advertisements = receiverClients.Receivers
            .Select(receivers =>
                Observable.Merge(
                    receivers.Select(x =>
                    {
                        // Each device's updates are tagged with their receiver configuration,
                        // whose title keys receiverInfo; when Receivers emits a new list, Switch
                        // drops the previous list's streams.
                        var (device, receiver) = x;
                        return device.Advertisements.Select(au => (au, receiver));
                    })
                )
            )
            .Switch();
    }

    /// <summary>
    /// GET endpoint to deliver real-time sensor advertisement data using Server-Sent Events (SSE).
    /// Authenticates requests via ClientSecret header or ClientSecret query param and streams decoded advertisements.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get([FromHeader(Name = "ClientSecret")] string? clientSecretFromHeader = null, [FromQuery(Name = "ClientSecret")] string? clientSecretFromQuery = null)
    {
        // The query string value wins when both the query and the header carry a ClientSecret.
        string? clientSecret = clientSecretFromQuery ?? clientSecretFromHeader;
        // The secret selects the license; a failed read returns 401 with the reader's error text
        // and nothing is streamed.
        Result<LicenseCheck, string> licenseResult = LicenseReader.ReadLicense(clientSecret);
        if (!licenseResult.IsSuccess)
        {
            // No license, not authorized
            return Unauthorized(licenseResult.ForceError());
        }
        // Safe to force here because the failure case returned above.
        var license = licenseResult.Force();

        // Prepare Server-Sent Events headers
        Response.Headers.Add("Content-Type", "text/event-stream");

        // Holds the request open for the life of the stream. It completes or faults together with
        // the observable, and completes when the client leaves.
        var tcs = new TaskCompletionSource();

        // Build the observable and subscribe to stream advertisements to client
        MakeSerializedAdvertisementsObservable(license, clientSecret).SubscribeSafe(
            onNext: (advertisement) =>
            {
                // SSE framing: a data: line holding the JSON, ended by a blank line, so each DTO
                // is one event.
                string data = "data:" + advertisement + "\n\n";
                // Blocks the Rx callback until the write and flush finish, so events reach the
                // client one at a time in pipeline order.
                Response.WriteAsync(data, HttpContext.RequestAborted).Wait();
                Response.Body.FlushAsync().Wait();
            },
            onError: (e) =>
            {
                // A pipeline error faults the task, which rethrows from the await below and ends
                // the request.
                tcs.SetException(e);
            },
            onCompleted: () =>
            {
                tcs.SetResult();
            },
            token: HttpContext.RequestAborted
        );
        // Client disconnect completes the task; the Try form does nothing if the stream already
        // completed or faulted, and the same token ends the subscription.
        HttpContext.RequestAborted.Register(() => tcs.TrySetResult());
        // Keeps the action, and so the response, open until the stream ends or the client leaves.
        await tcs.Task;

        // Everything has already been written to the body, so no further content is produced.
        return new EmptyResult();
    }
}
