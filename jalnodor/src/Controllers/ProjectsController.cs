/*
 * Exposes an HTTP API for managing tyre-sensor projects and the configuration they push to ECUs
 * and TPMS/IR sensors. Edited projects are held in memory in a shared ProjectControllerState and
 * take precedence over the versions stored in ProjectRepository until they are saved, rolled back
 * or deleted. Every read goes through ProjectDto.FromProject, which needs the firmware data packs
 * named by the project. Every edit (Put, ChangeVariant) builds a clone, fills it from a DTO or
 * from the old layers, and swaps it into the dictionary only when every step succeeds. When the
 * edited project is the current one, its configuration is then re-registered with the sensor and
 * ECU sync monitors.
 */
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using jalnodor.Configs.Ecu;
using jalnodor.Configs.Sensor;
using jalnodor.Core.Data;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;
using LiteDB;
using Microsoft.AspNetCore.Mvc;
using static jalnodor.Core.Data.ProjectRepository;

namespace jalnodor.Controllers;

/// <summary>
/// Controller instances keep no project state of their own; everything that must survive between
/// requests lives in the injected ProjectControllerState, which the immutable dictionary swaps keep
/// consistent across concurrent requests.
/// </summary>
[ApiController]
[Route("[controller]")]
public class ProjectsController : ControllerBase
{
    private readonly ISensorFirmwareDataPackRepository SensorDataPackRepository;
    private readonly IEcuFirmwareDataPackRepository EcuDataPackRepository;

    /// <summary>
    /// Wire shape of a project. The list endpoint returns it with every configuration, vehicle and
    /// tyre-set member set to null, so only the identity, name, positioning mode and firmware
    /// versions and variants are guaranteed to be filled there.
    /// </summary>
    public record ProjectDto(
        string? id,
        string? name,
        PositioningMode? positioningMode,
        string? ecuFirmwareVersion,
        string? ecuVariant,
        string? tpmsFirmwareVersion,
        string? tpmsVariant,
        string? irFirmwareVersion,
        string? irVariant,
        SensorConfigDto? commonSensorConfiguration,
        SensorConfigDto? tpmsSpecificSensorConfiguration,
        SensorConfigDto? irSpecificSensorConfiguration,
        EcuConfigsDto? ecuConfiguration,
        IList<TyreSetDto>? tyreSets,
        IList<VehicleDto>? vehicles
    )
    {
        /// <summary>
        /// Resolves the ECU, IR and TPMS data packs in that order and returns the first failure as
        /// an Error, so a project with a missing or unknown version is never partly converted. The
        /// null-forgiving uses after the checks are sound because each early return leaves every
        /// pack assigned. The common sensor layers use the TPMS pack. Each sensor uses the pack and
        /// variant of its own type, so an IR sensor's values are interpreted against the IR pack.
        /// </summary>
        public static Result<ProjectDto, string> FromProject(Project project, LicenseCheck? licenseCheck, IEcuFirmwareDataPackRepository ecuFirmwareDataPackRepository, ISensorFirmwareDataPackRepository sensorFirmwareDataPackRepository)
        {
            IEcuFirmwareDataPackRepository.EcuDataPack? ecuDataPack;
            ISensorFirmwareDataPackRepository.SensorDataPack? tpmsDataPack;
            ISensorFirmwareDataPackRepository.SensorDataPack? irDataPack;

            // read firmware data packs
            if (project.EcuFirmwareVersion is null
                || (ecuDataPack = ecuFirmwareDataPackRepository.TryGetEcuDataPackByVersion(new Version(project.EcuFirmwareVersion))) is null)
            {
                // A null version and a version with no matching pack produce the same message;
                // callers such as the list endpoint simply drop projects that fail here.
                return Result<ProjectDto, string>.Error("ECU firmware data pack not found");
            }
            if (project.IrFirmwareVersion is null
                || (irDataPack = sensorFirmwareDataPackRepository.TryGetSensorDataPackByVersion(SensorType.IR, new Version(project.IrFirmwareVersion))) is null)
            {
                return Result<ProjectDto, string>.Error("IR firmware data pack not found");
            }
            if (project.TpmsFirmwareVersion is null
                || (tpmsDataPack = sensorFirmwareDataPackRepository.TryGetSensorDataPackByVersion(SensorType.TPMS, new Version(project.TpmsFirmwareVersion))) is null)
            {
                return Result<ProjectDto, string>.Error("TPMS firmware data pack not found");
            }

            // read variants
            var tpmsVariantName = new VariantName(project.TpmsVariant);
            var irVariantName = new VariantName(project.IrVariant);
            var ecuVariantName = new VariantName(project.EcuVariant);

            // read ECU configurations
            EcuConfig ecuConfig = project.EcuConfigurationLayer.ToEcuConfigPrivate();

            // read vehicle configurations, including their ECUs
            var vehicles = project.Vehicles
                .Select(vehicle => VehicleDto.FromVehicle(vehicle, licenseCheck, ecuDataPack!, ecuVariantName))
                .ToList();

            // return project DTO
            return new ProjectDto
            (
                project.Id.ToString(),
                project.Name,
                project.PositioningMode,
                project.EcuFirmwareVersion,
                project.EcuVariant,
                project.TpmsFirmwareVersion,
                project.TpmsVariant,
                project.IrFirmwareVersion,
                project.IrVariant,
                SensorConfigDto.FromProject(tpmsDataPack!, tpmsVariantName, project.CommonSensorConfigurationLayer, licenseCheck),
                SensorConfigDto.FromProject(tpmsDataPack!, tpmsVariantName, project.TPMSSpecificConfigurationLayer, licenseCheck),
                SensorConfigDto.FromProject(irDataPack!, irVariantName, project.IRSpecificConfigurationLayer, licenseCheck),
                EcuConfigsDto.FromEcuConfig(ecuConfig, ecuDataPack!, ecuVariantName, licenseCheck, false),
                project.TyreSets.Select(ts => new TyreSetDto
                (
                    ts.Name,
                    SensorConfigDto.FromProject(tpmsDataPack!, tpmsVariantName, ts.CommonSensorConfigurationLayer, licenseCheck),
                    SensorConfigDto.FromProject(tpmsDataPack!, tpmsVariantName, ts.TPMSSpecificConfigurationLayer, licenseCheck),
                    SensorConfigDto.FromProject(irDataPack!, irVariantName, ts.IRSpecificConfigurationLayer, licenseCheck),
                    ts.Sensors.Select(sensor =>
                    {
                        var sensorFwPack = sensor.SensorType == SensorType.IR ? irDataPack! : tpmsDataPack!;
                        var sensorVariantName = sensor.SensorType == SensorType.IR ? irVariantName : tpmsVariantName;
                        // The address is rendered as hyphen-separated hex pairs, so bytes 0A 1B 2C
                        // come out as "0A-1B-2C". PhysicalAddress.TryParse in Put accepts that
                        // form back.
                        return new SensorDto(
                            BitConverter.ToString(sensor.Address.GetAddressBytes()),
                            sensor.SensorType,
                            SensorConfigDto.FromProject(sensorFwPack, sensorVariantName, sensor.CommonSensorConfigurationLayer, licenseCheck),
                            SensorConfigDto.FromProject(sensorFwPack, sensorVariantName, sensor.SensorSpecificConfigurationLayer, licenseCheck)
                        );
                    }).ToList()
                )).ToList(),
                vehicles
            );
        }
    }
    public record TyreSetDto(
        string name,
        SensorConfigDto? commonSensorConfiguration,
        SensorConfigDto? tpmsSpecificSensorConfiguration,
        SensorConfigDto? irSpecificSensorConfiguration,
        IList<SensorDto>? sensors
    );
    public record SensorDto(
        string address,
        SensorType? sensorType,
        SensorConfigDto? commonSensorConfiguration,
        SensorConfigDto? sensorSpecificConfigurationLayer
    );
    /// <summary>
    /// Request body for ChangeVariant. resetDefaults affects only the project-level layers, never
    /// vehicles, ECUs, tyre sets or sensors.
    /// </summary>
    public record VariantChangeDto(
        bool resetDefaults,
        string ecuFirmwareVersion,
        string ecuVariant,
        string irFirmwareVersion,
        string irVariant,
        string tpmsFirmwareVersion,
        string tpmsVariant
    );

