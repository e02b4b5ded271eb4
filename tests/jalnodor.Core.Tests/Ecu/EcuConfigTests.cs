/*
 * Drives the ECU config provider against a fake device communication service that holds
 * per-location characteristic values and records writes and files. Started waits until the facade
 * has discovered an ECU before making the provider, so the tests do not race discovery. The tests
 * read configs from the ECU or the cache, map read and write failures to error types, write and
 * reset configs while following sync status, and compare firmware versions.
 */
using System.Reactive.Linq;
using jalnodor.Core.Ecu;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using static jalnodor.Core.Ecu.EcuConfig.IEcuConfigProvider;
using ErrorType = jalnodor.Core.Ecu.EcuConfig.ErrorType;
using Value = jalnodor.Core.FirmwareDataPack.Ecu.CharacteristicValue;
using XcpErrorType = jalnodor.DeviceCommunicationService.Xcp.Interface.ErrorType;

namespace jalnodor.Core.Tests.Ecu;

public class EcuConfigTests
{
    private static readonly FirmwareVersion Version = FirmwareVersion.Make("1.0.7")!;

    private static async Task<EcuConfigProvider> Started(FakeDcs dcs)
    {
        var facade = dcs.Facade();
        // Waiting at most 10 seconds for a non-empty discovery list makes a missed discovery fail
        // the test instead of hanging it.
        await facade.DiscoveredEcus.FirstAsync(x => x.Count > 0).Timeout(TimeSpan.FromSeconds(10));
        return dcs.ConfigProvider(facade);
    }

    /// <summary>
    /// Builds a full config with manu_id 1 and the given series, team and mode. info.serial is
    /// included even though the write test shows it is not sent.
    /// </summary>
    private static EcuConfig Config(double series, double team, string mode) => new([
        new Value.Number(new("config.license.manu_id"), 1), new Value.Number(new("config.license.series_id"), series),
        new Value.Number(new("config.license.team_id"), team), new Value.Enum(new("config.mode"), mode), new Value.Text(new("info.serial"), "X")]);

    private static double Number(FakeDcs dcs, string name) => dcs.Values["FL"].Single(c => c.Name == name).Number;

    [Fact]
    public async Task TheConfigIsReadThroughTheLocationsA2LFile_AsThePacksValues_AndKeptUntilReadFromTheEcuAgain()
    {
        await using var dcs = await FakeDcs.Start();
        var provider = await Started(dcs);

        // Reading from the ECU returns the fake's values and sets the cached variant name, here
        // Standard.
        var config = (await provider.GetEcuConfig(Location.FL, ConfigValueSource.ECU)).Force();
        Assert.Equal([
            new Value.Number(new("config.license.manu_id"), 1), new Value.Number(new("config.license.series_id"), 1),
            new Value.Number(new("config.license.team_id"), 1), new Value.Enum(new("config.mode"), "Off"), new Value.Text(new("info.serial"), "S-1")
        ], config.OrderBy(x => x.Name.Value).ToList());
        Assert.Equal(new VariantName("Standard"), provider.TryGetCachedVariantName(Location.FL));
        Assert.Empty(dcs.Files);

        dcs.Values["FL"] = FakeDcs.Ecu(1, 2, 1, 1, "S-1");
        // After the fake's values change, the cached source still gives Off. Only a new ECU read
        // gives On and moves the cached variant to Sport.
        Assert.Equal(new Value.Enum(new("config.mode"), "Off"), (await provider.GetEcuConfig(Location.FL, ConfigValueSource.CachedValue)).Force().Values[new("config.mode")]);
        Assert.Equal(new Value.Enum(new("config.mode"), "On"), (await provider.GetEcuConfig(Location.FL, ConfigValueSource.ECU)).Force().Values[new("config.mode")]);
        Assert.Equal(new VariantName("Sport"), provider.TryGetCachedVariantName(Location.FL));
    }

    [Theory]
    [InlineData("RR", null, ErrorType.ECUOffline)]
    [InlineData("FL", XcpErrorType.CanError, ErrorType.ECUOffline)]
    [InlineData("FL", XcpErrorType.FailedToReadCharacteristics, ErrorType.UnknownError)]
    public async Task AnEcuNotFoundOrNotAnswering_IsOffline(string location, XcpErrorType? readError, ErrorType expected)
    {
        await using var dcs = await FakeDcs.Start();
        var provider = await Started(dcs);
        dcs.ReadError = readError;

        var result = await provider.GetEcuConfig(Location.FromString(location).Force(), ConfigValueSource.CachedValue);

        Assert.Equal(expected, result.ForceError());
    }

