/*
 * Checks that projects saved to an in-memory LiteDB database load back with their configuration
 * layers, and how those layers combine. MakeProject fills project-wide, sensor-type, tyre set and
 * sensor layers for sensors, and project, vehicle and ECU layers for ECUs. Some names are set on
 * several levels, so the winning value shows which layer ranks higher. The tests compare the
 * combined sensor and ECU configurations after a save and load, after edits and cloning, and after
 * a round trip through the export format.
 */
using System.Net.NetworkInformation;
using jalnodor.Core.Data;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Sensor;
using LiteDB;
using static jalnodor.Core.Data.ProjectRepository;
using EcuValue = jalnodor.Core.FirmwareDataPack.Ecu.CharacteristicValue;
using SensorValue = jalnodor.Core.FirmwareDataPack.Sensor.CharacteristicValue;

namespace jalnodor.Core.Tests.Data;

public class ProjectRepositoryTests
{
    private static readonly PhysicalAddress Mac = PhysicalAddress.Parse("0A-1B-2C-3D-4E-5F");

    private static SensorValue Number(string name, double value) => new SensorValue.Number(new(name), value);

    /// <summary>
    /// A project whose layers each set VEHICLE_ID (sensors) or config.mode (ECUs), and one more value.
    /// </summary>
    private static Project MakeProject(ProjectRepository repository, SensorType sensorType)
    {
        var project = repository.CreateNewProject("P", PositioningMode.ManualPositioning);
        // The third version part is dropped: 4.0.3 is stored and read back as 4.0.
        project.TpmsFirmwareVersion = MakeVersionString(new Version(4, 0, 3));
        project.EcuConfigurationLayer.SetValuesFromEcuConfig([new EcuValue.Enum(new("config.mode"), "Off"), new EcuValue.Number(new("config.a"), 1)]);
        project.CommonSensorConfigurationLayer.SetValuesFromSensorConfig([Number("VEHICLE_ID", 1), Number("TYRE_TYPE", 1)]);
        // VEHICLE_ID is 1 project-wide, 2 for TPMS and 3 for IR, so the value a sensor ends with
        // shows that its type's layer overrides the common one.
        project.TPMSSpecificConfigurationLayer.SetValuesFromSensorConfig([Number("VEHICLE_ID", 2), Number("TPMS_ONLY", 1)]);
        project.IRSpecificConfigurationLayer.SetValuesFromSensorConfig([Number("VEHICLE_ID", 3), Number("IR_ONLY", 1)]);
        var vehicle = CreateNewVehicle(project);
        vehicle.ConfigurationLayer.SetValuesFromEcuConfig([new EcuValue.Enum(new("config.mode"), "On"), new EcuValue.NumberArray(new("config.b"), [1, 2])]);
        // config.mode is Off on the project, On on the vehicle and an array on the ECU, so the
        // compiled ECU config shows which level wins.
        CreateNewEcu(vehicle, Location.FR, false).ConfigurationLayer.SetValuesFromEcuConfig([new EcuValue.EnumArray(new("config.mode"), ["On", "Off"])]);
        var tyreSet = CreateNewTyreSet(project);
        tyreSet.Name = "Set #001";
        tyreSet.CommonSensorConfigurationLayer.SetValuesFromSensorConfig([Number("TYRE_SET", 0)]);
        tyreSet.TPMSSpecificConfigurationLayer.SetValuesFromSensorConfig([Number("TYRE_SET", 1)]);
        tyreSet.IRSpecificConfigurationLayer.SetValuesFromSensorConfig([Number("TYRE_SET", 2)]);
        var sensor = CreateNewSensor(tyreSet, Mac, sensorType);
        sensor.CommonSensorConfigurationLayer.SetValuesFromSensorConfig([new SensorValue.Enum(new("WHEEL_POSITION"), "FL")]);
        sensor.SensorSpecificConfigurationLayer.SetValuesFromSensorConfig([new SensorValue.PointMap(new("MAP"), SensorValue.PointMap.PointMapInputType.Seconds, [0, 0, 0, 9])]);
        return project;
    }