    public record VehicleDto(
        string? name,
        EcuConfigsDto? ecuConfiguration,
        IList<EcuDto> ecus)
    {
        /// <summary>
        /// The vehicle-level layer and each ECU's own layer are converted separately against the
        /// same data pack and variant. The null name is replaced by an empty string.
        /// </summary>
        public static VehicleDto FromVehicle(Vehicle vehicle, LicenseCheck? licenseCheck, IEcuFirmwareDataPackRepository.EcuDataPack ecuDataPack, VariantName variantName)
        {
            EcuConfig ecuConfig = vehicle.ConfigurationLayer.ToEcuConfigPrivate();

            var ecus = vehicle.Ecus.Select(ecu => EcuDto.FromEcu(ecu, licenseCheck, ecuDataPack, variantName));

            return new VehicleDto
            (
                vehicle.Name ?? "",
                EcuConfigsDto.FromEcuConfig(ecuConfig, ecuDataPack, variantName, licenseCheck, false),
                ecus.ToImmutableList()
            );
        }
    }
    public record EcuDto(
        string location,
        jalnodor.Configs.Ecu.EcuConfigsDto ecuConfiguration,
        bool disabled)
    {
        /// <summary>
        /// Converts one ECU's own layer only. Values inherited from the vehicle or project are not
        /// merged in here.
        /// </summary>
        public static EcuDto FromEcu(Ecu ecu, LicenseCheck? licenseCheck, IEcuFirmwareDataPackRepository.EcuDataPack ecuDataPack, VariantName variantName)
        {
            EcuConfig ecuConfig = ecu.ConfigurationLayer.ToEcuConfigPrivate();
            var ecuConnectionConfigCompiled = EcuConfigsDto.FromEcuConfig(ecuConfig, ecuDataPack, variantName, licenseCheck, false);
            return new EcuDto(ecu.Location.AsString, ecuConnectionConfigCompiled, ecu.Disabled);
        }
    }

    /// <summary>
    /// LoadedProjects maps ids to the in-memory working copies. It is only ever replaced atomically
    /// through ImmutableInterlocked, so readers always see a complete snapshot. CurrentProjectId
    /// stays ObjectId.Empty until SetCurrentProject succeeds.
    /// </summary>
    public class ProjectControllerState
    {
        public ImmutableDictionary<ObjectId, Project> LoadedProjects = ImmutableDictionary<ObjectId, Project>.Empty;
        public ObjectId CurrentProjectId = ObjectId.Empty;
    }

    private readonly ProjectControllerState State;

    /// <summary>
    /// Reads the current snapshot; a later swap by another request does not change a dictionary
    /// already obtained here.
    /// </summary>
    public ImmutableDictionary<ObjectId, Project> LoadedProjects => State.LoadedProjects;
    private readonly ProjectRepository ProjectRepository;
    private readonly ISensorConfigurationSyncMonitor SensorConfigurationSyncMonitor;
    private readonly IEcuConfigurationSyncMonitor EcuConfigurationSyncMonitor;
    private readonly IEcuCharacteristicProvider EcuCharacteristicProvider;
    private readonly SensorStateMonitor SensorStateMonitor;

    private readonly LicenseCheck? LicenseCheck;

    /// <summary>
    /// Filled with "ECU" or the sensor type name by the two GetLatestAvailableDataPack overloads.
    /// </summary>
    private const string fmtMissingDataPack = "Missing Data pack ({0})";

    public ProjectsController(ProjectControllerState state, ProjectRepository projectRepository, ISensorConfigurationSyncMonitor sensorConfigurationSyncMonitor, IEcuConfigurationSyncMonitor ecuConfigurationSyncMonitor, LicenseCheck? licenseCheck, ISensorFirmwareDataPackRepository sensorDataPackRepository, IEcuFirmwareDataPackRepository ecuDataPackRepository, SensorStateMonitor sensorStateMonitor, IEcuCharacteristicProvider ecuCharacteristicProvider)
    {
        State = state;
        ProjectRepository = projectRepository;
        SensorConfigurationSyncMonitor = sensorConfigurationSyncMonitor;
        EcuConfigurationSyncMonitor = ecuConfigurationSyncMonitor;
        LicenseCheck = licenseCheck;
        SensorDataPackRepository = sensorDataPackRepository;
        EcuDataPackRepository = ecuDataPackRepository;
        SensorStateMonitor = sensorStateMonitor;
        EcuCharacteristicProvider = ecuCharacteristicProvider;
    }

    /// <summary>
    /// Lists stored projects, each replaced by its loaded working copy when one exists. When
    /// includeUnsaved is true (the default), projects that exist only in memory are appended.
    /// Projects whose data packs cannot be resolved are skipped silently, and all heavy members are
    /// nulled to keep the listing small.
    /// </summary>
    [HttpGet]
    public IEnumerable<ProjectDto> Get(bool? includeUnsaved = true)
    {
        var saved = ProjectRepository.Projects
            .Select(project => LoadedProjects.TryGetValue(project.Id, out Project loaded) ? loaded : project)
            .ToList();
        // Ids that are loaded but not in the repository, which are projects created or imported
        // and never saved.
        var onlyUnsavedIds = LoadedProjects.Keys.ToHashSet().Except(saved.Select(p => p.Id));

        var projects = includeUnsaved == true ? saved.Concat(onlyUnsavedIds.Select(id => LoadedProjects[id])) : saved;

        return projects
            .Select(project => ProjectDto.FromProject(project, LicenseCheck, EcuDataPackRepository, SensorDataPackRepository))
            .Where(x => x.IsSuccess)
            .Select(dto => dto.Force() with { commonSensorConfiguration = null, tpmsSpecificSensorConfiguration = null, irSpecificSensorConfiguration = null, ecuConfiguration = null, vehicles = null, tyreSets = null })
        ;
    }

    /// <summary>
    /// Prefers the loaded working copy and otherwise loads from the repository. GetOrAdd means that
    /// if two requests load the same project at once, both end up with the single instance that won
    /// the race rather than their own copies.
    /// </summary>
    private Project? TryGetProject(ObjectId id)
    {
        if (LoadedProjects.TryGetValue(id, out var existing)) return existing;

        var fromDb = ProjectRepository.LoadProject(id);
        if (fromDb is null) return null;
        return ImmutableInterlocked.GetOrAdd(ref State.LoadedProjects, id, fromDb);
    }

