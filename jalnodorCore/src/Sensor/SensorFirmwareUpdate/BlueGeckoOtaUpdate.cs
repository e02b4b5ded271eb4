/*
 * Single updates and the bulk queue report on separate subjects, but both run through one private
 * Update that returns a failure message instead of throwing for the failures it handles. Queue
 * tasks live in the bulk update repository with Pending, Done and Failed flags and an Order, and
 * the queue-management methods only change these and store each task again. The configuration
 * backup is saved before flashing and deleted only after the write-back succeeds, so a failed or
 * cancelled update leaves it behind for the next attempt to reuse.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Google.Protobuf;
using Grpc.Core;
using jalnodor.Core.Data;
using jalnodor.Core.Data.BulkUpdate;
using jalnodor.Core.Data.ConfigurationBackup;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using LiteDB;

namespace jalnodor.Core.Sensor.SensorFirmwareUpdate;

/// <summary>
/// Updates sensors' firmware over the DCS's BlueGecko OTA service, one sensor or the bulk queue in
/// order. Each update backs up the sensor's configuration (Reading), uploads the pack's GBL file and
/// flashes it (Writing), then writes the configuration back with the bulk task's overrides over it
/// (Validating). While security codes are checked, the overrides keep the sensor's manufacturer and
/// series id.
/// </summary>
public class BlueGeckoOtaUpdate(
    BlueGeckoOtaUpdateService.BlueGeckoOtaUpdateServiceClient client,
    SensorConfigProvider sensorConfigProvider,
    ISensorFirmwareDataPackRepository dataPackRepository,
    BulkUpdateRepository bulkUpdateRepository,
    ConfigurationBackupRepository configurationBackupRepository,
    IMetadataStorage metadataStorage,
    LicenseCheck licenseCheck)
{
    /// <summary>
    /// Plain subjects replay nothing, so a subscriber sees only the stages reported after it
    /// subscribes.
    /// </summary>
    private readonly Subject<ProgressInfo> SingleProgress = new();
    private readonly Subject<ProgressInfo> BulkProgress = new();
    /// <summary>
    /// 1 while the queue loop runs and 0 otherwise.
    /// </summary>
    private int Running;

    public IObservable<ProgressInfo> SingleUpdateProgress => SingleProgress.AsObservable();

    public IObservable<ProgressInfo> BulkUpdateProgress => BulkProgress.AsObservable();

    /// <summary>
    /// The queue task being run; null when the queue is not running.
    /// </summary>
    public ObjectId? CurrentBulkTask { get; private set; }

    /// <summary>
    /// The firmware version as "Major.Minor" (a build number is ignored).
    /// </summary>
    public Task UpdateSingle(string firmwareVersion, ulong address, SensorType sensorType, CancellationToken cancellationToken) =>
        Update(firmwareVersion, address, sensorType, [], null, SingleProgress, cancellationToken);

    /// <summary>
    /// Runs the pending tasks in queue order until none is left or it is cancelled; a task cut off by
    /// the cancellation stays pending. Returns at once while the queue is already running.
    /// </summary>
    public async Task RunBulkUpdateProcess(CancellationToken cancellationToken)
    {
        // Exchange sets the flag and returns its old value in one step, so a second caller sees 1
        // and leaves without touching the flag or CurrentBulkTask.
        if (Interlocked.Exchange(ref Running, 1) == 1)
        {
            return;
        }
        try
        {
            // The next pending task is looked up afresh on every round, so suspending, resuming,
            // reordering or adding tasks during an update takes effect from the next round.
            while (!cancellationToken.IsCancellationRequested && bulkUpdateRepository.GetTasks().FirstOrDefault(t => t.Pending) is { } task)
            {
                CurrentBulkTask = task.Id;
                var failure = await Update(task.TargetVersion, MacConverter.ToUInt64Address(task.SensorAddress), task.SensorType,
                    task.CharacteristicOverrides, task.Id, BulkProgress, cancellationToken);
                // After cancellation the task's flags stay as they were, even if its update
                // succeeded, so it stays pending and runs again next time.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                // Exactly one of Done and Failed ends up true, and the message is null on success.
                task.Pending = false;
                task.Done = failure is null;
                task.Failed = failure is not null;
                task.FailureMessage = failure;
                bulkUpdateRepository.Update(task);
            }
        }
        finally
        {
            // Reset even if an update throws, so the queue can be started again.
            CurrentBulkTask = null;
            Running = 0;
        }
    }

    /// <summary>
    /// A suspended task stays in the queue without running; the running one is not stopped.
    /// </summary>
    public void SuspendTask(ObjectId id) => Change(t => t.Id == id && t.Pending, t => t.Pending = false);

    public void SuspendAllTasks() => Change(t => t.Pending, t => t.Pending = false);

    /// <summary>
    /// A failed or done task is not resumed here; RetryTask turns a failed one back to pending and
    /// also clears its message.
    /// </summary>
    public void ResumeTask(ObjectId id) => Change(t => t.Id == id && !t.Pending && !t.Done && !t.Failed, t => t.Pending = true);

    public void RetryTask(ObjectId id) => Change(t => t.Id == id && t.Failed, Retry);

    public void RetryFailed() => Change(t => t.Failed, Retry);

    public void DeleteDone()
    {
        foreach (var task in bulkUpdateRepository.GetTasks().Where(t => t.Done))
        {
            bulkUpdateRepository.DeleteTask(task.Id);
        }
    }

    public void MoveTaskToTop(ObjectId id)
    {
        // DefaultIfEmpty gives 0 for an empty queue. With orders 3, 5 and 8 the task moves to 2,
        // and because its own Order counts too, moving the top task again lowers it by one.
        var first = bulkUpdateRepository.GetTasks().Select(t => t.Order).DefaultIfEmpty().Min();
        Change(t => t.Id == id, t => t.Order = first - 1);
    }

    /// <summary>
    /// Each task the predicate picks is changed and written back on its own.
    /// </summary>
    private void Change(Func<BulkUpdateSensorTask, bool> which, Action<BulkUpdateSensorTask> change)
    {
        foreach (var task in bulkUpdateRepository.GetTasks().Where(which))
        {
            change(task);
            bulkUpdateRepository.Update(task);
        }
    }

    private static void Retry(BulkUpdateSensorTask task)
    {
        task.Failed = false;
        task.FailureMessage = null;
        task.Pending = true;
    }

    /// <summary>
    /// Reports each stage; returns why it failed, or null.
    /// </summary>
    private async Task<string?> Update(string? firmwareVersion, ulong address, SensorType sensorType, Dictionary<string, ConfigurationValue> overrides,
        ObjectId? bulkUpdateId, IObserver<ProgressInfo> progress, CancellationToken cancellationToken)
    {
        // Each report carries the bulk task id, so listeners can tell queue tasks apart; single
        // updates send null.
        void Report(UpdateStatus status, string? message = null, uint percentage = 0) =>
            progress.OnNext(new ProgressInfo(bulkUpdateId, status, message, percentage));
        string Fail(string message)
        {
            Report(UpdateStatus.Error, message);
            return message;
        }

        Report(UpdateStatus.Starting);
        var mac = MacConverter.ToPhysicalAddress(address);
        // A version string Make cannot parse and a missing pack give the same failure, before
        // anything is read from the sensor.
        if (FirmwareVersion.Make(firmwareVersion) is not { } version
            || dataPackRepository.TryGetSensorDataPackByVersion(sensorType, version.CurVersionWithoutBuildnumber) is not { } pack)
        {
            return Fail($"There is no {sensorType} data pack for firmware {firmwareVersion}.");
        }

        Report(UpdateStatus.Reading);
        // A backup left by an unfinished earlier attempt is used instead of reading the sensor
        // again, so the configuration from before that attempt is what gets written back.
        var backup = configurationBackupRepository.TryGetBackup(mac);
        if (backup is null)
        {
            var read = await sensorConfigProvider.GetSensorConfig(address, cancellationToken);
            if (!read.IsSuccess)
            {
                return Fail(read.ForceError());
            }
            // Keyed by characteristic name; every decoded value is kept, writable or not, since
            // WriteValues filters later.
            backup = read.Force().SensorConfig.Characteristics.ToDictionary(v => v.Name.Value, ConfigurationValue.FromSensorCharacteristicValue);
            configurationBackupRepository.SaveBackup(mac, backup);
        }

        // Set only after a successful upload, so the finally block deletes a file exactly when one
        // was uploaded, on success, failure or cancellation.
        string? fileToken = null;
        try
        {
            var upload = await client.UploadFileAsync(new UploadFileRequest { Contents = ByteString.CopyFrom(pack.GblFileRetriever()) },
                cancellationToken: cancellationToken);
            if (upload.ResultCase != UploadFileResult.ResultOneofCase.Success)
            {
                return Fail($"The firmware file could not be uploaded ({upload.Error.ErrorType}).");
            }
            fileToken = upload.Success.FileToken;
            // The using disposes the streaming call on every way out of this block, early returns
            // included.
            using var call = client.Update(new UpdateRequest
            {
                FileToken = fileToken, BluetoothAddress = address, Pin = BluetoothClientWrapper.Pin(address),
                BluetoothOptions = BluetoothClientWrapper.Options(metadataStorage)
            }, cancellationToken: cancellationToken);
            // The update counts as flashed when the stream ends without an error answer; the first
            // error answer ends the update as failed.
            while (await call.ResponseStream.MoveNext(cancellationToken))
            {
                var answer = call.ResponseStream.Current;
                if (answer.ResultCase == UpdateProgress.ResultOneofCase.Error)
                {
                    return Fail($"The firmware update failed ({answer.Error.ErrorType}).");
                }
                Report(UpdateStatus.Writing, answer.Success.Message, answer.Success.Percentage);
            }
        }
        catch (Exception e) when (e is RpcException or OperationCanceledException)
        {
            // Only RPC failures and cancellation become a failure message, and any other exception
            // reaches the caller.
            return Fail(e.Message);
        }
        finally
        {
            if (fileToken is not null)
            {
                try
                {
                    // No token is passed, so the file is deleted even after cancellation; a
                    // failing delete is ignored and does not change the result.
                    await client.DeleteFileAsync(new DeleteFileRequest { FileToken = fileToken });
                }
                catch (RpcException)
                {
                }
            }
        }

        Report(UpdateStatus.Validating);
        // With overrides for the manufacturer id and a tyre setting while codes are checked, only
        // the tyre setting replaces the backup's value.
        string[] ids = [pack.GattFile.ManufacturerId.Name, pack.GattFile.SeriesId.Name];
        // Works on a copy so the stored backup stays whole if the write fails; overrides replace
        // backup values by name and add names the backup lacks.
        var values = new Dictionary<string, ConfigurationValue>(backup);
        foreach (var (name, value) in overrides.Where(x => !(licenseCheck.GetCheckSecurityCodes() && ids.Contains(x.Key))))
        {
            values[name] = value;
        }
        // Every value the new pack lets write is sent, changed or not; names the new pack does not
        // define, or values that no longer fit it, are dropped without an error.
        var written = await sensorConfigProvider.WriteValues(address, pack,
            values.Select(x => x.Value.ToSensorCharacteristicValue(new(x.Key))), cancellationToken);
        if (!written.IsSuccess)
        {
            return Fail($"The configuration could not be written back ({written.ForceError()}).");
        }
        // The backup goes only after a successful write-back.
        configurationBackupRepository.DeleteBackup(mac);
        Report(UpdateStatus.Completed, $"Firmware {version.CurValue} installed.");
        return null;
    }
}
