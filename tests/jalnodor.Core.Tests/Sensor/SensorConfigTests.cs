/*
 * Checks SensorConfigProvider against FakeDcs in five areas. It reads a sensor's raw
 * characteristics as the pack's named values with the variant, and reports sync status against the
 * registered project config. It writes only changed values, refuses writes for each listed reason,
 * and performs a factory reset. Most tests start from Claimed, since writes need a sensor that is
 * both seen and claimed. VEHICLE_ID sits at Uuid(4) as four big-endian bytes, which is where the
 * assertions look.
 */
using System.Reactive.Linq;
using caldatix.OneSystem.Common.Tpms.Claiming;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Tests.Ecu;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using ErrorType = jalnodor.Core.Sensor.SensorConfig.ErrorType;
using WireErrorType = jalnodor.DeviceCommunicationService.Bluetooth.Interface.ErrorType;

namespace jalnodor.Core.Tests.Sensor;

public class SensorConfigTests
{
    private static CharacteristicValue Number(string name, double value) => new CharacteristicValue.Number(new(name), value);

    /// <summary>
    /// Claims the sensor by hand with the code SvcGenerator derives from its MAC bytes. The write
    /// and update tests later expect this same code as the PIN.
    /// </summary>
    private static async Task<SensorStack> Claimed(FakeDcs dcs)
    {
        var sensors = new SensorStack(dcs);
        await sensors.Seen();
        sensors.Claiming.AddManualClaim(SensorStack.Mac, SvcGenerator.GenerateCode(SensorStack.Mac.GetAddressBytes()), "");
        return sensors;
    }

    [Fact]
    public async Task TheConfigIsReadAsThePacksValues_WithItsVariant_AndToldInOrOutOfSyncWithTheProject()
    {
        await using var dcs = await FakeDcs.Start();
        var sensors = new SensorStack(dcs);
        await sensors.Seen();
        var statuses = new List<SyncStatus>();
        // Collects every status from each emission, so the list checked at the end is the whole
        // history of changes.
        using var _ = sensors.Provider.SyncStatusChanges.Subscribe(x => statuses.AddRange(x.Select(s => s.status)));
        // The project's TYRE_TYPE of 5 differs from the sensor's 0, yet the first expected status
        // is InSync. The comparison is therefore expected to leave that read-only characteristic
        // out.
        sensors.Provider.RegisterLocalConfigurationChanges([(SensorStack.Mac, new SensorConfig([Number("VEHICLE_ID", 0), Number("TYRE_TYPE", 5)]))]);

        var config = (await sensors.Provider.GetSensorConfig(SensorStack.Address, CancellationToken.None)).Force();

        // Version 4.0 comes from the major version that FakeDcs patches into the pack.
        Assert.Equal(("Standard", new Version(4, 0)), (config.VariantName!.Value, config.DataPack.Version));
        // Ordering by name makes the comparison independent of the order the provider returns.
        // WHEEL_POSITION comes back as an enum name rather than a number.
        Assert.Equal([
            Number("MANUFACTURER_ID", 1), Number("SERIES_ID", 1), Number("TEAM_ID", 1), Number("TYRE_SET", 0), Number("TYRE_TYPE", 0),
            Number("VEHICLE_ID", 0), new CharacteristicValue.Enum(new("WHEEL_POSITION"), "Unknown")
        ], config.SensorConfig.Characteristics.OrderBy(c => c.Name.Value, StringComparer.Ordinal));
        // A VEHICLE_ID of 2 against the sensor's 0 gives OutOfSync, and the failed read that
        // follows gives Offline.
        sensors.Provider.RegisterLocalConfigurationChanges([(SensorStack.Mac, new SensorConfig([Number("VEHICLE_ID", 2)]))]);
        dcs.GetError = WireErrorType.DeviceUnreachable;
        Assert.False((await sensors.Provider.GetSensorConfig(SensorStack.Address, CancellationToken.None)).IsSuccess);
        Assert.Equal([SyncStatus.InSync, SyncStatus.OutOfSync, SyncStatus.Offline], statuses);
    }

