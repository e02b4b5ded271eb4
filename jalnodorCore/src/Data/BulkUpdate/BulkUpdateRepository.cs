using LiteDB;

namespace jalnodor.Core.Data.BulkUpdate;

/// <summary>
/// The bulk firmware update queue, in BulkUpdate.lite, so that it survives a restart.
/// </summary>
public class BulkUpdateRepository
{
    private readonly ILiteCollection<BulkUpdateSensorTask> Tasks;

    public BulkUpdateRepository() : this(LiteDatabases.Open("BulkUpdate.lite"))
    {
    }

    internal BulkUpdateRepository(LiteDatabase database) => Tasks = database.GetCollection<BulkUpdateSensorTask>("Tasks");

    /// <summary>
    /// In queue order.
    /// </summary>
    public IEnumerable<BulkUpdateSensorTask> GetTasks() => Tasks.FindAll().OrderBy(t => t.Order).ToList();

    /// <summary>
    /// Adds the tasks at the end of the queue, in the order given.
    /// </summary>
    public void Enqueue(IEnumerable<BulkUpdateSensorTask> tasks)
    {
        var order = Tasks.FindAll().Select(t => t.Order).DefaultIfEmpty(-1).Max() + 1;
        foreach (var task in tasks)
        {
            task.Id = ObjectId.NewObjectId();
            task.Order = order++;
            Tasks.Insert(task);
        }
    }

    public void DeleteTask(ObjectId id) => Tasks.Delete(id);

    internal void Update(BulkUpdateSensorTask task) => Tasks.Update(task);
}
