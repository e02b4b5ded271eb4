using System.Net.NetworkInformation;
using LiteDB;

namespace jalnodor.Core.Data.ConfigurationBackup;

/// <summary>
/// The configuration a sensor held before its firmware update, kept in ConfigurationBackup.lite
/// until it is written back, so that an update that fails half-way is retried with the sensor's
/// original values.
/// </summary>
public class ConfigurationBackupRepository
{
    private readonly ILiteCollection<Backup> Backups;

    public ConfigurationBackupRepository() : this(LiteDatabases.Open("ConfigurationBackup.lite"))
    {
    }

    internal ConfigurationBackupRepository(LiteDatabase database) => Backups = database.GetCollection<Backup>("Backups");

    public Dictionary<string, ConfigurationValue>? TryGetBackup(PhysicalAddress address) => Backups.FindById(address.ToString())?.Values;

    public void SaveBackup(PhysicalAddress address, Dictionary<string, ConfigurationValue> values) =>
        Backups.Upsert(new Backup { Id = address.ToString(), Values = values });

    public void DeleteBackup(PhysicalAddress address) => Backups.Delete(address.ToString());

    private class Backup
    {
        public string Id { get; set; } = "";
        public Dictionary<string, ConfigurationValue> Values { get; set; } = new();
    }
}
