/*
 * Stores firmware data packs for sensors (TPMS, IR) and ECUs in a LiteDB database, with one
 * document per pack in a collection and the pack's binary files kept in LiteDB file storage,
 * referenced from the document by ObjectId. Adding a pack parses its profile text, removes any
 * pack with the same type-and-version lookup string together with its files, uploads the binaries
 * and upserts a new document. Reads find a pack by lookup string or by highest parsed version,
 * re-parse the stored profile text, and hand out callbacks that download binaries only when
 * invoked. Import copies packs and their files from a second database into this one, and reset
 * wipes everything and re-imports inside one transaction.
 */
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Utilities;
using jalnodor.Core.Utilities.Validation;
using LiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace jalnodor.Core.FirmwareDataPack
{
    /// <summary>
    /// Implements the sensor and ECU repository interfaces (reached through
    /// IDataPackRepositoryLite) over one LiteDatabase; most members are explicit interface
    /// implementations, so callers reach them only through those interfaces.
    /// </summary>
    public class DataPackRepositoryLite
        : IDataPackRepositoryLite
    {
        private const string DataPacksCollectionName = "DataPacks";
        /// <summary>
        /// Public so that an importing repository can read another instance's packs directly;
        /// documents are matched by Id during import and by LookupString everywhere else.
        /// </summary>
        public readonly ILiteCollection<IDataPackRepositoryLite.DataPack> DataPacksCollection;

        private const string DataPackFileStorageName = "DataPackFiles";
        /// <summary>
        /// Holds the binaries of every pack; a document refers to its files only through the
        /// ObjectIds in its fields, so removing a document without deleting those ids leaves files
        /// no document names.
        /// </summary>
        private readonly ILiteStorage<ObjectId> DataPackFileStorage;

        /// <summary>
        /// Kept for transaction control in reset and for checkpoints after import.
        /// </summary>
        private readonly LiteDatabase Database;

        public DataPackRepositoryLite(LiteDatabase database)
        {
            Database = database;

            DataPacksCollection = database.GetCollection<IDataPackRepositoryLite.DataPack>(DataPacksCollectionName);
            DataPackFileStorage = database.GetStorage<ObjectId>(DataPackFileStorageName);

            // The unique index allows at most one pack per lookup string, which is why both add
            // paths delete an existing match before upserting; a second document with the same
            // string would be rejected by LiteDB.
            DataPacksCollection.EnsureIndex(x => x.LookupString, true);
            DataPacksCollection.EnsureIndex(x => x.DataPackType);
        }

        /// <summary>
        /// Maps a stored pack type to a sensor type; null, ECU or any other value yields null.
        /// </summary>
        private static SensorType? TryGetSensorDataPackType(IDataPackRepositoryLite.DataPackType? type)
        {
            if (type != null)
            {
                switch (type)
                {
                    case IDataPackRepositoryLite.DataPackType.TPMS:
                        return SensorType.TPMS;

                    case IDataPackRepositoryLite.DataPackType.IR:
                        return SensorType.IR;
                }
            }

            return null;
        }

        /// <summary>
        /// Throwing form, used where a non-sensor pack type is an error, such as when building
        /// sensor info records.
        /// </summary>
        private static SensorType GetSensorDataPackType(IDataPackRepositoryLite.DataPackType? type)
        {
            var sensorType = TryGetSensorDataPackType(type);

            if (sensorType == null)
            {
                throw new ArgumentException($"Invalid data pack type: {type}");
            }

            return sensorType.Value;
        }

        /// <summary>
        /// Reverse mapping; sensor types other than TPMS and IR yield null.
        /// </summary>
        private static IDataPackRepositoryLite.DataPackType? TryGetDataPackType(SensorType type)
        {
            switch (type)
            {
                case SensorType.TPMS:
                    return IDataPackRepositoryLite.DataPackType.TPMS;

                case SensorType.IR:
                    return IDataPackRepositoryLite.DataPackType.IR;
            }

            return null;
        }

        /// <summary>
        /// The ArgumentException stops the sensor add and version lookups for any sensor kind that
        /// has no pack type.
        /// </summary>
        private static IDataPackRepositoryLite.DataPackType GetDataPackType(SensorType type)
        {
            var dataPackType = TryGetDataPackType(type);

            if (dataPackType == null)
            {
                throw new ArgumentException($"Invalid data pack type: {type}");
            }

            return dataPackType.Value;
        }

        /// <summary>
        /// The same GATT text is parsed twice, first as a GATT file and then as a variants file
        /// keyed by that GATT's characteristic map; if either parse fails its validation error is
        /// returned and the Map step, with every storage write, is skipped.
        /// </summary>
        ValidationResult<Unit, ValidationError> ISensorFirmwareDataPackRepository.AddSensorDataPack(string gattFile, byte[] gblFile)
        {
            return GattFileSerializer.Deserialize(gattFile)
                .Bind(gatt =>
                    new Sensor.VariantsFileSerializer(gatt.CharacteristicsByName)
                        .Deserialize(gattFile)
                        .Map(v => (gatt, v)))
                .Map(gattAndVariants =>
                {
                    var (gatt, variants) = gattAndVariants;

                    // The stream wraps the GBL bytes only for the upload and is disposed when the
                    // lambda returns.
                    using var mem = new MemoryStream(gblFile);

                    // Each upload gets a fresh id, so a replacement pack never shares file ids
                    // with the pack it displaces.
                    var gblFileId = ObjectId.NewObjectId();
                    DataPackFileStorage.Upload(gblFileId, "application.gbl", mem);

                    var type = GetDataPackType(gatt.SensorType);
                    var version = IDataPackRepositoryLite.DataPack.MakeVersionString(gatt.Version);
                    // Type and version together form the key; adding TPMS version 2.1 twice yields
                    // the same lookup string, so the second add replaces the first.
                    var lookupString = IDataPackRepositoryLite.DataPack.MakeLookupString(type, version);

                    // Replacing deletes every stored file of the old pack and then its document,
                    // so re-adding a version succeeds instead of failing on the unique index.
                    var existingDataPack = DataPacksCollection.FindOne(x => x.LookupString == lookupString);
                    if (existingDataPack != null)
                    {
                        foreach (var fileId in existingDataPack.EnumerateFiles())
                        {
                            DataPackFileStorage.Delete(fileId);
                        }

                        DataPacksCollection.Delete(existingDataPack.Id);
                    }

                    // A variant yields a VariantInfo only when all three defaults are numbers; if,
                    // say, TEAM_ID is not a Number the lambda returns null, and Cast keeps that
                    // null, so the array has one slot per variant with null where extraction
                    // failed.
                    var variantInfos = variants.Variants
                        .Select(x =>
                        {
                            if (x.Defaults[new CharacteristicName("MANUFACTURER_ID")] is Sensor.CharacteristicValue.Number { Value: var manuId }
                            && x.Defaults[new CharacteristicName("SERIES_ID")] is Sensor.CharacteristicValue.Number { Value: var seriesId }
                            && x.Defaults[new CharacteristicName("TEAM_ID")] is Sensor.CharacteristicValue.Number { Value: var teamId })
                            {
                                return new VariantInfo(x.Name, (long)manuId, (long)seriesId, (long)teamId);
                            }

                            return null;
                        })
                        .Cast<VariantInfo>()
                        .ToArray();

                    // The GATT text itself is stored in the document rather than as a file, and
                    // readers re-parse it on every fetch.
                    IDataPackRepositoryLite.DataPack dataPack = new()
                    {
                        DataPackType = type,
                        Version = version,
                        GattFile = gattFile,
                        GblFile = gblFileId,
                        VariantInfos = variantInfos,
                    };

                    DataPacksCollection.Upsert(dataPack);

                    // Unit marks success without a value; the outer ValidationResult carries it.
                    return new Unit();
                });
        }

        /// <summary>
        /// Same two-pass parse as the sensor add, but on the ECU profile text; the type is always
        /// ECU and the version comes only from the profile.
        /// </summary>
        ValidationResult<Unit, ValidationError> IEcuFirmwareDataPackRepository.AddEcuDataPack(string ecuProfileContent, byte[] srecFile, byte[] a2lFl, byte[] a2lFr, byte[] a2lRl, byte[] a2lRr)
        {
            return EcuProfileSerializer.Deserialize(ecuProfileContent)
                .Bind(ecuProfile =>
                    new Ecu.VariantsFileSerializer(ecuProfile.CharacteristicsByName)
                        .Deserialize(ecuProfileContent)
                        .Map(v => (ecuProfile, v)))
                .Map(ecuProfileAndVariants =>
                {
                    var (ecuProfile, variants) = ecuProfileAndVariants;

                    var version = IDataPackRepositoryLite.DataPack.MakeVersionString(ecuProfile.Version);
                    var lookupString = IDataPackRepositoryLite.DataPack.MakeLookupString(IDataPackRepositoryLite.DataPackType.ECU, version);

                    // Unlike the sensor add, the old pack is removed here before any new file is
                    // uploaded.
                    var existingDataPack = DataPacksCollection.FindOne(x => x.LookupString == lookupString);
                    if (existingDataPack != null)
                    {
                        foreach (var fileId in existingDataPack.EnumerateFiles())
                        {
                            DataPackFileStorage.Delete(fileId);
                        }

                        DataPacksCollection.Delete(existingDataPack.Id);
                    }

                    // Same extraction as for sensors, but keyed on the config.license
                    // characteristic names; missing numeric defaults again give null entries.
                    var variantInfos = variants.Variants
                        .Select(x =>
                        {
                            if (x.Defaults[new CharacteristicName("config.license.manu_id")] is Ecu.CharacteristicValue.Number { Value: var manuId }
                            && x.Defaults[new CharacteristicName("config.license.series_id")] is Ecu.CharacteristicValue.Number { Value: var seriesId }
                            && x.Defaults[new CharacteristicName("config.license.team_id")] is Ecu.CharacteristicValue.Number { Value: var teamId })
                            {
                                return new VariantInfo(x.Name, (long)manuId, (long)seriesId, (long)teamId);
                            }

                            return null;
                        })
                        .Cast<VariantInfo>()
                        .ToArray();


                    // Each of the five binaries becomes its own stored file with its own fresh id,
                    // while the profile text is kept inline in the document.
                    IDataPackRepositoryLite.DataPack dataPack = new()
                    {
                        DataPackType = IDataPackRepositoryLite.DataPackType.ECU,
                        Version = version,
                        SRecFile = UploadFile(srecFile, "application.srec"),
                        A2LFLFile = UploadFile(a2lFl, "FL.a2l"),
                        A2LFRFile = UploadFile(a2lFr, "FR.a2l"),
                        A2LRLFile = UploadFile(a2lRl, "RL.a2l"),
                        A2LRRFile = UploadFile(a2lRr, "RR.a2l"),
                        EcuProfile = ecuProfileContent,
                        VariantInfos = variantInfos,
                    };

                    DataPacksCollection.Upsert(dataPack);

                    return new Unit();
                });
        }

        /// <summary>
        /// Uploads bytes under a new id; the name is stored only as file metadata, so reusing a
        /// name across packs does not clash.
        /// </summary>
        private ObjectId UploadFile(byte[] file, string fileName)
        {
            using var mem = new MemoryStream(file);

            var fileId = ObjectId.NewObjectId();
            DataPackFileStorage.Upload(fileId, fileName, mem);

            return fileId;
        }

        /// <summary>
        /// Merges packs from another repository: incoming packs whose Id already exists here are
        /// skipped; the rest are added when no pack has their lookup string, and otherwise replace
        /// the existing pack only when force is set or when the existing pack is not custom and the
        /// incoming Id carries a later timestamp. For example, an older non-custom pack is replaced
        /// by a newer one, but with force false a custom pack is kept and the incoming one dropped.
        /// Nothing is committed or checkpointed here; callers decide.
        /// </summary>
        public Result<Unit, string> ImportDataPackWithoutCheckpoint(DataPackRepositoryLite newDataPackRepository, bool force, bool setCustomFlag)
        {
            // Snapshot of existing Ids, taken before any change so that packs upserted during this
            // call do not affect the filter.
            var currentDataPacks = DataPacksCollection
                .FindAll()
                .Select(x => x.Id)
                .ToHashSet();

            // Lazy query over the other database, evaluated inside the foreach below.
            var addedDataPacks = newDataPackRepository.DataPacksCollection
                .FindAll()
                .Where(x => !currentDataPacks.Contains(x.Id));

            List<IDataPackRepositoryLite.DataPack> dataPacksToUpsert = new();
            List<IDataPackRepositoryLite.DataPack> dataPacksToDelete = new();
            foreach (var newDataPack in addedDataPacks)
            {
                if (setCustomFlag)
                {
                    // Set on the in-memory document only, reaching this database through the final
                    // Upsert; a custom pack later survives non-forced imports that conflict with
                    // it.
                    newDataPack.IsCustomDataPack = true;
                }

                var existingDataPack = DataPacksCollection.Query()
                    .Where(x => x.LookupString == newDataPack.LookupString)
                    .FirstOrDefault();

                if (existingDataPack == null)
                {
                    // No conflicting data pack found, add it.
                    dataPacksToUpsert.Add(newDataPack);
                }
                else
                {
                    var newTimestamp = newDataPack.Id.Timestamp;
                    var oldTimestamp = existingDataPack.Id.Timestamp;

                    // With force true every conflict is resolved in favour of the incoming pack
                    // regardless of age or custom flag.
                    if (force || (!existingDataPack.IsCustomDataPack && newTimestamp > oldTimestamp))
                    {
                        dataPacksToDelete.Add(existingDataPack);
                        dataPacksToUpsert.Add(newDataPack);
                    }
                }
            }

            // Delete old data packs.
            DataPacksCollection.DeleteMany(Query.In("_id", dataPacksToDelete.Select(x => new BsonValue(x.Id)).ToArray()));
            // Files of displaced packs are deleted after their documents; when nothing is
            // displaced the In query matches no documents.
            foreach (var file in dataPacksToDelete.SelectMany(x => x.EnumerateFiles()))
            {
                DataPackFileStorage.Delete(file);
            }

            // Upgrade data packs.
            var filesToUpgrade = dataPacksToUpsert.SelectMany(x => x.EnumerateFiles());
            // Files are copied under their original ObjectIds, so the incoming documents' file
            // references stay valid here without rewriting them.
            foreach (var file in filesToUpgrade)
            {
                var fileInfo = newDataPackRepository.DataPackFileStorage.FindById(file);

                using var stream = fileInfo.OpenRead();
                DataPackFileStorage.Upload(file, fileInfo.Filename, stream);
            }

            // Insert new data packs.
            DataPacksCollection.Upsert(dataPacksToUpsert);

            // Returns success whenever the loop completes; failures leave this method as
            // exceptions, not as an error result.
            return new Unit();
        }

        /// <summary>
        /// Forced import, so every incoming pack with an unseen Id replaces any pack here with the
        /// same lookup string; the checkpoint, which writes LiteDB's log into the data file, runs
        /// only after success.
        /// </summary>
        public Result<Unit, string> ImportDataPack(LiteDatabase importDatabase, bool setCustomFlag)
        {
            var newDataPackRepository = new DataPackRepositoryLite(importDatabase);
            var result = ImportDataPackWithoutCheckpoint(newDataPackRepository, force: true, setCustomFlag: setCustomFlag);

            if (result.IsSuccess)
            {
                Database.Checkpoint();
            }

            return result;
        }

        public Result<Unit, string> ResetDataPacks(LiteDatabase importDatabase)
        {
            // BeginTrans returns false when no new transaction is started; the method refuses to
            // go on without one, so that the wipe and the re-import can be rolled back together.
            bool didCreateTransaction = Database.BeginTrans();
            if (!didCreateTransaction)
            {
                throw new Exception("Could not create transaction.");
            }

            try
            {
                // Every file of every pack is deleted, then every document, so the import below
                // runs against an empty collection and adds each incoming pack without conflicts.
                var idsToClear = DataPacksCollection.FindAll()
                    .SelectMany(x => x.EnumerateFiles());
                foreach (var id in idsToClear)
                {
                    DataPackFileStorage.Delete(id);
                }

                DataPacksCollection.DeleteAll();

                var newDataPackRepository = new DataPackRepositoryLite(importDatabase);
                // Reset packs are never flagged custom, so later non-forced imports may replace
                // them.
                var result = ImportDataPackWithoutCheckpoint(newDataPackRepository, force: true, setCustomFlag: false);

                if (result.IsSuccess)
                {
                    Database.Commit();
                    // Checkpoint only after the commit, so the log holds the finished reset when
                    // it is flushed.
                    Database.Checkpoint();
                }
                else
                {
                    Database.Rollback();
                }

                return result;
            }
            catch
            {
                // Any exception undoes the partial wipe and is then rethrown unchanged.
                Database.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Exact lookup by type and version; an unsupported sensor type throws, and a missing or
        /// unparsable pack gives null.
        /// </summary>
        ISensorFirmwareDataPackRepository.SensorDataPack? ISensorFirmwareDataPackRepository.TryGetSensorDataPackByVersion(SensorType sensorType, Version version)
        {
            var packType = GetDataPackType(sensorType);
            var lookupString = IDataPackRepositoryLite.DataPack.MakeLookupString(packType, version);

            var dataPack = DataPacksCollection.Query()
                .Where(x => x.LookupString == lookupString)
                .FirstOrDefault();

            return MakeSensorDataPack(dataPack);
        }

        /// <summary>
        /// Returns null when the pack is missing, has no GATT text or GBL id, or either parse
        /// fails; SelectMany chains the two parses and DefaultValue turns any failure into null.
        /// The GBL bytes are read from storage each time the retriever is invoked, not when the
        /// pack is built.
        /// </summary>
        private ISensorFirmwareDataPackRepository.SensorDataPack? MakeSensorDataPack(IDataPackRepositoryLite.DataPack? dataPack)
        {
            if (dataPack is not { GattFile: not null, GblFile: not null })
            {
                return null;
            }

            return GattFileSerializer.Deserialize(dataPack.GattFile)
                .SelectMany(gattFile => new Sensor.VariantsFileSerializer(gattFile.CharacteristicsByName).Deserialize(dataPack.GattFile),
                    (gattFile, variantsFile) => new ISensorFirmwareDataPackRepository.SensorDataPack(
                        gattFile,
                        variantsFile,
                        GblFileRetriever: () => DownloadFile(dataPack.GblFile)
                    )
                )
                .DefaultValue(null);
        }

        ISensorFirmwareDataPackRepository.SensorDataPack? ISensorFirmwareDataPackRepository.GetLatestTpmsDataPack()
        {
            return GetLatestSensorDataPack(IDataPackRepositoryLite.DataPackType.TPMS);
        }

        ISensorFirmwareDataPackRepository.SensorDataPack? ISensorFirmwareDataPackRepository.GetLatestIrDataPack()
        {
            return GetLatestSensorDataPack(IDataPackRepositoryLite.DataPackType.IR);
        }

        /// <summary>
        /// Versions are compared as parsed Version values, so 1.10 sorts above 1.9 where string
        /// order would not. First throws when no pack of the type has a version, new Version throws
        /// on an unparsable string, and if the top pack fails to build the result is null rather
        /// than a lower version.
        /// </summary>
        private ISensorFirmwareDataPackRepository.SensorDataPack? GetLatestSensorDataPack(IDataPackRepositoryLite.DataPackType dataPackType)
        {
            var dataPack = DataPacksCollection.FindAll()
                .Where(x => x.DataPackType == dataPackType && x.Version != null)
                .OrderByDescending(x => new Version(x.Version!))
                .First();

            return MakeSensorDataPack(dataPack);
        }

        ISensorFirmwareDataPackRepository.SensorDataPackInfo ISensorFirmwareDataPackRepository.GetLatestTpmsDataPackInfo()
        {
            return GetLatestSensorDataPackInfo(SensorType.TPMS);
        }

        ISensorFirmwareDataPackRepository.SensorDataPackInfo ISensorFirmwareDataPackRepository.GetLatestIrDataPackInfo()
        {
            return GetLatestSensorDataPackInfo(SensorType.IR);
        }

        /// <summary>
        /// Goes through GetSensorDataPackInfos, so this read can also write back rebuilt variant
        /// infos; First throws when no pack of the type exists.
        /// </summary>
        private ISensorFirmwareDataPackRepository.SensorDataPackInfo GetLatestSensorDataPackInfo(SensorType sensorType)
        {
            return ((ISensorFirmwareDataPackRepository)this)
                .GetSensorDataPackInfos()
                .Where(x => x.SensorType == sensorType)
                .OrderByDescending(x => x.Version)
                .First();
        }

        IEnumerable<ISensorFirmwareDataPackRepository.SensorDataPackInfo> ISensorFirmwareDataPackRepository.GetSensorDataPackInfos()
        {
            var dataPacksToUpdate = new List<IDataPackRepositoryLite.DataPack>();
            // ToList forces the Select to run before the write-back below; left lazy,
            // dataPacksToUpdate would still be empty when checked.
            var result = DataPacksCollection.FindAll()

                // Only match sensor data packs.
                .Where(x => x.DataPackType != IDataPackRepositoryLite.DataPackType.ECU && x.Version != null)

                .Select(dp =>
                {
                    // Packs stored without variant infos are parsed once to rebuild them, and the
                    // result is saved so later calls skip the parse.
                    if (dp.VariantInfos == null)
                    {
                        var sensorDataPack = MakeSensorDataPack(dp);
                        if (sensorDataPack == null)
                        {
                            // A pack that fails to parse gives a null entry, dropped below.
                            return null!;
                        }

                        dp.VariantInfos = sensorDataPack.VariantsFile.Variants
                            .Select(x =>
                            {
                                if (x.Defaults[new CharacteristicName("MANUFACTURER_ID")] is Sensor.CharacteristicValue.Number { Value: var manuId }
                                && x.Defaults[new CharacteristicName("SERIES_ID")] is Sensor.CharacteristicValue.Number { Value: var seriesId }
                                && x.Defaults[new CharacteristicName("TEAM_ID")] is Sensor.CharacteristicValue.Number { Value: var teamId })
                                {
                                    return new VariantInfo(x.Name, (long)manuId, (long)seriesId, (long)teamId);
                                }

                                return null;
                            })
                            .Cast<VariantInfo>()
                            .ToArray();

                        dataPacksToUpdate.Add(dp);
                    }

                    // Version cannot be null here because the filter above excluded such packs;
                    // GetSensorDataPackType throws for any non-ECU type it does not map.
                    return new ISensorFirmwareDataPackRepository.SensorDataPackInfo(GetSensorDataPackType(dp.DataPackType), new Version(dp.Version!), dp.VariantInfos);
                })
                .Where(x => x != null)
                .ToList();

            // Update data packs without variant infos.
            if (dataPacksToUpdate.Any())
            {
                // One batched update writes back every pack whose variant infos were rebuilt in
                // this call.
                DataPacksCollection.Update(dataPacksToUpdate);
            }

            return result;
        }

        /// <summary>
        /// ECU counterpart of the sensor listing: same filter, backfill and write-back, with
        /// unparsable packs dropped.
        /// </summary>
        IEnumerable<IEcuFirmwareDataPackRepository.EcuDataPackInfo> IEcuFirmwareDataPackRepository.GetEcuDataPackInfos()
        {
            var dataPacksToUpdate = new List<IDataPackRepositoryLite.DataPack>();
            var result = DataPacksCollection.FindAll()

                // Only match ECU data packs.
                .Where(x => x.DataPackType == IDataPackRepositoryLite.DataPackType.ECU && x.Version != null)

                .Select(dp =>
                {
                    if (dp.VariantInfos == null)
                    {
                        // Rebuilding needs a full parse, which returns null unless profile text,
                        // SRec id and version are present and both parses succeed.
                        var ecuDataPack = MakeEcuDataPack(dp);
                        if (ecuDataPack == null)
                        {
                            // An unparsable ECU pack gives a null entry, dropped below.
                            return null!;
                        }

                        dp.VariantInfos = ecuDataPack.VariantsFile.Variants
                            .Select(x =>
                            {
                                if (x.Defaults[new CharacteristicName("config.license.manu_id")] is Ecu.CharacteristicValue.Number { Value: var manuId }
                                && x.Defaults[new CharacteristicName("config.license.series_id")] is Ecu.CharacteristicValue.Number { Value: var seriesId }
                                && x.Defaults[new CharacteristicName("config.license.team_id")] is Ecu.CharacteristicValue.Number { Value: var teamId })
                                {
                                    return new VariantInfo(x.Name, (long)manuId, (long)seriesId, (long)teamId);
                                }

                                return null;
                            })
                            .Cast<VariantInfo>()
                            .ToArray();

                        dataPacksToUpdate.Add(dp);
                    }

                    return new IEcuFirmwareDataPackRepository.EcuDataPackInfo(new Version(dp.Version!), dp.VariantInfos);
                })
                .Where(x => x != null)
                .ToList();

            // Update data packs without variant infos.
            if (dataPacksToUpdate.Any())
            {
                // Batched write-back of the rebuilt ECU variant infos.
                DataPacksCollection.Update(dataPacksToUpdate);
            }

            return result;
        }

        IEcuFirmwareDataPackRepository.EcuDataPack? IEcuFirmwareDataPackRepository.GetLatestEcuDataPack()
        {
            // Highest parsed version wins; First throws when no ECU pack has a version, and a pack
            // that fails to build gives null.
            var dataPack = DataPacksCollection.FindAll()
                .Where(x => x.DataPackType == IDataPackRepositoryLite.DataPackType.ECU && x.Version != null)
                .OrderByDescending(x => new Version(x.Version!))
                .First();

            return MakeEcuDataPack(dataPack);
        }

        IEcuFirmwareDataPackRepository.EcuDataPackInfo IEcuFirmwareDataPackRepository.GetLatestEcuDataPackInfo()
        {
            // Reads through GetEcuDataPackInfos, so it may also persist rebuilt variant infos;
            // First throws when the list is empty.
            return ((IEcuFirmwareDataPackRepository)this)
                .GetEcuDataPackInfos()
                .OrderByDescending(x => x.Version)
                .First();
        }

        /// <summary>
        /// Copies the whole stored file into memory and returns it as one array.
        /// </summary>
        public byte[] DownloadFile(ObjectId id)
        {
            var result = new MemoryStream();
            DataPackFileStorage.Download(id, result);

            return result.ToArray();
        }

        /// <summary>
        /// Exact ECU version lookup; null when no pack matches or the match cannot be parsed.
        /// </summary>
        IEcuFirmwareDataPackRepository.EcuDataPack? IEcuFirmwareDataPackRepository.TryGetEcuDataPackByVersion(Version version)
        {
            var lookupString = IDataPackRepositoryLite.DataPack.MakeLookupString(IDataPackRepositoryLite.DataPackType.ECU, version);

            var dataPack = DataPacksCollection.Query()
                .Where(x => x.LookupString == lookupString)
                .FirstOrDefault();

            return MakeEcuDataPack(dataPack);
        }

        private IEcuFirmwareDataPackRepository.EcuDataPack? MakeEcuDataPack(IDataPackRepositoryLite.DataPack? dataPack)
        {
            // Profile text, SRec id and version are checked before any parsing; failing the check
            // gives null.
            if (dataPack is not { EcuProfile: not null, SRecFile: not null, Version: not null })
            {
                return null;
            }

            var ecuProfileResult = EcuProfileSerializer.Deserialize(dataPack.EcuProfile);
            if (!ecuProfileResult.IsSuccess)
            {
                return null;
            }

            // Force is reached only after IsSuccess was checked, so it unwraps a value known to be
            // present.
            var ecuProfile = ecuProfileResult.Force();

            var variantsFileSerializer = new Ecu.VariantsFileSerializer(ecuProfile.CharacteristicsByName);
            var variantsFileResult = variantsFileSerializer.Deserialize(dataPack.EcuProfile);
            if (!variantsFileResult.IsSuccess)
            {
                return null;
            }

            var variantsFile = variantsFileResult.Force();

            // Each retriever captures the document and downloads a fresh copy of its file on every
            // call, so nothing is read from storage until a caller asks.
            return new IEcuFirmwareDataPackRepository.EcuDataPack(
                ecuProfile,
                variantsFile,
                SRecRetriever: () => DownloadFile(dataPack.SRecFile!),
                A2LRetrieverFL: () => DownloadFile(dataPack.A2LFLFile!),
                A2LRetrieverFR: () => DownloadFile(dataPack.A2LFRFile!),
                A2LRetrieverRL: () => DownloadFile(dataPack.A2LRLFile!),
                A2LRetrieverRR: () => DownloadFile(dataPack.A2LRRFile!)
            );
        }
    }
}
