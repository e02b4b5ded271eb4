/*
 * Gives the updater under test a connected device with fixed services and write-only
 * characteristics, so an OTA run needs no radio. Each write is added to Writes before the Fail
 * hook decides whether to throw. A test can therefore fail a write and still see it recorded.
 */
using caldatix.Common.IO.Bluetooth.Ble;
using caldatix.Common.IO.Bluetooth.Ble.Gatt;
using caldatix.Common.Utilities.Logging;

namespace caldatix.Common.IO.Bluetooth.BlueGecko.Tests;

// Test double of a BLE device in OTA mode: services and characteristics that record what is
// written to them.

class FakeCharacteristic(string uuid) : ICharacteristic
{
    public readonly List<byte[]> Writes = new();
    /// <summary>
    /// Returns the exception for a given write, or null to let the write succeed; by default no
    /// write fails.
    /// </summary>
    public Func<byte[], Exception?> Fail = _ => null;

    public Guid Uuid { get; } = Guid.Parse(uuid);
    public CharacteristicProperties Properties => CharacteristicProperties.Write;
    public string UserDescription => "";
    /// <summary>
    /// Code under test that reads a characteristic fails at once.
    /// </summary>
    public Task<byte[]> ReadValue() => throw new NotSupportedException();

    public Task WriteValue(byte[] bytes)
    {
        Writes.Add(bytes);
        // The exception is thrown by the call itself rather than returned as a faulted task.
        return Fail(bytes) is { } e ? throw e : Task.CompletedTask;
    }
}

class FakeService(string uuid, params ICharacteristic[] characteristics) : IService
{
    public Guid Uuid { get; } = Guid.Parse(uuid);
    public IReadOnlyList<ICharacteristic> Characteristics { get; } = characteristics;
    public Task DiscoverCharacteristics() => Task.CompletedTask;
    public void Close() { }
}

class FakeRemoteDevice(params IService[] services) : IRemoteDevice
{
    public Task Pair(string pin = null) => Task.CompletedTask;
    public Task DiscoverServices() => Task.CompletedTask;
    public IReadOnlyList<IService> Services { get; } = services;
    /// <summary>
    /// The state is fixed at Connected, and the update stream throws as soon as it is accessed.
    /// </summary>
    public ConnectionStatus ConnectionState => ConnectionStatus.Connected;
    public IObservable<ConnectionStatus> ConnectionStatusUpdates => throw new NotSupportedException();
}

/// <summary>
/// Discards every message, and a section logger is this same instance.
/// </summary>
class NullLogger : ILogger
{
    public void Log(LogLevel level, string format, params object[] args) { }
    public void Log(LogLevel level, Exception ex, string format, params object[] args) { }
    public void Warn(string format, params object[] args) { }
    public void Trace(string format, params object[] args) { }
    public void Debug(string format, params object[] args) { }
    public void Info(string format, params object[] args) { }
    public void Error(string format, params object[] args) { }
    public void Fatal(string format, params object[] args) { }
    public ILogger CreateSectionLogger(string name) => this;
}