    [Fact]
    public async Task OnlyChangedValuesAreWritten_WithTheClaimCodeAsPin_OnOneConnectionUntilTheTokenIsDisposed()
    {
        await using var dcs = await FakeDcs.Start();
        var sensors = await Claimed(dcs);

        // Inside this scope the write is sent with KeepAlive true, which the assertions below
        // check.
        using (sensors.Provider.BluetoothClientWrapper.MakeDisconnectToken(SensorStack.Address))
        {
            // Only VEHICLE_ID differs from the sensor. MANUFACTURER_ID and TYRE_TYPE repeat the
            // current values and Variant names the current variant, so a single characteristic is
            // expected in the write.
            var written = await sensors.Provider.SetSensorConfig(SensorStack.Address,
                [Number("MANUFACTURER_ID", 1), Number("VEHICLE_ID", 258), Number("TYRE_TYPE", 0), new CharacteristicValue.Enum(new("Variant"), "Standard")],
                CancellationToken.None);
            Assert.True(written.IsSuccess);
        }

        var write = Assert.Single(dcs.SensorWrites);
        Assert.Equal((SvcGenerator.GenerateCode(SensorStack.Mac.GetAddressBytes()), true), (write.Pin, write.KeepAlive));
        // 258 is 0x0102, written as the four bytes 0, 0, 1, 2.
        Assert.Equal([(FakeDcs.Uuid(4).ToString(), new byte[] { 0, 0, 1, 2 })],
            write.ValueParameters.Select(p => (p.CharacteristicUuid, p.Value.ToByteArray())));
    }

    [Theory]
    [InlineData("offline")]
    [InlineData("unclaimed")]
    [InlineData("ids")]
    [InlineData("readOnly")]
    [InlineData("format")]
    [InlineData("dcs")]
    public async Task AWriteIsRefused_AndNothingWritten_ForEachReason(string reason)
    {
        await using var dcs = await FakeDcs.Start();
        var sensors = await Claimed(dcs);
        // VEHICLE_ID 1 is an allowed change, so in the offline, unclaimed and dcs cases only the
        // switch's setup causes the refusal.
        CharacteristicValue value = Number("VEHICLE_ID", 1);
        switch (reason)
        {
            case "offline":
                sensors.Monitor.ClearAllSensors();
                break;
            case "unclaimed":
                sensors.Claiming.RemoveClaims([SensorStack.Mac.ToString()]);
                break;
            case "ids":
                value = Number("SERIES_ID", 2);
                break;
            case "readOnly":
                value = Number("TYRE_TYPE", 1);
                break;
            case "format":
                value = new CharacteristicValue.Enum(new("WHEEL_POSITION"), "Spare");
                break;
            case "dcs":
                // The wire PairingError is expected to come back as ErrorType.Denied.
                dcs.SetError = WireErrorType.PairingError;
                break;
        }

        var error = (await sensors.Provider.SetSensorConfig(SensorStack.Address, [value], CancellationToken.None)).ForceError();

        Assert.Equal(reason switch
        {
            "offline" => new SetSensorConfigError.CannotWriteToOfflineSensor(),
            "unclaimed" => new SetSensorConfigError.SensorIsNotClaimed(),
            "ids" => new SetSensorConfigError.ChangingManufacturerIdAndSeriesIdIsNotAllowed(),
            "readOnly" => new SetSensorConfigError.SensorConfigIsNotAllowedToWrite(),
            "format" => new SetSensorConfigError.WriteConfigError(ErrorType.InvalidCharacteristicFormat),
            _ => (SetSensorConfigError)new SetSensorConfigError.WriteConfigError(ErrorType.Denied)
        }, error);
        // The fourth byte of Uuid(4) is where a VEHICLE_ID of 1 would land, and it stays 0 in
        // every case. That includes dcs, where the request reaches SensorWrites but FakeDcs
        // applies nothing.
        Assert.Equal(0, dcs.Sensors[SensorStack.Address][FakeDcs.Uuid(4).ToString()][3]);
    }

    [Fact]
    public async Task AFactoryReset_WritesTheWritableDefaultsOfTheSensorsVariant()
    {
        await using var dcs = await FakeDcs.Start();
        var sensors = await Claimed(dcs);
        // Set after Claimed, because Seen, which Claimed calls, resets every characteristic.
        dcs.Sensors[SensorStack.Address][FakeDcs.Uuid(4).ToString()] = [0, 0, 0, 9];
        dcs.Sensors[SensorStack.Address][FakeDcs.Uuid(5).ToString()] = [9];

        Assert.True((await sensors.Provider.ResetToVariantDefaults(SensorStack.Address, CancellationToken.None)).IsSuccess);

        // Both Uuid(4) and Uuid(5) were moved off their defaults, but only Uuid(4) is expected in
        // the single write.
        Assert.Equal([FakeDcs.Uuid(4).ToString()], Assert.Single(dcs.SensorWrites).ValueParameters.Select(p => p.CharacteristicUuid));
    }
}
