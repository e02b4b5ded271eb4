/*
 * Lists the IR sensor firmware versions held in the data pack repository and starts an
 * over-the-air update of one sensor. GET keeps only IR packs, sorts them by version and formats
 * each as "Major.Minor". POST passes the version string, the sensor address and the IR type
 * straight to the single-sensor update and returns its task, so the request lasts as long as the
 * update.
 */
using jalnodor.Core;
using jalnodor.Core.FirmwareDataPack.Sensor;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class IrSensorUpdateController : ControllerBase
{
    #region dependencies

    private readonly Core.Sensor.SensorFirmwareUpdate.BlueGeckoOtaUpdate BlueGeckoOtaUpdate;
    private readonly ISensorFirmwareDataPackRepository DataPackRepository;

    public IrSensorUpdateController(Core.Sensor.SensorFirmwareUpdate.BlueGeckoOtaUpdate blueGeckoOtaUpdate,
        ISensorFirmwareDataPackRepository dataPackRepository)
    {
        this.BlueGeckoOtaUpdate = blueGeckoOtaUpdate;
        this.DataPackRepository = dataPackRepository;
    }

    #endregion

    [HttpGet]
    public Task<List<string>> Get()
    {
        var versions = DataPackRepository.GetSensorDataPackInfos()
            .Where(x => x.SensorType == SensorType.IR)
            .OrderBy(x => x.Version)
            .Select(x => $"{x.Version.Major}.{x.Version.Minor}")
            .ToList();
        return Task.FromResult(versions);
    }

    [HttpPost]
    public Task Post(ulong address, string firmwareVersion, CancellationToken cancellationToken)
    {
        return BlueGeckoOtaUpdate.UpdateSingle(firmwareVersion, address, SensorType.IR, cancellationToken);
    }
}
