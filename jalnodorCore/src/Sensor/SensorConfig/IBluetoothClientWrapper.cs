using jalnodor.Core.Utilities;

namespace jalnodor.Core.Sensor.SensorConfig;

/// <summary>
/// A characteristic's value as the sensor holds it.
/// </summary>
public record RawValue(Guid Guid, byte[] Value);

/// <summary>
/// The sensors' GATT characteristics, through the DCS.
/// </summary>
public interface IBluetoothClientWrapper
{
    /// <summary>
    /// Keeps the sensor connected between calls until the token is disposed.
    /// </summary>
    IDisposable MakeDisconnectToken(ulong address);

    Task<Result<IReadOnlyDictionary<Guid, RawValue>, ErrorType>> GetAllValues(ulong address, CancellationToken cancellationToken);

    Task<Result<Unit, ErrorType>> SetRawValues(ulong address, IEnumerable<RawValue> values, CancellationToken cancellationToken);
}
