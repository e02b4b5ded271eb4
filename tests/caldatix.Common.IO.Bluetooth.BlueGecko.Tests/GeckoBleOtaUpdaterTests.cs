/*
 * Runs the Gecko OTA updater against the fake device. A 1000-byte image is written to a temp file
 * and uploaded through the OTA service's control and data characteristics. xUnit builds a new
 * instance per test, so each test gets fresh fakes and its own file, which Dispose deletes.
 */
using caldatix.Common.IO.Bluetooth.Exceptions;
using caldatix.Common.Utilities.File;

namespace caldatix.Common.IO.Bluetooth.BlueGecko.Tests;

public class GeckoBleOtaUpdaterTests : IDisposable
{
    const string OtaService = "1D14D6EE-FD63-4FA1-BFA4-8F47B42119F0";

    readonly FakeCharacteristic Control = new("F7BF3564-FB6D-4E53-88A4-5E37E0326063");
    readonly FakeCharacteristic Data = new("984227F3-34FC-4045-A5D0-2C581F81A153");
    readonly string Firmware = Path.GetTempFileName();
    readonly byte[] Image = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();

    public GeckoBleOtaUpdaterTests() => File.WriteAllBytes(Firmware, Image);

    public void Dispose() => File.Delete(Firmware);

    /// <summary>
    /// The device is initialised before the updater is built, and states keeps every status
    /// published after that.
    /// </summary>
    async Task<(GeckoBleOtaUpdater, List<UpdateStatus>)> Updater()
    {
        var device = new GeckoBleDevice(new FakeRemoteDevice(new FakeService(OtaService, Control, Data)), new NullLogger());
        await device.Initialise();
        var updater = new GeckoBleOtaUpdater(device, new FileLoader(), new NullLogger());
        var states = new List<UpdateStatus>();
        updater.StateUpdates.Subscribe(states.Add);
        return (updater, states);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the device resets on Close and drops the link
    public async Task Update_writes_begin_chunks_end_close_and_completes(bool closeFails)
    {
        var (updater, states) = await Updater();
        // Only the one-byte 0x04 write fails, and the update must still complete.
        if (closeFails) Control.Fail = b => b is [0x04] ? new BluetoothException("link lost") : null;

        await updater.Update(Firmware, CancellationToken.None);

        // Each control write must be exactly one byte.
        Assert.Equal(new byte[] { 0x00, 0x03, 0x04 }, Control.Writes.Select(Assert.Single));
        // The image goes in chunks of at most 244 bytes: four full chunks make 976, which leaves
        // 24.
        Assert.Equal(new[] { 244, 244, 244, 244, 24 }, Data.Writes.Select(c => c.Length));
        Assert.Equal(Image, Data.Writes.SelectMany(c => c));
        // There is one Uploading status for each count from 0 to 5, and then UploadComplete at 5
        // of 5.
        Assert.Equal(Enumerable.Range(0, 6), states.Take(6).Select(s => s.Current));
        Assert.All(states.Take(6), s => Assert.Equal(UpdateState.Uploading, s.State));
        Assert.Equal((UpdateState.UploadComplete, 5, 5), (states[6].State, states[6].Current, states[6].Total));
        Assert.Equal(UpdateState.UploadComplete, updater.State.State);
    }

    [Fact]
    public async Task A_failed_chunk_write_reports_failed_and_rethrows()
    {
        var (updater, states) = await Updater();
        Data.Fail = _ => new GattOperationFailedException("write failed");

        await Assert.ThrowsAsync<GattOperationFailedException>(() => updater.Update(Firmware, CancellationToken.None));

        // The failure is reported at 0 of 5, and the control point gets nothing after 0x00.
        Assert.Equal((UpdateState.UploadFailed, 0, 5), (states[^1].State, states[^1].Current, states[^1].Total));
        Assert.Equal(new byte[] { 0x00 }, Assert.Single(Control.Writes));
    }

    [Fact]
    public async Task A_cancelled_upload_closes_without_ending_the_partial_image()
    {
        var (updater, states) = await Updater();
        using var cancel = new CancellationTokenSource();
        // The hook runs after the write is recorded, so a count of 2 cancels during the second
        // chunk. The upload must then return without throwing and send 0x04 but not 0x03.
        Data.Fail = _ => { if (Data.Writes.Count == 2) cancel.Cancel(); return null; };

        await updater.Update(Firmware, cancel.Token);

        Assert.Equal(new byte[] { 0x00, 0x04 }, Control.Writes.Select(Assert.Single));
        Assert.Equal(2, Data.Writes.Count);
        Assert.Equal(UpdateState.UploadCancelled, states[^1].State);
    }

    [Fact]
    public async Task Initialise_needs_the_OTA_service()
    {
        // A service with another UUID is a device without the OTA service.
        var device = new GeckoBleDevice(new FakeRemoteDevice(new FakeService("0000180A-0000-1000-8000-00805F9B34FB", Control)), new NullLogger());

        await Assert.ThrowsAsync<GattUuidNotFoundException>(device.Initialise);
    }
}
