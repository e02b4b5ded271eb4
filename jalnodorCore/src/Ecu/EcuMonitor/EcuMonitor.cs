/*
 * Keeps one state per ECU location and publishes the whole set after every change. Discovery
 * results mark found ECUs connected, with their firmware and whether a newer data pack exists, and
 * mark known ECUs that were not found offline. Decoded CAN signals are grouped by location and
 * folded into that location's state. Both callbacks go through Update, which under a lock replaces
 * the immutable dictionary and pushes a fresh list through the BehaviorSubject behind EcuStates.
 */
using System.Collections.Immutable;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using jalnodor.Core.FirmwareDataPack.Ecu;
using jalnodor.DeviceCommunicationService.Can.Interface;

namespace jalnodor.Core.Ecu.EcuMonitor;

/// <summary>
/// Follows the ECUs through the CAN facade: discovery tells which are connected and their firmware,
/// the decoded CAN signals tell when each was last heard, its error flags and the tyre sensor it reports.
/// </summary>
public class EcuMonitor : IEcuMonitor
{
    public record CanError(bool Error, bool CfgcntlRxTimeout, bool TimestampRxTimeout, bool AtmPressRxTimeout, bool VehSpeedRxTimeout);

    public record EcuError(bool Error, bool HighTemperature, bool HighVoltage, bool LowVoltage);

    public record WarningFlags(bool Warning, bool HighTemp, bool UnderPressureHard, bool UnderPressureSoft, bool GasLoss, bool RunFlat);

    public record EcuSensor(double? Pressure, double? Temperature, WarningFlags WarningFlags);

    /// <summary>
    /// FirmwareUpdateAvailable stays null until the ECU is first discovered; Sensor stays null
    /// until a WS_DATA signal for it arrives.
    /// </summary>
    public record EcuState(
        Location Location,
        FirmwareVersion? FirmwareVersion,
        DateTimeOffset? LastSeenTimestamp,
        ConnectionStatus ConnectionStatus,
        CanError CanError,
        EcuError EcuError,
        bool? FirmwareUpdateAvailable,
        EcuSensor? Sensor = null);

    private readonly IEcuFirmwareDataPackRepository DataPackRepository;
    /// <summary>
    /// Starts with an empty list; as a BehaviorSubject it hands each new subscriber the latest
    /// snapshot at once.
    /// </summary>
    private readonly BehaviorSubject<IEnumerable<EcuState>> States = new([]);
    private readonly object Lock = new();
    /// <summary>
    /// Keyed by Location.Index and sorted, so each snapshot lists the ECUs in index order; it is
    /// replaced, never changed in place.
    /// </summary>
    private ImmutableSortedDictionary<int, EcuState> Current = ImmutableSortedDictionary<int, EcuState>.Empty;

    public EcuMonitor(EcuClientFacade ecuClientFacade, IEcuFirmwareDataPackRepository dataPackRepository)
    {
        DataPackRepository = dataPackRepository;
        ecuClientFacade.DiscoveredEcus.Subscribe(OnDiscovery);
        ecuClientFacade.Signals.Subscribe(OnSignals);
    }

    public IObservable<IEnumerable<EcuState>> EcuStates => States.AsObservable();

    private void OnDiscovery(IReadOnlyDictionary<Location, FirmwareVersion> discovered)
    {
        // The newest version among the ECU data packs, which each discovered ECU's version without
        // its build number is compared with.
        var latest = DataPackRepository.GetEcuDataPackInfos().Select(x => x.Version).DefaultIfEmpty().Max();
        // Touches only locations found now or already known: with FL known and only FR found, FR
        // becomes Connected and FL Offline, keeping its firmware and last-seen time.
        Update(Location.All.Where(l => discovered.ContainsKey(l) || Current.ContainsKey(l.Index)), state =>
            discovered.TryGetValue(state.Location, out var version)
                ? state with
                {
                    FirmwareVersion = version,
                    ConnectionStatus = ConnectionStatus.Connected,
                    LastSeenTimestamp = DateTimeOffset.Now,
                    FirmwareUpdateAvailable = latest is not null && latest > version.CurVersionWithoutBuildnumber
                }
                : state with { ConnectionStatus = ConnectionStatus.Offline });
    }

