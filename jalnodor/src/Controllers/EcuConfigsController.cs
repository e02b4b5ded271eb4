/*
 * An ASP.NET Core API controller that reads, writes, factory-resets and bulk-syncs the
 * configuration of ECUs, each addressed by a location string. The single-ECU endpoints parse that
 * string with Location.FromString; when parsing fails they answer 500 with UnknownError. Reads
 * merge the provider's config with the firmware data pack that matches the ECU's current version.
 * Writes and resets finish by calling Get with cached values, so the client gets back the updated
 * configuration. Error paths set Response.StatusCode before returning an ErrorDto, so the status
 * and the body are decided in the same place.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using jalnodor.Configs.Ecu;
using jalnodor.Core;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Ecu.EcuFirmwareUpdate;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.License;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using static jalnodor.Controllers.ProjectsController;

namespace jalnodor.Controllers;

/// <summary>
/// The [controller] token routes this class at "/EcuConfigs", and the sub-routes below hang off
/// that path.
/// </summary>
[ApiController]
[Route("[controller]")]
public class EcuConfigsController : ControllerBase
{
    private readonly IEcuConfigProvider EcuConfigProvider;
    private readonly IEcuCharacteristicProvider EcuCharacteristicProvider;
    private readonly LicenseCheck LicenseCheck;
    private readonly IEcuConfigurationSyncMonitor EcuSyncMonitor;
    private readonly ProjectControllerState ProjectControllerState;
    private readonly IEcuFirmwareDataPackRepository EcuFirmwareDataPackRepository;

    /// <summary>
    /// The dependencies come from dependency injection, and the constructor only stores them.
    /// </summary>
    public EcuConfigsController(IEcuConfigProvider ecuConfigProvider, LicenseCheck licenseCheck, IEcuConfigurationSyncMonitor ecuSyncMonitor, ProjectControllerState projectControllerState, IEcuCharacteristicProvider ecuCharacteristicProvider, IEcuFirmwareDataPackRepository ecuFirmwareDataPackRepository)
    {
        EcuConfigProvider = ecuConfigProvider;
        LicenseCheck = licenseCheck;
        EcuSyncMonitor = ecuSyncMonitor;
        ProjectControllerState = projectControllerState;
        EcuCharacteristicProvider = ecuCharacteristicProvider;
        EcuFirmwareDataPackRepository = ecuFirmwareDataPackRepository;
    }

    /// <summary>
    /// Returns the data-pack configs plus two extra read-only entries, or a 500 ErrorDto when the
    /// ECU is updating, unreadable, or has no matching data pack.
    /// </summary>
    [HttpGet]
    public async Task<object> Get(string location, ConfigValueSource configValueSource)
    {
        var parsedLocation = Location.FromString(location);
        return await parsedLocation.Either<Task<object>>(
            async l =>
            {
                // InFWUpdate is indexed by the location's Index. While a firmware update runs, the
                // ECU is reported as offline instead of being queried.
                if (EcuOverXcpUpdate.InFWUpdate[l.Index])
                    return SetStatusAndGetEcuErrorDto(500, ErrorType.ECUOffline);

                var config = await EcuConfigProvider.GetEcuConfig(l, configValueSource);

                // The variant may be absent; the Variant entry below then shows "Unknown Variant".
                var variant = EcuConfigProvider.TryGetCachedVariantName(l);

                return config.Either<object>(
                    value =>
                    {
                        var firmwareVersion = EcuCharacteristicProvider.GetCurrentVersion(l);

                        // A null version and a missing data pack both fall through to the same
                        // "not supported" error below.
                        if (firmwareVersion != null)
                        {
                            // The lookup uses the version without its build number, so builds that
                            // differ only in build number share one data pack.
                            var dataPack = EcuFirmwareDataPackRepository.TryGetEcuDataPackByVersion(firmwareVersion.CurVersionWithoutBuildnumber);
                            if (dataPack != null)
                            {
                                var responseDto = EcuConfigsDto.FromEcuConfig(value, dataPack, variant, LicenseCheck, true);

                                string patchVersion = firmwareVersion.Patch;

                                // The full version joins CurValue and Patch. For example, CurValue
                                // "2.1" with Patch "3" gives "2.1.3".
                                responseDto = new EcuConfigsDto(responseDto.configs.Prepend(new EcuConfigDto(
                                    name: "Full version",
                                    readOnly: true,
                                    ascii: $"{firmwareVersion.CurValue}.{patchVersion}",
                                    description: "Full version",
                                    category: "Firmware")));

                                // Prepending Variant after Full version leaves the final order as
                                // Variant, then Full version, then the data-pack configs.
                                responseDto = new EcuConfigsDto(responseDto.configs.Prepend(new EcuConfigDto(
                                    name: "Variant",
                                    readOnly: true,
                                    enumValue: variant?.Value ?? "Unknown Variant",
                                    description: "Factory configuration",
                                    category: "Firmware")));

                                return responseDto;
                            }
                        }

                        Response.StatusCode = 500;
                        return new ErrorDto("The firmware version of selected ECU is not supported. Please add a data pack for this firmware version.");
                    },
                    error => SetStatusAndGetEcuErrorDto(500, error));
            },
            async _ =>
            {
                // Awaiting a completed task keeps this branch an async lambda returning
                // Task<object>, matching the success branch.
                await Task.CompletedTask;
                return SetStatusAndGetEcuErrorDto(500, ErrorType.UnknownError);
            });
    }

    /// <summary>
    /// Converts the DTO into a config under the license check, writes it for the ECU's current
    /// firmware version, and on success returns a fresh Get of the cached values.
    /// </summary>
    [HttpPost]
    public async Task<object> SetEcuConfig(string location, EcuConfigsDto ecuConfigsDto)
    {
        var parsedLocation = Location.FromString(location);

        return await parsedLocation.Either<Task<object>>(
            async l =>
            {
                var newConfig = EcuConfigsDto.CreateEcuConfig(ecuConfigsDto, LicenseCheck);

                return await newConfig.Either(
                    async config =>
                    {
                        var currentFirmwareVersion = EcuCharacteristicProvider.GetCurrentVersion(l);

                        // A null firmware version is treated as the ECU being unreachable, so
                        // nothing is written.
                        if (currentFirmwareVersion != null)
                        {
                            var result = await EcuConfigProvider.SetEcuConfig(l, currentFirmwareVersion, config, LicenseCheck.GetCheckSecurityCodes());
                            if (result.IsSuccess)
                                return await Get(location, ConfigValueSource.CachedValue);

                            return SetStatusAndGetEcuErrorDto(500, result.ForceError());
                        }

                        return SetStatusAndGetEcuErrorDto(500, ErrorType.ECUOffline);
                    },
                    (error) => Task.FromResult((object)SetStatusAndGetEcuErrorDto(500, error)));
            },
            async _ =>
            {
                await Task.CompletedTask;
                return SetStatusAndGetEcuErrorDto(500, ErrorType.UnknownError);
            }
        );
    }

    /// <summary>
    /// Resets the ECU to its variant's defaults and, on success, returns the resulting cached
    /// config through Get.
    /// </summary>
    [HttpPost("factoryReset")]
    public async Task<object> Post(string location)
    {
        var parsedLocation = Location.FromString(location);
        if (!parsedLocation.IsSuccess)
            return SetStatusAndGetEcuErrorDto(500, ErrorType.UnknownError);

        var resetResult = await EcuConfigProvider.ResetToVariantDefaults(parsedLocation.Force());
        if (resetResult.IsSuccess)
            return await Get(location, ConfigValueSource.CachedValue);

        // Reset errors bypass SetStatusAndGetEcuErrorDto and wrap the error value directly in an
        // ErrorDto.
        Response.StatusCode = 500;
        return new ErrorDto(resetResult.ForceError());
    }

    /// <summary>
    /// These records are the response body of syncVehicle, with one status string per ECU location.
    /// </summary>
    public record SyncEcuStatus(string location, string status);
    public record SyncVehicleResponseDto(List<SyncEcuStatus> statuses);
    /// <summary>
    /// Writes the stored project configuration to every enabled ECU of the given vehicle in the
    /// current project. Each ECU gets its own status, and a failure on one ECU does not stop the
    /// rest. If the current project is not loaded, it answers 410 with a null body.
    /// </summary>
    [HttpPost("syncVehicle")]
    public async Task<object?> SyncVehicle(int vehicleIndex)
    {
        var projectId = ProjectControllerState.CurrentProjectId;
        if (!ProjectControllerState.LoadedProjects.TryGetValue(projectId, out var project))
        {
            Response.StatusCode = 410;
            return null;
        }

        var statuses = new List<SyncEcuStatus>();
        var projectEcus = project.Vehicles[vehicleIndex].Ecus
            .Where(ecu => !ecu.Disabled).ToList();

        // The project's firmware version is built once. Each ECU is written only when its reported
        // version compares equal to it.
        var projectEcuFirmware = FirmwareVersion.Make(project.EcuFirmwareVersion);

        foreach (var ecu in projectEcus)
        {
            var ecuId = ecu.Location;

            var ecuFirmware = EcuCharacteristicProvider.GetCurrentVersion(ecuId);
            if (ecuFirmware == null)
            {
                statuses.Add(new SyncEcuStatus(ecuId.AsString, "ECU offline"));
                continue;
            }

            if (ecuFirmware != projectEcuFirmware)
            {
                statuses.Add(new SyncEcuStatus(ecuId.AsString, "Firmware mismatch. Please update the firmware."));
                continue;
            }

            // The config written comes from the project's configuration layer, not from the ECU's
            // current values.
            var ecuConfig = ecu.ConfigurationLayer.ToEcuConfigCompiled();
            var result = await EcuConfigProvider.SetEcuConfig(ecuId, ecuFirmware, ecuConfig, LicenseCheck.GetCheckSecurityCodes());
            if (!result.IsSuccess)
            {
                var error = result.ForceError();
                // The provider error is turned into the same description text that ErrorDto would
                // carry, so it fits in the plain status string.
                var errorString = ErrorDto.FromErrorType(error).description;
                statuses.Add(new SyncEcuStatus(ecuId.AsString, errorString));
                continue;
            }


            statuses.Add(new SyncEcuStatus(ecuId.AsString, "Success"));
        }

        return new SyncVehicleResponseDto(statuses);
    }

    /// <summary>
    /// Sets the HTTP status on the current response, then builds the error body. This overload
    /// takes general ErrorType values.
    /// </summary>
    private ErrorDto SetStatusAndGetEcuErrorDto(int statusCode, ErrorType errorType)
    {
        Response.StatusCode = statusCode;
        return ErrorDto.FromErrorType(errorType);
    }

    /// <summary>
    /// This overload takes write failures from IEcuConfigProvider, so SetEcuConfig results can be
    /// reported with the same status handling.
    /// </summary>
    private ErrorDto SetStatusAndGetEcuErrorDto(int statusCode, IEcuConfigProvider.SetEcuConfigError errorType)
    {
        Response.StatusCode = statusCode;
        return ErrorDto.FromErrorType(errorType);
    }
}
