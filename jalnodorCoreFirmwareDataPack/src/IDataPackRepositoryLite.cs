using System.Security.Cryptography;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Utilities;
using LiteDB;

namespace jalnodor.Core.FirmwareDataPack;

/// <summary>
/// The sensor and ECU data packs kept in one LiteDB database, with import and reset from another.
/// </summary>
public interface IDataPackRepositoryLite : ISensorFirmwareDataPackRepository, IEcuFirmwareDataPackRepository
{
    /// <summary>
    /// The vendor's data pack files are encrypted with the vendor's key, which is not in this
    /// code. This fixed placeholder stands in for it, so only files made with it open.
    /// </summary>
    internal static readonly byte[] DataPackKey = new byte[32];

    Result<Unit, string> ImportDataPack(LiteDatabase importDatabase, bool setCustomFlag);

    Result<Unit, string> ResetDataPacks(LiteDatabase importDatabase);

    /// <summary>
    /// A data pack file (.bf1sdpk) is a LiteDB database encrypted with AES-256-CBC (PKCS7 padding),
    /// its 16-byte IV first. A file made with another key throws CryptographicException.
    /// </summary>
    static Stream DecryptDataPackDatabase(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = DataPackKey;
        var database = new MemoryStream();
        database.Write(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        database.Position = 0;
        return database;
    }

    enum DataPackType
    {
        TPMS,
        IR,
        ECU
    }

    /// <summary>
    /// One stored pack. The sensor packs keep their GATT file and GBL, the ECU packs their profile,
    /// S-record file and one A2L file per wheel; the files are ids in the file storage.
    /// </summary>
    class DataPack
    {
        public ObjectId Id { get; set; }
        public DataPackType? DataPackType { get; set; }
        public string? Version { get; set; }
        public string? GattFile { get; set; }
        public ObjectId? GblFile { get; set; }
        public string? EcuProfile { get; set; }
        public ObjectId? SRecFile { get; set; }
        public ObjectId? A2LFLFile { get; set; }
        public ObjectId? A2LFRFile { get; set; }
        public ObjectId? A2LRLFile { get; set; }
        public ObjectId? A2LRRFile { get; set; }
        public VariantInfo[]? VariantInfos { get; set; }
        public bool IsCustomDataPack { get; set; }

        /// <summary>
        /// Type and version, e.g. "TPMS 1.2"; stored with the pack for the unique index.
        /// </summary>
        public string LookupString => MakeLookupString(DataPackType, Version);

        public IEnumerable<ObjectId> EnumerateFiles() =>
            new[] { GblFile, SRecFile, A2LFLFile, A2LFRFile, A2LRLFile, A2LRRFile }.OfType<ObjectId>();

        /// <summary>
        /// Major and minor only, so a lookup with any Version of the same major and minor matches.
        /// </summary>
        public static string MakeVersionString(Version version) => version.ToString(2);

        public static string MakeLookupString(DataPackType? dataPackType, string? version) => $"{dataPackType} {version}";

        public static string MakeLookupString(DataPackType dataPackType, Version version) =>
            MakeLookupString(dataPackType, MakeVersionString(version));
    }
}

public static class VersionExtensions
{
    /// <summary>
    /// The version as the data packs store it.
    /// </summary>
    public static string MakeVersionString(this Version version) => IDataPackRepositoryLite.DataPack.MakeVersionString(version);
}
