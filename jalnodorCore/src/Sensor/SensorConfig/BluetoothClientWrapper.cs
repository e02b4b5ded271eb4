/*
 * Runs reads, writes and disconnects of sensor characteristics through the DCS's characteristic
 * service. A per-address count of disconnect tokens decides whether each request asks with
 * KeepAlive, and releasing the last token for an address sends the disconnect. Every request
 * carries the sensor's PIN and the current dongle setting. Wire errors and failed calls become the
 * local ErrorType, so callers get a Result instead of an exception.
 */
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using caldatix.OneSystem.Common.Tpms.Claiming;
using Google.Protobuf;
using Grpc.Core;
using jalnodor.Core.Data;
using jalnodor.Core.FirmwareDataPack.Sensor;
using jalnodor.Core.Utilities;
using jalnodor.DeviceCommunicationService.Bluetooth.Interface;
using WireErrorType = jalnodor.DeviceCommunicationService.Bluetooth.Interface.ErrorType;

namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// The DCS's characteristic service. A sensor's PIN is its claim code; the DCS connects through the
/// dongle when the Bluetooth settings say so. All values are the characteristics any data pack
/// defines that the sensor has.
/// </summary>
public class BluetoothClientWrapper(
    BluetoothCharacteristicService.BluetoothCharacteristicServiceClient client,
    IMetadataStorage metadataStorage,
    ISensorFirmwareDataPackRepository dataPackRepository) : IBluetoothClientWrapper
{
    /// <summary>
    /// Count of undisposed disconnect tokens per sensor address; an entry exists only while the
    /// count is above zero.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, int> Tokens = new();

    public IDisposable MakeDisconnectToken(ulong address)
    {
        // A first token adds the entry with count 1; later ones increment it.
        Tokens.AddOrUpdate(address, 1, (_, count) => count + 1);
        return Disposable.Create(() =>
        {
            // The address is disconnected only when this was the last token. For example, with two
            // tokens out (count 2), disposing one leaves 1 and nothing happens; disposing the
            // other gives 0.
            if (Tokens.AddOrUpdate(address, 0, (_, count) => count - 1) == 0)
            {
                // The entry is removed before the call, so later requests go out with KeepAlive
                // false.
                Tokens.TryRemove(address, out _);
                try
                {
                    // Blocks the disposing thread until the DCS answers; an RPC failure is
                    // ignored, so disposal does not throw.
                    client.DisconnectFromSensor(new DisconnectFromSensorRequest { BluetoothAddress = address, BluetoothOptions = Options(metadataStorage) });
                }
                catch (RpcException)
                {
                }
            }
        });
    }

    public async Task<Result<IReadOnlyDictionary<Guid, RawValue>, ErrorType>> GetAllValues(ulong address, CancellationToken cancellationToken)
    {
        // Asks for every characteristic defined by any installed data pack, as distinct UUID
        // strings; a listed version whose pack cannot be loaded adds none.
        var uuids = dataPackRepository.GetSensorDataPackInfos()
            .SelectMany(info => dataPackRepository.TryGetSensorDataPackByVersion(info.SensorType, info.Version)?.GattFile.CharacteristicsByName.Values ?? [])
            .Select(d => d.Uuid.ToString())
            .Distinct();
        var request = new GetRawValuesRequest
        {
            BluetoothAddress = address, Pin = Pin(address), CharacteristicUuid = { uuids }, KeepAlive = Tokens.ContainsKey(address),
            BluetoothOptions = Options(metadataStorage)
        };
        try
        {
            // Any other outcome is a DCS error, which is translated by ToErrorType.
            var response = await client.GetRawValuesAsync(request, cancellationToken: cancellationToken);
            // Values are keyed by characteristic GUID, as parsed from the returned UUID strings.
            return response.ResultCase == GetRawValuesResponse.ResultOneofCase.Success
                ? response.Success.Values.Select(v => new RawValue(Guid.Parse(v.CharacteristicUuid), v.Value.ToByteArray())).ToDictionary(v => v.Guid)
                : Result<IReadOnlyDictionary<Guid, RawValue>, ErrorType>.Error(ToErrorType(response.Error.ErrorType));
        }
        catch (RpcException)
        {
            // Failed calls, such as an unreachable DCS or a cancellation surfaced as an
            // RpcException, become Unknown.
            return Result<IReadOnlyDictionary<Guid, RawValue>, ErrorType>.Error(ErrorType.Unknown);
        }
    }

    public async Task<Result<Unit, ErrorType>> SetRawValues(ulong address, IEnumerable<RawValue> values, CancellationToken cancellationToken)
    {
        var request = new SetRawValuesRequest
        {
            BluetoothAddress = address, Pin = Pin(address), KeepAlive = Tokens.ContainsKey(address), BluetoothOptions = Options(metadataStorage),
            ValueParameters =
            {
                values.Select(v => new SetRawValuesRequest.Types.ValueParameter { CharacteristicUuid = v.Guid.ToString(), Value = ByteString.CopyFrom(v.Value) })
            }
        };
        try
        {
            var response = await client.SetRawValuesAsync(request, cancellationToken: cancellationToken);
            return response.ResultCase == SetValuesResponse.ResultOneofCase.Success
                ? new Unit()
                : Result<Unit, ErrorType>.Error(ToErrorType(response.Error.ErrorType));
        }
        catch (RpcException)
        {
            return Result<Unit, ErrorType>.Error(ErrorType.Unknown);
        }
    }

    /// <summary>
    /// The PIN is the same claim code that AddManualClaim compares against, computed from the
    /// address's MAC bytes.
    /// </summary>
    internal static string Pin(ulong address) => SvcGenerator.GenerateCode(MacConverter.ToPhysicalAddress(address).GetAddressBytes());

    /// <summary>
    /// Read from the settings on each request, so a changed Bluetooth mode applies to the next
    /// call.
    /// </summary>
    internal static BluetoothRequestOptions Options(IMetadataStorage metadataStorage) =>
        new() { UseDongle = metadataStorage.Settings.BluetoothSettings.BluetoothMode == BluetoothMode.Dongle };

    /// <summary>
    /// Several wire errors can map to one local type, and any wire error not listed here becomes
    /// Unknown.
    /// </summary>
    private static ErrorType ToErrorType(WireErrorType error) => error switch
    {
        WireErrorType.AccessDenied or WireErrorType.InsufficientAuthentication or WireErrorType.PairingError => ErrorType.Denied,
        WireErrorType.GeneralBluetoothError => ErrorType.BluetoothError,
        WireErrorType.DeviceUnreachable or WireErrorType.DeviceNotConnectable => ErrorType.Unreachable,
        WireErrorType.OperationFailed => ErrorType.GattError,
        WireErrorType.NotSupportedOnDevice => ErrorType.NotSupported,
        WireErrorType.GattServicesDiscoveryFailed => ErrorType.GattServiceError,
        WireErrorType.GattUuidNotFound => ErrorType.GattServiceNotFound,
        WireErrorType.GattProtocolError => ErrorType.GattProtocolError,
        WireErrorType.ValueOutOfRange => ErrorType.GattOutOfRange,
        WireErrorType.GattUuidNotValid => ErrorType.GattBluetoothUuidInvalid,
        _ => ErrorType.Unknown
    };
}
