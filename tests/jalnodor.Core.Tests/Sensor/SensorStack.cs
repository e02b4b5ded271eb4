/*
 * Builds the sensor services on top of a FakeDcs in the order their dependencies need. The
 * advertisement facade feeds SensorStateMonitor, which the claiming service and the config
 * provider read. The OTA updater works through the provider, the bulk queue and the backup store.
 * Each store is a LiteDatabase over its own MemoryStream, so nothing outlives the instance. Tests
 * call Seen first so that the monitor holds a reading for the sensor.
 */
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using jalnodor.Core.Data.BulkUpdate;
using jalnodor.Core.Data.ConfigurationBackup;
using jalnodor.Core.License;
using jalnodor.Core.Sensor;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorConfig;
using jalnodor.Core.Sensor.SensorFirmwareUpdate;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Tests.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using jalnodor.DeviceCommunicationService.Info.Interface;
using jalnodor.License;
using LiteDB;

namespace jalnodor.Core.Tests.Sensor;

/// <summary>
/// The sensor side of jalnodor.Core as the Backend joins it, over the DCS test double, without a
/// licence, with its stores in memory.
/// </summary>
internal sealed class SensorStack
{
    /// <summary>
    /// Converts to the MAC A1-B2-C3-D4-E5-F6.
    /// </summary>
    public const ulong Address = 0xA1B2C3D4E5F6;
    public static readonly PhysicalAddress Mac = MacConverter.ToPhysicalAddress(Address);

    public SensorStack(FakeDcs dcs)
    {
        Dcs = dcs;
        var facade = new SensorAdvertisementClientFacade(dcs.Client<BluetoothAdvertisementService.BluetoothAdvertisementServiceClient>(),
            dcs.Client<InfoService.InfoServiceClient>(), dcs.Metadata, "test");
        Monitor = new SensorStateMonitor(facade, dcs.Metadata, License, dcs.SensorPacks);
        Claiming = new ClaimingService(new ClaimsRepository(new LiteDatabase(new MemoryStream())), Monitor, License);
        Provider = new SensorConfigProvider(new BluetoothClientWrapper(dcs.Client<BluetoothCharacteristicService.BluetoothCharacteristicServiceClient>(),
            dcs.Metadata, dcs.SensorPacks), dcs.SensorPacks, Monitor, Claiming, License);
        // The queue and backup stores use the core mapper, while the claims store uses LiteDB's
        // default one.
        Queue = new BulkUpdateRepository(new LiteDatabase(new MemoryStream(), Core.Data.LiteDatabases.Mapper));
        Backups = new ConfigurationBackupRepository(new LiteDatabase(new MemoryStream(), Core.Data.LiteDatabases.Mapper));
        Ota = new BlueGeckoOtaUpdate(dcs.Client<BlueGeckoOtaUpdateService.BlueGeckoOtaUpdateServiceClient>(), Provider, dcs.SensorPacks, Queue, Backups,
            dcs.Metadata, License);
    }

    /// <summary>
    /// Static, so every SensorStack shares one licence check.
    /// </summary>
    public static LicenseCheck License { get; } = new(new FingerprintTools());

    public FakeDcs Dcs { get; }
    public SensorStateMonitor Monitor { get; }
    public ClaimingService Claiming { get; }
    public SensorConfigProvider Provider { get; }
    public BulkUpdateRepository Queue { get; }
    public ConfigurationBackupRepository Backups { get; }
    public BlueGeckoOtaUpdate Ota { get; }

    /// <summary>
    /// The sensor, seen now, with the Standard variant's characteristics.
    /// </summary>
    public async Task Seen(ulong address = Address, DateTimeOffset? when = null)
    {
        // Replaces any characteristics the sensor had with the Standard defaults, so a test should
        // change values only after calling Seen.
        Dcs.AddSensor(address);
        await Dcs.Advertise(address, when ?? DateTimeOffset.Now);
        // Waits for the first Readings emission that includes this address. After ten seconds,
        // Timeout fails the wait with an exception instead of hanging.
        await Monitor.Readings.FirstAsync(r => r.Any(x => x.Address.Equals(MacConverter.ToPhysicalAddress(address)))).Timeout(TimeSpan.FromSeconds(10));
    }
}
