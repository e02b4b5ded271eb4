/*
 * Drives a serial-attached BLE dongle through a text command protocol. A background loop opens and
 * configures the port, advertisements are scanned on demand, and a single device can be connected
 * for characteristic reads and writes. Raw lines from SerialPortWrapper are normalized and
 * deserialized into DongleMessage objects, and each operation subscribes a ReplaySubject to that
 * stream before sending its command, so replies that arrive before the wait begins are still seen.
 * Command traffic is serialized on CommandProcessorLock, which is a reentrant Monitor lock, so
 * helpers take it again inside public methods without deadlocking. Scanning and connecting exclude
 * each other: the scan is stopped before connecting or reinitializing, and restarted only while
 * subscribers exist and no device is connected.
 */
using System.Collections.Immutable;
using System.Reactive;
using System.Collections.ObjectModel;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using caldatix.Common.IO.Bluetooth.Dongle.Core.Internal;
using caldatix.Common.IO.Bluetooth.Ble.Advertisements;
using jalnodor.Core.Utilities;
using Unit = System.Reactive.Unit;

namespace caldatix.Common.IO.Bluetooth.Dongle.Core;

public class DongleApi : IDisposable, IAdvertisementFeed
{
    /// <summary>
    /// Serializes every exchange with the dongle. It is public so outside callers can group several
    /// calls; Monitor locks are reentrant, so the nested lock statements below are re-entries by
    /// the same thread.
    /// </summary>
    public readonly object CommandProcessorLock = new();

    internal readonly SerialPortWrapper SerialPortWrapper;

    /// <summary>
    /// Cancelled only by ReleaseUnmanagedResources; it ends the InitializationThread loop.
    /// </summary>
    private readonly CancellationTokenSource InitializationCts = new();

    /// <summary>
    /// Cold stream: each subscriber gets its own subscription to the wrapper's raw lines, so a
    /// ReplaySubject subscribed here only sees messages from that moment on.
    /// </summary>
    internal readonly IObservable<DongleMessage> Messages;

    /// <summary>
    /// Reference count of Advertisements subscribers, changed only with Interlocked; the scan is
    /// connected at 1 and stopped when it falls back to 0.
    /// </summary>
    private int AdvertisementSubscribersCount;

    /// <summary>
    /// Scan setup runs only when Connect is called on this multicast, and again on each later
    /// Connect after StopAdvertisements disposed the previous connection.
    /// </summary>
    private readonly IConnectableObservable<BleAdvertisement> AdvertisementsInternal;

    public readonly IObservable<BleAdvertisement> Advertisements;

    /// <summary>
    /// Connection of AdvertisementsInternal; disposing it runs the scan teardown, which sends the
    /// stop-scanning byte.
    /// </summary>
    private IDisposable? AdvertisementSubscription;

    public Subject<string> DebugSubject => SerialPortWrapper.DebugSubject;

    /// <summary>
    /// Fed only by the DiscoveryState setter.
    /// </summary>
    private readonly Subject<string?> ConnectedDeviceChangedSubject = new();

    public bool Initialized => SerialPortWrapper.Initialized;

    public IObservable<object> InitializationChanged => SerialPortWrapper.InitializationChanged.AsObservable();

    public IObservable<string?> ConnectedDeviceChanged => ConnectedDeviceChangedSubject.AsObservable();

    private DiscoveryState? _DiscoveryState;

    /// <summary>
    /// Setting this publishes the new device address only when the address differs; for example
    /// null to a state for address X emits X, replacing it with another state for X emits nothing,
    /// and setting null emits null.
    /// </summary>
    private DiscoveryState? DiscoveryState
    {
        get => _DiscoveryState;
        set
        {
            var before = _DiscoveryState?.DeviceAddress;
            var after = value?.DeviceAddress;
            _DiscoveryState = value;

            if(!Equals(before, after))
            {
                ConnectedDeviceChangedSubject.OnNext(after);
            }
        }
    }

    /// <summary>
    /// Non-null exactly while a successful Connect's discovery result is held; both advertisement
    /// start paths check it so no scan starts while connected.
    /// </summary>
    public string? ConnectedDevice => DiscoveryState?.DeviceAddress;

    /// <summary>
    /// Bounds the wait for each AT command's reply in ProcessCommandResult and for the
    /// stop-scanning confirmation.
    /// </summary>
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Bounds the wait, after AT+GAPCONNECT, for the event that either allows the passkey step or
    /// reports a disconnect.
    /// </summary>
    public TimeSpan AuthenticationTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Bounds the whole characteristic discovery phase of Connect; discovery that never sees its
    /// completion event ends as Timeout.
    /// </summary>
    public TimeSpan DiscoveryTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Bounds the wait for the read-value event after AT+GATTCREAD succeeded.
    /// </summary>
    public TimeSpan ReadCharacteristicTimeout { get; set; } = TimeSpan.FromSeconds(1);