    /// <summary>
    /// Throws instead of returning an error when the stored project's data packs cannot be
    /// resolved, because the result is forced.
    /// </summary>
    [HttpGet("{id}")]
    public ActionResult<ProjectDto> Get(string id)
    {
        var objectId = new ObjectId(id);
        var project = TryGetProject(objectId);
        if (project is null) return NotFound();

        var projectDto = ProjectDto.FromProject(project, LicenseCheck, EcuDataPackRepository, SensorDataPackRepository).Force();

        return Ok(projectDto);
    }

    /// <summary>
    /// Order matters: local configurations are cleared before the new id is stored and the new
    /// project's values are registered, so the monitors never mix values from the previous project.
    /// </summary>
    [HttpPut("setCurrentProject/{id}")]
    public ActionResult SetCurrentProject(string id)
    {
        var objectId = new ObjectId(id);
        var project = TryGetProject(objectId);
        if (project is null) return NotFound();

        SensorConfigurationSyncMonitor.ResetLocalConfigurations();
        EcuConfigurationSyncMonitor.ResetLocalConfigurations();
        State.CurrentProjectId = objectId;

        SendConfigSyncMessages(project);

        return Ok();
    }

    /// <summary>
    /// Registers every sensor's compiled config, keyed by address, and every ECU's compiled config,
    /// keyed by location plus the zero-based position of its vehicle in project.Vehicles. For
    /// example, the FL ECU of the second vehicle is sent as (FL, 1, ...).
    /// </summary>
    private void SendConfigSyncMessages(Project project)
    {
        // Send sensor configs
        var sensorConfigEntries = project.TyreSets
            .SelectMany(ts => ts.Sensors.Select(s => (s.Address, s.ToSensorConfig(ts))));
        SensorConfigurationSyncMonitor.RegisterLocalConfigurationChanges(sensorConfigEntries);

        // Send ECU configs
        var ecuConfigEntries = project.Vehicles
            .SelectMany((x, index) => x.Ecus.Select(ecu => (ecu.Location, index, ecu.ConfigurationLayer.ToEcuConfigCompiled())));
        EcuConfigurationSyncMonitor.RegisterLocalConfigurationChanges(ecuConfigEntries);
    }

    /// <summary>
    /// Creates an empty project, optionally under the caller's id, copies the firmware versions and
    /// variants, and then delegates all content to Put. A body missing any of the three sensor
    /// configurations therefore gets Put's BadRequest, while the empty project stays loaded.
    /// </summary>
    [HttpPost]
    public ActionResult<ProjectDto> Post([FromBody] ProjectDto project)
    {
        var newProject = ProjectRepository.CreateNewProject(project.name ?? "", project.positioningMode.GetValueOrDefault());
        if (project.id is not null)
        {
            newProject.Id = new ObjectId(project.id);
        }
        // Put keeps the firmware versions and variants of the project it changes.
        (newProject.EcuFirmwareVersion, newProject.EcuVariant) = (project.ecuFirmwareVersion, project.ecuVariant);
        (newProject.TpmsFirmwareVersion, newProject.TpmsVariant) = (project.tpmsFirmwareVersion, project.tpmsVariant);
        (newProject.IrFirmwareVersion, newProject.IrVariant) = (project.irFirmwareVersion, project.irVariant);
        // TryAdd keeps any project already loaded under the same id, and Put then edits that
        // existing entry.
        ImmutableInterlocked.TryAdd(ref State.LoadedProjects, newProject.Id, newProject);

        return Put(newProject.Id.ToString(), project);
    }

    /// <summary>
    /// Picks the highest-versioned ECU data pack that has at least one variant for which the
    /// license yields a security code, and takes the first such variant. With a null LicenseCheck
    /// the condition is never met, so no pack qualifies.
    /// </summary>
    private (IEcuFirmwareDataPackRepository.EcuDataPack, Variant<jalnodor.Core.FirmwareDataPack.Ecu.CharacteristicValue>) GetLatestAvailableDataPack()
    {
        try
        {
            // Last throws on an empty sequence, and that, like any other failure in this block,
            // surfaces as the uniform "Missing Data pack (ECU)" exception that CreateNewProject
            // turns into a BadRequest.
            var (dataPack, variant) = EcuDataPackRepository.GetEcuDataPackInfos()
                .Select(dpi => (dpi, v: dpi.VariantInfos.FirstOrDefault(vi => LicenseCheck?.GetUserSecurityCode(vi.ManufacturerId, vi.SeriesId, vi.TeamId) is not null)))
                .Where(b => b.v is not null)
                .Select(b => (b.dpi, b.v!))
                .OrderBy(x => x.dpi.Version)
                .Last();
            var ecuDataPack = EcuDataPackRepository.TryGetEcuDataPackByVersion(dataPack.Version);
            var variantValues = ecuDataPack.VariantsFile.Variants.First(x => x.Name == variant.Name);
            return (ecuDataPack, variantValues);
        }
        catch
        {
            throw new Exception(string.Format(fmtMissingDataPack, "ECU"));
        }
    }

    /// <summary>
    /// Same selection as the ECU overload, restricted to packs of the requested sensor type, with
    /// the type name in the error message.
    /// </summary>
    private (ISensorFirmwareDataPackRepository.SensorDataPack, Variant<jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue>) GetLatestAvailableDataPack(SensorType type)
    {
        try
        {
            var (dataPack, variant) = SensorDataPackRepository.GetSensorDataPackInfos()
                .Select(dpi => (dpi, v: dpi.VariantInfos.FirstOrDefault(vi => LicenseCheck?.GetUserSecurityCode(vi.ManufacturerId, vi.SeriesId, vi.TeamId) is not null)))
                .Where(b => b.v is not null && b.dpi.SensorType == type)
                .Select(b => (b.dpi, b.v!))
                .OrderBy(x => x.dpi.Version)
                .Last();
            var sensorDataPack = SensorDataPackRepository.TryGetSensorDataPackByVersion(type, dataPack.Version);
            var variantValues = sensorDataPack.VariantsFile.Variants.First(x => x.Name == variant.Name);
            return (sensorDataPack, variantValues);
        }
        catch
        {
            throw new Exception(string.Format(fmtMissingDataPack, type.ToString()));
        }
    }

