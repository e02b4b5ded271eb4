/*
 * Turns an ECU's raw XCP characteristics into the typed values of its firmware's data pack and
 * back, and reports how each ECU compares with the configurations registered for it per vehicle.
 * Reads and writes go through the characteristic provider, and after each one Publish compares the
 * result with every configuration registered at that location and pushes the statuses. Discovery
 * and newly registered configurations start comparisons against cached values without being
 * awaited. GetConfigFromChar maps raw numbers to enum element names, while Writable and ToChar
 * keep only writable definitions and map element names back to numbers.
 */
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Grpc.Core;
using jalnodor.Core.Ecu.EcuMonitor;
using jalnodor.Core.FirmwareDataPack.Common;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Xcp.Interface;
using static jalnodor.Core.FirmwareDataPack.Ecu.IEcuFirmwareDataPackRepository;
using static jalnodor.Core.Ecu.EcuConfig.IEcuConfigProvider;
using CharacteristicValue = jalnodor.Core.FirmwareDataPack.Ecu.CharacteristicValue;
using ValueCase = jalnodor.DeviceCommunicationService.Xcp.Interface.Characteristic.ValueOneofCase;

namespace jalnodor.Core.Ecu.EcuConfig;

/// <summary>
/// An ECU's characteristics as the values its data pack defines, read and written through the
/// characteristic provider; and, as the sync monitor, how each ECU stands to the configuration the
/// current project wants for it, told whenever an ECU's configuration is read, written or discovered.
/// </summary>
public class EcuConfigProvider : IEcuConfigProvider, IEcuConfigurationSyncMonitor
{
    /// <summary>
    /// The characteristics SetEcuConfig refuses to change while security codes are checked.
    /// </summary>
    private static readonly CharacteristicName[] ManufacturerAndSeriesId = [new("config.license.manu_id"), new("config.license.series_id")];

    private readonly EcuCharacteristicProvider CharacteristicProvider;
    private readonly IEcuFirmwareDataPackRepository DataPackRepository;
    /// <summary>
    /// Each OnNext carries the statuses of all registered vehicles at one location.
    /// </summary>
    private readonly Subject<IEnumerable<(Location location, int vehicleIndex, SyncStatus status)>> SyncStatusSubject = new();
    /// <summary>
    /// Keyed by location and vehicle index, so several vehicles can want a configuration for the
    /// same location; each change assigns a new immutable dictionary.
    /// </summary>
    private ImmutableDictionary<(Location Location, int VehicleIndex), EcuConfig> LocalConfigurations =
        ImmutableDictionary<(Location, int), EcuConfig>.Empty;

    public EcuConfigProvider(EcuCharacteristicProvider characteristicProvider, EcuClientFacade ecuClientFacade,
        IEcuFirmwareDataPackRepository dataPackRepository)
    {
        CharacteristicProvider = characteristicProvider;
        DataPackRepository = dataPackRepository;
        // All four locations are passed, but CompareWithEcus skips those with no registered
        // configuration; the task is discarded, so the subscriber does not wait for it.
        ecuClientFacade.DiscoveredEcus.Subscribe(discovered => _ = CompareWithEcus(Location.All));
    }

    public async Task<Result<EcuConfig, ErrorType>> GetEcuConfig(Location location, ConfigValueSource source)
    {
        var read = await Read(location, source);
        // Published even on failure, so a failed read reports Offline for the vehicles registered
        // here.
        Publish(location, read);
        return read.Map(r => new EcuConfig(r.Values.Select(x => GetConfigFromChar(r.Pack, x))));
    }

    /// <summary>
    /// Uses only the kept values and their firmware, never the ECU: null before a read has cached
    /// values, or when no pack or variant is found.
    /// </summary>
    public VariantName? TryGetCachedVariantName(Location location) =>
        CharacteristicProvider.TryGetCached(location) is { } cached && DataPackOf(cached.Version) is { } pack
            ? VariantOf(pack, cached.Values)?.Name
            : null;

