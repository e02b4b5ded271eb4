/*
 * Decodes Bluetooth sensor advertisements and keeps the newest reading for each address as an
 * immutable dictionary held in a BehaviorSubject. The constructor subscribes Update to the
 * advertisement stream. Each batch is decoded with the licence's payload key and merged by Read
 * into that address's previous reading. The result is committed through Change under a lock, which
 * publishes a snapshot only when the dictionary instance changed. Whether a sensor is online is
 * computed at query time from its last-seen time, so no reading expires by itself.
 */
using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using caldatix.OneSystem.Common.Tpms;
using caldatix.OneSystem.Common.Tpms.Models;
using caldatix.OneSystem.Common.Tpms.Payload;
using caldatix.OneSystem.Common.Tpms.Payload.Decoders;
using jalnodor.Core.Data;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;

namespace jalnodor.Core.Sensor.SensorMonitor;

/// <summary>
/// The sensors seen in the DCS's advertisements, decoded with the licence's payload key. A sensor
/// is online while its last advertisement is younger than the settings' offline timeout; it is
/// forgotten only when cleared.
/// </summary>
public class SensorStateMonitor : ISensorMonitor, ILastReadingRetriever
{
    private readonly IMetadataStorage MetadataStorage;
    private readonly LicenseCheck LicenseCheck;
    private readonly ISensorFirmwareDataPackRepository DataPackRepository;
    /// <summary>
    /// The snapshot is replaced whole and never mutated, and the subject also serves as the lock
    /// object in Change. Because it is a BehaviorSubject, a new subscriber to Readings gets the
    /// current snapshot at once.
    /// </summary>
    private readonly BehaviorSubject<ImmutableDictionary<PhysicalAddress, SensorReading>> State =
        new(ImmutableDictionary<PhysicalAddress, SensorReading>.Empty);

    public SensorStateMonitor(SensorAdvertisementClientFacade advertisementClientFacade, IMetadataStorage metadataStorage,
        LicenseCheck licenseCheck, ISensorFirmwareDataPackRepository dataPackRepository)
    {
        MetadataStorage = metadataStorage;
        LicenseCheck = licenseCheck;
        DataPackRepository = dataPackRepository;
        // Batches can arrive as soon as the constructor returns, and each one runs Update on the
        // thread that delivers it.
        advertisementClientFacade.Advertisements.Subscribe(Update);
    }

    /// <summary>
    /// Each emission is the Values of one immutable snapshot, so a consumer that enumerates it
    /// later still sees a consistent set.
    /// </summary>
    public IObservable<IEnumerable<SensorReading>> Readings => State.Select(x => x.Values);

    /// <summary>
    /// Offline sensors are returned too.
    /// </summary>
    public SensorReading? GetLastReading(PhysicalAddress address) => GetLastReading(address, false);

    /// <summary>
    /// With onlyOnline, null for a sensor that is offline.
    /// </summary>
    public SensorReading? GetLastReading(PhysicalAddress address, bool onlyOnline) =>
        State.Value.TryGetValue(address, out var reading) && (!onlyOnline || IsOnline(reading)) ? reading : null;

    /// <summary>
    /// Offline is judged with the clock and the timeout setting as they stand at the moment of the
    /// call.
    /// </summary>
    public void ClearOfflineSensors() => Change(state => state.RemoveRange(state.Values.Where(r => !IsOnline(r)).Select(r => r.Address)));

    public void ClearAllSensors() => Change(state => state.Clear());

    /// <summary>
    /// The timeout setting is read on every call, so a change applies at once. Example: a sensor
    /// last seen at t with a 30 s timeout is online while now &lt; t + 30 s, and offline from
    /// exactly t + 30 s.
    /// </summary>
    private bool IsOnline(SensorReading reading) =>
        reading.LastSeenTimestamp + TimeSpan.FromSeconds(MetadataStorage.Settings.SensorMonitorSettings.OfflineSensorTimeoutInSeconds) > DateTimeOffset.Now;

    private void Change(Func<ImmutableDictionary<PhysicalAddress, SensorReading>, ImmutableDictionary<PhysicalAddress, SensorReading>> change)
    {
        // The lock makes each read-modify-write atomic, so a concurrent Update and Clear cannot
        // drop each other's changes. Snapshots are emitted in order, and subscribers run
        // synchronously inside the lock.
        lock (State)
        {
            var changed = change(State.Value);
            // This is a reference comparison. A batch with no decodable advertisement returns the
            // same instance and is not republished.
            if (changed != State.Value)
            {
                State.OnNext(changed);
            }
        }
    }

    private void Update(AdvertisementsUpdate update)
    {
        // The key is fetched once per batch, outside the lock.
        var key = LicenseCheck.PayloadKeyOrDefault;
        Change(state =>
        {
            foreach (var advertisement in update.Advertisements)
            {
                // An advertisement without a payload, or one that fails to decode with this key,
                // is skipped and leaves the previous reading as it was.
                if (SensorMonitor.TryExtractPayload(advertisement.ManufacturerData, out var bytes) && BlePayloadDecoder.TryDecode(bytes, key, out var payload))
                {
                    var address = MacConverter.ToPhysicalAddress(advertisement.BluetoothAddress);
                    // Starting from the previous reading keeps fields this payload kind does not
                    // carry, such as TPMS values when an IR meta payload arrives. Several
                    // advertisements from one address in a batch are applied in order.
                    state = state.SetItem(address, Read(state.GetValueOrDefault(address) ?? new SensorReading(address), advertisement, payload));
                }
            }
            return state;
        });
    }