    public TimeSpan WriteCharacteristicTimeout { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Set when a scan starts or an advertisement arrives, cleared only when the dongle confirms
    /// the scan stopped; SendCommand reads it to stop a scan before writing a command.
    /// </summary>
    private bool AdvertisementsRunning;

    /// <summary>
    /// Sent verbatim as the argument of AT+CONNPARAM during initialization.
    /// </summary>
    private const string CONNECTION_PARAMETERS = "10=10=0=1000";

    public DongleApi(string portName) : this(() => portName)
    {
    }

    /// <summary>
    /// Builds the message pipeline and the shared advertisement stream, then starts
    /// InitializationThread, which opens the port in the background, so the instance is not usable
    /// until Initialized turns true.
    /// </summary>
    public DongleApi(Func<string> portNameRetriever)
    {
        Func<SerialPortWrapper.PortOptions> getPortOptions = () =>
        {
            // The retriever runs each time SerialPortWrapper asks for options, not once here, so a
            // port name that changes is picked up on a later initialization.
            var port = portNameRetriever();

            return new SerialPortWrapper.PortOptions(
                PortName: port,
                BaudRate: 57_600,
                Parity: System.IO.Ports.Parity.None,
                DataBits: 8,
                StopBits: System.IO.Ports.StopBits.One,
                Encoding: System.Text.Encoding.UTF8,
                DtrEnable: true,
                RtsEnable: true,
                NewLine: "\r\n"
            );
        };
        
        SerialPortWrapper = new SerialPortWrapper(getPortOptions);

        // Any change of initialization state tears down the scan connection;
        // ResumeAdvertisementsIfNeeded restarts it after a successful reinitialization.
        SerialPortWrapper.InitializationChanged.Subscribe(_ =>
        {
            StopAdvertisements();

            return;
        });

        Messages = Observable.Create<DongleMessage>(observer =>
        {
            return SerialPortWrapper.Messages.Subscribe(raw =>
            {
                // Lines that do not deserialize are dropped silently rather than ending the
                // stream.
                var deserialized = DongleMessage.Deserialize(NormalizeResponse(raw));

                if(deserialized == null)
                {
                    return;
                }

                // The raw line is kept so error results such as UnexpectedResponse can carry the
                // exact text the dongle sent.
                deserialized.Original = raw;

                observer.OnNext(deserialized);
            });
        });

        // Runs once per Connect: starts the scan, and on success hands advertisements to the
        // shared subject until the connection is disposed; on failure it reports an error and
        // returns an empty disposable.
        AdvertisementsInternal = Observable.Create<BleAdvertisement>(observer =>
            {
                var replaySubject = new ReplaySubject<DongleMessage>();

                // Subscribed before the command is written, so a reply arriving before
                // ProcessCommandResult starts waiting is replayed to it.
                var token = Messages.Subscribe(replaySubject);

                try
                {
                    Exception exception;

                    lock(CommandProcessorLock)
                    {
                        var result = SendCommand("AT+FINDSCANDATA=", replaySubject, CommandTimeout);

                        if(!result.IsSuccess)
                        {
                            // The failed attempt may have left a scan running on the dongle, so it
                            // is stopped before retrying once.
                            SendStopScanningCommand();

                            // A fresh subject, so the retry is judged by its own reply, not the first.
                            replaySubject = new ReplaySubject<DongleMessage>();
                            token.Dispose();
                            token = Messages.Subscribe(replaySubject);

                            result = SendCommand("AT+FINDSCANDATA=", replaySubject, CommandTimeout);
                        }

                        if(result.IsSuccess)
                        {
                            // Marked running so that a later SendCommand stops the scan before
                            // writing its own command.
                            AdvertisementsRunning = true;

                            // The advertisement pipeline subscribes to Messages separately from
                            // the setup subject, whose subscription the finally block ends;
                            // disposing this composite both unsubscribes and sends the
                            // stop-scanning byte.
                            return new CompositeDisposable(
                                Messages
                                    .Select(TryParseAdvertisement)
                                    .Where(a => a != null)
                                    .Select(a => a!)
                                    .Do(_ => AdvertisementsRunning = true)
                                    .Subscribe(observer),
                                Disposable.Create(SendStopScanningCommand));
                        }

                        var error = result.ForceError();

                        // Only error code 3 triggers the ATR restart; the stream still errors
                        // afterwards, and every other failure becomes a plain exception carrying
                        // the error text.
                        if(error is CommandFailed { ErrorCode: 3 })
                        {
                            // Firmware seems to be stuck, we'll reboot it.
                            // Notice that this is only a precaution, it might be possible to recover the dongle through other means,
                            // but this works, and it is easy to implement, so it is a good enough solution.

                            replaySubject = new ReplaySubject<DongleMessage>();
                            token.Dispose();
                            token = Messages.Subscribe(replaySubject);

                            // The restart command's own result is ignored; the error below is
                            // reported either way.
                            SendCommand("ATR", replaySubject, CommandTimeout);

                            exception = new Exception($"Dongle firmware seems to be stuck: {error}. Restarting the dongle...");
                        }
                        else
                        {
                            exception = new Exception(error.ToString() ?? "SendCommand returned null result");
                        }
                    }

                    // Called outside the lock so subscribers reacting to the error do not run
                    // while the command lock is held.
                    observer.OnError(exception);

                    return Disposable.Empty;
                }
                catch(Exception e)
                {
                    observer.OnError(e);

                    return Disposable.Empty;
                }
                finally
                {
                    // Ends the setup subscription on every path, including success, because the
                    // running pipeline does not need it.
                    token.Dispose();
                }
            })
            .Multicast(new ForgivingSubject<BleAdvertisement>());

        // Public advertisement stream with reference counting: the first subscriber starts the
        // shared scan unless a device is connected, and the last one to leave stops it.
        Advertisements = Observable.Create<BleAdvertisement>(observer =>
        {
            // Subscribed to the multicast before Connect, so the first subscriber does not miss
            // advertisements or a setup error.
            var internalConnectionToken = AdvertisementsInternal.Subscribe(observer);

            // With a device connected the count is still raised, so ResumeAdvertisementsIfNeeded
            // starts the scan after a disconnect or failed connect.
            if(Interlocked.Increment(ref AdvertisementSubscribersCount) == 1 && ConnectedDevice is null)
            {
                AdvertisementSubscription = AdvertisementsInternal.Connect();
            }

            return new CompositeDisposable(
                InitializationChanged.Subscribe(_ =>
                {
                    // Each subscriber is failed individually when the dongle drops out of the
                    // initialized state; other state changes are ignored here.
                    if(!SerialPortWrapper.Initialized)
                    {
                        observer.OnError(new Exception("Dongle could not be initialized."));
                    }

                    return;
                }),
                Disposable.Create(() =>
                {
                    internalConnectionToken.Dispose();

                    // Only the transition to zero stops the scan; earlier unsubscriptions just
                    // detach their observer from the shared subject.
                    if(Interlocked.Decrement(ref AdvertisementSubscribersCount) == 0)
                    {
                        StopAdvertisements();
                    }

                    return;
                }));
        });

        // LongRunning gives the loop its own thread instead of holding a pool thread across its
        // delays.
        Task.Factory.StartNew(InitializationThread, TaskCreationOptions.LongRunning);
    }
    
    /// <summary>
    /// Turns a leading numeric event key into a quoted property name so it deserializes, e.g.
    /// {268:{...}} becomes {"E268":{...}}, which is why messages are tested through properties like
    /// E268 and E258.
    /// </summary>
    internal static string NormalizeResponse(string input)
    {
        return System.Text.RegularExpressions.Regex.Replace(input, @"^{(\d+):", @"{""E$1"":");
    }
    
    /// <summary>
    /// Returns null for anything that is not a usable scan report: missing SF, addr or data, scan
    /// data without manufacturer data, an unknown type number or an address that does not parse.
    /// </summary>
    private static BleAdvertisement? TryParseAdvertisement(DongleMessage? dongleMessage)
    {
        if(dongleMessage is not { SF: { } } || dongleMessage.addr is null || dongleMessage.data is null)
        {
            return null;
        }

        var scanData = ScanData.TryParse(dongleMessage.data);

        if(scanData?.ManufacturerData is null)
        {
            // Must have a ManufacturerData
            return null;
        }

        BleAdvertisementType type;

        // Only type numbers 0 to 4 are mapped; any other value drops the message.
        switch(dongleMessage.type)
        {
            case 0:
                type = BleAdvertisementType.UndirectedConnectable;
                break;
            case 1:
                type = BleAdvertisementType.UndirectedScannable;
                break;
            case 2:
                type = BleAdvertisementType.ScanResponse;
                break;
            case 3:
                type = BleAdvertisementType.UndirectedNonConnectable;
                break;
            case 4:
                // Directed advertising is always the connectable kind.
                type = BleAdvertisementType.DirectedConnectable;
                break;
            default:
                return null;
        }

        if(!PhysicalAddress.TryParse(dongleMessage.addr, out var fullAddress))
        {
            return null;
        }

        // Packs the six address bytes into a ulong: they are reversed, padded with two zero bytes
        // to eight and read by BitConverter, so on a little-endian machine AA-BB-CC-DD-EE-FF
        // becomes 0x0000AABBCCDDEEFF.
        var shortAddress = BitConverter.ToUInt64(
            fullAddress.GetAddressBytes().Reverse().Concat(new byte[2]).ToArray(),
            0);

        var manufacturerData = new List<BleManufacturerData>
        {
            new(scanData.ManufacturerId, scanData.ManufacturerData)
        };

        // Timestamped on arrival here, not by the dongle; a missing rssi is reported as 0.
        return new BleAdvertisement(
            DateTimeOffset.Now,
            shortAddress,
            scanData.Name,
            (short)(dongleMessage.rssi ?? 0),
            type,
            manufacturerData);
    }

    /// <summary>
    /// Responsible for initialization and other low-level protocol commands.
    /// When this thread is started, initialization starts.
    /// </summary>
    private async Task InitializationThread()
    {
        // Supervises the connection: while initialized it polls every five seconds, and otherwise
        // it reopens and configures the port under the command lock.
        while(!InitializationCts.IsCancellationRequested)
        {
            if(SerialPortWrapper.Initialized)
            {
                try
                {
                    await Task.Delay(5000, InitializationCts.Token);
                }
                catch
                {
                    // ignored
                }

                // Checked again after the delay so a connection still alive is left alone and the
                // loop polls again.
                if(SerialPortWrapper.Initialized)
                {
                    // It takes a while for the initialization to time out, so we can't read this state out immediately
                    continue;
                }
            }

            lock(CommandProcessorLock)
            {
                try
                {
                    StopAdvertisements();

                    // Any device connection is lost when the port is reopened, so the discovered
                    // characteristics are cleared, which also emits null on ConnectedDeviceChanged
                    // when a device was set.
                    DiscoveryState = null;

                    SerialPortWrapper.Initialize();

                    // The same single byte that SendStopScanningCommand sends; it is written
                    // before the first command.
                    SerialPortWrapper.WriteBytes(new byte[] { 3 }, 0, 1);

                    // These two lines are written without waiting for replies; only a failed write
                    // aborts initialization.
                    foreach(var init in new[] { "ATE0", "ATV1",})
                    {
                        if(!SerialPortWrapper.WriteLine(init))
                        {
                            throw new Exception("Dongle initialization failed");
                        }
                    }

                    // One replay subject serves every setup command; each command text appears
                    // once, so ProcessCommandResult matches each reply to its own command.
                    var replaySubject = new ReplaySubject<DongleMessage>();
                    using var token = Messages.Subscribe(replaySubject);

                    // Disconnect and central role come first, then the configuration commands;
                    // initialization succeeds only if the combined Result is a success.
                    var initialized = new Func<Result<Unit, CommandProcessorError>>[]
                        {
                            () => DisconnectAll(replaySubject, CommandTimeout),
                            () => SetCentral(replaySubject, CommandTimeout),
                        }
                        .Concat(
                            new[]
                            {
                                "ATA0", // Advertisements off
                                "AT+SCANFILTER=MFSID=08BD", // Scan filter on (manufacturer id 08BD)
                                "AT+GAPIOCAP=2", // IO capabilities
                                "AT+SECLVL=4", // Security level 4
                                "AT+SHOWRSSI=1", // Show RSSI
                                "AT+SCANPARAM=2=1=18.125=18.125=0", // Interval: 18.125 ms, Window: 18.125 ms
                                "AT+CONNPARAM=" + CONNECTION_PARAMETERS // Connection parameters
                            }
                            .Select(c => (Func<Result<Unit, CommandProcessorError>>)(
                                () => SendCommand(c, replaySubject, CommandTimeout)))
                        )
                        .Select(f => f())
                        .Sequence()
                        .Select(_ => new Unit())
                        .IsSuccess;

                    // Closing the port leaves Initialized false, so the next iteration retries the
                    // whole sequence.
                    if(!initialized)
                    {
                        SerialPortWrapper.Close();
                    }
                }
                catch
                {
                    // Any exception, including the failed raw writes above, closes the port the
                    // same way.
                    SerialPortWrapper.Close();
                }
            }

            // Runs outside the lock; restarts the scan only when subscribers exist and no device
            // is connected.
            if(SerialPortWrapper.Initialized)
            {
                ResumeAdvertisementsIfNeeded();
            }

            // Unlike the guarded delay above, cancellation here throws out of the loop and ends
            // the task.
            await Task.Delay(5000, InitializationCts.Token);
        }
    }

    private static Result<T, CommandProcessorError> WaitWithTimeout<T>(TimeSpan timeout, IObservable<T> observable)
    {
        return WaitWithTimeoutAndToken(timeout, CancellationToken.None, observable);
    }

    /// <summary>
    /// Blocks the calling thread until the observable completes or errors, the timeout elapses or
    /// the token is cancelled, and returns the last value seen; an empty completion returns
    /// default(T), e.g. null for FirstOrDefaultAsync without a match.
    /// </summary>
    private static Result<T, CommandProcessorError> WaitWithTimeoutAndToken<T>(
        TimeSpan timeout,
        CancellationToken cancellationToken,
        IObservable<T> observable)
    {
        var done = new ManualResetEventSlim();
        var timedOut = false;
        var result = default(T);
        Exception? exn = null;

        var scheduler = TaskPoolScheduler.Default;

        // Fires on the task pool after the timeout and only flags and wakes the waiter; the using
        // disposes it once the wait is over.
        using var timeoutToken = scheduler.Schedule(scheduler.Now + timeout, () =>
        {
            timedOut = true;
            done.Set();
        });

        // Notifications are moved to the task pool so the caller, which blocks on done while
        // holding the command lock, is never required to deliver them.
        using var token = observable.ObserveOn(scheduler).Subscribe(
            x => { result = x; },
            e =>
            {
                exn = e;
                done.Set();
            },
            () => { done.Set(); });

        try
        {
            // Cancellation is checked first, so a cancelled wait is reported as Cancelled even if
            // an error or timeout also occurred.
            done.Wait(cancellationToken);
        }
        catch(OperationCanceledException)
        {
            return Result<T, CommandProcessorError>.Error(new Cancelled());
        }

        // Errors, including a FirstAsync that completed without a match, win over the timeout
        // flag.
        if(exn is not null)
        {
            return Result<T, CommandProcessorError>.Error(new ReadingResponseFromDongleFailed(exn));
        }

        // A timeout is reported even if a value was already received, as long as the sequence had
        // not completed.
        if(timedOut)
        {
            return Result<T, CommandProcessorError>.Error(new Timeout());
        }

        return result; // Ok
    }

    /// <summary>
    /// Waits for a command's full reply set and turns it into success or a CommandProcessorError.
    /// </summary>
    private static Result<Unit, CommandProcessorError> ProcessCommandResult(
        string command,
        IObservable<DongleMessage> messages,
        TimeSpan timeout)
    {
        // Scan remembers the C value from the message echoing this command, SkipWhile drops
        // earlier traffic, and TakeUntil ends after the message whose E equals it; e.g.
        // {cmd:AT+CENTRAL, C:5}, then {A:5}, then {E:5}. Because replay subjects hold everything
        // since subscription, the same text sent twice on one subject would match the first reply.
        var result = WaitWithTimeout(timeout, messages
            .Scan(default((DongleMessage message, int? C)), (x, message) => message.C != null && message.cmd == command ? (message, message.C) : (message, x.C))
            .SkipWhile(x => x.C == null)
            .TakeUntil(x => x.message.E == x.C!)
            .ToList());

        if(!result.IsSuccess)
        {
            return Result<Unit, CommandProcessorError>.Error(result.ForceError());
        }

        // The message whose A equals C carries the outcome; without one the reply counts as
        // incomplete.
        var response = result.Force()?.FirstOrDefault(x => x.message.A == x.C)
            .message;

        if(response == null)
        {
            return Result<Unit, CommandProcessorError>.Error(new IncompleteCommandResponse(command));
        }

        // A null or zero err is success; any other code becomes CommandFailed with the dongle's
        // message.
        if(response.err is not null and not 0)
        {
            return Result<Unit, CommandProcessorError>.Error(new CommandFailed(
                command,
                response.err.Value,
                response.errMsg
            ));
        }

        return new Unit();
    }

    /// <summary>
    /// Immediately stops advertisements, if they are running.
    /// </summary>
    private void StopAdvertisements()
    {
        // Disposing the multicast connection runs the teardown composite, which unsubscribes and
        // sends the stop-scanning byte; with no connection this does nothing.
        AdvertisementSubscription?.Dispose();
        AdvertisementSubscription = null;
    }

    /// <summary>
    /// If advertisements are being listened to, starts to listen for them immediately.
    /// </summary>
    private void ResumeAdvertisementsIfNeeded()
    {
        // Connecting the multicast reruns the scan setup above. No scan runs while a device is
        // connected.
        if(AdvertisementSubscribersCount > 0 && ConnectedDevice is null)
        {
            // Connecting reruns the scan setup in AdvertisementsInternal, including its retry and
            // restart handling.
            AdvertisementSubscription = AdvertisementsInternal.Connect();
        }
    }

    /// <summary>
    /// Sends a stop scanning command to the dongle.
    /// </summary>
    private void SendStopScanningCommand()
    {
        // Never throws: failures are only reported on DebugSubject, and AdvertisementsRunning
        // stays true so a later command tries again.
        try
        {
            lock(CommandProcessorLock)
            {
                var messages = new ReplaySubject<DongleMessage>();
                using var token = Messages.Subscribe(messages);
                
                // Stopping is a single byte rather than an AT command, so its completion is
                // detected by the confirmation event instead of ProcessCommandResult.
                SerialPortWrapper.WriteBytes(new byte[] { 0x03 }, 0, 1);
                    
                // Only the advertisingStopped confirmation counts; other confirm events keep the
                // wait going until CommandTimeout.
                var result = WaitWithTimeout(CommandTimeout, messages.FirstAsync(x => x.evt?.type == "confirm" && x.evt.state == "advertisingStopped"));

                if(result.IsSuccess)
                {
                    AdvertisementsRunning = false;
                }
                else
                {
                    DebugSubject.OnNext($"Failed to send stop scanning command: {result.ForceError()}");
                }
            }
        }
        catch(Exception e)
        {
            DebugSubject.OnNext($"Failed to send stop scanning command: {e.Message}");
        }
    }

    /// <summary>
    /// Sets the BLE dongle to central role, in which it can initialize new connections
    /// </summary>
    private Result<Unit, CommandProcessorError> SetCentral(ReplaySubject<DongleMessage> messages, TimeSpan timeout)
    {
        var commandResult = SendCommand("AT+CENTRAL", messages, timeout);

        if(commandResult.IsSuccess)
        {
            return commandResult;
        }

        var error = commandResult.ForceError();

        // Either the text "already done" or error code 2 means the role was already central and is
        // treated as success.
        var alreadySet =
            error is CommandFailed commandFailed &&
            (commandFailed.ErrorMessage == "already done" || commandFailed is { ErrorCode: 2 });

        if(alreadySet)
        {
            // already done is ok
            return new Unit();
        }

        return commandResult;
    }

    internal Result<Unit, CommandProcessorError> SendCommand(
        string command,
        ReplaySubject<DongleMessage> messages,
        TimeSpan commandTimeout)
    {
        // Every command takes the lock, so commands from different threads never interleave their
        // lines or replies.
        lock(CommandProcessorLock)
        {
            try
            {
                // A running scan is stopped first; this is how AdvertisementsRunning set by
                // incoming advertisements affects any later command.
                if(AdvertisementsRunning)
                {
                    SendStopScanningCommand();
                }

                var commandSent = SerialPortWrapper.WriteLine(command);

                // A false return from WriteLine is reported as DongleNotInitialized without
                // waiting for a reply.
                return commandSent
                    ? ProcessCommandResult(command, messages, commandTimeout)
                    : Result<Unit, CommandProcessorError>.Error(new DongleNotInitialized());
            }
            catch(Exception e)
            {
                // Exceptions from writing or waiting are wrapped with the command text instead of
                // escaping.
                return Result<Unit, CommandProcessorError>.Error(new WritingCommandFailed(command, e));
            }
        }
    }

    /// <summary>
    /// Public disconnect: drops the connection and discovery state under the lock, then restarts
    /// the scan outside it if subscribers are waiting.
    /// </summary>
    public Result<Unit, CommandProcessorError> DisconnectAll()
    {
        Result<Unit, CommandProcessorError> result;

        lock(CommandProcessorLock)
        {
            // The scan is stopped here, as in Connect, so ResumeAdvertisementsIfNeeded below starts
            // it again.
            StopAdvertisements();

            // Cleared before the disconnect is sent, so ConnectedDevice is null even if the
            // command fails.
            DiscoveryState = null;

            var messages = new ReplaySubject<DongleMessage>();

            using var token = Messages.Subscribe(messages);

            result = DisconnectAll(messages, CommandTimeout);
        }

        ResumeAdvertisementsIfNeeded();
        return result;
    }

    /// <summary>
    /// Both callers already hold the lock; taking it again here is a reentrant acquire that keeps
    /// direct calls serialized too.
    /// </summary>
    private Result<Unit, CommandProcessorError> DisconnectAll(ReplaySubject<DongleMessage> messages, TimeSpan timeout)
    {
        lock(CommandProcessorLock)
        {
            // This will cancel any ongoing connections.

            // The results of this are ignored. Because if everything works correctly,
            // commands will fail - as the state of the respective subsystems was already set to "None" - however it doesn't matter,
            // as the desired result has been achieved.

            // However, sometimes (race conditions), neither of these push their
            // state machine to a "none" state, so it still makes sense to step down the states here.

            SendCommand("AT+CANCELCONNECT", messages, timeout);

            // Only this command's result decides the outcome.
            var result = SendCommand("AT+GAPDISCONNECTALL", messages, timeout);

            if(result.IsSuccess)
            {
                return result;
            }

            var error = result.ForceError();

            // Error code 6 is accepted as success alongside a normal reply.
            if(error is CommandFailed { ErrorCode: 6 })
            {
                // not really an error
                return new Unit();
            }

            return result;
        }
    }

    /// <summary>
    /// Connects to a device, starts interacting with it.
    /// 
    /// After this function has succeeded, exactly one device is connected and
    /// characteristics are available.
    ///
    /// In case of any other kind of error, tries to disconnect.
    /// </summary>
    public Result<Unit, CommandProcessorError> Connect(string address, string pin, CancellationToken cancellationToken = new())
    {
        // Set by fail, so the finally block restarts scanning only after a failed attempt; after
        // success DiscoveryState is set and no scan may run.
        var failed = false;

        // Taken with Monitor.Enter so the finally block can release it before
        // ResumeAdvertisementsIfNeeded runs.
        Monitor.Enter(CommandProcessorLock);

        try
        {
            StopAdvertisements();

            DiscoveryState = null;

            var messages = new ReplaySubject<DongleMessage>();

            // Every failure path goes through here: it disconnects using the same replay subject,
            // marks the attempt failed and passes the original error through.
            Result<Unit, CommandProcessorError> fail(CommandProcessorError error)
            {
                DisconnectAll(messages, CommandTimeout);

                failed = true;

                return Result<Unit, CommandProcessorError>.Error(error);
            }

            using var token = Messages.Subscribe(messages);

            {
                // The [0] before the address is sent verbatim as part of the argument.
                var result = SendCommand($"AT+GAPCONNECT=[0]{address}", messages, CommandTimeout);

                if(!result.IsSuccess)
                {
                    return fail(result.ForceError());
                }
            }

            {
                // Waits for either E268 to continue or E258 for a disconnect; the caller's token
                // can cancel this wait.
                var result = WaitWithTimeoutAndToken(AuthenticationTimeout,
                    cancellationToken,
                    messages.FirstOrDefaultAsync(m => m.E268 != null || m.E258 != null));

                if(!result.IsSuccess)
                {
                    return fail(result.ForceError());
                }

                var response = result.Force();

                // A null response means the stream completed without either event; both that and a
                // disconnect are reported as ConnectionFailed.
                if(response is null or { E258: not null })
                {
                    return fail(new ConnectionFailed());
                }
            }

            {
                var result = SendCommand("AT+ENTERPASSKEY=" + pin, messages, CommandTimeout);

                if(!result.IsSuccess)
                {
                    return fail(result.ForceError());
                }
            }

            // Captured by the Scan lambda below and mutated across its calls; they carry the most
            // recent char event's format and service until the next charValue consumes them.
            string? format = null;
            Guid? serviceUuid = null;
            var genericAccessProfileService = false;
            string? messageThatCausedFormatError = null;

            {
                // outcome is 0 while discovery runs. It becomes 1 on E769, 2 on disconnect, and
                // 3 on a value without a preceding char event. The wait ends at the first non-zero
                // value, and without E769 discovery fails with a Timeout. Each char event sets
                // format and service, and the next charValue event consumes them.
                var result = WaitWithTimeoutAndToken(DiscoveryTimeout,
                    cancellationToken,
                    messages
                        .Scan((state: new DiscoveryState(address), outcome: 0), (x, message) =>
                        {
                            (DiscoveryState state, var outcome) = x;

                            // Checked first, so a disconnect ends discovery even if the same
                            // message held other data.
                            if(message.E258 != null)
                            {
                                // Disconnected
                                return (state, 2);
                            }

                            if(message.E769 != null)
                            {
                                // Something changed
                                return (state, 1);
                            }

                            // Disregard unless it's a char event
                            if(message is { E768: not null, evt: { type: "char", propFormat: { } propFormat, uuid: { } uuid } })
                            {
                                // ('Generic Access Profile' seems to report service UUID in 16-bit format, so we reformat it to standard 128-bit)
                                if(Guid.TryParse(uuid, out var uuidGuid))
                                {
                                    // Only a char event with a parseable UUID sets format and
                                    // service; others leave the previous values in place.
                                    format = propFormat;
                                    serviceUuid = uuidGuid;
                                }
                                else if(uuid.StartsWith("0x") &&
                                        Guid.TryParse("0000" + uuid.Substring(2) + "-0000-1000-8000-00805f9b34fb",
                                            out uuidGuid))
                                {
                                    // A short UUID is expanded with the Bluetooth base UUID, e.g.
                                    // 0x1800 becomes 00001800-0000-1000-8000-00805f9b34fb, and the
                                    // flag lets the following value UUID be expanded the same way.
                                    format = propFormat;
                                    serviceUuid = uuidGuid;
                                    genericAccessProfileService = true;
                                }
                            }

                            // Disregard unless it's a characteristic value event
                            if(message is
                               {
                                   E768: not null, evt: { type: "charValue", handle: { } handle, uuid: { } valueUuid }
                               })
                            {
                                // A value UUID that is neither a full GUID nor expandable after a
                                // short-form service is skipped and leaves format and service
                                // pending for the next value event.
                                if(
                                    Guid.TryParse(valueUuid, out var uuidGuid) ||
                                    (genericAccessProfileService &&
                                     Guid.TryParse("0000" + valueUuid.Substring(2) + "-0000-1000-8000-00805f9b34fb",
                                         out uuidGuid)))
                                {
                                    // ('Generic Access Profile' seems to report some attribute as just a number that we report in 128-bit format)
                                    if(format == null || serviceUuid == null)
                                    {
                                        // should not happen
                                        messageThatCausedFormatError = message.Original;

                                        return (state, 3);
                                    }

                                    // Read and write rights come from fixed positions in
                                    // propFormat: a second character R makes it readable and a
                                    // fourth character W makes it writable. A format shorter than
                                    // four characters throws inside Scan, which reaches the waiter
                                    // as ReadingResponseFromDongleFailed.
                                    var canRead = format[1] == 'R';
                                    var canWrite = format[3] == 'W';

                                    // The state object is shared across Scan steps, so entries
                                    // accumulate in place; a repeated value UUID overwrites the
                                    // earlier entry.
                                    state.Characteristics[uuidGuid] = new CharacteristicInfo(
                                        handle,
                                        canRead,
                                        canWrite,
                                        serviceUuid.Value
                                    );

                                    // Reset
                                    format = null;
                                    // Cleared so each char event describes exactly one following
                                    // value event.
                                    serviceUuid = null;
                                    genericAccessProfileService = false;
                                }
                            }

                            // Returning the unchanged tuple keeps outcome 0, so TakeUntil keeps
                            // the wait going.
                            return x;
                        })
                        .TakeUntil(s => s.outcome != 0));

                if(!result.IsSuccess)
                {
                    return fail(result.ForceError());
                }

                var success = result.Force();

                switch(success.outcome)
                {
                    // Outcome 0 can only arrive if the stream ends without a decision; it is
                    // handled as a lost connection like outcome 2.
                    case 0:
                    case 2:
                    {
                        // Disconnected
                        return fail(new ConnectionFailed());
                    }
                    case 3:
                    {
                        return fail(new UnexpectedResponse(messageThatCausedFormatError));
                    }
                    default:
                    {
                        // Only outcome 1 reaches here; publishing the state makes ConnectedDevice
                        // non-null and emits the address on ConnectedDeviceChanged.
                        DiscoveryState = success.state;

                        return new Unit();
                    }
                }
            }
        }
        finally
        {
            // The lock is released first, then the scan may restart; on success ConnectedDevice is
            // set, so no restart is attempted.
            Monitor.Exit(CommandProcessorLock);

            if(failed)
            {
                ResumeAdvertisementsIfNeeded();
            }
        }
    }

    /// <summary>
    /// Reads a discovered characteristic by UUID, after checking that a device is connected, the
    /// UUID was discovered and it is readable.
    /// </summary>
    public Result<byte[], CommandProcessorError> ReadCharacteristic(Guid guid)
    {
        lock(CommandProcessorLock)
        {
            if(DiscoveryState is not { } discoveryState)
            {
                return Result<byte[], CommandProcessorError>.Error(new NotConnected());
            }

            if(!discoveryState.Characteristics.TryGetValue(guid, out var characteristic))
            {
                return Result<byte[], CommandProcessorError>.Error(new UnknownCharacteristic());
            }

            if(!characteristic.CanRead)
            {
                return Result<byte[], CommandProcessorError>.Error(new NotSupported());
            }

            var messages = new ReplaySubject<DongleMessage>();

            using var token = Messages.Subscribe(messages);

            {
                // The handle from discovery addresses the characteristic on the dongle.
                var result = SendCommand($"AT+GATTCREAD={characteristic.Handle}", messages, CommandTimeout);

                if(!result.IsSuccess)
                {
                    return Result<byte[], CommandProcessorError>.Error(result.ForceError());
                }
            }

            {
                // After the command reply, the value itself arrives as a separate E775 event,
                // which the replay subject holds even if it came first.
                var result = WaitWithTimeout(
                    ReadCharacteristicTimeout,
                    messages.FirstAsync(m => m is not null && m.E775 != null));

                if(!result.IsSuccess)
                {
                    return Result<byte[], CommandProcessorError>.Error(result.ForceError());
                }

                var response = result.Force();

                // A missing hex field is reported with the raw line for diagnosis.
                if(response is not { evt.hex: { } hex })
                {
                    return Result<byte[], CommandProcessorError>.Error(new UnexpectedResponse(response?.Original ?? ""));
                }

                try
                {
                    // The first two characters are dropped before decoding, e.g. 0x0A1B yields {
                    // 0x0A, 0x1B }; non-hex content falls into the catch below.
                    return Convert.FromHexString(hex[2..]);
                }
                catch
                {
                    return Result<byte[], CommandProcessorError>.Error(new UnexpectedResponse(response.Original));
                }
            }
        }
    }

    /// <summary>
    /// Writes to a discovered, writable characteristic; with waitForConfirmation false it returns
    /// once the command reply is in, without waiting for the write result event.
    /// </summary>
    public Result<Unit, CommandProcessorError> WriteCharacteristic(Guid guid, byte[] value, bool waitForConfirmation = true)
    {
        lock(CommandProcessorLock)
        {
            if(DiscoveryState is not { } discoveryState)
            {
                return Result<Unit, CommandProcessorError>.Error(new NotConnected());
            }

            if(!discoveryState.Characteristics.TryGetValue(guid, out var characteristic))
            {
                return Result<Unit, CommandProcessorError>.Error(new UnknownCharacteristic());
            }

            if(!characteristic.CanWrite)
            {
                return Result<Unit, CommandProcessorError>.Error(new NotSupported());
            }

            var messages = new ReplaySubject<DongleMessage>();

            using var token = Messages.Subscribe(messages);

            // Uppercase hex without separators, e.g. { 0x01, 0xFF } becomes 01FF, appended after
            // the handle and a space.
            var hex = Convert.ToHexString(value);

            {
                var result = SendCommand($"AT+GATTCWRITEB={characteristic.Handle} {hex}", messages, CommandTimeout);

                if(!result.IsSuccess)
                {
                    return result;
                }
            }

            if(!waitForConfirmation)
            {
                return new Unit();
            }

            {
                // The write result comes as a separate E776 event after the command reply.
                var result = WaitWithTimeout(
                    WriteCharacteristicTimeout,
                    messages.FirstAsync(m => m is not null && m.E776 != null));

                if(!result.IsSuccess)
                {
                    return Result<Unit, CommandProcessorError>.Error(result.ForceError());
                }
                
                var response = result.Force();

                // Only a writeStatus of exactly 0 is success; any other status or a missing evt is
                // WriteFailed with the UUID and bytes.
                return response?.evt is not { writeStatus: 0 }
                    ? Result<Unit, CommandProcessorError>.Error(new WriteFailed(guid, value))
                    : new Unit();
            }
        }
    }

    /// <summary>
    /// Read without the command lock; returns NotConnected until a Connect has succeeded.
    /// </summary>
    public Result<ReadOnlyDictionary<Guid, CharacteristicInfo>, CommandProcessorError> GetCharacteristics()
    {
        if(DiscoveryState is not { } discoveryState)
        {
            return Result<ReadOnlyDictionary<Guid, CharacteristicInfo>, CommandProcessorError>.Error(
                new NotConnected());
        }

        // The read-only wrapper views the live dictionary of the current discovery; a later
        // Connect replaces the state, so an earlier view keeps the old set.
        return new ReadOnlyDictionary<Guid, CharacteristicInfo>(discoveryState.Characteristics);
    }

    /// <summary>
    /// Replaces the manufacturer filter set during initialization; a running scan is stopped by
    /// SendCommand and not restarted here.
    /// </summary>
    public Result<Unit, CommandProcessorError> SetScanFilter(uint companyId)
    {
        lock(CommandProcessorLock)
        {
            var messages = new ReplaySubject<DongleMessage>();

            using var token = Messages.Subscribe(messages);

            // The id is formatted as at least four uppercase hex digits, e.g. 0x08BD becomes 08BD,
            // matching the form used in initialization.
            return SendCommand($"AT+SCANFILTER=MFSID={companyId:X4}", messages, CommandTimeout);
        }
    }

    public Result<string, CommandProcessorError> GetDongleFirmwareVersion()
    {
        // Taken manually so the scan can be restarted after the lock is released in the finally
        // block.
        Monitor.Enter(CommandProcessorLock);

        try
        {
            StopAdvertisements();

            var messages = new ReplaySubject<DongleMessage>();

            using var token = Messages.Subscribe(messages);

            // The version arrives in a separate message with fwVer; it is awaited only if ATI
            // succeeded, and a failure passes through unchanged.
            return SendCommand("ATI", messages, CommandTimeout)
                .Bind(_ => WaitWithTimeout(CommandTimeout,
                    messages.FirstAsync(m => m.fwVer is { })))
                .Map(message => message.fwVer)!;
        }
        finally
        {
            Monitor.Exit(CommandProcessorLock);

            ResumeAdvertisementsIfNeeded();
        }
    }

    #region IAdvertisementFeed

    /// <summary>
    /// Explicit interface member exposing the same reference-counted stream as the public field.
    /// </summary>
    IObservable<BleAdvertisement> IAdvertisementFeed.Advertisements => Advertisements;

    #endregion

    #region IDisposable

    /// <summary>
    /// Cancels the initialization loop, stops any scan and writes disconnect commands without
    /// waiting for replies; every failure is swallowed so disposal and finalization always
    /// complete.
    /// </summary>
    private void ReleaseUnmanagedResources()
    {
        try
        {
            InitializationCts.Cancel();

            StopAdvertisements();

            try
            {
                // Raw writes without replies, so disposal never blocks for command timeouts.
                SerialPortWrapper.WriteLine("AT+CANCELCONNECT");
                SerialPortWrapper.WriteLine("AT+GAPDISCONNECTALL");
            }
            catch
            {
                //ignore
            }
        }
        catch
        {
            //ignore
        }
    }

    /// <summary>
    /// The finalizer path skips disposing the wrapper and only runs the protocol teardown.
    /// </summary>
    private void Dispose(bool disposing)
    {
        ReleaseUnmanagedResources();
        if(disposing)
        {
            SerialPortWrapper.Dispose();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~DongleApi()
    {
        Dispose(false);
    }

    #endregion
}
