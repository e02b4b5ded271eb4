/*
 * Stores sensor tags in LiteDB file storage, one file per tag under the id "sensorId/key", with a
 * metadata document recording whether the bytes are binary or UTF-8 text. Every write runs inside
 * WithTransaction, stamps the affected sensor records with a new UTC modified time and copies that
 * time into an in-memory cache. Only after the transaction returns does it push the sensor id to
 * TagChanges subscribers. Reads go straight to storage, except GetLastModifiedTime, which fills
 * the cache from the sensors collection on first request.
 */
using System.Collections.Immutable;
using System.Reactive.Subjects;
using System.Text;
using LiteDB;
using Serilog;

namespace jalnodor.AdvertisementApi.Data;

public class TagRepositoryLite : ITagRepository
{
    public TagRepositoryLite(ApiDatabase apiDatabase)
    {
        Database = apiDatabase;
        TagStorage = apiDatabase.TagStorage;
        SensorsCollection = apiDatabase.SensorsCollection;
    }

    public IEnumerable<ulong> GetSensors()
    {
        // ToList materializes the ids, so the caller gets a snapshot rather than a lazy query over
        // the collection.
        return SensorsCollection.FindAll().Select(x => x.Id).ToList();
    }

    LiteDatabase Database { get; }
    ILiteCollection<Sensor> SensorsCollection { get; }
    /// <summary>
    /// Entries may hold null: GetLastModifiedTime caches null for a sensor with no record, and that
    /// null stays until a write for the sensor replaces it.
    /// </summary>
    private ImmutableDictionary<ulong, DateTimeOffset?> LastModifiedTimeCache = ImmutableDictionary<ulong, DateTimeOffset?>.Empty;
    ILiteStorage<string> TagStorage { get; }
    /// <summary>
    /// Subscribers receive a sensor id once per change notification; ids repeat when a sensor
    /// changes repeatedly.
    /// </summary>
    private readonly Subject<ulong> TagChangesSubject = new();

    /// <summary>
    /// LiteDB's BeginTrans returns false when a transaction is already open, so a nested call joins
    /// the outer transaction and leaves commit or rollback to it.
    /// </summary>
    private T WithTransaction<T>(Func<T> action)
    {
        var transacted = Database.BeginTrans();
        try
        {
            var result = action();
            if (transacted)
            {
                Database.Commit();
                Database.Checkpoint(); // Force the database to write immediately.
            }

            return result;
        }
        catch
        {
            if (transacted)
            {
                Database.Rollback();
            }

            // A bare throw rethrows the original exception with its stack intact after the
            // rollback.
            throw;
        }
    }

    /// <summary>
    /// Run the action within a transaction if not already within one.
    /// </summary>
    private void WithTransaction(Action action)
    {
        WithTransaction(() =>
        {
            action();
            // Returning a dummy null lets the action overload reuse the generic transaction logic.
            return (object?)null;
        });
    }

    public TagInfo SetTag(ulong sensorId, string key, TagValue value)
    {
        var result = WithTransaction(() =>
        {
            // Update sensor's LastModifiedTime
            var sensor = new Sensor
            {
                Id = sensorId,
                LastModifiedTime = DateTimeOffset.UtcNow
            };
            // Upsert writes a record holding only the id and time, so the first tag for a sensor
            // creates its record.
            SensorsCollection.Upsert(sensor);
            // The cache is updated here so GetLastModifiedTime can answer without reading the
            // database.
            ImmutableInterlocked.AddOrUpdate(ref LastModifiedTimeCache, sensorId, sensor.LastModifiedTime, (_, _) => sensor.LastModifiedTime);

            (byte[] data, var metadata) = value.Visit(
                bytesTag => (bytesTag.Value, new TagMetadata(TagType.Binary)),
                stringTag => (Encoding.UTF8.GetBytes(stringTag.value), new TagMetadata(TagType.UTF8))
            );

            var bsonMetadata = (BsonDocument)LiteDB.BsonMapper.Global.Serialize(metadata);

            LiteFileInfo<string> fileInfo;
            try
            {
                // For sensor 42 and key "color" the file id is "42/color", while the filename is
                // just the key, which GetTagsForSensor reports back.
                fileInfo = TagStorage.Upload($"{sensorId}/{key}", key, new MemoryStream(data), bsonMetadata);
            }
            catch (Exception ex)
            {
                // If the upload fails, the file with that id is deleted and the upload is tried
                // once more; a second failure propagates and rolls the transaction back.
                Log.Error(ex, "Error uploading tag. Retrying...");
                TagStorage.Delete($"{sensorId}/{key}");
                fileInfo = TagStorage.Upload($"{sensorId}/{key}", key, new MemoryStream(data), bsonMetadata);
            }

            // Length is the stored byte count, so for text it can exceed the character count.
            return new TagInfo(sensorId, key, metadata.TagType, fileInfo.Length);
        });

        // Notify subscribers of the change
        TagChangesSubject.OnNext(sensorId);

        return result;
    }

