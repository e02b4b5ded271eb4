namespace jalnodor.AdvertisementApi.Data;

/// <summary>
/// An interface to the repository storing tags associated with sensors.
/// </summary>
public interface ITagRepository
{
    /// <summary>
    /// Gets all sensors that have tags.
    /// </summary>
    IEnumerable<ulong> GetSensors();

    /// <summary>
    /// Sets a tag.
    /// </summary>
    /// <param name="sensorId">Sensor id</param>
    /// <param name="key">Tag key</param>
    /// <param name="value">Tag value</param>
    TagInfo SetTag(ulong sensorId, string key, TagValue value);

    /// <summary>
    /// Gets all tags for a sensor.
    /// </summary>
    /// <param name="sensorId">Sensor id</param>
    IEnumerable<TagInfo> GetTagsForSensor(ulong sensorId);

    /// <summary>
    /// Gets a tag.
    /// </summary>
    /// <param name="sensorId">Sensor id</param>
    /// <param name="key">Tag key</param>
    /// <returns>The tag value, or null if not found.</returns>
    TagValue? GetTag(ulong sensorId, string key);

    /// <summary>
    /// Deletes a tag.
    /// </summary>
    /// <param name="sensorId">Sensor id</param>
    /// <param name="key">Tag key</param>
    /// <returns>True if the tag was deleted, false if it did not exist.</returns>
    bool DeleteTag(ulong sensorId, string key);

    /// <summary>
    /// Deletes all tags for a sensor.
    /// </summary>
    /// <param name="sensorId">Sensor id</param>
    void DeleteAllTagsOfSensor(ulong sensorId);

    /// <summary>
    /// Deletes all tags.
    /// </summary>
    void DeleteAllTags();

    /// <summary>
    /// Returns null when no change was ever recorded for the sensor. Every set or delete that
    /// alters its tags moves this to the current UTC time.
    /// </summary>
    DateTimeOffset? GetLastModifiedTime(ulong sensorId);
    /// <summary>
    /// Emits a sensor id after each committed change to that sensor's tags. A call that changes
    /// nothing, such as deleting a missing key, emits nothing.
    /// </summary>
    IObservable<ulong> TagChanges { get; }
}

/// <summary>
/// The type of a tag.
/// </summary>
public enum TagType
{
    /// <summary>
    /// Binary data.
    /// </summary>
    Binary,
    /// <summary>
    /// UTF-8 encoded text.
    /// </summary>
    UTF8
}
