/*
 * Exercises the LiteDB data pack repository against real database files in a fresh temporary
 * folder. Open creates or reopens a named file and records it, and Dispose closes every recorded
 * database before deleting the folder. Sensor packs are added from the shipped GATT files with a
 * patched minor version and given GBL bytes. They are then read back through the repository
 * interface by type and version, or counted in the DataPackFiles storage.
 */
using System.Security.Cryptography;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Sensor;
using LiteDB;
using static jalnodor.Core.FirmwareDataPack.Tests.Json;

namespace jalnodor.Core.FirmwareDataPack.Tests;

/// <summary>
/// The repository on LiteDB files in a temporary folder.
/// </summary>
public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder because xUnit creates a new instance of the class per test.
    /// </summary>
    private readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    private readonly List<LiteDatabase> Databases = [];

    public void Dispose()
    {
        // Databases are closed first so their files are no longer held open when the folder is
        // deleted.
        Databases.ForEach(d => d.Dispose());
        Directory.Delete(Folder, true);
    }

    private (LiteDatabase, DataPackRepositoryLite) Open(string name)
    {
        var database = new LiteDatabase(Path.Combine(Folder, name));
        Databases.Add(database);
        return (database, new DataPackRepositoryLite(database));
    }

    /// <summary>
    /// Only the minor version is patched, so minor '0' gives pack version 1.0 and '10' gives 1.10,
    /// with the major version 1 coming from the shipped file.
    /// </summary>
    private static string Gatt(string file, string minorVersion) => Merge(Resource(file), $"{{minor_version:'{minorVersion}'}}").ToString();

    private static IDataPackRepositoryLite Add(IDataPackRepositoryLite repository, string file, string minorVersion, params byte[] gbl)
    {
        Assert.True(repository.AddSensorDataPack(Gatt(file, minorVersion), gbl).IsSuccess);
        return repository;
    }

    private static byte[] Gbl(IDataPackRepositoryLite repository, SensorType type, string version) =>
        repository.TryGetSensorDataPackByVersion(type, new Version(version))!.GblFileRetriever();

    private static int FileCount(LiteDatabase database) => database.GetStorage<ObjectId>("DataPackFiles").FindAll().Count();

    [Fact]
    public void AddedPacksAreKeptAndFound()
    {
        var (database, repository) = Open("packs.db");
        Add(repository, "tpms.json", "0", 1, 2, 3);
        Add(repository, "ir.json", "0", 4);
        Assert.True(((IDataPackRepositoryLite)repository).AddEcuDataPack(Resource("ecu.json"), [5], [6], [7], [8], [9]).IsSuccess);
        // Closing the database and opening the same file again shows the packs were written to the
        // file rather than kept in memory.
        database.Dispose();

        IDataPackRepositoryLite reopened = Open("packs.db").Item2;

        Assert.Equal([(SensorType.TPMS, "1.0"), (SensorType.IR, "1.0")],
            reopened.GetSensorDataPackInfos().Select(i => (i.SensorType, i.Version.MakeVersionString())));
        Assert.Equal(new VariantInfo("Standard", 1, 1, 1), reopened.GetEcuDataPackInfos().Single().VariantInfos.Single());
        // The lookup with 1.0.7 still finds the 1.0 pack, while IR 2.0 is absent and gives null.
        Assert.Equal([1, 2, 3], Gbl(reopened, SensorType.TPMS, "1.0.7"));
        Assert.Null(reopened.TryGetSensorDataPackByVersion(SensorType.IR, new Version(2, 0)));
        // The ECU pack's A2L retriever returns the fourth byte array passed to AddEcuDataPack.
        Assert.Equal([8], reopened.TryGetEcuDataPackByVersion(new Version(1, 0))!.A2LRetrieverRL());
    }

    [Fact]
    public void AddingAVersionAgainReplacesItAndItsFile()
    {
        var (database, repository) = Open("packs.db");
        Add(Add(repository, "tpms.json", "0", 1), "tpms.json", "0", 2);

        Assert.Single(((IDataPackRepositoryLite)repository).GetSensorDataPackInfos());
        Assert.Equal([2], Gbl(repository, SensorType.TPMS, "1.0"));
        // One stored file after two adds shows the first pack's GBL file was removed along with
        // the replaced pack.
        Assert.Equal(1, FileCount(database));
    }

    [Fact]
    public void LatestPackHasTheHighestVersionNumber()
    {
        // Versions compare numerically: 1.10 is later than 1.9 even though '9' sorts after '10' as
        // text. The higher version is added first, so the latest is not simply the last added.
        var repository = Add(Add(Open("packs.db").Item2, "tpms.json", "10"), "tpms.json", "9");

        Assert.Equal(new Version(1, 10), repository.GetLatestTpmsDataPackInfo().Version);
        Assert.Equal(new Version(1, 10), repository.GetLatestTpmsDataPack().Version);
    }

    [Fact]
    public void DataPackFileIsDecryptedAndImportedAsCustom()
    {
        var (source, sourceRepository) = Open("source.db");
        Add(sourceRepository, "ir.json", "0", 7, 7);
        // The source database is closed before its file is read, so the whole database is on disk.
        source.Dispose();
        using var aes = Aes.Create();
        aes.Key = IDataPackRepositoryLite.DataPackKey;
        // The encrypted file is the IV followed by the AES-CBC ciphertext of the whole database
        // file, which is the layout DecryptDataPackDatabase is given here.
        var file = aes.IV.Concat(aes.EncryptCbc(File.ReadAllBytes(Path.Combine(Folder, "source.db")), aes.IV)).ToArray();
        var (_, repository) = Open("packs.db");

        Assert.True(repository.ImportDataPack(new LiteDatabase(IDataPackRepositoryLite.DecryptDataPackDatabase(file)), setCustomFlag: true).IsSuccess);

        Assert.True(repository.DataPacksCollection.FindAll().Single().IsCustomDataPack);
        Assert.Equal([7, 7], Gbl(repository, SensorType.IR, "1.0"));
    }

    [Fact]
    public void ImportWithoutForceKeepsCustomPacksAndTakesNewerOthers()
    {
        var (_, repository) = Open("packs.db");
        Add(Add(repository, "tpms.json", "0", 1), "ir.json", "0", 1);
        var custom = repository.DataPacksCollection.FindOne(p => p.DataPackType == IDataPackRepositoryLite.DataPackType.TPMS);
        custom.IsCustomDataPack = true;
        repository.DataPacksCollection.Update(custom);
        var (_, source) = Open("source.db");
        Add(Add(source, "tpms.json", "0", 2), "ir.json", "0", 2);
        foreach (var pack in source.DataPacksCollection.FindAll().ToList())
        {
            source.DataPacksCollection.Delete(pack.Id);
            // Each pack is deleted and reinserted because the ObjectId is the document key. Adding
            // 60 seconds to its timestamp makes each source pack appear created later, which the
            // test relies on to make the source packs the newer ones.
            pack.Id = new ObjectId(pack.Id.Timestamp + 60, pack.Id.Machine, pack.Id.Pid, pack.Id.Increment);
            source.DataPacksCollection.Insert(pack);
        }

        // Without force, the custom TPMS pack keeps its GBL bytes 1, while the non-custom IR pack
        // is replaced by the source's bytes 2.
        Assert.True(repository.ImportDataPackWithoutCheckpoint(source, force: false, setCustomFlag: false).IsSuccess);

        Assert.Equal([1], Gbl(repository, SensorType.TPMS, "1.0"));
        Assert.Equal([2], Gbl(repository, SensorType.IR, "1.0"));
    }

    [Fact]
    public void ResetLeavesOnlyTheShippedPacks()
    {
        var (database, repository) = Open("packs.db");
        Add(repository, "tpms.json", "2", 9);
        // Marking the 1.2 pack custom checks that a reset removes custom packs as well.
        repository.DataPacksCollection.Update(repository.DataPacksCollection.FindAll().Select(p => { p.IsCustomDataPack = true; return p; }));

        Assert.True(repository.ResetDataPacks(EmbeddedDataPacks.GetEmbeddedDataPacksDatabase()).IsSuccess);

        IDataPackRepositoryLite reset = repository;
        // Only the embedded packs remain, each at 1.0, so the added 1.2 TPMS pack is gone.
        Assert.Equal([(SensorType.TPMS, new Version(1, 0)), (SensorType.IR, new Version(1, 0))],
            reset.GetSensorDataPackInfos().Select(i => (i.SensorType, i.Version)).OrderBy(i => i.SensorType));
        Assert.Equal(new Version(1, 0), reset.GetLatestEcuDataPackInfo().Version);
        Assert.Equal(7, FileCount(database));
    }
}
