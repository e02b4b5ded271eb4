using LiteDB;
using static jalnodor.Core.Data.ProjectRepository;

namespace jalnodor.Core.Data;

/// <summary>
/// A project file (.bf1project): the project as the repository stores it, as one BSON document.
/// </summary>
public static class ProjectExporter
{
    public static byte[] ExportProject(Project project) => BsonSerializer.Serialize(LiteDatabases.Mapper.ToDocument(project));

    /// <summary>
    /// Throws when the bytes are not such a document.
    /// </summary>
    public static Project DeserializeExportedProject(byte[] bytes) =>
        Link(LiteDatabases.Mapper.ToObject<Project>(BsonSerializer.Deserialize(bytes)));
}
