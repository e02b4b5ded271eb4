using System.Collections.Immutable;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using jalnodor.Core.Ecu.EcuConfig;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.License;
using jalnodor.Core.Sensor.Claiming;
using jalnodor.Core.Sensor.SensorMonitor;
using jalnodor.Core.Utilities;
using static jalnodor.Core.FirmwareDataPack.Sensor.ISensorFirmwareDataPackRepository;

namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// A sensor's configuration as the values of the data pack of its type and firmware version, read
/// and written over Bluetooth; and, as the sync monitor, how each sensor stands to the configuration
/// the current project wants for it, told whenever its configuration is read.
/// </summary>
public class SensorConfigProvider(
    IBluetoothClientWrapper bluetoothClientWrapper,
    ISensorFirmwareDataPackRepository dataPackRepository,
    SensorStateMonitor sensorStateMonitor,
    ClaimingService claimingService,
    LicenseCheck licenseCheck) : ISensorConfigurationSyncMonitor
{
    public record GetConfigResult(SensorDataPack DataPack, SensorConfig SensorConfig, VariantName? VariantName);

    private readonly Subject<IEnumerable<(PhysicalAddress address, SyncStatus status)>> SyncStatusSubject = new();
    private ImmutableDictionary<PhysicalAddress, SensorConfig> LocalConfigurations = ImmutableDictionary<PhysicalAddress, SensorConfig>.Empty;

    /// <summary>
    /// What each sensor held when last read, by characteristic UUID; null when it could not be read.
    /// </summary>
    private ImmutableDictionary<PhysicalAddress, (SensorDataPack Pack, IReadOnlyDictionary<Guid, byte[]> Values)?> Held =
        ImmutableDictionary<PhysicalAddress, (SensorDataPack, IReadOnlyDictionary<Guid, byte[]>)?>.Empty;

    public IBluetoothClientWrapper BluetoothClientWrapper { get; } = bluetoothClientWrapper;

    /// <summary>
    /// The pack of the sensor's type and firmware version, as its advertisements tell them.
    /// </summary>
    public Result<SensorDataPack, string> GetSensorDataPack(ulong address)
    {
        var reading = sensorStateMonitor.GetLastReading(MacConverter.ToPhysicalAddress(address), false);
        if (reading?.SensorType is not { } type || reading.FirmwareVersion is not { } version)
        {
            return Result<SensorDataPack, string>.Error("The sensor's type and firmware version are not known.");
        }
        return dataPackRepository.TryGetSensorDataPackByVersion(type, version.CurVersionWithoutBuildnumber) is { } pack
            ? pack
            : Result<SensorDataPack, string>.Error($"There is no data pack for {type} firmware {version.CurValue}.");
    }

    public async Task<Result<GetConfigResult, string>> GetSensorConfig(ulong address, CancellationToken cancellationToken)
    {
        var pack = GetSensorDataPack(address);
        if (!pack.IsSuccess)
        {
            return Result<GetConfigResult, string>.Error(pack.ForceError());
        }
        var values = await BluetoothClientWrapper.GetAllValues(address, cancellationToken);
        if (!values.IsSuccess)
        {
            Publish(MacConverter.ToPhysicalAddress(address), null);
            return Result<GetConfigResult, string>.Error($"The sensor's characteristics could not be read ({values.ForceError()}).");
        }
        return await MakeGetConfigResult(address, pack.Force(), values.Force().Values.ToDictionary(v => v.Guid, v => v.Value), cancellationToken);
    }

    /// <summary>
    /// The pack's characteristics the values hold, decoded, and the variant they are of.
    /// </summary>
    public Task<Result<GetConfigResult, string>> MakeGetConfigResult(ulong address, SensorDataPack dataPack, Dictionary<Guid, byte[]> values,
        CancellationToken cancellationToken)
    {
        var result = dataPack.GattFile.CharacteristicsByName.Values
            .Where(d => values.ContainsKey(d.Uuid))
            .Traverse(d => CharacteristicCodec.Decode(d, values[d.Uuid]))
            .Map(decoded => new GetConfigResult(dataPack, new SensorConfig(decoded), VariantOf(dataPack, decoded)?.Name));
        if (result.IsSuccess)
        {
            Publish(MacConverter.ToPhysicalAddress(address), (dataPack, values));
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// Writes the values that differ from what the sensor holds, if it is online and claimed; names
    /// its data pack does not define are left out.
    /// </summary>
    public async Task<Result<Unit, SetSensorConfigError>> SetSensorConfig(ulong address, IEnumerable<CharacteristicValue> values,
        CancellationToken cancellationToken)
    {
        var mac = MacConverter.ToPhysicalAddress(address);
        if (sensorStateMonitor.GetLastReading(mac, true) is null)
        {
            return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.CannotWriteToOfflineSensor());
        }
        if (!claimingService.IsClaimed(mac))
        {
            return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.SensorIsNotClaimed());
        }
        var pack = GetSensorDataPack(address);
        if (!pack.IsSuccess)
        {
            return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.WriteConfigError(ErrorType.Unknown));
        }
        var held = await BluetoothClientWrapper.GetAllValues(address, cancellationToken);
        if (!held.IsSuccess)
        {
            return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.WriteConfigError(held.ForceError()));
        }

        var gattFile = pack.Force().GattFile;
        var heldValues = held.Force().ToDictionary(x => x.Key, x => x.Value.Value);
        var changes = new List<RawValue>();
        foreach (var value in values)
        {
            if (!gattFile.CharacteristicsByName.TryGetValue(value.Name, out var definition))
            {
                continue;
            }
            var encoded = CharacteristicCodec.Encode(definition, value);
            if (!encoded.IsSuccess)
            {
                return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.WriteConfigError(ErrorType.InvalidCharacteristicFormat));
            }
            var raw = new RawValue(definition.Uuid, encoded.Force());
            if (Holds(heldValues, raw))
            {
                continue;
            }
            if (!definition.CanWrite)
            {
                return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.SensorConfigIsNotAllowedToWrite());
            }
            if (licenseCheck.GetCheckSecurityCodes() && (definition.Name == gattFile.ManufacturerId.Name || definition.Name == gattFile.SeriesId.Name))
            {
                return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.ChangingManufacturerIdAndSeriesIdIsNotAllowed());
            }
            changes.Add(raw);
        }
        return (await BluetoothClientWrapper.SetRawValues(address, changes, cancellationToken))
            .MapError(e => (SetSensorConfigError)new SetSensorConfigError.WriteConfigError(e));
    }

    /// <summary>
    /// Writes the writable defaults of the variant the sensor is of.
    /// </summary>
    public async Task<Result<Unit, SetSensorConfigError>> ResetToVariantDefaults(ulong address, CancellationToken cancellationToken)
    {
        var current = await GetSensorConfig(address, cancellationToken);
        if (!current.IsSuccess || current.Force() is not { VariantName: { } name } config)
        {
            return Result<Unit, SetSensorConfigError>.Error(new SetSensorConfigError.WriteConfigError(ErrorType.Unknown));
        }
        var variant = config.DataPack.VariantsFile.Variants.First(v => v.Name == name);
        return await SetSensorConfig(address,
            variant.Defaults.Values.Where(v => config.DataPack.GattFile.CharacteristicsByName[v.Name].CanWrite), cancellationToken);
    }

    /// <summary>
    /// Writes every value the pack lets write, whether the sensor holds it or not, as after a
    /// firmware update.
    /// </summary>
    internal Task<Result<Unit, ErrorType>> WriteValues(ulong address, SensorDataPack pack, IEnumerable<CharacteristicValue> values,
        CancellationToken cancellationToken) =>
        BluetoothClientWrapper.SetRawValues(address, Writable(pack, values).ToList(), cancellationToken);

    public IObservable<IEnumerable<(PhysicalAddress address, SyncStatus status)>> SyncStatusChanges => SyncStatusSubject.AsObservable();

    public void ResetLocalConfigurations() => LocalConfigurations = LocalConfigurations.Clear();

    public void RegisterLocalConfigurationChanges(IEnumerable<(PhysicalAddress address, SensorConfig? config)> configurations)
    {
        var changes = configurations.ToList();
        foreach (var (address, config) in changes)
        {
            LocalConfigurations = config is null ? LocalConfigurations.Remove(address) : LocalConfigurations.SetItem(address, config);
        }
        PublishStatuses(changes.Select(x => x.address).Where(Held.ContainsKey));
    }

    private void Publish(PhysicalAddress address, (SensorDataPack, IReadOnlyDictionary<Guid, byte[]>)? held)
    {
        Held = Held.SetItem(address, held);
        PublishStatuses([address]);
    }

    /// <summary>
    /// In sync when the sensor holds every value of the wanted configuration that would be written.
    /// </summary>
    private void PublishStatuses(IEnumerable<PhysicalAddress> addresses)
    {
        var statuses = addresses.Where(LocalConfigurations.ContainsKey)
            .Select(address => (address, Held[address] is not { } held
                ? SyncStatus.Offline
                : Writable(held.Pack, LocalConfigurations[address].Characteristics).All(raw => Holds(held.Values, raw))
                    ? SyncStatus.InSync
                    : SyncStatus.OutOfSync))
            .ToList();
        if (statuses.Count > 0)
        {
            SyncStatusSubject.OnNext(statuses);
        }
    }

    /// <summary>
    /// The values the pack lets write, as the sensor holds them; values the pack does not define or
    /// that do not fit it are left out.
    /// </summary>
    private static IEnumerable<RawValue> Writable(SensorDataPack pack, IEnumerable<CharacteristicValue> values) =>
        values.Select(v => pack.GattFile.CharacteristicsByName.GetValueOrDefault(v.Name) is { CanWrite: true } d && CharacteristicCodec.Encode(d, v) is { IsSuccess: true } raw
                ? new RawValue(d.Uuid, raw.Force())
                : null)
            .OfType<RawValue>();

    private static bool Holds(IReadOnlyDictionary<Guid, byte[]> values, RawValue raw) =>
        values.TryGetValue(raw.Guid, out var held) && held.SequenceEqual(raw.Value);

    /// <summary>
    /// The first variant whose defaults of the classifying characteristics the sensor holds.
    /// </summary>
    private static Variant<CharacteristicValue>? VariantOf(SensorDataPack pack, IEnumerable<CharacteristicValue> values)
    {
        var classifiers = pack.GattFile.CharacteristicsByName.Values.Where(c => c.IsVariantClassifier).Select(c => c.Name).ToList();
        return classifiers.Count == 0
            ? null
            : pack.VariantsFile.Variants.FirstOrDefault(variant => classifiers.All(c => variant.Defaults.TryGetValue(c, out var value) && values.Contains(value)));
    }
}
