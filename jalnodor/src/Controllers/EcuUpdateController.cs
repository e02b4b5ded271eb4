/*
 * Lists the ECU firmware versions held in the data pack repository and starts an over-XCP firmware
 * update of the ECU at a given location. GET returns each pack's version as "Major.Minor" in
 * ascending order, and POST parses both query values, then awaits the update until it ends or the
 * request is cancelled.
 */
using jalnodor.Core;
using jalnodor.Core.FirmwareDataPack.Ecu;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

[ApiController]
[Route("[controller]")]
public class EcuUpdateController : ControllerBase
{
    #region dependencies

    private readonly Core.Ecu.EcuFirmwareUpdate.IEcuOverXcpUpdate EcuOverXcpUpdate;
    private readonly IEcuFirmwareDataPackRepository DataPackRepository;

    public EcuUpdateController(Core.Ecu.EcuFirmwareUpdate.IEcuOverXcpUpdate ecuOverXcpUpdate,
        IEcuFirmwareDataPackRepository dataPackRepository)
    {
        this.EcuOverXcpUpdate = ecuOverXcpUpdate;
        this.DataPackRepository = dataPackRepository;
    }

    #endregion

    [HttpGet]
    public Task<List<string>> Get()
    {
        var versions = DataPackRepository.GetEcuDataPackInfos()
            .OrderBy(x => x.Version)
            .Select(x => $"{x.Version.Major}.{x.Version.Minor}")
            .ToList();
        return Task.FromResult(versions);
    }

    [HttpPost]
    public async Task Post(string location, string firmwareVersion, CancellationToken cancellationToken)
    {
        var version = FirmwareVersion.Make(firmwareVersion);

        var result = Core.Ecu.EcuMonitor.Location.FromString(location);
        if (result.IsSuccess == false)
        {
            // A location that cannot be parsed ends the request with status 500, and no update is
            // started.
            Response.StatusCode = 500;
            return;
        }

        await EcuOverXcpUpdate.Update(result.Force(), version, cancellationToken);
    }
}