    public async Task<Result<Unit, SetEcuConfigError>> SetEcuConfig(Location location, FirmwareVersion firmwareVersion, EcuConfig config,
        bool checkSecurityCodes)
    {
        // The pack comes from the version the caller passes, not from the one the ECU reports.
        if (DataPackOf(firmwareVersion) is not { } pack)
            return Result<Unit, SetEcuConfigError>.Error(new SetEcuConfigError.WriteConfigError(ErrorType.UnknownError));
        // Values without a writable definition, and enum values whose element the definition
        // lacks, are dropped here.
        var values = Writable(pack, config).ToList();
        if (checkSecurityCodes)
        {
            // A cached read is enough for this comparison.
            var current = await CharacteristicProvider.GetCharacteristics(location, ConfigValueSource.CachedValue);
            if (!current.IsSuccess)
                return Result<Unit, SetEcuConfigError>.Error(new SetEcuConfigError.WriteConfigError(current.ForceError()));
            // Fails when a value to write for manufacturer or series id differs from what the ECU
            // holds; writing the same value passes, so a manu_id of 7 is accepted only if the ECU
            // already holds 7.
            if (values.Any(v => ManufacturerAndSeriesId.Contains(new CharacteristicName(v.Name)) && !current.Force().Any(c => SameValue(c, v))))
                return Result<Unit, SetEcuConfigError>.Error(new SetEcuConfigError.ChangingManufacturerIdAndSeriesIdIsNotAllowed());
        }

        var written = await CharacteristicProvider.WriteCharacteristics(location, firmwareVersion, pack, values);
        if (!written.IsSuccess)
            return Result<Unit, SetEcuConfigError>.Error(new SetEcuConfigError.WriteConfigError(written.ForceError()));
        // The cache was patched by the write when it held this firmware; otherwise this read goes
        // to the ECU.
        Publish(location, await Read(location, ConfigValueSource.CachedValue));
        return new Unit();
    }

    /// <summary>
    /// Writes the defaults of the variant the ECU holds.
    /// </summary>
    public async Task<Result<Unit, string>> ResetToVariantDefaults(Location location)
    {
        // The variant is worked out from what the ECU holds now.
        var read = await Read(location, ConfigValueSource.CachedValue);
        if (!read.IsSuccess)
            return Result<Unit, string>.Error(Describe(read.ForceError()));
        var (pack, values) = read.Force();
        if (VariantOf(pack, values) is not { } variant)
            return Result<Unit, string>.Error("The ECU's variant is not in its data pack.");

        // Written under the firmware the ECU reports now, as in the read above.
        var written = await CharacteristicProvider.WriteCharacteristics(location, CharacteristicProvider.GetCurrentVersion(location)!, pack,
            Writable(pack, variant.Defaults.Values).ToList());
        if (!written.IsSuccess)
            return Result<Unit, string>.Error(Describe(written.ForceError()));
        Publish(location, await Read(location, ConfigValueSource.CachedValue));
        return new Unit();
    }

