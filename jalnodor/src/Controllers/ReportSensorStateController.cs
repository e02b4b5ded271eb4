/*
 * Serves a GET that reads every characteristic value from the Bluetooth sensor at the given
 * address and, when possible, builds a licensed characteristic view. It then assembles a sensor
 * state file from the hardware address, the last reading, the values and any config, and posts it
 * as JSON to the configured service's /Report endpoint. If that post throws or gets a non-success
 * status, the caller receives the encrypted state-file JSON instead. The disconnect token stays
 * alive until Get returns, so the connection is not dropped before the post.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Net.Http;
using jalnodor.Configs.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Sensor.StateFile;
using jalnodor.Core.UpdateChecker;
using jalnodor.Core.Utilities;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class ReportSensorStateController : ControllerBase
{
    private readonly HttpClient HttpClient;
    private readonly IOptions<VersionCheckOptions> Options;
    private readonly IFingerprintTools FingerprintTools;
    private readonly LicenseCheck LicenseCheck;

    private readonly ILastReadingRetriever LastReadingRetriever;
    private readonly SensorConfigProvider SensorConfigProvider;
    private readonly IBluetoothClientWrapper BluetoothClientWrapper;


    public ReportSensorStateController(
        HttpClient httpClient,
        IOptions<VersionCheckOptions> options,
        IFingerprintTools fingerprintTools,
        LicenseCheck licenseCheck,
        ILastReadingRetriever lastReadingRetriever,
        IBluetoothClientWrapper bluetoothClientWrapper,
        SensorConfigProvider sensorConfigProvider)
    {
        Options = options;
        FingerprintTools = fingerprintTools;
        LicenseCheck = licenseCheck;
        LastReadingRetriever = lastReadingRetriever;
        BluetoothClientWrapper = bluetoothClientWrapper;
        SensorConfigProvider = sensorConfigProvider;
        HttpClient = httpClient;
    }

    [HttpGet]
    public async Task<GetReportResult> Get(UInt64 address, CancellationToken cancellationToken)
    {
        var url = Options.Value.Url.TrimEnd('/');
        var fullUrl = url + "/Report";

        using var _ = BluetoothClientWrapper.MakeDisconnectToken(address);
        var valuesResult = await BluetoothClientWrapper.GetAllValues(address, cancellationToken);
        // A failed Bluetooth read ends the request with status 500 and only a description; nothing
        // is posted.
        if (!valuesResult.IsSuccess)
        {
            Response.StatusCode = 500;
            var errorDto = ErrorDto.FromErrorType(valuesResult.ForceError());
            return new GetReportResult { description = errorDto.description };
        }

        var characteristics = valuesResult.Force();
        var result = new GetReportResult();
        // The values are keyed by characteristic Guid for the config builder; ToDictionary throws
        // if two entries share a Guid.
        var values = characteristics.ToDictionary(
            kvp => kvp.Value.Guid,
            kvp => kvp.Value.Value);

        // Stays null if the data pack or the config cannot be built; the report is still posted
        // without it, and characteristics in the result stays unset.
        SensorConfigProvider.GetConfigResult? getConfigResult = null;
        var sensorDatapackResult = SensorConfigProvider.GetSensorDataPack(address);
        if (sensorDatapackResult.IsSuccess)
        {
            var sensorDataPack = sensorDatapackResult.Force();
            var getConfigResultResult = await SensorConfigProvider.MakeGetConfigResult(address, sensorDataPack, values, cancellationToken);

            if (getConfigResultResult.IsSuccess)
            {
                getConfigResult = getConfigResultResult.Force();
                var configDto = SensorConfigDto.FromSensorConfig(getConfigResult, LicenseCheck);
                if (configDto.IsSuccess)
                    result.characteristics = configDto.Force().characteristics;
            }
        }


        // The lowest six bytes of the address become the MAC in big-endian order. On a
        // little-endian machine, 0x0000AABBCCDDEEFF gives FF EE DD CC BB AA, which reverses to
        // AA-BB-CC-DD-EE-FF.
        var physicalAddress = new PhysicalAddress(BitConverter.GetBytes(address).Take(6).Reverse().ToArray());
        var lastReading = LastReadingRetriever.GetLastReading(physicalAddress);
        var requestBody = SensorStateFile.Make(physicalAddress, LicenseCheck, FingerprintTools, lastReading, [.. characteristics.Values], getConfigResult);

        try
        {
            var httpResult = await HttpClient.PostAsJsonAsync(fullUrl, requestBody, cancellationToken);
            if (!httpResult.IsSuccessStatusCode)
            {
                SetEncryptedFileContent();
            }
        }
        catch (Exception exception)
        {
            // Any exception, cancellation included, adds its message as the description and still
            // returns the encrypted content.
            SetEncryptedFileContent();
            result.description = exception.Message;
        }

        return result;

        // Captures requestBody and result, so it is only called after both exist. It fills
        // fileContent without changing the status code.
        void SetEncryptedFileContent()
        {
            var json = requestBody.ToJson();
            var encrypted = LicenseHelperLocal.Encrypt(json, FingerprintTools);
            result.fileContent = encrypted;
        }
    }
}


/// <summary>
/// Either field may be null. A fully successful report carries only characteristics.
/// </summary>
public class GetReportResult
{
    public string? description { get; set; }
    public string? fileContent { get; set; }
    public IEnumerable<CharacteristicDto> characteristics { get; set; }
}