    [Fact]
    public async Task WritingSendsTheWritableValuesUnlocked_KeepsThem_AndBringsTheEcuInSync()
    {
        await using var dcs = await FakeDcs.Start();
        var provider = await Started(dcs);
        // Replay with an early Connect records every status from the start. This way the OutOfSync
        // status raised by RegisterLocalConfigurationChanges is not lost before FirstAsync
        // subscribes.
        var statuses = provider.SyncStatusChanges.SelectMany(x => x).Replay();
        using var connection = statuses.Connect();

        provider.RegisterLocalConfigurationChanges([(Location.FL, 0, Config(1, 2, "On"))]);
        Assert.Equal((Location.FL, 0, SyncStatus.OutOfSync), await statuses.FirstAsync().Timeout(TimeSpan.FromSeconds(10)));

        Assert.True((await provider.SetEcuConfig(Location.FL, Version, Config(1, 2, "On"), true)).IsSuccess);

        var (location, request) = Assert.Single(dcs.Writes);
        Assert.Equal("FL", location);
        // Only the four writable values are sent, info.serial is left out, and mode On is written
        // as the number 1.
        Assert.Equal([("config.license.manu_id", 1.0), ("config.license.series_id", 1), ("config.license.team_id", 2), ("config.mode", 1)],
            request.Characteristics.Select(c => (c.Name, c.Number)).OrderBy(x => x.Name));
        // The write records the single file 'seed&key', while the read in the first test recorded
        // none.
        Assert.Equal(["seed&key"], dcs.Files.Values);
        Assert.Equal(new Value.Number(new("config.license.team_id"), 2),
            (await provider.GetEcuConfig(Location.FL, ConfigValueSource.CachedValue)).Force().Values[new("config.license.team_id")]);
        // The written team id is cached at once, and the status for FL at index 0 later turns
        // InSync.
        Assert.Equal((Location.FL, 0, SyncStatus.InSync), await statuses.FirstAsync(x => x.status == SyncStatus.InSync).Timeout(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task AnotherSeriesIsRefusedUnderSecurityCodes_AndADcsWriteErrorIsReported()
    {
        await using var dcs = await FakeDcs.Start();
        var provider = await Started(dcs);

        // With the last argument true, changing the series id from 1 to 2 is refused and nothing
        // reaches the fake.
        var refused = await provider.SetEcuConfig(Location.FL, Version, Config(2, 1, "Off"), true);
        Assert.IsType<SetEcuConfigError.ChangingManufacturerIdAndSeriesIdIsNotAllowed>(refused.ForceError());
        Assert.Empty(dcs.Writes);

        dcs.WriteError = XcpErrorType.FailedToUnlockEcu;
        // With false the write is attempted, and the fake's unlock failure comes back as an
        // unknown write error. The ECU keeps series id 1.
        var failed = await provider.SetEcuConfig(Location.FL, Version, Config(2, 1, "Off"), false);
        Assert.Equal(new SetEcuConfigError.WriteConfigError(ErrorType.UnknownError), failed.ForceError());
        Assert.Equal(1, Number(dcs, "config.license.series_id"));
    }

    [Fact]
    public async Task AResetWritesTheDefaultsOfTheEcusVariant()
    {
        await using var dcs = await FakeDcs.Start();
        dcs.Values["FL"] = FakeDcs.Ecu(1, 2, 5, 0, "S-1");
        var provider = await Started(dcs);

        Assert.True((await provider.ResetToVariantDefaults(Location.FL)).IsSuccess);

        // The ECU starts with team id 5 and mode 0. After the reset it still has five values, with
        // team id and mode back to 1.
        Assert.Equal((5.0, 1.0, 1.0), (dcs.Values["FL"].Count, Number(dcs, "config.license.team_id"), Number(dcs, "config.mode")));
    }

    [Theory]
    [InlineData("1.0.7", "1.0", true)]
    [InlineData("1.0", "1.1", false)]
    [InlineData("2.0", null, false)]
    public void FirmwareVersionsAreEqualByTheDataPackVersion(string ecu, string? project, bool equal) =>
        Assert.Equal(equal, FirmwareVersion.Make(ecu) == FirmwareVersion.Make(project));
}
