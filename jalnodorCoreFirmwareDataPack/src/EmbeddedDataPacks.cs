using LiteDB;

namespace jalnodor.Core.FirmwareDataPack;

/// <summary>
/// The data packs that ship with the program: a TPMS and an IR sensor GATT file and an ECU
/// profile, embedded as JSON and stored through the repository into a database in memory. They
/// carry no firmware images.
/// </summary>
public static class EmbeddedDataPacks
{
    public static LiteDatabase GetEmbeddedDataPacksDatabase()
    {
        var database = new LiteDatabase(new MemoryStream());
        IDataPackRepositoryLite repository = new DataPackRepositoryLite(database);
        repository.AddSensorDataPack(ReadResource("tpms.json"), []).Force();
        repository.AddSensorDataPack(ReadResource("ir.json"), []).Force();
        repository.AddEcuDataPack(ReadResource("ecu.json"), [], [], [], [], []).Force();
        return database;
    }

    private static string ReadResource(string name)
    {
        using var stream = typeof(EmbeddedDataPacks).Assembly.GetManifestResourceStream("DataPacks." + name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
