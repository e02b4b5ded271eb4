/*
 * Lists the TPMS firmware versions found in the sensor data packs and starts a Bluetooth
 * over-the-air update of one TPMS sensor. Get sorts the TPMS packs by version before formatting
 * them. Post passes the chosen version string and the device address to BlueGeckoOtaUpdate, with
 * the sensor type fixed to TPMS.
 */
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class SensorUpdateController(
    BlueGeckoOtaUpdate blueGeckoOtaUpdate,
    ISensorFirmwareDataPackRepository dataPackRepository)
    : ControllerBase
{
    private readonly BlueGeckoOtaUpdate BlueGeckoOtaUpdate = blueGeckoOtaUpdate;
    private readonly ISensorFirmwareDataPackRepository DataPackRepository = dataPackRepository;

    /// <summary>
    /// Query available sensor versions
    /// </summary>
    [HttpGet]
    public Task<List<string>> Get()
    {
        var availableVersions = DataPackRepository.GetSensorDataPackInfos()
            .Where(x => x.SensorType == SensorType.TPMS)
            .OrderBy(x => x.Version)
            .Select(x =>
            {
                // Only Major and Minor are shown, so two packs that share both give the same
                // string twice.
                return $"{x.Version.Major}.{x.Version.Minor}";
            })
            .ToList();

        // The list is built synchronously; the Task only wraps the finished result.
        return Task.FromResult(availableVersions);
    }

    /// <summary>
    /// Update sensor using the Bluetooth protocol
    /// </summary>
    [HttpPost]
    public Task Post(ulong address, string firmwareVersion, CancellationToken cancellationToken)
    {
        return BlueGeckoOtaUpdate.UpdateSingle(firmwareVersion, address, SensorType.TPMS, cancellationToken);
    }
}
