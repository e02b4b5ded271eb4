/*
 * Serves the licensed project variants grouped by device kind and data-pack version, and lets the
 * caller import a data pack from a file or reset to the embedded packs, returning the refreshed
 * list afterwards. Get reads pack infos from the ECU repository and the sensor repository and
 * keeps only variants for which LicenseCheck returns a security code. It then drops versions, and
 * device kinds, left with no variants. Import and reset hand a LiteDB database to the lite
 * data-pack repository and call Get on success, or answer 400 with the error.
 */
using jalnodor.Core.Data;
using jalnodor.Core.FirmwareDataPack;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using Microsoft.AspNetCore.Mvc;

namespace jalnodor.Controllers;

/// <summary>
/// Returns the list of project variants available for ECUs and TPMS sensors
/// </summary>
[ApiController]
[Route("[controller]")]
public class ProjectVariantsController(
    ISensorFirmwareDataPackRepository sensorFirmwareDataPackRepository,
    IEcuFirmwareDataPackRepository ecuFirmwareDataPackRepository,
    MainWindow mainWindow,
    IDataPackRepositoryLite dataPackRepository,
    LicenseCheck licenseCheck)
    : ControllerBase
{
    private readonly ISensorFirmwareDataPackRepository SensorFirmwareDataPackRepository = sensorFirmwareDataPackRepository;
    private readonly IEcuFirmwareDataPackRepository EcuFirmwareDataPackRepository = ecuFirmwareDataPackRepository;
    private readonly MainWindow MainWindow = mainWindow;
    private readonly IDataPackRepositoryLite DataPackRepository = dataPackRepository;
    private readonly LicenseCheck LicenseCheck = licenseCheck;

    /// <summary>
    /// Top-level keys of the response; sensor packs are split between Tpms and TpmsIr by their
    /// SensorType.
    /// </summary>
    public enum DeviceType
    {
        Ecu,
        Tpms,
        TpmsIr
    }

    public record ProjectVariantsDto(Dictionary<DeviceType, Dictionary<string, IEnumerable<string>>> projectVariants);

    [HttpGet]
    public ProjectVariantsDto Get()
    {
        var result = new Dictionary<DeviceType, Dictionary<string, IEnumerable<string>>>();

        // Each version string maps to a lazy sequence of names, so the license filter runs again
        // whenever the value is enumerated, including the Any check and serialization.
        var ecuProjectVariants = EcuFirmwareDataPackRepository.GetEcuDataPackInfos()
            .Select(x =>
            {
                return new KeyValuePair<string, IEnumerable<string>>(x.Version.MakeVersionString(), x.VariantInfos
                        .Where(vi => LicenseCheck.GetUserSecurityCode(vi.ManufacturerId, vi.SeriesId, vi.TeamId) != null)
                        .Select(vi => vi.Name));
            }).Where(kvp => kvp.Value.Any());

        // Keys are version strings, so two ECU packs with the same version string make this
        // constructor throw.
        var ecuDictionary = new Dictionary<string, IEnumerable<string>>(ecuProjectVariants);

        if (ecuDictionary.Any())
        {
            result[DeviceType.Ecu] = ecuDictionary;
        }


        // Materialized once because the sensor infos are filtered twice, for TPMS and for IR.
        var sensorInfos = SensorFirmwareDataPackRepository.GetSensorDataPackInfos().ToList();
        var tpmsProjectVariants = sensorInfos.Where(x => x.SensorType == SensorType.TPMS).Select(x =>
        {
            return new KeyValuePair<string, IEnumerable<string>>(x.Version.MakeVersionString(), x.VariantInfos
                    .Where(vi => LicenseCheck.GetUserSecurityCode(vi.ManufacturerId, vi.SeriesId, vi.TeamId) != null)
                    .Select(vi => vi.Name));
        }).Where(kvp => kvp.Value.Any());

        var tpmsDictionary = new Dictionary<string, IEnumerable<string>>(tpmsProjectVariants);

        if (tpmsDictionary.Any())
        {
            result[DeviceType.Tpms] = tpmsDictionary;
        }

        var tpmsIrProjectVariants = sensorInfos.Where(x => x.SensorType == SensorType.IR).Select(x =>
        {
            return new KeyValuePair<string, IEnumerable<string>>(x.Version.MakeVersionString(), x.VariantInfos
                    .Where(vi => LicenseCheck.GetUserSecurityCode(vi.ManufacturerId, vi.SeriesId, vi.TeamId) != null)
                    .Select(vi => vi.Name));
        }).Where(kvp => kvp.Value.Any());

        var tpmsIrDictionary = new Dictionary<string, IEnumerable<string>>(tpmsIrProjectVariants);

        if (tpmsIrDictionary.Any())
        {
            result[DeviceType.TpmsIr] = tpmsIrDictionary;
        }

        return new ProjectVariantsDto(result);
    }

    [HttpPost("importDataPack")]
    public Task<ActionResult<ProjectVariantsDto>> AddDataPack()
    {
        // If the file dialog yields no file, the cancel callback answers 204 No Content.
        return DialogsController.ReadFile("FENTERIX data pack file|*.bf1sdpk", "Select data pack file", () => Task.FromResult<ActionResult<ProjectVariantsDto>>(NoContent()), async filePath =>
        {
            var rawData = await System.IO.File.ReadAllBytesAsync(filePath);
            // The file bytes are decrypted into a stream for LiteDB; the database is disposed when
            // this lambda returns.
            using var db = new LiteDB.LiteDatabase(IDataPackRepositoryLite.DecryptDataPackDatabase(rawData));
            var result = DataPackRepository.ImportDataPack(db, true);

            if (result.IsSuccess)
            {
                // Returns the rebuilt list so the caller sees the imported variants at once.
                return Get();
            }

            return BadRequest(result.ForceError());
        });
    }

    [HttpPost("resetDataPacks")]
    public ActionResult<ProjectVariantsDto> ResetDataPacks()
    {
        // Replaces the current packs with those embedded in the program, then returns the fresh
        // list or 400 on failure.
        var embeddedData = EmbeddedDataPacks.GetEmbeddedDataPacksDatabase();
        var result = DataPackRepository.ResetDataPacks(embeddedData);
        if (!result.IsSuccess)
        {
            return BadRequest(result.ForceError());
        }

        return Get();
    }
}