    public IEnumerable<TagInfo> GetTagsForSensor(ulong sensorId)
    {
        // The trailing slash keeps sensor 4 from matching the "42/..." tags of sensor 42.
        var prefix = $"{sensorId}/";
        return TagStorage.Find(Query.StartsWith("_id", prefix)).Select(x =>
        {
            var metadata = LiteDB.BsonMapper.Global.Deserialize<TagMetadata>(x.Metadata);
            return new TagInfo(sensorId, x.Filename, metadata.TagType, x.Length);
        }).ToList();
    }

    public TagValue? GetTag(ulong sensorId, string key)
    {
        var fileInfo = TagStorage.FindById($"{sensorId}/{key}");
        if (fileInfo is null)
            return null;

        using var stream = new MemoryStream();

        var storedFileInfo = TagStorage.Download(fileInfo.Id, stream);
        var data = stream.ToArray();

        var metadata = LiteDB.BsonMapper.Global.Deserialize<TagMetadata>(storedFileInfo.Metadata);

        // Decoding follows the stored type, and any other value throws.
        return metadata.TagType switch
        {
            TagType.Binary => new BytesTag(data),
            TagType.UTF8 => new StringTag(Encoding.UTF8.GetString(data)),
            _ => throw new NotImplementedException(),
        };
    }

    public void DeleteAllTags()
    {
        WithTransaction(() =>
        {
            // Delete all tags
            var fileInfos = TagStorage.FindAll().ToList();
            foreach (var fileInfo in fileInfos)
            {
                TagStorage.Delete(fileInfo.Id);
            }

            // Update sensor's LastModifiedTime
            var now = DateTimeOffset.UtcNow;
            // Every sensor record gets the same timestamp, including sensors that had no tags.
            var sensors = SensorsCollection.FindAll().ToList();
            foreach (var sensor in sensors)
            {
                sensor.LastModifiedTime = now;
                SensorsCollection.Upsert(sensor);
                ImmutableInterlocked.AddOrUpdate(ref LastModifiedTimeCache, sensor.Id, sensor.LastModifiedTime, (_, _) => sensor.LastModifiedTime);
            }
        });

        // Notify subscribers for each affected sensor
        foreach (var sensor in SensorsCollection.FindAll())
        {
            // The collection is read again after the commit, so every sensor record is announced,
            // tagged or not.
            TagChangesSubject.OnNext(sensor.Id);
        }
    }

    public void DeleteAllTagsOfSensor(ulong sensorId)
    {
        var deleted = WithTransaction(() =>
        {
            var prefix = $"{sensorId}/";
            var fileInfos = TagStorage.Find(Query.StartsWith("_id", prefix)).ToList();
            // A sensor without tags is left as it is, as DeleteTag leaves a missing key.
            if (fileInfos.Count == 0)
            {
                // Returning false skips both the timestamp update and the notification.
                return false;
            }
            foreach (var fileInfo in fileInfos)
            {
                TagStorage.Delete(fileInfo.Id);
            }

            // Update sensor's LastModifiedTime
            var sensor = new Sensor
            {
                Id = sensorId,
                LastModifiedTime = DateTimeOffset.UtcNow
            };
            SensorsCollection.Upsert(sensor);
            ImmutableInterlocked.AddOrUpdate(ref LastModifiedTimeCache, sensorId, sensor.LastModifiedTime, (_, _) => sensor.LastModifiedTime);
            return true;
        });

        // Notify subscribers of the change
        if (deleted)
        {
            TagChangesSubject.OnNext(sensorId);
        }
    }

    public bool DeleteTag(ulong sensorId, string key)
    {
        var result = WithTransaction(() =>
        {
            // Delete returns false for a missing key, so no timestamp is written and no
            // notification is sent.
            var deleted = TagStorage.Delete($"{sensorId}/{key}");
            if (deleted)
            {
                // Update sensor's LastModifiedTime
                var sensor = new Sensor
                {
                    Id = sensorId,
                    LastModifiedTime = DateTimeOffset.UtcNow
                };
                SensorsCollection.Upsert(sensor);
                ImmutableInterlocked.AddOrUpdate(ref LastModifiedTimeCache, sensorId, sensor.LastModifiedTime, (_, _) => sensor.LastModifiedTime);
            }

            return deleted;
        });

        // Notify subscribers of the change if a tag was deleted
        if (result)
        {
            TagChangesSubject.OnNext(sensorId);
        }

        return result;
    }

    public DateTimeOffset? GetLastModifiedTime(ulong sensorId)
    {
        // The first request for a sensor reads the database, and later requests return the cached
        // value, including a cached null.
        return ImmutableInterlocked.GetOrAdd(ref LastModifiedTimeCache, sensorId, _ =>
        {
            var sensor = SensorsCollection.FindById(sensorId);
            return sensor?.LastModifiedTime;
        });
    }
    public IObservable<ulong> TagChanges => TagChangesSubject;

    /// <summary>
    /// Serialized through the global BsonMapper into each file's metadata; the parameterless
    /// constructor serves deserialization.
    /// </summary>
    public class TagMetadata
    {
        /// <summary>
        /// Gets or sets the type of the tag.
        /// </summary>
        public TagType TagType { get; set; }
        public TagMetadata() { }
        public TagMetadata(TagType tagType)
        {
            this.TagType = tagType;
        }
    }
}