    private SensorReading Read(SensorReading previous, Advertisement advertisement, SensorPayload payload)
    {
        // A sensor counts as IR if its name starts with "1SIR" or its payload is an IR kind.
        // Otherwise its earlier type is kept, and TPMS is used when it has none, so an IR sensor
        // stays IR. Only the three listed advertisement types count as connectable.
        var reading = previous with
        {
            SensorType = advertisement.LocalName.StartsWith("1SIR") || payload is IrPayload or IrMetaPayload ? SensorType.IR : previous.SensorType ?? SensorType.TPMS,
            SignalStrength = new SignalStrength(advertisement.SignalStrengthInDBm, Describe(advertisement.SignalStrengthInDBm)),
            SensorName = new SensorName(advertisement.LocalName),
            LastSeenTimestamp = advertisement.Timestamp.ToDateTimeOffset(),
            IsConnectable = advertisement.Type is Advertisement.Types.AdvertisementType.AdvInd
                or Advertisement.Types.AdvertisementType.AdvDirectInd or Advertisement.Types.AdvertisementType.AdvConnInd
        };
        // Each payload kind fills only its own fields, and an unknown kind leaves the reading as
        // built above.
        reading = payload switch
        {
            TpmsPayload tpms => Tpms(reading, tpms.Temperature, tpms.Pressure, tpms.Rbl, tpms.Voltage, tpms.CoreTemperature, tpms.Errors) with
            {
                FirmwareVersion = ToFirmwareVersion(SensorMonitor.ParseTpmsFirmware(tpms)),
                VehicleId = new VehicleId(tpms.VehicleId),
                SecurityCode = LicenseCheck.GetUserSecurityCode(tpms.ManufacturerId, tpms.SeriesId, tpms.TeamId) is { } code ? new SecurityCode(code.alias) : null,
                WheelPosition = (WheelPosition)tpms.WheelPosition,
                TyreType = new TyreType(tpms.TyreType),
                TyreSet = new TyreSet(tpms.TyreSet)
            },
            OemTpmsPayload oem => Tpms(reading, oem.Temperature, oem.Pressure, oem.Rbl, oem.Voltage, oem.CoreTemperature, oem.Errors) with
            {
                FirmwareVersion = ToFirmwareVersion(oem.Version)
            },
            IrPayload ir => reading with
            {
                PointTemperatures = SensorMonitor.ConvertPhysicalPixelToUserPixelTemperatures(ir.PixelTemperatures),
                IrSensorError = new IrSensorError(ir.Errors != IrErrorFlags.NoErrors, ir.Errors.HasFlag(IrErrorFlags.IrError))
            },
            IrMetaPayload meta => reading with
            {
                FirmwareVersion = ToFirmwareVersion(meta.Version),
                FaultCode = meta.FaultCode
            },
            _ => reading
        };
        // This is the highest data pack version for the same sensor type. DefaultIfEmpty makes it
        // null when no such pack exists, and no lookup happens without a firmware version.
        var latest = reading.FirmwareVersion is null
            ? null
            : DataPackRepository.GetSensorDataPackInfos().Where(p => p.SensorType == reading.SensorType).Select(p => p.Version).DefaultIfEmpty().Max();
        // The comparison ignores the sensor's build number, because packs store major.minor.
        // Example: a pack at 1.3 and a sensor at 1.2 give true, while a pack at 1.2 gives false.
        return reading with { FirmwareUpdateAvailable = latest is null ? null : latest > reading.FirmwareVersion!.CurVersionWithoutBuildnumber };
    }

    /// <summary>
    /// The TPMS payload's remaining battery life is in percent and its voltage in millivolts; it
    /// counts as low at 10 % or less.
    /// </summary>
    private static SensorReading Tpms(SensorReading reading, short temperature, double pressureInKiloPascal, double rbl, double voltage,
        short coreTemperature, TpmsErrorFlags errors) => reading with
    {
        Temperature = new Temperature(temperature),
        Pressure = new Pressure(pressureInKiloPascal * 10),
        BatteryLevel = new BatteryLevel((int)Math.Round(rbl)),
        BatteryVoltage = new BatteryVoltage(voltage),
        CoreTemperature = new Temperature(coreTemperature),
        SensorError = new SensorError(errors != TpmsErrorFlags.NoErrors, errors.HasFlag(TpmsErrorFlags.VoltageError),
            errors.HasFlag(TpmsErrorFlags.TemperatureError), errors.HasFlag(TpmsErrorFlags.PressureError),
            errors.HasFlag(TpmsErrorFlags.AccelerometerError), errors.HasFlag(TpmsErrorFlags.BatteryLow), rbl <= 10, errors.ToString())
    };

    /// <summary>
    /// The Version keeps only major and minor, and the build travels separately as a string.
    /// </summary>
    private static FirmwareVersion ToFirmwareVersion(caldatix.OneSystem.Common.Tpms.FirmwareVersion version) =>
        new(new Version(version.Major, version.Minor), version.Build.ToString());

    /// <summary>
    /// Each arm takes the first matching threshold, so -60 gives "Excellent", -65 "Good", -80
    /// "Fair" and -81 "Poor".
    /// </summary>
    private static string Describe(int rssi) => rssi switch
    {
        >= -60 => "Excellent",
        >= -70 => "Good",
        >= -80 => "Fair",
        _ => "Poor"
    };
}
