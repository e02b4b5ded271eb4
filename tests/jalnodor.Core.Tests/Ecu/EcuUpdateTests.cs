/*
 * Tests the XCP firmware update of the FR ECU against a FakeDcs. Flash builds an EcuOverXcpUpdate
 * on the fake's clients and data pack. It records each progress report together with the static
 * InFWUpdate flag for FR at that moment, plus one more flag after Update returns. The fake streams
 * its FlashAnswers only when the uploaded A2L is FR's and the S-records are the pack's. A run that
 * reaches those answers has therefore sent the right files.
 */
using System.Reactive.Linq;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuFirmwareUpdate;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using Microsoft.Extensions.Options;
using static jalnodor.Core.IProgress;

namespace jalnodor.Core.Tests.Ecu;

public class EcuUpdateTests
{
    private static async Task<(List<EcuUpdateProgress> Progress, List<bool> InUpdate)> Flash(FakeDcs dcs, string version)
    {
        var update = new EcuOverXcpUpdate(dcs.Client<EcuUpdateService.EcuUpdateServiceClient>(),
            dcs.Client<EcuFileUploadService.EcuFileUploadServiceClient>(), dcs.DataPacks, Options.Create(new EcuFileOptions()));
        var progress = new List<EcuUpdateProgress>();
        var inUpdate = new List<bool>();
        using (update.Progress.Subscribe(p =>
               {
                   progress.Add(p);
                   // InFWUpdate is read inside the handler, so each entry shows the flag at the
                   // moment that report arrived.
                   inUpdate.Add(EcuOverXcpUpdate.InFWUpdate[Location.FR.Index]);
               }))
        {
            await update.Update(Location.FR, FirmwareVersion.Make(version), CancellationToken.None);
        }
        // This extra entry is read after Update has returned and the subscription is disposed,
        // which shows whether the flag was cleared at the end.
        inUpdate.Add(EcuOverXcpUpdate.InFWUpdate[Location.FR.Index]);
        return (progress, inUpdate);
    }

    [Fact]
    public async Task FlashingTellsTheDcsProgress_AndMarksTheEcuInUpdateMeanwhile()
    {
        await using var dcs = await FakeDcs.Start();
        dcs.FlashAnswers.AddRange([new() { Success = new() { Percentage = 40 } }, new() { Success = new() { Percentage = 100 } }]);

        var (progress, inUpdate) = await Flash(dcs, "1.0");

        // A Started report at 0 is followed by one Ongoing report per fake answer (40, then 100)
        // and a Finished report at 100.
        Assert.Equal([(0u, ProgressStatus.Started), (40u, ProgressStatus.Ongoing), (100u, ProgressStatus.Ongoing), (100u, ProgressStatus.Finished)],
            progress.Select(p => (p.Percentage, p.Status)));
        // There are four flags taken during the four reports, and a fifth after the update, which
        // must be false.
        Assert.Equal([true, true, true, true, false], inUpdate);
        // Files is empty only if every uploaded file was removed again through DeleteFile.
        Assert.Empty(dcs.Files);
    }

    [Theory]
    [InlineData("1.0", "Flashing failed: FailedToProgramFlashBytes")]
    [InlineData("2.0", "No data pack for firmware version 2.0.")]
    public async Task AFailedOrImpossibleFlashEndsInAnError(string version, string message)
    {
        await using var dcs = await FakeDcs.Start();
        // For "1.0" the fake streams 30% and then an error. The pack holds only version 1.0, so
        // for "2.0" no flash is expected to start.
        dcs.FlashAnswers.AddRange([new() { Success = new() { Percentage = 30 } }, new() { Error = new() { ErrorType = ErrorType.FailedToProgramFlashBytes } }]);

        var (progress, inUpdate) = await Flash(dcs, version);

        // Either way, the last report must be an Error carrying the expected message, and the ECU
        // must no longer be marked in update.
        Assert.Equal((ProgressStatus.Error, message), (progress[^1].Status, progress[^1].Message));
        Assert.False(inUpdate[^1]);
    }
}
