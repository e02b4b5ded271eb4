using System.Collections.Immutable;
using System.IO;
using jalnodor.Core.Ecu;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Can.Interface;
using jalnodor.DeviceCommunicationService.Xcp;
using Google.Protobuf.WellKnownTypes;
using bravelia.ASAP2;
using bravelia.Comm.CAN;
using bravelia.DBC;
using static jalnodor.DeviceCommunicationService.Can.Interface.SignalUpdate.Types.ErrorData.Types;
using static jalnodor.DeviceCommunicationService.Can.Interface.UploadDbcFileResult.Types.ErrorData.Types;

namespace jalnodor.DeviceCommunicationService.Can;

/// <summary>
/// Represents a listener for DBC files.
/// </summary>
public class DbcListener
{
    /// <summary>
    /// Represents an observable collection of CAN frames.
    /// </summary>
    private readonly IObservable<CANFrame> Frames;

    /// <summary>
    /// Represents a DBC file.
    /// </summary>
    private DBCFile? DbcFile;

    /// <summary>
    /// Represents an immutable dictionary of signal observables keyed by file token.
    /// </summary>
    /// <remarks>
    /// The <see cref="dbcObservables"/> variable stores the observables of signal updates for each registered DBC file.
    /// </remarks>
    private ImmutableDictionary<string, IObservable<SignalUpdate>> dbcObservables =
        ImmutableDictionary<string, IObservable<SignalUpdate>>.Empty;

    /// <summary>
    /// Initializes a new instance of the <see cref="DbcListener"/> class.
    /// </summary>
    /// <param name="frames">An <see cref="IObservable{T}"/> representing a stream of CAN frames.</param>
    public DbcListener(IObservable<CANFrame> frames)
    {
        Frames = frames;
    }

    /// <summary>
    /// Gets a dictionary of DBC observables, where the key is a unique identifier for each observable and the value is the corresponding <see cref="IObservable{T}"/> instance.
    /// </summary>
    public ImmutableDictionary<string, IObservable<SignalUpdate>> DBCObservables =>
        dbcObservables;

    /// <summary>
    /// Yields only non-multiplexed signals whose last update is at or after the given time, that
    /// is, those set by the current frame.
    /// </summary>
    private static IEnumerable<Signal> BuildSignals(DBCFile.MsgType msg, DateTime now)
    {
        Signal BuildSignal(DBCFile.SignalType signal)
        {
            // The raw value drives the enum lookup. lastUpdate goes to UTC because
            // Timestamp.FromDateTime rejects non-UTC kinds.
            signal.getRawValue(out var rawValue, out var lastUpdate);
            var sig = new Signal
                      {
                          CanId = signal.Msg.ID,
                          SignalName = signal.Name,
                          CurrentValue = signal.toPhyical(),
                          LastUpdate = Timestamp.FromDateTime(lastUpdate.ToUniversalTime()),
                          MinValue = signal.Min,
                          MaxValue = signal.Max,
                          Unit = signal.Unit,
                          DeviceName = signal.Msg.Source.Name,
                          MessageName = signal.Msg.Name
                      };
            if (signal.Enums is not null)
            {
                // A raw value without an enum entry is shown literally; raw 3 gives "default value
                // (3)".
                sig.CurrentValueAsString =
                    signal.Enums.TryGetValue(Convert.ToInt64(rawValue), out var value)
                        ? value
                        : "default value (" + rawValue + ")";
            }
            return sig;
        }
        return msg.Signals.Where(x => !x.IsMultiplexSignal && x.LastUpdate >= now).Select(BuildSignal);
    }

    public Result<string, UploadDbcFileResult.Types.ErrorData.Types.ErrorType> Register(byte[] dbcFileBytes)
    {
        try
        {
            var dbcFile = DBCFile.open(new MemoryStream(dbcFileBytes));
            // A file without sources is treated as invalid through the catch below, and does not
            // replace the file the characteristic sync uses.
            if (dbcFile.Sources.Count == 0)
                throw new Exception();
            DbcFile = dbcFile;
            var frameResultObservable =
                Frames.Select(frame =>
                              {
                                  // Taken before decoding, so the signals this frame updates carry
                                  // a LastUpdate at or after it.
                                  var now = DateTime.Now;
                                  if (dbcFile.onCANReceived(frame, out var msg))
                                  {
                                      var list = BuildSignals(msg, now);
                                      // Frames the file does not describe, or that update no
                                      // signal, produce null and are dropped by OfType below.
                                      if (list.Any())
                                      {
                                          var update = new SignalUpdate { Success = new SignalUpdate.Types.SuccessData { } };
                                          update.Success.Signals.AddRange(BuildSignals(msg, now));
                                          return update;
                                      }
                                  }
                                  return null;
                              }).OfType<SignalUpdate>();

            // A fresh GUID never collides with an existing key, so TryAdd cannot fail for that
            // reason.
            var guid = Guid.NewGuid().ToString();

            // Atomic compare-and-swap of the immutable map, with no lock; readers holding an older
            // snapshot are unaffected.
            ImmutableInterlocked.TryAdd(ref dbcObservables, guid, frameResultObservable);
            return guid;
        }
        catch
        {
            // Any parse or validation failure is reported as InvalidFile.
            return Result<string, UploadDbcFileResult.Types.ErrorData.Types.ErrorType>.Error(
                UploadDbcFileResult.Types.ErrorData.Types.ErrorType.InvalidFile);
        }
    }

    public void Unregister(string token)
    {
        ImmutableInterlocked.TryRemove(ref dbcObservables, token, out var _);
    }

    internal void SyncDbcFromCharacteristics(XcpUtilities.Location location, IEnumerable<ICharValue> values)
    {
        if (DbcFile is null)
            return;
        // find correct source
        // The first source whose name ends with the location text is used. Without a match,
        // nothing changes.
        var source = DbcFile.Sources.Values.FirstOrDefault(x => x.Name.EndsWith(location.ToString()));
        if (source is null)
            return;
        // update id's
        foreach (var dbcMsg in source.Messages)
        {
            // Guards the Substring below against message names no longer than the source name plus
            // one separator.
            if (dbcMsg.Name.Length < source.Name.Length + 1)
                continue;
            // Drops the source name and one separator. Source "ABCDE" with message "ABCDE_XYZ"
            // gives "XYZ".
            var ecuCanIdText = dbcMsg.Name.Substring(source.Name.Length + 1);
            if (DbcCanIdMap.Instance.TryGetValue(ecuCanIdText, out var a2lName))
            {
                var val = values.FirstOrDefault(x => x.Characteristic.Name == DbcCanIdMap.CANIdPrefix + a2lName + "_id");
                if (val is not null)
                {
                    // The characteristic holds one ID per location, indexed by the location's
                    // numeric value. The cast to uint truncates any fraction.
                    dbcMsg.ID = (uint)((double[])val.Value!)[(int)location];
                }
            }
        }
        // reset cache
        DbcFile.resetReceiverCache();
    }
}