    /// <summary>
    /// A signal belongs to the ECU whose DBC node name ends with its location, as the DCS files them.
    /// It sets the flag of the same name, case and underscores aside: CAN_ERROR and ECU_ERROR the
    /// groups' Error, CFGCNTL_RX_TIMEOUT CanError.CfgcntlRxTimeout, HIGH_VOLTAGE EcuError.HighVoltage.
    /// The signals of its WS_DATA message ("&lt;node&gt;_WS_DATA", as the DCS names it) tell its tyre
    /// sensor the same way: PRESSURE, TEMPERATURE and the warning flags, GAS_LOSS WarningFlags.GasLoss.
    /// </summary>
    private void OnSignals(IEnumerable<Signal> signals)
    {
        // Each signal goes to the first location in Location.All whose text ends its device name;
        // signals that match none are skipped below.
        foreach (var group in signals.GroupBy(s => Location.All.FirstOrDefault(l => s.DeviceName.EndsWith(l.AsString))))
        {
            if (group.Key is null)
                continue;
            // Last-seen is the newest LastUpdate in the group, with a signal that has none
            // counting as now. The signals are then applied in order, so a later value of the same
            // name wins, and one snapshot is pushed per location group.
            Update([group.Key], state => group.Aggregate(state with
            {
                LastSeenTimestamp = group.Max(s => s.LastUpdate?.ToDateTimeOffset() ?? DateTimeOffset.Now)
            }, Apply));
        }
    }

    private static EcuState Apply(EcuState state, Signal signal)
    {
        // Any nonzero value sets a flag, for example 1 or 0.5.
        var on = signal.CurrentValue != 0;
        var (can, ecu) = (state.CanError, state.EcuError);
        // The name is normalised: High_Voltage becomes HIGHVOLTAGE.
        var name = signal.SignalName.Replace("_", "").ToUpperInvariant();
        // Checked first, so a WS_DATA signal never touches the CAN or ECU flags; a first sensor
        // signal starts from no values and all warnings clear.
        if (signal.MessageName == signal.DeviceName + "_WS_DATA")
            return state with { Sensor = Apply(state.Sensor ?? new EcuSensor(null, null, new(false, false, false, false, false, false)), name, signal.CurrentValue) };
        return name switch
        {
            "CANERROR" => state with { CanError = can with { Error = on } },
            "CFGCNTLRXTIMEOUT" => state with { CanError = can with { CfgcntlRxTimeout = on } },
            "TIMESTAMPRXTIMEOUT" => state with { CanError = can with { TimestampRxTimeout = on } },
            "ATMPRESSRXTIMEOUT" => state with { CanError = can with { AtmPressRxTimeout = on } },
            "VEHSPEEDRXTIMEOUT" => state with { CanError = can with { VehSpeedRxTimeout = on } },
            "ECUERROR" => state with { EcuError = ecu with { Error = on } },
            "HIGHTEMPERATURE" => state with { EcuError = ecu with { HighTemperature = on } },
            "HIGHVOLTAGE" => state with { EcuError = ecu with { HighVoltage = on } },
            "LOWVOLTAGE" => state with { EcuError = ecu with { LowVoltage = on } },
            _ => state
        };
    }

    private static EcuSensor Apply(EcuSensor sensor, string name, double value)
    {
        var (on, flags) = (value != 0, sensor.WarningFlags);
        // Pressure and temperature keep the raw signal value; an unknown name leaves the sensor as
        // it was.
        return name switch
        {
            "PRESSURE" => sensor with { Pressure = value },
            "TEMPERATURE" => sensor with { Temperature = value },
            "WARNING" => sensor with { WarningFlags = flags with { Warning = on } },
            "HIGHTEMP" => sensor with { WarningFlags = flags with { HighTemp = on } },
            "UNDERPRESSUREHARD" => sensor with { WarningFlags = flags with { UnderPressureHard = on } },
            "UNDERPRESSURESOFT" => sensor with { WarningFlags = flags with { UnderPressureSoft = on } },
            "GASLOSS" => sensor with { WarningFlags = flags with { GasLoss = on } },
            "RUNFLAT" => sensor with { WarningFlags = flags with { RunFlat = on } },
            _ => sensor
        };
    }

    /// <summary>
    /// An ECU first heard of starts offline, without firmware and without errors.
    /// </summary>
    private void Update(IEnumerable<Location> locations, Func<EcuState, EcuState> change)
    {
        lock (Lock)
        {
            foreach (var location in locations)
            {
                var state = Current.GetValueOrDefault(location.Index) ?? new EcuState(location, null, null, ConnectionStatus.Offline,
                    new CanError(false, false, false, false, false), new EcuError(false, false, false, false), null);
                // SetItem yields a new dictionary, so lists already pushed are not altered.
                Current = Current.SetItem(location.Index, change(state));
            }
            // Pushed once per call, after all locations are done, even when none were given.
            States.OnNext(Current.Values.ToList());
        }
    }
}
