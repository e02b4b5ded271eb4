/*
 * Keeps the settings as a single document with a fixed id in Metadata.lite, read and replaced
 * whole through the Settings property.
 */
using LiteDB;

namespace jalnodor.Core.Data;

/// <summary>
/// Keeps the settings as one document in a LiteDB file under ApplicationPaths.ProgramData.
/// </summary>
public class MetadataStorageLite : IMetadataStorage, IDisposable
{
    private const int SettingsId = 1;

    private readonly LiteDatabase Database;
    private readonly ILiteCollection<Settings> SettingsCollection;

    public MetadataStorageLite()
    {
        Database = LiteDatabases.Open("Metadata.lite");
        SettingsCollection = Database.GetCollection<Settings>("Settings");
    }

    public Settings Settings
    {
        // Before the first write there is no document, so a default Settings is returned.
        get => SettingsCollection.FindById(SettingsId) ?? new Settings();
        set => SettingsCollection.Upsert(SettingsId, value);
    }

    public void Dispose() => Database.Dispose();
}
