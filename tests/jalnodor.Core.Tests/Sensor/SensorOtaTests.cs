/*
 * Runs BlueGeckoOtaUpdate against FakeDcs. A single update backs up the sensor's config, uploads
 * and flashes the pack's file, writes the config back and deletes the upload, reporting each stage
 * as progress. A failure at any stage ends with an Error progress, and the backup stays only once
 * it has been taken. The bulk test drives the BulkUpdateRepository queue through the updater's
 * reorder, suspend, retry and delete calls.
 */
using caldatix.OneSystem.Common.Tpms.Claiming;
using jalnodor.Core.Data;
using jalnodor.Core.Data.BulkUpdate;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;
using jalnodor.Core.Tests.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using LiteDB;
using WireErrorType = jalnodor.DeviceCommunicationService.Bluetooth.Interface.ErrorType;

namespace jalnodor.Core.Tests.Sensor;

public class SensorOtaTests
{
    /// <summary>
    /// FakeDcs streams these on each flash, and the two answers become the Writing progress at 50
    /// and 100 percent.
    /// </summary>
    private static readonly UpdateProgress[] Flashing = [new() { Success = new() { Percentage = 50, Message = "Uploading firmware..." } },
        new() { Success = new() { Percentage = 100, Message = "Upload complete" } }];

    private static async Task<(SensorStack Sensors, List<ProgressInfo> Progress)> Started(FakeDcs dcs)
    {
        var sensors = new SensorStack(dcs);
        await sensors.Seen();
        dcs.OtaAnswers.AddRange(Flashing);
        var progress = new List<ProgressInfo>();
        // Single and bulk progress go into one list, so tests see both in the order they were
        // raised.
        sensors.Ota.SingleUpdateProgress.Subscribe(progress.Add);
        sensors.Ota.BulkUpdateProgress.Subscribe(progress.Add);
        return (sensors, progress);
    }

    [Fact]
    public async Task AnUpdate_BacksUpTheConfig_FlashesThePacksFile_AndWritesTheConfigBack()
    {
        await using var dcs = await FakeDcs.Start();
        var (sensors, progress) = await Started(dcs);
        // Set after Seen so that the backup and the restore carry VEHICLE_ID 9 rather than the
        // default.
        dcs.Sensors[SensorStack.Address][FakeDcs.Uuid(4).ToString()] = [0, 0, 0, 9];

        await sensors.Ota.UpdateSingle("4.0", SensorStack.Address, SensorType.TPMS, CancellationToken.None);

        Assert.Equal([(UpdateStatus.Starting, 0u), (UpdateStatus.Reading, 0u), (UpdateStatus.Writing, 50u), (UpdateStatus.Writing, 100u),
            (UpdateStatus.Validating, 0u), (UpdateStatus.Completed, 0u)], progress.Select(p => (p.Status, p.Percentage)));
        // A single update carries no bulk id.
        Assert.All(progress, p => Assert.Null(p.BulkUpdateId));
        Assert.Equal((SensorStack.Address, SvcGenerator.GenerateCode(SensorStack.Mac.GetAddressBytes())),
            (Assert.Single(dcs.OtaUpdates).BluetoothAddress, dcs.OtaUpdates[0].Pin));
        // The uploaded file is deleted once the update ends.
        Assert.Empty(dcs.OtaFiles);
        var restore = Assert.Single(dcs.SensorWrites).ValueParameters.ToDictionary(p => p.CharacteristicUuid, p => p.Value.ToByteArray());
        // Six of the seven characteristics that AddSensor creates are written back.
        Assert.Equal(6, restore.Count);
        Assert.Equal([0, 0, 0, 9], restore[FakeDcs.Uuid(4).ToString()]);
        // A successful restore removes the backup.
        Assert.Null(sensors.Backups.TryGetBackup(SensorStack.Mac));
    }