    /// <summary>
    /// The value the definition of the same name gives the characteristic; as it came (number,
    /// block or text) where the pack has no such definition or no element for the number.
    /// </summary>
    public static CharacteristicValue GetConfigFromChar(EcuDataPack dataPack, Characteristic characteristic)
    {
        var name = new CharacteristicName(characteristic.Name);
        var definition = dataPack.CharacteristicsByName.GetValueOrDefault(name);
        // Matches the raw number exactly; the first element with that number wins, and null means
        // none has it.
        static string? ElementOf(IEnumerable<KeyValuePair<EnumElementName, double>> elements, double raw) =>
            elements.FirstOrDefault(x => x.Value == raw).Key?.Value;

        // Enum cases come first, so a number becomes an element name only when the definition is
        // an enum that holds it: with Off=0 and On=1, raw 1 gives On, but raw 2 falls through to
        // Number 2. A block becomes element names only if every entry matches, and anything that
        // is neither a number nor a block is read as text.
        return (characteristic.ValueCase, definition) switch
        {
            (ValueCase.Number, CharacteristicDefinition.Enum d) when ElementOf(d.Values, characteristic.Number) is { } element =>
                new CharacteristicValue.Enum(name, element),
            (ValueCase.ValBlk, CharacteristicDefinition.EnumArray d)
                when characteristic.ValBlk.Value.Select(x => ElementOf(d.Values, x)).ToList() is var elements && !elements.Contains(null) =>
                new CharacteristicValue.EnumArray(name, elements.ToImmutableArray()!),
            (ValueCase.Number, _) => new CharacteristicValue.Number(name, characteristic.Number),
            (ValueCase.ValBlk, _) => new CharacteristicValue.NumberArray(name, characteristic.ValBlk.Value.ToImmutableArray()),
            _ => new CharacteristicValue.Text(name, characteristic.Ascii)
        };
    }

    public IObservable<IEnumerable<(Location location, int vehicleIndex, SyncStatus status)>> SyncStatusChanges => SyncStatusSubject.AsObservable();

    /// <summary>
    /// Nothing is published; later discoveries find no registered location and send no statuses.
    /// </summary>
    public void ResetLocalConfigurations() => LocalConfigurations = LocalConfigurations.Clear();

    public void RegisterLocalConfigurationChanges(IEnumerable<(Location location, int vehicleIndex, EcuConfig config)> configurations)
    {
        var changes = configurations.ToList();
        // SetItems replaces the configuration of a pair that is already registered.
        LocalConfigurations = LocalConfigurations.SetItems(changes.Select(x => KeyValuePair.Create((x.location, x.vehicleIndex), x.config)));
        // Only the locations just changed are compared, each once.
        _ = CompareWithEcus(changes.Select(x => x.location).Distinct());
    }

    private async Task CompareWithEcus(IEnumerable<Location> locations)
    {
        // Locations are read one after another against cached values.
        foreach (var location in locations.Where(l => LocalConfigurations.Keys.Any(k => k.Location == l)))
        {
            try
            {
                Publish(location, await Read(location, ConfigValueSource.CachedValue));
            }
            catch (RpcException)
            {
                // A gRPC failure is published as a failed read, so these vehicles show Offline.
                Publish(location, Result<(EcuDataPack, IEnumerable<Characteristic>), ErrorType>.Error(ErrorType.UnknownError));
            }
        }
    }

    /// <summary>
    /// In sync when the ECU holds every value of the wanted configuration that would be written.
    /// </summary>
    private void Publish(Location location, Result<(EcuDataPack Pack, IEnumerable<Characteristic> Values), ErrorType> read)
    {
        // A wanted configuration with nothing writable is InSync whenever the read succeeds, since
        // All over nothing is true.
        var statuses = LocalConfigurations.Where(x => x.Key.Location == location)
            .Select(x => (location, x.Key.VehicleIndex, read.Either(
                r => Writable(r.Pack, x.Value).All(w => r.Values.Any(c => SameValue(c, w))) ? SyncStatus.InSync : SyncStatus.OutOfSync,
                _ => SyncStatus.Offline)))
            .ToList();
        // Nothing is sent when no vehicle has a configuration at this location.
        if (statuses.Count > 0)
            SyncStatusSubject.OnNext(statuses);
    }

    /// <summary>
    /// Pairs the values with the pack of the firmware reported after the read; no pack gives
    /// UnknownError.
    /// </summary>
    private async Task<Result<(EcuDataPack Pack, IEnumerable<Characteristic> Values), ErrorType>> Read(Location location, ConfigValueSource source) =>
        (await CharacteristicProvider.GetCharacteristics(location, source)).Bind(values =>
            DataPackOf(CharacteristicProvider.GetCurrentVersion(location)) is { } pack
                ? (pack, values)
                : Result<(EcuDataPack, IEnumerable<Characteristic>), ErrorType>.Error(ErrorType.UnknownError));

