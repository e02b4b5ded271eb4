/*
 * Stores projects as LiteDB documents and models each project as a tree: vehicles with their ECUs,
 * and tyre sets with their sensors. Each level carries configuration layers. The links from a
 * layer to its parent and from a tyre set back to its project are rebuilt by Link after every load
 * and import. The Create methods set the same links when they build new nodes. Nothing reaches the
 * file until SaveProject writes the whole project.
 */
using System.Net.NetworkInformation;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack;
using jalnodor.Core.FirmwareDataPack.Sensor;
using LiteDB;
using SensorConfig = jalnodor.Core.Sensor.SensorConfig.SensorConfig;

namespace jalnodor.Core.Data;

public enum PositioningMode
{
    AutomaticPositioning,
    ManualPositioning
}

/// <summary>
/// The saved projects, in Projects.lite. Each load gives a fresh object: edits stay in it until it
/// is saved.
/// </summary>
public class ProjectRepository
{
    private readonly ILiteCollection<Project> Collection;

    public ProjectRepository() : this(LiteDatabases.Open("Projects.lite"))
    {
    }

    /// <summary>
    /// Lets a caller pass an open database instead of Projects.lite.
    /// </summary>
    internal ProjectRepository(LiteDatabase database) => Collection = database.GetCollection<Project>("Projects");

    /// <summary>
    /// Reads every project and links each one, giving a new list on each access.
    /// </summary>
    public IEnumerable<Project> Projects => Collection.FindAll().Select(Link).ToList();

    /// <summary>
    /// Null when no stored project has this id.
    /// </summary>
    public Project? LoadProject(ObjectId id) => Collection.FindById(id) is { } project ? Link(project) : null;

    /// <summary>
    /// Upsert inserts a new project or replaces the stored one whole, with all its vehicles and
    /// tyre sets.
    /// </summary>
    public void SaveProject(Project project) => Collection.Upsert(project);

    /// <summary>
    /// False when no project had this id.
    /// </summary>
    public bool TryDeleteProject(ObjectId id) => Collection.Delete(id);

    /// <summary>
    /// A new project with empty layers and no vehicles or tyre sets; not saved.
    /// </summary>
    public Project CreateNewProject(string name, PositioningMode positioningMode) =>
        new() { Id = ObjectId.NewObjectId(), Name = name, PositioningMode = positioningMode };

    /// <summary>
    /// Sets the back link that ToSensorConfig needs. The new tyre set's layers start empty.
    /// </summary>
    public static TyreSet CreateNewTyreSet(Project project)
    {
        var tyreSet = new TyreSet { Project = project };
        project.TyreSets.Add(tyreSet);
        return tyreSet;
    }

    /// <summary>
    /// The vehicle's layer gets the project's ECU layer as parent, so a compiled ECU config falls
    /// back to the project's values.
    /// </summary>
    public static Vehicle CreateNewVehicle(Project project)
    {
        var vehicle = new Vehicle();
        vehicle.ConfigurationLayer.Parent = project.EcuConfigurationLayer;
        project.Vehicles.Add(vehicle);
        return vehicle;
    }

    /// <summary>
    /// Does not check for an ECU already at this location, so a second one is added.
    /// </summary>
    public static Ecu CreateNewEcu(Vehicle vehicle, Location location, bool disabled)
    {
        var ecu = new Ecu { Location = location, Disabled = disabled };
        ecu.ConfigurationLayer.Parent = vehicle.ConfigurationLayer;
        vehicle.Ecus.Add(ecu);
        return ecu;
    }

    /// <summary>
    /// A duplicate address is not checked. Sensor layers get no parent here, because ToSensorConfig
    /// combines them through the tyre set.
    /// </summary>
    public static Sensor CreateNewSensor(TyreSet tyreSet, PhysicalAddress address, SensorType sensorType)
    {
        var sensor = new Sensor { Address = address, SensorType = sensorType };
        tyreSet.Sensors.Add(sensor);
        return sensor;
    }

    /// <summary>
    /// The version as the data packs are looked up by.
    /// </summary>
    public static string MakeVersionString(Version version) => version.MakeVersionString();

    /// <summary>
    /// Sets the links to the parent levels, which are not stored.
    /// </summary>
    internal static Project Link(Project project)
    {
        // Only ECU layers form a parent chain. Sensor layers are reached through the tyre set's
        // back link instead.
        foreach (var vehicle in project.Vehicles)
        {
            vehicle.ConfigurationLayer.Parent = project.EcuConfigurationLayer;
            foreach (var ecu in vehicle.Ecus)
            {
                ecu.ConfigurationLayer.Parent = vehicle.ConfigurationLayer;
            }
        }
        foreach (var tyreSet in project.TyreSets)
        {
            tyreSet.Project = project;
        }
        return project;
    }

