/*
 * Checks that SensorStateMonitor turns an advertisement from FakeDcs.Advertise, with its default
 * arguments, into a decoded reading. It also checks that a sensor is marked offline once its last
 * advertisement is older than the configured timeout. Clearing offline sensors keeps online ones,
 * and clearing all empties the list.
 */
using System.Reactive.Linq;
using caldatix.OneSystem.Common.Tpms.Models;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Tests.Ecu;
using jalnodor.Core.Utilities;

namespace jalnodor.Core.Tests.Sensor;

public class SensorMonitorTests
{
    [Fact]
    public async Task ASensorsAdvertisement_IsDecodedIntoItsReading()
    {
        await using var dcs = await FakeDcs.Start();
        var sensors = new SensorStack(dcs);

        await sensors.Seen();

        var reading = sensors.Monitor.GetLastReading(SensorStack.Mac)!;
        // The RSSI of -50 is Advertise's default.
        Assert.Equal((SensorType.TPMS, "4.0", 2500.0, -50.0, "Excellent"),
            (reading.SensorType, reading.FirmwareVersion!.CurValue, reading.Pressure!.InMillibars, reading.SignalStrength!.Rssi, reading.SignalStrength.Description));
        Assert.Equal((9, WheelPosition.RearLeft, 3, 4, 78), (reading.VehicleId!.Id, reading.WheelPosition, reading.TyreType!.Type, reading.TyreSet!.Set,
            reading.BatteryLevel!.AsPercentage));
        Assert.Equal(new SensorError(true, false, false, false, false, true, false, "BatteryLow"), reading.SensorError);
        Assert.Null(reading.SecurityCode);
        Assert.Equal((false, true), (reading.FirmwareUpdateAvailable, reading.IsConnectable));
    }

    [Fact]
    public async Task ASensorNotSeenForTheTimeout_IsOffline_AndClearingOfflineSensorsKeepsTheOnlineOnes()
    {
        await using var dcs = await FakeDcs.Start();
        var sensors = new SensorStack(dcs);
        const ulong old = 0x0A0000000001;
        await sensors.Seen();
        // Seen one second past the timeout, so this sensor is already offline when it is added.
        await sensors.Seen(old, DateTimeOffset.Now.AddSeconds(-dcs.Metadata.Settings.SensorMonitorSettings.OfflineSensorTimeoutInSeconds - 1));

        // The old sensor gives null when the second argument is true, and its stored reading when
        // it is false.
        Assert.Null(sensors.Monitor.GetLastReading(MacConverter.ToPhysicalAddress(old), true));
        Assert.NotNull(sensors.Monitor.GetLastReading(MacConverter.ToPhysicalAddress(old), false));
        Assert.NotNull(sensors.Monitor.GetLastReading(SensorStack.Mac, true));

        sensors.Monitor.ClearOfflineSensors();
        // Readings is expected to hand a new subscriber the current list at once, so FirstAsync
        // sees the state after clearing.
        Assert.Equal([SensorStack.Mac], (await sensors.Monitor.Readings.FirstAsync()).Select(r => r.Address));
        sensors.Monitor.ClearAllSensors();
        Assert.Empty(await sensors.Monitor.Readings.FirstAsync());
    }
}