    private EcuDataPack? DataPackOf(FirmwareVersion? version) =>
        version is null ? null : DataPackRepository.TryGetEcuDataPackByVersion(version.CurVersionWithoutBuildnumber);

    /// <summary>
    /// The first variant whose defaults of the classifying characteristics the ECU holds.
    /// </summary>
    private static Variant<CharacteristicValue>? VariantOf(EcuDataPack pack, IEnumerable<Characteristic> values)
    {
        // With no classifiers, All would be true for any variant and the first would match, so
        // such a pack yields null. A variant with no default for a classifier, or one that cannot
        // be converted, never matches.
        var classifiers = pack.Characteristics.Where(c => c.IsVariantClassifier).ToList();
        return classifiers.Count == 0
            ? null
            : pack.VariantsFile.Variants.FirstOrDefault(variant => classifiers.All(c =>
                variant.Defaults.TryGetValue(c.Name, out var value) && ToChar(c, value) is { } wanted && values.Any(v => SameValue(v, wanted))));
    }

    /// <summary>
    /// The values the pack lets write, as the DCS takes them; enum elements become their numbers.
    /// </summary>
    private static IEnumerable<Characteristic> Writable(EcuDataPack pack, IEnumerable<CharacteristicValue> values) =>
        values.Select(v => pack.CharacteristicsByName.TryGetValue(v.Name, out var d) && d.CanWrite ? ToChar(d, v) : null)
            .OfType<Characteristic>();

    /// <summary>
    /// Numbers, texts and number arrays pass unchanged whatever the definition. An enum value gives
    /// null against a non-enum definition or an element it does not list.
    /// </summary>
    private static Characteristic? ToChar(CharacteristicDefinition definition, CharacteristicValue value)
    {
        var characteristic = new Characteristic { Name = value.Name };
        switch (value, definition)
        {
            case (CharacteristicValue.Number n, _):
                characteristic.Number = n.Value;
                break;
            case (CharacteristicValue.Text t, _):
                characteristic.Ascii = t.Value;
                break;
            case (CharacteristicValue.NumberArray a, _):
                characteristic.ValBlk = new Characteristic.Types.ValBlkType { Value = { a.Values } };
                break;
            // An element becomes its raw number: On with On=1 gives Number 1.
            case (CharacteristicValue.Enum e, CharacteristicDefinition.Enum d) when d.Values.TryGetValue(new EnumElementName(e.Value), out var raw):
                characteristic.Number = raw;
                break;
            // One unknown element drops the whole array rather than writing part of it.
            case (CharacteristicValue.EnumArray e, CharacteristicDefinition.EnumArray d) when e.Values.All(x => d.Values.ContainsKey(new EnumElementName(x))):
                characteristic.ValBlk = new Characteristic.Types.ValBlkType { Value = { e.Values.Select(x => d.Values[new EnumElementName(x)]) } };
                break;
            default:
                return null;
        }
        return characteristic;
    }

    /// <summary>
    /// Every value field is compared, not only the active one; protobuf returns defaults for unset
    /// oneof members, so matching names and kinds compare by that kind's value. Number uses Equals,
    /// so NaN matches NaN.
    /// </summary>
    private static bool SameValue(Characteristic a, Characteristic b) =>
        a.Name == b.Name && a.ValueCase == b.ValueCase && a.Number.Equals(b.Number) && Equals(a.ValBlk, b.ValBlk) && a.Ascii == b.Ascii;

    /// <summary>
    /// Only ECUOffline gets its own message; every other error reads as unknown.
    /// </summary>
    private static string Describe(ErrorType error) => error == ErrorType.ECUOffline ? "The ECU is offline." : "Unknown error.";
}