    /// <summary>
    /// The backup is taken after Reading. Upload, flash and restore failures therefore keep it,
    /// while version and read failures never make one.
    /// </summary>
    [Theory]
    [InlineData("version", UpdateStatus.Starting, false)]
    [InlineData("read", UpdateStatus.Reading, false)]
    [InlineData("upload", UpdateStatus.Reading, true)]
    [InlineData("flash", UpdateStatus.Writing, true)]
    [InlineData("restore", UpdateStatus.Validating, true)]
    public async Task AFailedStage_EndsTheUpdateWithAnError_AndKeepsTheBackupOnceTaken(string failure, UpdateStatus lastStage, bool backupKept)
    {
        await using var dcs = await FakeDcs.Start();
        var (sensors, progress) = await Started(dcs);
        // No pack has version 9.9, so that case fails at Starting, before any backup.
        var version = failure == "version" ? "9.9" : "4.0";
        switch (failure)
        {
            case "read": dcs.GetError = WireErrorType.DeviceUnreachable; break;
            case "upload": dcs.UploadFails = true; break;
            // Inserted between the 50 and 100 percent answers, so the update fails while Writing.
            case "flash": dcs.OtaAnswers.Insert(1, new() { Error = new() { ErrorType = UpdateProgress.Types.ErrorData.Types.ErrorType.GattDeviceError } }); break;
            // The config write-back fails here, and the update is expected to stop at Validating.
            case "restore": dcs.SetError = WireErrorType.GattProtocolError; break;
        }

        await sensors.Ota.UpdateSingle(version, SensorStack.Address, SensorType.TPMS, CancellationToken.None);

        // Only the last two progress entries are checked: the stage that failed, then Error.
        Assert.Equal([lastStage, UpdateStatus.Error], progress.Skip(progress.Count - 2).Select(p => p.Status));
        Assert.False(string.IsNullOrEmpty(progress[^1].Message));
        // Even a failed update leaves no uploaded file behind.
        Assert.Empty(dcs.OtaFiles);
        Assert.Equal(backupKept, sensors.Backups.TryGetBackup(SensorStack.Mac) is not null);
    }

    [Fact]
    public async Task TheBulkQueue_RunsPendingTasksInOrder_RecordsFailures_AndCanBeReordered_Suspended_Retried_AndCleared()
    {
        await using var dcs = await FakeDcs.Start();
        var (sensors, progress) = await Started(dcs);
        var unseen = PhysicalAddressOf(0x0A0000000002);
        // Inside this method, Task names this local builder, not the Task type. Each task asks for
        // version 4.0 and overrides VEHICLE_ID and SERIES_ID.
        BulkUpdateSensorTask Task(System.Net.NetworkInformation.PhysicalAddress mac) => new()
        {
            SensorAddress = mac, SensorType = SensorType.TPMS, TargetVersion = "4.0",
            CharacteristicOverrides = new() { ["VEHICLE_ID"] = new ConfigurationValue { Number = 7 }, ["SERIES_ID"] = new ConfigurationValue { Number = 2 } }
        };
        sensors.Queue.Enqueue([Task(unseen), Task(SensorStack.Mac), Task(SensorStack.Mac)]);
        // GetTasks lists the three tasks in enqueue order, so the unseen sensor's task comes
        // first; the switch expression only splits the array into three names.
        var (failing, updating, suspended) = sensors.Queue.GetTasks().Select(t => t.Id).ToArray() switch { var ids => (ids[0], ids[1], ids[2]) };

        // Moved ahead of the unseen sensor's task so that it runs first; the run skips the
        // suspended task.
        sensors.Ota.MoveTaskToTop(updating);
        sensors.Ota.SuspendTask(suspended);
        await sensors.Ota.RunBulkUpdateProcess(CancellationToken.None);

        Assert.Null(sensors.Ota.CurrentBulkTask);
        // The unseen address was never advertised, so its task fails with a message, while the
        // suspended task is neither done nor failed.
        Assert.Equal([(updating, true, false, true), (failing, false, true, false), (suspended, false, false, true)],
            sensors.Queue.GetTasks().Select(t => (t.Id, t.Done, t.Failed, t.FailureMessage is null)));
        Assert.Equal([updating, failing], progress.Where(p => p.Status == UpdateStatus.Starting).Select(p => p.BulkUpdateId));
        // VEHICLE_ID 7 is applied, while Uuid(2) keeping 0, 0, 0, 1 shows the SERIES_ID override
        // of 2 is expected not to be written.
        Assert.Equal([0, 0, 0, 7], dcs.Sensors[SensorStack.Address][FakeDcs.Uuid(4).ToString()]);
        Assert.Equal([0, 0, 0, 1], dcs.Sensors[SensorStack.Address][FakeDcs.Uuid(2).ToString()]);

        // RetryFailed and ResumeTask make both remaining tasks pending again, and DeleteDone drops
        // the finished one.
        sensors.Ota.RetryFailed();
        sensors.Ota.ResumeTask(suspended);
        sensors.Ota.DeleteDone();
        Assert.Equal([(failing, true), (suspended, true)], sensors.Queue.GetTasks().Select(t => (t.Id, t.Pending)));
        // After everything is suspended and the failed task is deleted, only the suspended task
        // remains, and it is not pending.
        sensors.Ota.SuspendAllTasks();
        sensors.Queue.DeleteTask(failing);
        Assert.Equal([(suspended, false)], sensors.Queue.GetTasks().Select(t => (t.Id, t.Pending)));
    }

    private static System.Net.NetworkInformation.PhysicalAddress PhysicalAddressOf(ulong address) => MacConverter.ToPhysicalAddress(address);
}
