using LiteDB;

namespace jalnodor.Core.Sensor.SensorFirmwareUpdate;

public enum UpdateStatus
{
    Starting,
    Reading,
    Writing,
    Validating,
    Completed,
    Error
}

/// <summary>
/// A stage of a sensor's firmware update; the percentage is the upload's, while writing. The bulk
/// update id is the queue task's, null for a single update.
/// </summary>
public record ProgressInfo(ObjectId? BulkUpdateId, UpdateStatus Status, string? Message, uint Percentage = 0);
