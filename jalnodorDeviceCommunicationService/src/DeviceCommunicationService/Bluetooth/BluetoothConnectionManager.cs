/*
 * Keeps one open Bluetooth LE link per device address and runs caller work against it.
 * RunWithConnection lets only one call per address run at a time. It reuses the link stored in
 * Connections, or builds a new one by pairing with the PIN and discovering services, retrying
 * Bluetooth errors. A new link also starts a background watcher that disposes the device once its
 * keep-alive time has passed or its disconnect token is cancelled. After the callback, the link
 * either stays open for DisconnectTimeout more or is torn down before the call returns. The shared
 * dictionaries are immutable and are replaced atomically through ImmutableInterlocked.
 */
using Ble = caldatix.Common.IO.Bluetooth.Ble;
using Gatt = jalnodor.DeviceCommunicationService.Bluetooth.Gatt;
using Exceptions = caldatix.Common.IO.Bluetooth.Exceptions;
using jalnodor.Core.Utilities;

using Polly;
using Polly.Retry;
using Serilog;
using System.Collections.Immutable;

namespace jalnodor.DeviceCommunicationService.Bluetooth;

public class BluetoothConnectionManager
{
    /// <summary>
    /// The watcher wakes at this interval, so an idle link can outlive its keep-alive by almost one
    /// interval: a call ending 4 minutes after connecting sets keep-alive to 9, and the watcher
    /// closes the link at its 10-minute check.
    /// </summary>
    private static readonly TimeSpan DisconnectTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Opens a device for an address; the manager owns the result and disposes it on a failed setup
    /// or when the watcher ends.
    /// </summary>
    private readonly Func<ulong, caldatix.Common.Utilities.Logging.ILogger, Task<Ble.IAsyncDisposableRemoteDevice>> RemoteDeviceFactory;
    /// <summary>
    /// An entry is added only after pairing and discovery succeed, and the watcher removes it only
    /// after disposing the device.
    /// </summary>
    private ImmutableDictionary<ulong, Connection> Connections = ImmutableDictionary<ulong, Connection>.Empty;
    /// <summary>
    /// Time until which the watcher must keep a link open; a missing entry makes the watcher close
    /// it at its next check.
    /// </summary>
    private ImmutableDictionary<ulong, DateTimeOffset> KeepAliveTimes = ImmutableDictionary<ulong, DateTimeOffset>.Empty;
    /// <summary>
    /// One semaphore per address, made on first use and kept for the manager's lifetime.
    /// </summary>
    private ImmutableDictionary<ulong, SemaphoreSlim> AddressLocks = ImmutableDictionary<ulong, SemaphoreSlim>.Empty;

    public BluetoothConnectionManager(Func<ulong, caldatix.Common.Utilities.Logging.ILogger, Task<Ble.IAsyncDisposableRemoteDevice>> remoteDeviceFactory)
    {
        this.RemoteDeviceFactory = remoteDeviceFactory;
    }

    /// <summary>
    /// Overwrites the previous time, so a shorter value replaces a longer one.
    /// </summary>
    private void KeepAlive(ulong address, DateTimeOffset until)
    {
        ImmutableInterlocked.Update(ref this.KeepAliveTimes, d => d.SetItem(address, until));
    }

