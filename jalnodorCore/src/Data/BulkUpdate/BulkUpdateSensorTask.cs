using System.Net.NetworkInformation;
using jalnodor.Core.FirmwareDataPack.Sensor;
using LiteDB;

namespace jalnodor.Core.Data.BulkUpdate;

/// <summary>
/// One sensor's firmware update in the bulk queue: pending until it runs, then done or failed;
/// suspended when neither. The overrides are written to the sensor after the update, over the
/// configuration it had.
/// </summary>
public class BulkUpdateSensorTask
{
    public ObjectId Id { get; set; } = ObjectId.Empty;
    public PhysicalAddress SensorAddress { get; set; } = PhysicalAddress.None;
    public SensorType SensorType { get; set; }
    public string? TargetVersion { get; set; }
    public Dictionary<string, ConfigurationValue> CharacteristicOverrides { get; set; } = new();
    public bool Pending { get; set; } = true;
    public bool Done { get; set; }
    public bool Failed { get; set; }
    public string? FailureMessage { get; set; }

    /// <summary>
    /// The place in the queue: lower runs first.
    /// </summary>
    public int Order { get; set; }
}
