/*
 * Exposes an HTTP API over a queue of sensor firmware update tasks. Get builds a snapshot from the
 * runner's current task and the tasks stored in the repository. UpdateTyreSet reads the current
 * project from the shared project state and builds one task per sensor. It queues every sensor
 * that has no unfinished task and reports the rest as skipped. The remaining endpoints pass a task
 * id, parsed as a LiteDB ObjectId, to the runner or the repository. DeleteDone and MoveTaskToTop
 * then return a fresh snapshot.
 */
using jalnodor.Core.Data.BulkUpdate;
using jalnodor.Core.Data.ConfigurationBackup;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;
using LiteDB;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using static jalnodor.Controllers.ProjectsController;

namespace jalnodor.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class BulkController : ControllerBase
    {
        /// <summary>
        /// Shared project state that supplies the loaded projects and the current project id; only
        /// UpdateTyreSet reads it.
        /// </summary>
        private readonly ProjectControllerState ProjectControllerState;

        /// <summary>
        /// Reports the current task and handles starting, suspending, resuming, retrying, deleting
        /// done tasks and reordering.
        /// </summary>
        BlueGeckoOtaUpdate BulkUpdateRunner;
        /// <summary>
        /// Task storage: Get and UpdateTyreSet read the task list, while Enqueue and DeleteTask
        /// write it.
        /// </summary>
        BulkUpdateRepository BulkUpdateRepository;

        public BulkController(ProjectsController.ProjectControllerState projectControllerState, BlueGeckoOtaUpdate bulkUpdateRunner, BulkUpdateRepository bulkUpdateRepository)
        {
            ProjectControllerState = projectControllerState;
            BulkUpdateRunner = bulkUpdateRunner;
            BulkUpdateRepository = bulkUpdateRepository;
        }

        /// <summary>
        /// currentTaskId is null when the runner has no current task.
        /// </summary>
        public class BulkUpdateDto
        {
            public required string? currentTaskId { get; init; }
            public required List<BulkUpdateTaskInfoDto> tasks { get; init; }
        }

        public class BulkUpdateTaskInfoDto
        {
            public required string id { get; init; }
            public required string sensorAddress { get; init; }
            public required bool failed { get; init; }
            public required string? failureMessage { get; init; }
            public required bool done { get; init; }
            public required bool pending { get; init; }
        }

        [HttpGet]
        public BulkUpdateDto Get()
        {
            // Each address byte is written as two uppercase hex digits and the bytes are joined by
            // hyphens, so bytes 10 and 255 give "0A-FF".
            return new BulkUpdateDto()
            {
                currentTaskId = BulkUpdateRunner.CurrentBulkTask?.ToString(),
                tasks = BulkUpdateRepository.GetTasks().Select(t => new BulkUpdateTaskInfoDto()
                {
                    id = t.Id.ToString(),
                    sensorAddress = String.Join("-", t.SensorAddress.GetAddressBytes().Select(b => b.ToString("X2"))),
                    failed = t.Failed,
                    failureMessage = t.FailureMessage,
                    done = t.Done,
                    pending = t.Pending,
                }).ToList()
            };
        }

        /// <summary>
        /// skippedSensors lists addresses in the same hyphenated hex form that Get uses.
        /// </summary>
        public class EnqueueResult
        {
            public required BulkUpdateDto info { get; init; }
            public required List<string> skippedSensors { get; init; }
        }

        [HttpPost("updateTyreSet")]
        public EnqueueResult UpdateTyreSet(int tyreSetIndex)
        {
            // When no loaded project matches the current project id, the response is 410 Gone with
            // a null body.
            if (!ProjectControllerState.LoadedProjects.TryGetValue(ProjectControllerState.CurrentProjectId, out var currentProject))
            {
                Response.StatusCode = StatusCodes.Status410Gone;
                return null;
            }

            // A tyreSetIndex of -1 takes the sensors of every tyre set; any other value indexes
            // TyreSets directly. Each sensor is paired with its tyre set because ToSensorConfig
            // needs that set.
            IEnumerable<(jalnodor.Core.Data.ProjectRepository.TyreSet tyreSet, jalnodor.Core.Data.ProjectRepository.Sensor sensor)> sensors = tyreSetIndex == -1 ? currentProject.TyreSets.SelectMany(ts => ts.Sensors.Select(s => (ts, s)))
                : currentProject.TyreSets[tyreSetIndex].Sensors.Select(s => (currentProject.TyreSets[tyreSetIndex], s));

            var currentProjectTpmsVersion = currentProject.TpmsFirmwareVersion;
            var currentProjectIrVersion = currentProject.IrFirmwareVersion;

            // Sensors with a task that is not done (pending, suspended or failed) are skipped;
            // sensors with done tasks are queued again. Collected before the loop so tasks added in
            // this call never cause a later sensor to be skipped.
            var existingSensorAddresses = BulkUpdateRepository.GetTasks().Where(x => !x.Done).Select(x => x.SensorAddress).ToHashSet();

            // The query is lazy and is evaluated only once, by the foreach below.
            var bulkUpdateTasks = sensors.Select(entry =>
            {
                var (tyreSet, sensor) = entry;
                // TPMS sensors get the project's TPMS firmware version; every other sensor type
                // gets the IR version.
                var fwVersion = sensor.SensorType == jalnodor.Core.FirmwareDataPack.Sensor.SensorType.TPMS ? currentProjectTpmsVersion : currentProjectIrVersion!;

                // The overrides are keyed by characteristic name and hold the sensor's configured
                // values, taken from its config within its tyre set.
                return new BulkUpdateSensorTask()
                {
                    SensorType = sensor.SensorType,
                    SensorAddress = sensor.Address,
                    TargetVersion = fwVersion,
                    CharacteristicOverrides = sensor.ToSensorConfig(tyreSet)!.Characteristics.ToDictionary(x => x.Name.Value, x => jalnodor.Core.Data.ConfigurationValue.FromSensorCharacteristicValue(x)),
                };
            });


            List<BulkUpdateSensorTask> actualTasksToRun = [];
            List<string> skippedSensors = [];

            foreach (var task in bulkUpdateTasks)
            {
                if (existingSensorAddresses.Contains(task.SensorAddress))
                {
                    skippedSensors.Add(String.Join("-", task.SensorAddress.GetAddressBytes().Select(b => b.ToString("X2"))));
                    continue;
                }
                else
                {
                    // Tasks keep the order of the tyre sets and their sensors.
                    actualTasksToRun.Add(task);
                }
            }

            // Only the tasks that were not skipped reach the repository.
            BulkUpdateRepository.Enqueue(actualTasksToRun);

            // Get reads the repository again, so info includes the tasks just enqueued.
            return new EnqueueResult()
            {
                info = Get(),
                skippedSensors = skippedSensors
            };
        }


        /// <summary>
        /// The request stays open for the whole run, and ASP.NET Core binds the token to the
        /// request being aborted.
        /// </summary>
        [HttpPost("start")]
        public async Task Start(System.Threading.CancellationToken cancellationToken)
        {
            await BulkUpdateRunner.RunBulkUpdateProcess(cancellationToken);
        }
        [HttpPost("suspendTask")]
        public void SuspendTask(string id)
        {
            // The id is the string form of a task id, as Get returns it.
            BulkUpdateRunner.SuspendTask(new ObjectId(id));
        }

        [HttpPost("suspendAllTasks")]
        public void SuspendAllTasks()
        {
            BulkUpdateRunner.SuspendAllTasks();
        }

        [HttpPost("resumeTask")]
        public void ResumeTask(string id)
        {
            BulkUpdateRunner.ResumeTask(new ObjectId(id));
        }

        [HttpPost("deleteTask")]
        public void DeleteTask(string id)
        {
            // Deletion goes straight to the repository rather than through the runner.
            BulkUpdateRepository.DeleteTask(new ObjectId(id));
        }
        [HttpPost("retryTask")]
        public void RetryTask(string id)
        {
            BulkUpdateRunner.RetryTask(new ObjectId(id));
        }

        [HttpPost("retryFailed")]
        public void RetryFailed()
        {
            BulkUpdateRunner.RetryFailed();
        }

        [HttpPost("deleteDone")]
        public BulkUpdateDto DeleteDone()
        {
            // Returns the snapshot after the done tasks are removed.
            BulkUpdateRunner.DeleteDone();
            return Get();
        }

        [HttpPost("moveTaskToTop")]
        public BulkUpdateDto MoveTaskToTop(string id)
        {
            // Returns the snapshot so the client sees the new queue order.
            BulkUpdateRunner.MoveTaskToTop(new ObjectId(id));
            return Get();
        }
    }
}