    public class Project
    {
        public ObjectId Id { get; set; } = ObjectId.Empty;
        public string? Name { get; set; }
        public PositioningMode PositioningMode { get; set; }
        public string? EcuFirmwareVersion { get; set; }
        public string? EcuVariant { get; set; }
        public string? TpmsFirmwareVersion { get; set; }
        public string? TpmsVariant { get; set; }
        public string? IrFirmwareVersion { get; set; }
        public string? IrVariant { get; set; }
        /// <summary>
        /// Top of the ECU chain: every vehicle layer points to it.
        /// </summary>
        public ConfigurationLayer EcuConfigurationLayer { get; set; } = new();
        /// <summary>
        /// The project's sensor values, as a common layer for all sensors and then one layer for
        /// each sensor type.
        /// </summary>
        public ConfigurationLayer CommonSensorConfigurationLayer { get; set; } = new();
        public ConfigurationLayer TPMSSpecificConfigurationLayer { get; set; } = new();
        public ConfigurationLayer IRSpecificConfigurationLayer { get; set; } = new();
        public List<Vehicle> Vehicles { get; set; } = [];
        public List<TyreSet> TyreSets { get; set; } = [];

        /// <summary>
        /// The name, mode, versions and variants under a new id; layers, vehicles and tyre sets
        /// start empty.
        /// </summary>
        public Project ShallowCloneAndAssignNewId() => new()
        {
            Id = ObjectId.NewObjectId(),
            Name = Name,
            PositioningMode = PositioningMode,
            EcuFirmwareVersion = EcuFirmwareVersion,
            EcuVariant = EcuVariant,
            TpmsFirmwareVersion = TpmsFirmwareVersion,
            TpmsVariant = TpmsVariant,
            IrFirmwareVersion = IrFirmwareVersion,
            IrVariant = IrVariant
        };
    }

    public class TyreSet
    {
        public string Name { get; set; } = "";
        public ConfigurationLayer CommonSensorConfigurationLayer { get; set; } = new();
        public ConfigurationLayer TPMSSpecificConfigurationLayer { get; set; } = new();
        public ConfigurationLayer IRSpecificConfigurationLayer { get; set; } = new();
        public List<Sensor> Sensors { get; set; } = [];

        /// <summary>
        /// Set by CreateNewTyreSet and by Link. It stays null on a tyre set built any other way.
        /// </summary>
        internal Project? Project { get; set; }
    }

    public class Sensor
    {
        public PhysicalAddress Address { get; set; } = PhysicalAddress.None;
        public SensorType SensorType { get; set; }
        public ConfigurationLayer CommonSensorConfigurationLayer { get; set; } = new();
        public ConfigurationLayer SensorSpecificConfigurationLayer { get; set; } = new();

        /// <summary>
        /// The values for this sensor, from the project's layers over the tyre set's to its own: the
        /// common layer, then the one of its type, at each level; a value set lower down wins.
        /// </summary>
        public SensorConfig? ToSensorConfig(TyreSet tyreSet)
        {
            // Needs a linked tyre set: without a Project, the next step throws a
            // NullReferenceException.
            var project = tyreSet.Project!;
            // Every type other than IR takes the TPMS layers. For example, a TPMS sensor with the
            // project's common layer at 1, the tyre set's TPMS layer at 2 and its own specific
            // layer at 3 ends with 3.
            var layers = SensorType == SensorType.IR
                ? new[] { project.CommonSensorConfigurationLayer, project.IRSpecificConfigurationLayer, tyreSet.CommonSensorConfigurationLayer, tyreSet.IRSpecificConfigurationLayer }
                : [project.CommonSensorConfigurationLayer, project.TPMSSpecificConfigurationLayer, tyreSet.CommonSensorConfigurationLayer, tyreSet.TPMSSpecificConfigurationLayer];
            // The sensor's own two layers come last, so they win. A value of an ECU-only kind
            // makes ToSensorCharacteristicValue throw.
            return new SensorConfig(ConfigurationLayer.Merge([.. layers, CommonSensorConfigurationLayer, SensorSpecificConfigurationLayer])
                .Select(x => x.Value.ToSensorCharacteristicValue(new(x.Key)))
                .ToList());
        }
    }

    public class Vehicle
    {
        public string? Name { get; set; }
        public ConfigurationLayer ConfigurationLayer { get; set; } = new();
        public List<Ecu> Ecus { get; set; } = [];
    }

    public class Ecu
    {
        /// <summary>
        /// FL when no location is given.
        /// </summary>
        public Location Location { get; set; } = Location.FL;
        public ConfigurationLayer ConfigurationLayer { get; set; } = new();
        public bool Disabled { get; set; }
    }
}