    /// <summary>
    /// Builds a project from the newest licensed ECU, TPMS and IR data packs. It splits the sensor
    /// defaults into common, TPMS-specific and IR-specific layers and adds one tyre set and one
    /// vehicle with four enabled ECUs.
    /// </summary>
    [HttpPost("createNewProject")]
    public ActionResult<ProjectDto> CreateNewProject(int positioningMode = 0)
    {
        // Accepts 0 up to the number of PositioningMode values minus one.
        if (positioningMode < 0 || positioningMode >= Enum.GetValues<PositioningMode>().Count())
        {
            return BadRequest($"Unknown positioning mode {positioningMode}.");
        }

        var project = ProjectRepository.CreateNewProject("Untitled Project", (PositioningMode)positioningMode);

        // The project is registered before any data pack lookup so the helpers can populate it;
        // the catch below removes it again if anything fails.
        ImmutableInterlocked.TryAdd(ref State.LoadedProjects, project.Id, project);

        try
        {
            var (ecuDataPack, ecuVariantValues) = GetLatestAvailableDataPack();
            var (tpmsDataPack, tpmsVariantValues) = GetLatestAvailableDataPack(SensorType.TPMS);

            var (irDataPack, irVariant) = GetLatestAvailableDataPack(SensorType.IR);
            List<jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue> commonValues = [];
            List<jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue> tpmsSpecificDefaults = [];

            var ecuDefaults = ecuVariantValues.Defaults;

            var tpmsDefinitions = tpmsDataPack.GattFile.CharacteristicsByName;
            var irDefinitions = irDataPack.GattFile.CharacteristicsByName;
            // A writable TPMS characteristic becomes common only when IR defines it identically
            // and both variants give it the same default and the same visibility. Otherwise its
            // TPMS default goes to the TPMS-specific layer.
            foreach (var definition in tpmsDefinitions.Values.Where(x => x.CanWrite))
            {
                // Indexing Defaults throws if the variant lacks a default for a writable
                // characteristic, which aborts creation through the catch.
                var tpmsDefault = tpmsVariantValues.Defaults[definition.Name];
                if (irDefinitions.TryGetValue(definition.Name, out var irDef) && irDef.Equals(definition))
                {
                    var irDefault = irVariant.Defaults[definition.Name];
                    var tpmsVis = tpmsDataPack.GetCharacteristicVisibilityForVariant(definition, tpmsVariantValues.Name);
                    var irVis = irDataPack.GetCharacteristicVisibilityForVariant(irDef, irVariant.Name);
                    if (tpmsDefault.Equals(irDefault) && tpmsVis.Equals(irVis))
                    {
                        commonValues.Add(tpmsDefault);
                        continue;
                    }
                }

                tpmsSpecificDefaults.Add(tpmsDefault);
            }

            // The three TPMS identity characteristics must be either all common or all
            // TPMS-specific. If, for example, ManufacturerId and SeriesId came out common but
            // TeamId did not, the first two are moved back to the TPMS-specific list.
            var tpmsIdCharacteristicNames = new[] { tpmsDataPack.GattFile.ManufacturerId, tpmsDataPack.GattFile.SeriesId, tpmsDataPack.GattFile.TeamId }.Select(x => x.Name);
            if (!tpmsIdCharacteristicNames.All(x => commonValues.Any(cv => cv.Name == x)))
            {
                // Iterates over a snapshot because commonValues is modified inside the loop.
                foreach (var cv in commonValues.ToList().AsEnumerable()) // copy to enable list modification
                {
                    if (tpmsIdCharacteristicNames.Contains(cv.Name))
                    {
                        commonValues.Remove(cv);
                        tpmsSpecificDefaults.Add(cv);
                    }
                }
            }

            var commonCharacteristics = commonValues.Select(x => x.Name).ToHashSet();
            // IR-specific defaults are the writable IR characteristics not already placed in the
            // common layer, so a shared value is stored only once.
            var irSpecificDefaults = irDefinitions
                .Where(c => c.Value.CanWrite && !commonCharacteristics.Contains(c.Key))
                .Select(kvp => irVariant.Defaults[kvp.Key])
                .ToList()
            ;

            project.EcuConfigurationLayer.SetValuesFromEcuConfig(ecuDefaults.Values);
            project.CommonSensorConfigurationLayer.SetValuesFromSensorConfig(commonValues);
            project.TPMSSpecificConfigurationLayer.SetValuesFromSensorConfig(tpmsSpecificDefaults);
            project.IRSpecificConfigurationLayer.SetValuesFromSensorConfig(irSpecificDefaults);

            // The default names and the four ECU locations are fixed; ECUs are created enabled
            // regardless of the positioning mode.
            var tyreSet = CreateNewTyreSet(project);
            tyreSet.Name = "Set #001";
            var vehicle = CreateNewVehicle(project);
            vehicle.Name = "Car #001";
            CreateNewEcu(vehicle, Location.FL, false);
            CreateNewEcu(vehicle, Location.FR, false);
            CreateNewEcu(vehicle, Location.RL, false);
            CreateNewEcu(vehicle, Location.RR, false);

            // Versions and variants are written last. Get below resolves the data packs from them,
            // so they must be set before the project is read back.
            project.EcuFirmwareVersion = MakeVersionString(ecuDataPack.Version);
            project.EcuVariant = ecuVariantValues.Name;
            project.TpmsFirmwareVersion = MakeVersionString(tpmsDataPack.Version);
            project.TpmsVariant = tpmsVariantValues.Name;
            project.IrFirmwareVersion = MakeVersionString(irDataPack.Version);
            project.IrVariant = irVariant.Name;

            return Get(project.Id.ToString());
        }
        catch (Exception ex)
        {
            // Removes the half-built project so a failed creation leaves nothing behind in memory.
            ImmutableInterlocked.TryRemove(ref State.LoadedProjects, project.Id, out _);
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Builds a vehicle in the current project from the ECUs that answer on the four wheel
    /// locations. Values shared by all responding ECUs go to the vehicle layer and the rest to each
    /// ECU. The loaded project is changed in place rather than through a clone.
    /// </summary>
    [HttpPost("createVehicleFromConnectedECUs")]
    public ActionResult<ProjectDto> CreateNewVehicleWithCurrentConfiguration()
    {
        if (State.CurrentProjectId == ObjectId.Empty)
        {
            return BadRequest("No project is loaded");
        }

        var project = TryGetProject(State.CurrentProjectId);
        if (project is null) return NotFound();

        // The project's stored ECU firmware version is assumed non-null; new Version throws on
        // null.
        var ecuDataPack = EcuDataPackRepository.TryGetEcuDataPackByVersion(new(project.EcuFirmwareVersion!));
        if (ecuDataPack is null)
        {
            return BadRequest("ECU firmware version not found");
        }

        var ecuLocations = new[] { Location.FL, Location.FR, Location.RL, Location.RR };
        // Blocks on each characteristic read in turn via Result. Locations whose read fails are
        // left out, and read-only characteristics are dropped before conversion.
        var availableECUs = ecuLocations
            .Select(location => (location, task: EcuCharacteristicProvider.GetCharacteristics(location, ConfigValueSource.ECU)))
            .Where(t => t.task.Result.IsSuccess)
            .Select(t => (
                    t.location,
                    values: t.task.Result.Force().Where(c => !c.Readonly).Select(c => jalnodor.Core.Ecu.EcuConfig.EcuConfigProvider.GetConfigFromChar(ecuDataPack, c)).ToDictionary(x => x.Name)
                )
            )
            .ToList();

        var allCharacteristicKeys = availableECUs
            .SelectMany(t => t.values)
            .Select(c => c.Key)
            .ToHashSet();

        // find characteristics that are common among all ECUs
        var commonCharacteristics = allCharacteristicKeys
            .Select(characteristicName => (
                    characteristicName,
                    firstValue: availableECUs
                        .SelectMany(x => x.values)
                        .First(cv => cv.Key.Equals(characteristicName))
                        .Value
                )
            )
            .Where(entry => availableECUs.All(x => !x.values.TryGetValue(entry.characteristicName, out var value) || value.Equals(entry.firstValue)))
            .Select(entry => entry.firstValue)
            .ToDictionary(x => x.Name);

        var vehicle = CreateNewVehicle(project);
        vehicle.ConfigurationLayer.SetValuesFromEcuConfig(commonCharacteristics.Values);
        vehicle.Name = "New Car (from ECUs)";

        // Locations that did not respond still get an ECU, disabled only in manual positioning
        // projects. These are created before the responding ones, so they come first in the
        // vehicle's ECU list.
        var ecusToBeCreated = ecuLocations.Except(availableECUs.Select(t => t.location));
        foreach (var location in ecusToBeCreated)
        {
            var disabled = project.PositioningMode == PositioningMode.ManualPositioning;
            CreateNewEcu(vehicle, location, disabled);
        }

        foreach (var (location, values) in availableECUs)
        {
            // Each responding ECU keeps only the values that differ from, or are absent in, the
            // vehicle-level set.
            var ecuSpecificValues = values.Where(kvp => !commonCharacteristics.ContainsKey(kvp.Key)).Select(kvp => kvp.Value);
            var ecu = CreateNewEcu(vehicle, location, false);
            ecu.ConfigurationLayer.SetValuesFromEcuConfig(ecuSpecificValues);
        }

        // Always sent, although the sync messages otherwise go out only for the current project;
        // here the project is the current one by construction.
        SendConfigSyncMessages(project);

        return Get(project.Id.ToString());
    }

    /// <summary>
    /// Copies a project by rendering the original to a DTO and replaying it through Put onto a
    /// fresh id. The copy therefore gets its own layers, vehicles and tyre sets built from the DTO,
    /// and it is saved right away.
    /// </summary>
    [HttpPost("{id}/duplicate")]
    public ActionResult<ProjectDto> Duplicate(string id)
    {
        var project = TryGetProject(new(id));
        if (project is null) return NotFound();

        var duplicate = project.ShallowCloneAndAssignNewId();
        var duplicateId = duplicate.Id.ToString();
        ImmutableInterlocked.TryAdd(ref State.LoadedProjects, duplicate.Id, duplicate);

        var oldDto = ProjectDto.FromProject(project, LicenseCheck, EcuDataPackRepository, SensorDataPackRepository).Force();
        var newDto = Put(duplicateId, oldDto with { name = oldDto.name + " (copy)", id = duplicateId });

        // Runs whatever Put returned, so an invalid original still leaves a saved copy.
        SaveProject(duplicateId);

        return newDto;
    }

    /// <summary>
    /// Replaces the project's whole content with the DTO. All work happens on a clone that keeps
    /// the original id, so a BadRequest from any step leaves the loaded project exactly as it was.
    /// </summary>
    [HttpPut("{id}")]
    public ActionResult<ProjectDto> Put(string id, [FromBody] ProjectDto project)
    {
        // A null id in the body is allowed and means "the id in the URL".
        if (project.id is not null && project.id != id)
        {
            return BadRequest("Project id does not match URL");
        }

        var objectId = new ObjectId(id);
        var loaded = TryGetProject(objectId);
        if (loaded is null) return NotFound();

        // Only these three are checked up front. A null ECU configuration, vehicle ECU
        // configuration or tyre-set layer instead fails inside the try blocks below and is
        // reported with the exception's message.
        if (project.commonSensorConfiguration == null)
        {
            return BadRequest("Project's commonSensorConfiguration cannot be null.");
        }
        if (project.tpmsSpecificSensorConfiguration == null)
        {
            return BadRequest("Project's tpmsSpecificSensorConfiguration cannot be null.");
        }
        if (project.irSpecificSensorConfiguration == null)
        {
            return BadRequest("Project's irSpecificSensorConfiguration cannot be null.");
        }

        var updatedProject = loaded.ShallowCloneAndAssignNewId();
        updatedProject.Id = loaded.Id;

        updatedProject.Name = project.name ?? "";
        // Throw raises the first conversion error as an exception, which the surrounding try
        // blocks turn into a BadRequest.
        void fillEcuLayer(ConfigurationLayer layer, EcuConfigsDto configDto)
        {
            var configDtoParsed = configDto.CreateEcuConfig(LicenseCheck).MapError(e => Configs.Ecu.ErrorDto.FromErrorType(e).description).Throw();
            layer.SetValuesFromEcuConfig(configDtoParsed);
        }
        void fillSensorLayer(ConfigurationLayer layer, SensorConfigDto configDto)
        {
            var configDtoParsed = configDto.CreateCharacteristicValues(LicenseCheck).Throw();
            layer.SetValuesFromSensorConfig(configDtoParsed);
        }
        try
        {
            fillEcuLayer(updatedProject.EcuConfigurationLayer, project.ecuConfiguration!);
            fillSensorLayer(updatedProject.CommonSensorConfigurationLayer, project.commonSensorConfiguration);
            fillSensorLayer(updatedProject.TPMSSpecificConfigurationLayer, project.tpmsSpecificSensorConfiguration);
            fillSensorLayer(updatedProject.IRSpecificConfigurationLayer, project.irSpecificSensorConfiguration);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }

        try
        {
            // A null vehicle list is treated as no vehicles, so the project ends up with none.
            var vehicles = project.vehicles?.AsEnumerable() ?? Enumerable.Empty<VehicleDto>();
            foreach (var vehicleDto in vehicles)
            {
                var vehicle = CreateNewVehicle(updatedProject);
                vehicle.Name = vehicleDto.name;

                fillEcuLayer(vehicle.ConfigurationLayer, vehicleDto.ecuConfiguration!);

                foreach (var ecuDto in vehicleDto.ecus)
                {
                    // Unknown location strings abort the whole update with "Invalid location: ..."
                    // instead of skipping that ECU.
                    var ecu = Location.FromString(ecuDto.location)
                        .Select(location => CreateNewEcu(vehicle, location, ecuDto.disabled))
                        .MapError(_ => "Invalid location: " + ecuDto.location)
                        .Throw();
                    fillEcuLayer(ecu.ConfigurationLayer, ecuDto.ecuConfiguration!);
                }
            }
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }

        var tyreSetDtos = project.tyreSets?.ToArray() ?? Array.Empty<TyreSetDto>();
        // An invalid tyre set or sensor configuration, or a tyre set without sensors, is a
        // BadRequest as well.
        try
        {
            // The index drives the TYRE_SET value, so tyre sets are numbered by their position in
            // the request starting from 0. For example, the third set in the list gets TYRE_SET =
            // 2.
            for (int tyreSetIndex = 0; tyreSetIndex < tyreSetDtos.Length; tyreSetIndex++)
            {
                var tyreSetDto = tyreSetDtos[tyreSetIndex];

                var tyreSet = CreateNewTyreSet(updatedProject);
                tyreSet.Name = tyreSetDto.name ?? "";

                // Both injected characteristics are appended after any common values supplied by
                // the caller. TYRE_TYPE is always 0.
                var tyreSetCharacteristic = new CharacteristicDto("TYRE_SET", default, default, default, default, default, Configs.Sensor.Type.Number, tyreSetIndex, default, default, default, default, default, default, default, default, default, default, default, default);
                var tyreTypeCharacteristic = new CharacteristicDto("TYRE_TYPE", default, default, default, default, default, Configs.Sensor.Type.Number, 0, default, default, default, default, default, default, default, default, default, default, default, default);
                var commonCharacteristics = tyreSetDto.commonSensorConfiguration is null
                    ? new SensorConfigDto(new[] { tyreSetCharacteristic, tyreTypeCharacteristic })
                    : new SensorConfigDto((tyreSetDto.commonSensorConfiguration?.characteristics ?? Enumerable.Empty<CharacteristicDto>()).Append(tyreSetCharacteristic).Append(tyreTypeCharacteristic));
                fillSensorLayer(tyreSet.CommonSensorConfigurationLayer, commonCharacteristics);
                fillSensorLayer(tyreSet.TPMSSpecificConfigurationLayer, tyreSetDto.tpmsSpecificSensorConfiguration!);
                fillSensorLayer(tyreSet.IRSpecificConfigurationLayer, tyreSetDto.irSpecificSensorConfiguration!);

                foreach (var sensorDto in tyreSetDto.sensors)
                {
                    // Unparsable addresses fall back to PhysicalAddress.None instead of failing,
                    // and a missing sensor type defaults to TPMS.
                    var address = PhysicalAddress.TryParse(sensorDto.address, out var parsed) ? parsed : PhysicalAddress.None;
                    var sensor = CreateNewSensor(tyreSet, address!, sensorDto.sensorType ?? SensorType.TPMS);
                    fillSensorLayer(sensor.CommonSensorConfigurationLayer, sensorDto.commonSensorConfiguration!);
                    fillSensorLayer(sensor.SensorSpecificConfigurationLayer, sensorDto.sensorSpecificConfigurationLayer!);
                }
            }
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }

        // The swap happens only after every step above has succeeded.
        ImmutableInterlocked.AddOrUpdate(ref State.LoadedProjects, updatedProject.Id, updatedProject, (_, _) => updatedProject);
        if (State.CurrentProjectId == updatedProject.Id)
        {
            SendConfigSyncMessages(updatedProject);
        }

        return Get(updatedProject.Id.ToString());
    }

    /// <summary>
    /// Switches the current project to other firmware versions and variants and moves each stored
    /// value into the layer where it belongs under the new packs. Values for characteristics the
    /// new packs no longer define are dropped.
    /// </summary>
    [HttpPut("variant")]
    public ActionResult<ProjectDto> ChangeVariant(VariantChangeDto variantChangeDto)
    {
        // process the new variant from request
        var ecuDataPack = EcuDataPackRepository.TryGetEcuDataPackByVersion(new(variantChangeDto.ecuFirmwareVersion));
        if (ecuDataPack == null)
        {
            return BadRequest("ECU firmware version not found");
        }
        var newEcuVariant = ecuDataPack.VariantsFile.Variants.FirstOrDefault(x => x.Name == variantChangeDto.ecuVariant);
        if (newEcuVariant == null)
        {
            return BadRequest("ECU variant not found");
        }
        var newTpmsDataPack = SensorDataPackRepository.TryGetSensorDataPackByVersion(SensorType.TPMS, new(variantChangeDto.tpmsFirmwareVersion));
        if (newTpmsDataPack == null)
        {
            return BadRequest("TPMS firmware version not found");
        }
        var newTpmsVariant = newTpmsDataPack.VariantsFile.Variants.FirstOrDefault(x => x.Name == variantChangeDto.tpmsVariant);
        if (newTpmsVariant == null)
        {
            return BadRequest("TPMS variant not found");
        }
        var newIrDataPack = SensorDataPackRepository.TryGetSensorDataPackByVersion(SensorType.IR, new(variantChangeDto.irFirmwareVersion));
        if (newIrDataPack == null)
        {
            return BadRequest("IR firmware version not found");
        }
        var newIrVariant = newIrDataPack.VariantsFile.Variants.FirstOrDefault(x => x.Name == variantChangeDto.irVariant);
        if (newIrVariant == null)
        {
            return BadRequest("IR variant not found");
        }
        var irDefinitions = newIrDataPack.GattFile.CharacteristicsByName;
        var tpmsDefinitions = newTpmsDataPack.GattFile.CharacteristicsByName;
        // Union of all characteristic names known to either new sensor pack, as plain strings;
        // sensor-level values outside this set are discarded.
        var definitionNames = irDefinitions.Keys.Concat(tpmsDefinitions.Keys).Select(x => x.Value).ToHashSet();
        // Common here means an IR characteristic with an equal TPMS definition, equal visibility
        // and equal defaults under the chosen variants, the same rule CreateNewProject applies
        // except that writability is not checked.
        var commonDefinitions = irDefinitions
            .Where(kvp => tpmsDefinitions.TryGetValue(kvp.Key, out var tpmsDefinition) && tpmsDefinition.Equals(kvp.Value)
                && newTpmsDataPack.GetCharacteristicVisibilityForVariant(tpmsDefinition, newTpmsVariant.Name).Equals(newIrDataPack.GetCharacteristicVisibilityForVariant(kvp.Value, newIrVariant.Name))
                && newTpmsVariant.Defaults[kvp.Key].Equals(newIrVariant.Defaults[kvp.Key]))
            .Select(kvp => kvp.Key.Value)
            .ToHashSet();
        var tpmsIdCharacteristicNames = new[] { newTpmsDataPack.GattFile.ManufacturerId, newTpmsDataPack.GattFile.SeriesId, newTpmsDataPack.GattFile.TeamId }.Select(x => x.Name.Value);

        // As in CreateNewProject, the three TPMS identity characteristics are kept all common or
        // all sensor-specific; if any one is not common, all three are removed.
        if (!tpmsIdCharacteristicNames.All(x => commonDefinitions.Contains(x)))
        {
            // treat the TPMS sensor ID characteristics as sensor specific
            foreach (var name in tpmsIdCharacteristicNames)
            {
                commonDefinitions.Remove(name);
            }
        }

        // Always acts on the current project, not on an id from the request.
        var loadedID = State.CurrentProjectId;
        if (TryGetProject(loadedID) is not { } loaded)
        {
            return BadRequest("No project is loaded");
        }
        var updatedProject = loaded.ShallowCloneAndAssignNewId();
        updatedProject.Id = loaded.Id;

        updatedProject.EcuFirmwareVersion = variantChangeDto.ecuFirmwareVersion;
        updatedProject.EcuVariant = variantChangeDto.ecuVariant;
        updatedProject.TpmsFirmwareVersion = variantChangeDto.tpmsFirmwareVersion;
        updatedProject.TpmsVariant = variantChangeDto.tpmsVariant;
        updatedProject.IrFirmwareVersion = variantChangeDto.irFirmwareVersion;
        updatedProject.IrVariant = variantChangeDto.irVariant;

        // With a reset the layer takes the new ECU variant's defaults. Otherwise every old entry
        // is written into the new layer under the same key.
        void overrideLayerIfResetIsRequested(bool resetDefaultsIfRequested, ConfigurationLayer oldLayer, ConfigurationLayer newLayer)
        {
            if (resetDefaultsIfRequested && variantChangeDto.resetDefaults)
            {
                newLayer.SetValuesFromEcuConfig(newEcuVariant.Defaults.Values);
            }
            else
            {
                var values = oldLayer.Values.Select(kvp => new KeyValuePair<string, ConfigurationValue>(kvp.Key, new(kvp.Value)));
                foreach (var kvp in values)
                {
                    newLayer.Values[kvp.Key] = kvp.Value;
                }
            }
        }

        // Redistributes three old sensor layers into three new ones. The loops run IR-specific,
        // then TPMS-specific, then common, so values from the old common layer override anything
        // placed earlier.
        void overrideLayersIfResetIsRequested(bool resetDefaultsIfRequested, string layerDescription, ConfigurationLayer oldCommonLayer, ConfigurationLayer oldIrSpecificLayer, ConfigurationLayer oldTpmsSpecificLayer, ConfigurationLayer newCommonLayer, ConfigurationLayer newIrSpecificLayer, ConfigurationLayer newTpmsSpecificLayer)
        {
            if (resetDefaultsIfRequested && variantChangeDto.resetDefaults)
            {
                newCommonLayer.SetValuesFromSensorConfig(commonDefinitions.Select(name => newTpmsVariant.Defaults[new CharacteristicName(name)]));
                newTpmsSpecificLayer.SetValuesFromSensorConfig(tpmsDefinitions.Where(kvp => !commonDefinitions.Contains(kvp.Key)).Select(kvp => newTpmsVariant.Defaults[kvp.Key]));
                newIrSpecificLayer.SetValuesFromSensorConfig(irDefinitions.Where(kvp => !commonDefinitions.Contains(kvp.Key)).Select(kvp => newIrVariant.Defaults[kvp.Key]));
            }
            else
            {
                // move IR-specific configs to the right places
                foreach (var (characteristicName, value) in oldIrSpecificLayer.Values)
                {
                    // A name that becomes common takes the IR value, but only if the TPMS-specific
                    // layer holds no different value; a conflict aborts the whole variant change.
                    if (commonDefinitions.Contains(characteristicName))
                    {
                        // to be a common characteristic, the value from the TPMS-specific layer must match
                        if (oldTpmsSpecificLayer.Values.TryGetValue(characteristicName, out var other))
                        {
                            if (other.Equals(value))
                            {
                                newCommonLayer.Values[characteristicName] = other;
                            }
                            else
                            {
                                // Thrown rather than returned so the outer catch can report it and
                                // the loaded project stays unchanged.
                                throw new Exception($"Cannot perform the requested variant change because {layerDescription} values of IR and TPMS-specific characteristic {characteristicName} do not match.");
                            }
                        }
                        else
                        {
                            newCommonLayer.Values[characteristicName] = new(value);
                        }
                    }
                    else if (irDefinitions.ContainsKey(new(characteristicName)))
                    {
                        newIrSpecificLayer.Values[characteristicName] = new(value);
                    }
                }

                // move TPMS-specific configs to the right places
                foreach (var (characteristicName, value) in oldTpmsSpecificLayer.Values)
                {
                    // Names already in the new common layer were placed by the IR loop, which has
                    // already checked them against this TPMS value.
                    if (newCommonLayer.Values.ContainsKey(characteristicName))
                    {
                        // this value was common in the old variant and it was moved in the previous loop
                        continue;
                    }

                    // Names not defined by the new TPMS pack fall through both branches and are
                    // dropped.
                    if (commonDefinitions.Contains(characteristicName))
                    {
                        newCommonLayer.Values[characteristicName] = value;
                    }
                    else if (tpmsDefinitions.ContainsKey(new(characteristicName)))
                    {
                        newTpmsSpecificLayer.Values[characteristicName] = new(value);
                    }
                }

                // move common characteristics to the right places in case there is some override
                foreach (var (characteristicName, value) in oldCommonLayer.Values)
                {
                    // A formerly common value that is no longer common is copied into every
                    // specific layer whose pack defines it. For example, a name defined only by
                    // the new IR pack goes to the IR-specific layer alone.
                    if (commonDefinitions.Contains(characteristicName))
                    {
                        newCommonLayer.Values[characteristicName] = new(value);
                    }
                    else
                    {
                        if (tpmsDefinitions.ContainsKey(new(characteristicName)))
                        {
                            newTpmsSpecificLayer.Values[characteristicName] = new(value);
                        }
                        if (irDefinitions.ContainsKey(new(characteristicName)))
                        {
                            newIrSpecificLayer.Values[characteristicName] = new(value);
                        }
                    }
                }
            }
        }

        try
        {
            // Only these two project-level calls pass true, so resetDefaults never touches
            // vehicles, ECUs, tyre sets or sensors.
            overrideLayerIfResetIsRequested(true, loaded.EcuConfigurationLayer, updatedProject.EcuConfigurationLayer);
            overrideLayersIfResetIsRequested(true, "project level default", loaded.CommonSensorConfigurationLayer, loaded.IRSpecificConfigurationLayer, loaded.TPMSSpecificConfigurationLayer, updatedProject.CommonSensorConfigurationLayer, updatedProject.IRSpecificConfigurationLayer, updatedProject.TPMSSpecificConfigurationLayer);

            foreach (var vehicle in loaded.Vehicles)
            {
                var newVehicle = CreateNewVehicle(updatedProject);
                newVehicle.Name = vehicle.Name;
                overrideLayerIfResetIsRequested(false, vehicle.ConfigurationLayer, newVehicle.ConfigurationLayer);

                foreach (var ecu in vehicle.Ecus)
                {
                    var newEcu = CreateNewEcu(newVehicle, ecu.Location, ecu.Disabled);
                    overrideLayerIfResetIsRequested(false, ecu.ConfigurationLayer, newEcu.ConfigurationLayer);
                }
            }

            // Tyre sets are rebuilt in order, and each one's description appears in any mismatch
            // error message.
            foreach (var tyreSet in loaded.TyreSets)
            {
                var newTyreSet = CreateNewTyreSet(updatedProject);
                newTyreSet.Name = tyreSet.Name;
                overrideLayersIfResetIsRequested(false, "tyre set " + tyreSet.Name, tyreSet.CommonSensorConfigurationLayer, tyreSet.IRSpecificConfigurationLayer, tyreSet.TPMSSpecificConfigurationLayer, newTyreSet.CommonSensorConfigurationLayer, newTyreSet.IRSpecificConfigurationLayer, newTyreSet.TPMSSpecificConfigurationLayer);

                foreach (var sensor in tyreSet.Sensors)
                {
                    PhysicalAddress address = sensor.Address;
                    var newSensorLayer = CreateNewSensor(newTyreSet, address, sensor.SensorType);

                    // A sensor's two layers are merged and re-split under the new rules. When a
                    // name occurs in both and lands in the same target, the sensor-specific value
                    // is written last and wins.
                    var values = sensor.CommonSensorConfigurationLayer.Values.Concat(sensor.SensorSpecificConfigurationLayer.Values);
                    foreach (var kvp in values)
                    {
                        // Names neither common nor defined by either new sensor pack are dropped
                        // for this sensor.
                        if (commonDefinitions.Contains(kvp.Key))
                        {
                            newSensorLayer.CommonSensorConfigurationLayer.Values[kvp.Key] = new(kvp.Value);
                        }
                        else if (definitionNames.Contains(kvp.Key))
                        {
                            newSensorLayer.SensorSpecificConfigurationLayer.Values[kvp.Key] = new(kvp.Value);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }

        // Reached only when the whole redistribution succeeded; otherwise the catch above has
        // already returned and the loaded project is unchanged.
        ImmutableInterlocked.AddOrUpdate(ref State.LoadedProjects, updatedProject.Id, updatedProject, (_, _) => updatedProject);
        if (State.CurrentProjectId == updatedProject.Id)
        {
            SendConfigSyncMessages(updatedProject);
        }

        return Get(updatedProject.Id.ToString());
    }

    /// <summary>
    /// Adds tyre sets to the current project from sensor addresses. It builds one set with every
    /// sensor when single is true, and otherwise sets of four in the order given. The loaded
    /// project is changed in place.
    /// </summary>
    [HttpPost("autoCreateTyreSets")]
    public ActionResult<ProjectDto> AutoCreateTyreSets(bool single, List<string> sensorsToAdd)
    {
        var objectId = State.CurrentProjectId;
        if (objectId == ObjectId.Empty)
        {
            return BadRequest("No project is loaded");
        }

        var project = TryGetProject(State.CurrentProjectId);
        if (project is null) return NotFound();

        // Skips addresses that do not parse and sensors with no last reading or no sensor type.
        // The result is a lazy query, so readings are fetched when the sets are built.
        var sensors = sensorsToAdd
          .Select(sensor => (sensor, address: PhysicalAddress.TryParse(sensor, out var parsed) ? parsed : null))
          .Where(entry => entry.address != null)
          .Select(entry => (entry.address, lastReading: SensorStateMonitor.GetLastReading(entry.address!, false)))
          .Select(entry => (entry.address, sensorType: entry.lastReading?.SensorType))
          .Where(entry => entry.sensorType.HasValue)
          .Select(entry => (entry.address!, entry.sensorType!.Value));

        bool isManualPositioningProject = project.PositioningMode == PositioningMode.ManualPositioning;
        string[] sensorPositions = ["FL", "FR", "RL", "RR"];
        int sensorCount = sensorPositions.Length;
        var positionCharacteristicName = new CharacteristicName("WHEEL_POSITION");

        void AddSensors(IEnumerable<(PhysicalAddress, SensorType)> sensors)
        {
            var newTyreSet = CreateNewTyreSet(project);
            // The name uses the tyre-set count at this point with three digits; for example, a
            // count of 3 gives "Set #003".
            newTyreSet.Name = "Set #" + project.TyreSets.Count.ToString("D3");
            foreach (var (address, sensorType) in sensors)
            {
                var newSensorLayer = CreateNewSensor(newTyreSet, address, sensorType);
                if (isManualPositioningProject)
                {
                    // In manual positioning projects the sensor's order within its set presets
                    // WHEEL_POSITION: the first four get FL, FR, RL and RR, and any further
                    // sensor, which only single mode can produce, gets "Unknown".
                    string presetPosition = newTyreSet.Sensors.Count <= sensorPositions.Length ? sensorPositions[newTyreSet.Sensors.Count - 1] : "Unknown";
                    newSensorLayer.CommonSensorConfigurationLayer.SetValuesFromSensorConfig(new jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue[] {
                        new jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue.Enum(positionCharacteristicName, presetPosition)
                    });
                }
            }
        }

        if (single)
        {
            AddSensors(sensors);
        }
        else
        {
            // Groups of sensorCount (four) sensors; a final short group still becomes its own set.
            var sensorGroups = sensors.ChunkBySize(sensorCount);
            foreach (var sensorGroup in sensorGroups)
            {
                AddSensors(sensorGroup);
            }
        }

        return Get(project.Id.ToString());
    }

    /// <summary>
    /// Persists the loaded working copy, or the stored one if none is loaded. The project stays in
    /// LoadedProjects after saving.
    /// </summary>
    [HttpPut("{id}/save")]
    public ActionResult SaveProject(string id)
    {
        var objectId = new ObjectId(id);
        var loaded = TryGetProject(objectId);
        if (loaded is null) return NotFound();

        ProjectRepository.SaveProject(loaded);

        return Ok();
    }

    /// <summary>
    /// Discards the working copy so the next access reloads from the repository. A project that was
    /// never saved disappears entirely.
    /// </summary>
    [HttpPut("{id}/rollback")]
    public void Rollback(string id)
    {
        var objectId = new ObjectId(id);
        ImmutableInterlocked.TryRemove(ref State.LoadedProjects, objectId, out _);
    }

    /// <summary>
    /// Removes the project both from memory and from storage; an unknown id is not reported as an
    /// error.
    /// </summary>
    [HttpDelete("{id}")]
    public void Delete(string id)
    {
        var objectId = new ObjectId(id);
        ImmutableInterlocked.TryRemove(ref State.LoadedProjects, objectId, out _);
        ProjectRepository.TryDeleteProject(objectId);
    }

    /// <summary>
    /// Serializes the project before asking for a target path. A cancelled save dialog yields
    /// NoContent, and a chosen path yields Ok after the bytes are written.
    /// </summary>
    [HttpGet("{id}/export")]
    public async Task<IActionResult> Export(string id)
    {
        var objectId = new ObjectId(id);
        var loaded = TryGetProject(objectId);
        if (loaded is null) return NotFound();

        var bytes = ProjectExporter.ExportProject(loaded);

        return await DialogsController.WriteFile<Task<IActionResult>>("1SYSTEM project file|*.bf1project", "Save project file", loaded.Name!+".bf1project", () =>
        {
            return Task.FromResult<IActionResult>(NoContent());
        }, async filePath =>
        {
            await System.IO.File.WriteAllBytesAsync(filePath, bytes);

            return Ok();
        });
    }

    /// <summary>
    /// Reads a project file through an open dialog, where cancelling yields NoContent. The import
    /// gets a fresh id, so it never overwrites an existing project.
    /// </summary>
    [HttpPost("import")]
    public Task<ActionResult<ProjectDto>> Import()
    {
        return DialogsController.ReadFile("1SYSTEM project file|*.bf1project", "Select project file", () =>
        {
            return Task.FromResult<ActionResult<ProjectDto>>(NoContent());

        }, async filePath =>
        {
            var bytes = await System.IO.File.ReadAllBytesAsync(filePath);

            var newProject = ProjectExporter.DeserializeExportedProject(bytes);
            newProject.Id = ObjectId.NewObjectId();

            // Validation runs before the project is registered, so a file whose data packs cannot
            // be resolved leaves no trace in memory.
            var dto = ProjectDto.FromProject(newProject, LicenseCheck, EcuDataPackRepository, SensorDataPackRepository);
            if (!dto.IsSuccess)
            {
                var error = "The following error occured while trying to parse the import file: " + dto.ForceError();
                return BadRequest(error);
            }

            var newDto = dto.Force();

            ImmutableInterlocked.TryAdd(ref State.LoadedProjects, newProject.Id, newProject);

            // Replaying the DTO through Put rebuilds the content with the same checks as an
            // ordinary edit. The project is saved afterwards whatever Put returned.
            var result = Put(newProject.Id.ToString(), newDto);

            SaveProject(newProject.Id.ToString());

            return result;
        });
    }
}