    private async Task<T> RunWithConnection<T>(ulong address, string pin, bool keepAlive, CancellationToken cancellationToken, Func<Connection, Task<T>> onSuccess, Func<Exception, Task<T>> onError, Action<string> statusReporter)
    {
        void ReportResult(string message)
        {
            Log.Information("Status: {Message}", message);
            statusReporter(message);
        }
        // Retry callback for Polly; the format comes from the execution context, so
        // "Authenticating ({0})..." on retry 2 reports "Authenticating (2)...".
        void ReportRetry(Exception exception, TimeSpan _, int retryCount, Context context)
        {
            Log.Information(exception, "Bluetooth connection retry {RetryCount} after error", retryCount);
            var format = context["messageFormat"] as string ?? "{0}";
            var message = string.Format(format, retryCount);
            ReportResult(message);
        }

        // Calls for one address run one at a time, so a second call neither builds a second link
        // nor uses one that the first is closing.
        var addressLock = ImmutableInterlocked.GetOrAdd(ref this.AddressLocks, address, _ => new SemaphoreSlim(1, 1));
        // Set only once WaitAsync succeeds, so a cancelled wait does not release a semaphore it
        // never took.
        var locked = false;
        try
        {
            await addressLock.WaitAsync(cancellationToken);
            locked = true;
            // MaxValue keeps the watcher from closing the link while this call uses it.
            this.KeepAlive(address, DateTimeOffset.MaxValue);
            Connection connection;
            if (!this.Connections.TryGetValue(address, out connection!))
            {
                // Five retries after the first try, so up to six attempts, each preceded by a
                // random 200–299 ms wait; only BluetoothException is retried.
                var connectPolicy = Policy.Handle<Exceptions.BluetoothException>().WaitAndRetryAsync(5, _ => TimeSpan.FromMilliseconds(Random.Shared.NextInt64(200, 300)), ReportRetry);

                var disconnectTokenSource = new CancellationTokenSource();
                // Cancelling the caller's token also cancels the disconnect token, so the watcher
                // tears the link down.
                cancellationToken.Register(disconnectTokenSource.Cancel);
                var disconnectedEvent = new ManualResetEvent(false);
                var device = await RemoteDeviceFactory(address, SerilogBf1Logger.Make());
                // On any setup failure the device is disposed and the error rethrown to the outer
                // catch, which hands it to onError.
                try
                {
                    var profile = new Gatt.GeneralProfile(device);
                
                    ReportResult("Authenticating...");
                    await connectPolicy.ExecuteAsync((_, _) => device.Pair(pin), new Dictionary<string, object> { ["messageFormat"] = "Authenticating ({0})..." }, cancellationToken);

                    ReportResult("Discovering services...");
                    await connectPolicy.ExecuteAsync((_, _) => device.DiscoverServices(), new Dictionary<string, object> { ["messageFormat"] = "Discovering services ({0})..." }, cancellationToken);
                    // Characteristic discovery is not retried; cancellation is checked before each
                    // service.
                    foreach (var service in device.Services)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await service.DiscoverCharacteristics();
                    }
                
                    connection = new(device, profile, disconnectTokenSource, disconnectedEvent);
                    // Add is used rather than SetItem; the lookup above ran under the address
                    // lock, and only this method adds entries.
                    ImmutableInterlocked.Update(ref this.Connections, d => d.Add(address, connection));
                }
                catch
                {
                    await device.DisposeAsync();
                    throw;
                }
                _ = Task.Run(async () => {
                    while (true)
                    {
                        try
                        {
                            // Cancellation ends the wait early; the exception is swallowed so the
                            // exit check below still runs.
                            await Task.Delay(DisconnectTimeout, disconnectTokenSource.Token);
                        }
                        catch (TaskCanceledException) // hide
                        {
                        }
                        // Leaves the loop when cancelled, when no keep-alive entry exists or when
                        // its time has passed; otherwise it sleeps another interval.
                        if (disconnectTokenSource.IsCancellationRequested || !this.KeepAliveTimes.TryGetValue(address, out var keepAliveTime) || keepAliveTime <= DateTimeOffset.Now)
                        {
                            break;
                        }
                    }
                    await device.DisposeAsync();
                    ImmutableInterlocked.Update(ref this.Connections, d => d.Remove(address));
                    ImmutableInterlocked.Update(ref this.KeepAliveTimes, d => d.Remove(address));
                    // Set only after disposal and removal, so waiters resume once the device is
                    // released and a next call builds a new link.
                    disconnectedEvent.Set();
                });
            }
            
            try
            {
                return await onSuccess(connection);
            }
            finally
            {
                // Runs whether onSuccess returns or throws.
                if (keepAlive)
                {
                    // A call ending at 10:00 keeps the link until 10:05.
                    this.KeepAlive(address, DateTimeOffset.Now + DisconnectTimeout);
                } 
                else
                {
                    // Waiting on the event means the next call under this lock finds no stored
                    // link and builds a new one.
                    connection.DisconnectTokenSource.Cancel();
                    await connection.DisconnectedEvent.WaitOneAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Receives errors from the lock wait, the link setup, the callback and the teardown
            // alike.
            return await onError(ex);
        }
        finally
        {
            if (locked)
            {
                addressLock.Release();
            }
        }
    }
    
    /// <summary>
    /// Lets callers give a synchronous error handler by wrapping its result in a completed task.
    /// </summary>
    private Task<T> RunWithConnection<T>(ulong address, string pin, bool keepAlive, CancellationToken cancellationToken, Func<Connection, Task<T>> onSuccess, Func<Exception, T> onError, Action<string> statusReporter)
    {
        return this.RunWithConnection(address, pin, keepAlive, cancellationToken, onSuccess, (ex) => Task.FromResult(onError(ex)), statusReporter);
    }

    /// <summary>
    /// Status messages are discarded here; only RunWithDevice passes a reporter through.
    /// </summary>
    public async Task<T> RunWithProfile<T>(ulong address, string pin, bool keepAlive, CancellationToken cancellationToken, Func<Gatt.GeneralProfile, Task<T>> onSuccess, Func<Exception, T> onError)
    {
        return await RunWithConnection(address, pin, keepAlive, cancellationToken, async (connection) =>
            {
                return await onSuccess(connection.Profile);
            }, onError, _ => { });
    }

    public async Task<T> RunWithDevice<T>(ulong address, string pin, bool keepAlive, CancellationToken cancellationToken, Func<Ble.IRemoteDevice, Task<T>> onSuccess, Func<Exception, Task<T>> onError, Action<string> statusReporter)
    {
        return await RunWithConnection(address, pin, keepAlive, cancellationToken, async (connection) =>
            {
                return await onSuccess(connection.Device);
            }, onError, statusReporter);
    }

    /// <summary>
    /// Does not take the address lock; returns at once when no link is stored.
    /// </summary>
    public async Task DisconnectFromSensor(ulong address)
    {
        if (this.Connections.TryGetValue(address, out var connection))
        {
            connection.DisconnectTokenSource.Cancel();
            await connection.DisconnectedEvent.WaitOneAsync();
        }
    }

    /// <summary>
    /// What a stored link holds: the device, its profile, the token that stops its watcher and the
    /// event set after disposal.
    /// </summary>
    private record Connection(
        Ble.IRemoteDevice Device,
        Gatt.GeneralProfile Profile,
        CancellationTokenSource DisconnectTokenSource,
        ManualResetEvent DisconnectedEvent);
}
