/*
 * Serves GET requests on the route named after the controller by asking GetUpdateInfo for update
 * information. It passes the HTTP client, the options, the installed ECU and sensor data pack
 * infos, the public fingerprint string and the license memo. A failed result becomes a response
 * carrying that result's own status code and message. On success, any returned license payload is
 * checked and stored through LicenseCheck, and then the version info is turned into the response
 * body.
 */
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.UpdateChecker;
using static jalnodor.Core.UpdateChecker.UpdateChecker;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using System.Net.Http;

namespace jalnodor.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class CheckVersionController : ControllerBase
    {
        public CheckVersionController(
            HttpClient httpClient,
            IOptions<VersionCheckOptions> options,
            IFingerprintTools fingerprintTools,
            LicenseCheck licenseCheck,
            IEcuFirmwareDataPackRepository ecuFirmwareDataPackRepository,
            ISensorFirmwareDataPackRepository sensorFirmwareDataPackRepository
        )
        {
            Options = options;
            FingerprintTools = fingerprintTools;
            LicenseCheck = licenseCheck;
            EcuFirmwareDataPackRepository = ecuFirmwareDataPackRepository;
            SensorFirmwareDataPackRepository = sensorFirmwareDataPackRepository;
            HttpClient = httpClient;
        }

        private readonly HttpClient HttpClient;
        private readonly IOptions<VersionCheckOptions> Options;
        private readonly IFingerprintTools FingerprintTools;
        private readonly LicenseCheck LicenseCheck;
        private readonly IEcuFirmwareDataPackRepository EcuFirmwareDataPackRepository;
        private readonly ISensorFirmwareDataPackRepository SensorFirmwareDataPackRepository;

        [HttpGet]
        public async Task<ActionResult<VersionInfoDto>> Get()
        {
            var resultOrError = await GetUpdateInfo(
                HttpClient,
                Options,
                EcuFirmwareDataPackRepository.GetEcuDataPackInfos(),
                SensorFirmwareDataPackRepository.GetSensorDataPackInfos(),
                FingerprintTools.PublicFingerprintAsString,
                LicenseCheck.LicenseMemo);

            // On failure the status code and message from the result are returned unchanged, so
            // the license and version steps below run only after a successful call.
            if (!resultOrError.IsSuccess)
            {
                var (errorCode, errorMessage) = resultOrError.ForceError();
                return StatusCode(errorCode, errorMessage);
            }

            var result = resultOrError.Force();

            // The license payload is handled before the versionInfo null check, so a returned
            // license is still stored when no version info came back.
            if (result.licenseInfo is not null)
            {
                LicenseCheck.CheckAndStoreLicenseFileContent(result.licenseInfo.licensePayload);
            }

            if (result.versionInfo is null)
            {
                // With no version info the caller gets a 200 status with an empty object rather
                // than an error.
                return Ok(new object());
            }

            return VersionInfoDto.FromResponse(result);
        }
    }
}
