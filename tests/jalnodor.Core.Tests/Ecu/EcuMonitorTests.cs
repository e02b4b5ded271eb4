/*
 * Tests the ECU monitor and the client facade's CAN status against a FakeDcs served over loopback
 * gRPC. The first test waits for the monitor to publish the fake's default ECU as connected. It
 * then feeds signals through the fake's signal channel, empties the ECU list and discovers again,
 * expecting FL to go offline while keeping its flags. The second test sets the configuration
 * result and an optional adapter state, then watches the facade's CAN connection status. Every
 * wait has a ten-second timeout, so a state that never comes fails the test instead of hanging it.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.DeviceCommunicationService.Can.Interface;
using static jalnodor.Core.Ecu.EcuMonitor.EcuMonitor;
using UsbState = jalnodor.DeviceCommunicationService.Can.Interface.CanUsbAdapterState.Types.UsbState;

namespace jalnodor.Core.Tests.Ecu;

public class EcuMonitorTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Flattens each emitted batch of ECU states into single states and completes with the first
    /// one that matches; Timeout makes the task fail with a TimeoutException after Wait.
    /// </summary>
    private static Task<EcuState> State(IEcuMonitor monitor, Func<EcuState, bool> condition) =>
        monitor.EcuStates.SelectMany(x => x).FirstAsync(condition).Timeout(Wait).ToTask();

    [Fact]
    public async Task DiscoveredEcusAreConnected_SignalsSetTheirFlags_AndAnEcuNotFoundAgainGoesOffline()
    {
        await using var dcs = await FakeDcs.Start();
        // An empty temporary file serves as the DBC file path; the fake's UploadDbcFile ignores
        // the contents and always answers with the token "dbc".
        var dbc = Path.GetTempFileName();
        var facade = dcs.Facade(new EcuFileOptions { DbcFile = dbc });
        var monitor = new EcuMonitor(facade, dcs.DataPacks);

        // The fake's default discovery holds one ECU at location 0 with version 1.0 build 7, which
        // is expected as FL with firmware "1.0", patch "7" and no update offered, since the fake's
        // data pack is also at 1.0.
        var found = await State(monitor, s => s.ConnectionStatus == ConnectionStatus.Connected);
        Assert.Equal((Location.FL, "1.0", "7", false), (found.Location, found.FirmwareVersion!.CurValue, found.FirmwareVersion.Patch, found.FirmwareUpdateAvailable));

        var seen = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // TryWrite on the unbounded channel does not block, and the fake's Subscribe streams the
        // update to the monitor. FL gets CAN_ERROR and VehSpeedRxTimeout at 1 and HIGH_VOLTAGE at
        // 0, and ECU_RR is a device that discovery never reported.
        dcs.Signals.Writer.TryWrite(new SignalUpdate { Success = new() { Signals =
        {
            new Signal { DeviceName = "ECU_FL", SignalName = "CAN_ERROR", CurrentValue = 1, LastUpdate = Timestamp.FromDateTime(seen) },
            new Signal { DeviceName = "ECU_FL", SignalName = "VehSpeedRxTimeout", CurrentValue = 1, LastUpdate = Timestamp.FromDateTime(seen) },
            new Signal { DeviceName = "ECU_FL", SignalName = "HIGH_VOLTAGE", CurrentValue = 0, LastUpdate = Timestamp.FromDateTime(seen) },
            new Signal { DeviceName = "ECU_RR", SignalName = "LOW_VOLTAGE", CurrentValue = 1, LastUpdate = Timestamp.FromDateTime(seen) }
        } } });
        var flagged = await State(monitor, s => s.Location == Location.FL && s.CanError.Error);
        // Two CanError flags are expected from the two signals at 1, and HIGH_VOLTAGE at 0 is
        // expected to leave every EcuError flag false.
        Assert.Equal(new CanError(true, false, false, false, true), flagged.CanError);
        Assert.Equal(new EcuError(false, false, false, false), flagged.EcuError);
        Assert.Equal(seen, flagged.LastSeenTimestamp);
        // An ECU known only from signals is expected to stay Offline with no firmware version, yet
        // still carry its LowVoltage flag.
        var heardOnly = await State(monitor, s => s.Location == Location.RR);
        Assert.Equal((ConnectionStatus.Offline, true, null), (heardOnly.ConnectionStatus, heardOnly.EcuError.LowVoltage, heardOnly.FirmwareVersion));

        // With Ecus empty, the next Discover returns no ECUs. The fake ignores both arguments.
        dcs.Ecus.Clear();
        facade.Discover(0x7F0, 200);
        var gone = await State(monitor, s => s.Location == Location.FL && s.ConnectionStatus == ConnectionStatus.Offline);
        Assert.True(gone.CanError.Error);
    }

    [Theory]
    [InlineData(SetConfigurationResponse.Types.Result.AdapterManufacturerNotInstalled, null, CanConnectionStatus.AdapterNotInstalled)]
    [InlineData(SetConfigurationResponse.Types.Result.Success, null, CanConnectionStatus.Connected)]
    [InlineData(SetConfigurationResponse.Types.Result.Success, UsbState.Removed, CanConnectionStatus.AdapterRemoved)]
    public async Task TheCanStatusFollowsTheAdapterConfigurationAndPlugging(SetConfigurationResponse.Types.Result configured, UsbState? plugged,
        CanConnectionStatus expected)
    {
        await using var dcs = await FakeDcs.Start();
        // This is set before the facade exists, so the facade's first SetConfiguration call
        // already gets this result.
        dcs.ConfigurationResult = configured;
        // The unbounded channel keeps the queued state until the facade's subscription reads it,
        // so writing it early is not lost.
        if (plugged is { } state)
            dcs.AdapterStates.Writer.TryWrite(state);

        var facade = dcs.Facade();

        // Merging in Observable.Return reads the status once at subscription, so a status reached
        // before the handler was attached is still seen; each later event reads the property
        // again.
        var status = Observable.FromEventPattern(h => facade.CanConnectionStatusChanged += h, h => facade.CanConnectionStatusChanged -= h)
            .Select(x => x.EventArgs).Merge(Observable.Return(EventArgs.Empty))
            .Select(_ => facade.CanConnectionStatus);
        Assert.Equal(expected, await status.FirstAsync(s => s == expected).Timeout(Wait));
    }
}