    [Theory]
    [InlineData(SensorType.TPMS, 2, 1, "TPMS_ONLY")]
    [InlineData(SensorType.IR, 3, 2, "IR_ONLY")]
    public void SavedProject_LoadsWithItsLayers_TheSensorsOverTheirTypesLayers_TheEcusOverTheVehicleAndProject(SensorType type, double vehicleId,
        double tyreSet, string typeOnly)
    {
        // A LiteDB database over a MemoryStream keeps the test off disk. LiteDatabases.Mapper is
        // passed so the project documents are mapped with it.
        var repository = new ProjectRepository(new LiteDatabase(new MemoryStream(), LiteDatabases.Mapper));
        repository.SaveProject(MakeProject(repository, type));

        var project = Assert.Single(repository.Projects);
        Assert.Equal(("P", PositioningMode.ManualPositioning, "4.0"), (project.Name, project.PositioningMode, project.TpmsFirmwareVersion));
        var set = Assert.Single(project.TyreSets);
        // For TPMS, VEHICLE_ID 2 and TYRE_SET 1 come from the TPMS layers over the common 1 and 0;
        // for IR they are 3 and 2. Values are expected in this order: project layers first, then
        // the tyre set's, then the sensor's.
        Assert.Equal([
            Number("VEHICLE_ID", vehicleId), Number("TYRE_TYPE", 1), Number(typeOnly, 1), Number("TYRE_SET", tyreSet),
            new SensorValue.Enum(new("WHEEL_POSITION"), "FL"), new SensorValue.PointMap(new("MAP"), SensorValue.PointMap.PointMapInputType.Seconds, [0, 0, 0, 9])
        ], Assert.Single(set.Sensors).ToSensorConfig(set)!.Characteristics);
        var ecu = Assert.Single(Assert.Single(project.Vehicles).Ecus);
        Assert.Equal((Location.FR, false), (ecu.Location, ecu.Disabled));
        // The private config holds only the ECU's own value. The compiled one adds config.a from
        // the project and config.b from the vehicle, with the ECU's config.mode replacing the
        // outer two. It is sorted by name because only its contents are checked.
        Assert.Equal([new EcuValue.EnumArray(new("config.mode"), ["On", "Off"])], ecu.ConfigurationLayer.ToEcuConfigPrivate(),
            EcuValueComparer.Instance);
        Assert.Equal([new EcuValue.Number(new("config.a"), 1), new EcuValue.NumberArray(new("config.b"), [1, 2]),
            new EcuValue.EnumArray(new("config.mode"), ["On", "Off"])], ecu.ConfigurationLayer.ToEcuConfigCompiled().OrderBy(v => v.Name), EcuValueComparer.Instance);
    }

    [Fact]
    public void EditsStayInTheLoadedObjectUntilSaved_ACloneStartsEmpty_AndDeleteRemovesTheProject()
    {
        var repository = new ProjectRepository(new LiteDatabase(new MemoryStream(), LiteDatabases.Mapper));
        var saved = MakeProject(repository, SensorType.TPMS);
        repository.SaveProject(saved);

        var loaded = repository.LoadProject(saved.Id)!;
        loaded.Name = "edited";
        // Editing the loaded copy and adding a vehicle to it leave the stored project unchanged
        // until SaveProject is called, as the reload shows.
        loaded.TyreSets[0].CommonSensorConfigurationLayer.Values["TYRE_SET"] = new ConfigurationValue { Number = 7 };
        CreateNewVehicle(loaded);
        var reloaded = repository.LoadProject(saved.Id)!;
        Assert.Equal(("P", 1), (reloaded.Name, reloaded.Vehicles.Count));
        Assert.Equal(new ConfigurationValue { Number = 0 }, reloaded.TyreSets[0].CommonSensorConfigurationLayer.Values["TYRE_SET"]);

        // The clone gets a new id and keeps the name and firmware version, but none of the tyre
        // sets or layer values, so saving it adds a second project.
        var clone = reloaded.ShallowCloneAndAssignNewId();
        Assert.NotEqual(saved.Id, clone.Id);
        Assert.Equal(("P", "4.0"), (clone.Name, clone.TpmsFirmwareVersion));
        Assert.Empty(clone.TyreSets);
        Assert.Empty(clone.CommonSensorConfigurationLayer.Values);
        repository.SaveProject(clone);
        Assert.Equal(2, repository.Projects.Count());

        Assert.True(repository.TryDeleteProject(saved.Id));
        // A second delete of the same id returns false.
        Assert.False(repository.TryDeleteProject(saved.Id));
        Assert.Null(repository.LoadProject(saved.Id));
        Assert.Equal(clone.Id, Assert.Single(repository.Projects).Id);
    }

    [Fact]
    public void AProjectFile_ReadsBackAsTheSameProject()
    {
        var repository = new ProjectRepository(new LiteDatabase(new MemoryStream(), LiteDatabases.Mapper));
        var project = MakeProject(repository, SensorType.IR);

        // The id and the combined sensor and ECU configurations survive the export round trip.
        var read = ProjectExporter.DeserializeExportedProject(ProjectExporter.ExportProject(project));

        Assert.Equal(project.Id, read.Id);
        Assert.Equal(project.TyreSets[0].Sensors[0].ToSensorConfig(project.TyreSets[0])!.Characteristics,
            read.TyreSets[0].Sensors[0].ToSensorConfig(read.TyreSets[0])!.Characteristics);
        Assert.Equal(project.Vehicles[0].Ecus[0].ConfigurationLayer.ToEcuConfigCompiled(), read.Vehicles[0].Ecus[0].ConfigurationLayer.ToEcuConfigCompiled(),
            EcuValueComparer.Instance);
    }

    /// <summary>
    /// ECU array values compare by their items.
    /// </summary>
    private sealed class EcuValueComparer : IEqualityComparer<EcuValue>
    {
        public static readonly EcuValueComparer Instance = new();

        /// <summary>
        /// Both values are converted to ConfigurationValue and those results compared, together
        /// with the names.
        /// </summary>
        public bool Equals(EcuValue? x, EcuValue? y) =>
            ConfigurationValue.FromEcuCharacteristicValue(x!).Equals(ConfigurationValue.FromEcuCharacteristicValue(y!)) && x!.Name == y!.Name;

        /// <summary>
        /// Hashing by name alone keeps equal values in the same bucket, since Equals requires equal
        /// names.
        /// </summary>
        public int GetHashCode(EcuValue obj) => obj.Name.GetHashCode();
    }
}
