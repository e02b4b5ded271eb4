/*
 * Opens an encrypted LiteDB file in direct connection mode and exposes, over that one database, a
 * sensor collection, a string-keyed file storage for tag contents and a claims repository. The
 * constructor is private, so callers go through GetDatabase, which sets up the Sensor mapping
 * first.
 */
using jalnodor.Core.Data;
using LiteDB;

namespace jalnodor.AdvertisementApi.Data
{
    public class ApiDatabase : LiteDatabase
    {
        private const string Password = "<database-password>";
        private const string TagStorageName = "TagStorage";
        private const string SensorsCollectionName = "Sensors";

        public static ApiDatabase GetDatabase(string location)
        {
            var connectionString = $"Filename={location};Connection=direct;Password={Password}";
            var mapper = BsonMapper.Global;
            // The mapping is set on the process-wide global mapper, so it affects every LiteDB use
            // in the process; with autoId off, callers must assign each Sensor id themselves.
            mapper.Entity<Sensor>().Id(x => x.Id, autoId: false);
            return new ApiDatabase(connectionString);
        }

        public readonly ILiteCollection<Sensor> SensorsCollection;
        public readonly ILiteStorage<string> TagStorage;
        public readonly IApplicationClaimsRepository ClaimsRepository;

        private ApiDatabase(string connectionString) : base(connectionString)
        {
            SensorsCollection = GetCollection<Sensor>(SensorsCollectionName);
            // File metadata lives in the TagStorage collection and the file contents are split
            // into chunks kept in the "_chunks" collection.
            TagStorage = GetStorage<string>(TagStorageName, "_chunks");
            ClaimsRepository = new ApplicationClaimsRepositoryLite(this);
        }
    }

    public class Sensor
    {
        public ulong Id { get; set; }
        public DateTimeOffset LastModifiedTime { get; set; }
    }
}
